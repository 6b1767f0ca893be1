/*
 * Drives hungry wolves on its own: for each sight change it checks that the viewer is a wolf not
 * possessed by the player, that its hunger reaches the react minimum, and that the target lies in
 * the attack or eat template ranges, then starts an autonomous attack and sometimes alerts nearby
 * wolves. Animation "attack" events take one health from the target, while "consume" events delete
 * the target and feed the source. Template ranges are cached when the component is enabled and
 * again whenever the template layout changes. Subscriptions are added in OnEnable and removed in
 * OnDisable.
 */
using UnityEngine;
namespace LORRIVEX
{
	public class AutonomyManager: MonoBehaviour
	{
		[SerializeField] LORRIVEXCombatBaseBehavior combatBehavior;
		[SerializeField] float alertRadius = 10f;
		[SerializeField] Template wolfTemplate;
		[SerializeField] Template[] templatesItShouldAttackIfHungry;
		[SerializeField] Template[] templatesItShouldEatIfHungry;
		[SerializeField] AudioGroup eatAudioGroup;
		[SerializeField] int alertMotionSetFilter;
		LORRIVEXTemplateRanges _cachedWolfTemplateRanges;
		LORRIVEXTemplateRanges _cachedTemplatesToAttackIfHungry;
		LORRIVEXTemplateRanges _cachedTemplatesToEatIfHungry;
		/// <summary>
		/// First entry of the wolf ranges, or null when there are none; alerts are skipped while it
		/// is null.
		/// </summary>
		LORRIVEXTemplateEntry _cachedWolfTemplateAlertEntry;
		/// <summary>
		/// Time.time before which no new alert is sent; reset to 0 on enable so the first sighting
		/// can alert at once.
		/// </summary>
		float _nextAlertTime;
		bool _autonomousSightBehaviorsEnabled = true;

		public LORRIVEXTemplateRanges TemplatesToAttackIfHungry =>
			_cachedTemplatesToAttackIfHungry;

		public LORRIVEXTemplateRanges TemplatesToEatIfHungry =>
			_cachedTemplatesToEatIfHungry;

		public LORRIVEXTemplateRanges WolfTemplateRange
		{
			get
			{
				// Before the cache is filled, the ranges are looked up directly each time, and
				// default is returned while no world instance exists.
				if (_cachedWolfTemplateRanges.entries == null)
				{
					if (World.lorrivex == null)
						return default;
					return World.lorrivex.GetTemplateRanges(wolfTemplate);
				}

				return _cachedWolfTemplateRanges;
			}
		}

		/// <summary>
		/// Disabling also cancels running autonomous attack sessions; enabling only reopens the
		/// gate and restarts nothing.
		/// </summary>
		public void SetEnableAutonomousSightBehaviors(bool enable)
		{
			_autonomousSightBehaviorsEnabled = enable;
			if (enable)
				return;

			StopAutonomousAttacks();
		}

		public void StopAutonomousAttacks()
		{
			combatBehavior?.StopAttackSessions(CommandOwnershipKind.AutonomousAttack);
		}

		public bool IsWolfTemplate(Handle handle)
		{
			// Invalid handles are rejected before resolving so that only live instances are tested
			// against the cached wolf range.
			if (World.lorrivex == null || !World.lorrivex.IsHandleValid(handle))
				return false;
			return _cachedWolfTemplateRanges.IsWithinRange(World.lorrivex.ResolveHandle(handle));
		}


		void OnEnable()
		{
			_autonomousSightBehaviorsEnabled = true;
			_nextAlertTime = 0f;
			if (World.lorrivex != null)
				World.lorrivex.OnTemplateEntriesLayourChanged += RefreshCachedRanges;
			if (World.lorrivexSightBehavior != null)
				World.lorrivexSightBehavior.onSightChange += OnLORRIVEXSightChange;
			if (World.lorrivexAnimationManager)
			{
				World.lorrivexAnimationManager.AddEventListener("attack", OnAttackEvent);
				World.lorrivexAnimationManager.AddEventListener("consume", OnConsumeEvent);
			}

			// Fills the caches now, because the layout event only reports later changes.
			if (World.lorrivex != null)
				RefreshCachedRanges();
		}

		void OnDisable()
		{
			// Autonomous attacks are stopped before the listeners are removed.
			SetEnableAutonomousSightBehaviors(false);
			if (World.lorrivex != null)
				World.lorrivex.OnTemplateEntriesLayourChanged -= RefreshCachedRanges;
			if (World.lorrivexSightBehavior != null)
				World.lorrivexSightBehavior.onSightChange -= OnLORRIVEXSightChange;
			if (World.lorrivexAnimationManager)
			{
				World.lorrivexAnimationManager.RemoveEventListener("attack", OnAttackEvent);
				World.lorrivexAnimationManager.RemoveEventListener("consume", OnConsumeEvent);
			}
		}

		void OnConsumeEvent(TriggeredAnimationEventGPU _event)
		{
			if (combatBehavior == null || !combatBehavior.IsAttackEventValid(_event.SourceStableHandle, _event.LookTargetStableHandle))
				return;

			// Skips the event when the target no longer resolves, so a target that is already gone
			// is neither deleted nor eaten again.
			if (World.lorrivex.ResolveHandle(_event.LookTargetStableHandle) == Handle.INVALID_INDEX)
				return;

			World.lorrivex.DeleteInstance(_event.LookTargetStableHandle);
			// Feeding lowers the source's hunger by 15, after which the eat sound and the NOM
			// speech play at the event position.
			World.lorrivexUtilities.ApplyHungerDelta(_event.SourceStableHandle, -15);
			World.soundManager.PlayAudioGroupAt(_event.instancePosition, eatAudioGroup, false);
			World.speechManager.PlaySpeech(_event.instancePosition, AudioGroupEnum.NOM, World.lorrivex.ResolveHandle(_event.SourceStableHandle));
		}

		void OnAttackEvent(TriggeredAnimationEventGPU _event)
		{
			if (combatBehavior == null || !combatBehavior.IsAttackEventValid(_event.SourceStableHandle, _event.LookTargetStableHandle))
				return;

			World.lorrivexUtilities?.ApplyHealthDelta(
				_event.instancePosition,
				_event.LookTargetStableHandle,
				-1,
				(LORRIVEXUtilities.InfoDeltaResult result) =>
				{
					// Reacts only when health actually fell.
					if (result.effectiveDelta < 0)
					{
						var physical = World.lorrivex.ResolveHandle(_event.LookTargetStableHandle);
						if (physical == Handle.INVALID_INDEX)
							return;
						// At zero health the target is deleted and its template's spawn groups are
						// created at its head position.
						if (result.currentValue == 0)
						{
							int templateIndex = World.lorrivex.GetTemplateIndexFromPhysical(physical);
							if (templateIndex == -1)
								return;
							var template = World.lorrivex.GetTemplate(templateIndex);
							if (!template)
								return;
							World.lorrivex.DeleteInstance(_event.LookTargetStableHandle);
							World.lorrivexUtilities.CreateTemplateSpawnGroups(template.spawnGroups, result.headPos);
							return;
						}
						// A target that survives is made to run randomly and plays its pain
						// animation.
						World.lorrivexRunRandomlyBehavior?.Add(new Handle[] { _event.LookTargetStableHandle });
						World.lorrivexAnimationManager.PlayAnimations(new Handle[] { _event.LookTargetStableHandle }, AnimationEnum.PAIN);
					}
				}
			);
		}

		void RefreshCachedRanges()
		{
			_cachedWolfTemplateRanges = World.lorrivex.GetTemplateRanges(wolfTemplate);
			_cachedTemplatesToAttackIfHungry = World.lorrivex.GetTemplateRanges(templatesItShouldAttackIfHungry);
			_cachedTemplatesToEatIfHungry = World.lorrivex.GetTemplateRanges(templatesItShouldEatIfHungry);
			_cachedWolfTemplateAlertEntry = _cachedWolfTemplateRanges.entries != null && _cachedWolfTemplateRanges.entries.Length > 0 ? _cachedWolfTemplateRanges.entries[0] : null;
		}

		void OnLORRIVEXSightChange(LORRIVEXSightBehavior.SightChangeBatch batch)
		{
			if (!_autonomousSightBehaviorsEnabled)
				return;

			for (int i = 0; i < batch.changes.Length; i++)
				ProcessLORRIVEXSightChange(batch.changes[i]);
		}

		void ProcessLORRIVEXSightChange(LORRIVEXSightBehavior.SightChange sightEvent)
		{
			// Only handles wolf sight changes.
			var selfHandle = sightEvent.sourceHandle;
			// The instance the player possesses never acts on its own.
			if (selfHandle == World.playerController?.PossessedHandle)
				return;
			var targetHandle = sightEvent.targetHandle;
			if (World.lorrivex == null)
				return;
			var selfPhysical = World.lorrivex.ResolveHandle(selfHandle);
			if (!_cachedWolfTemplateRanges.IsWithinRange(selfPhysical))
				return;
			var targetPhysical = World.lorrivex.ResolveHandle(targetHandle);
			if (targetPhysical == Handle.INVALID_INDEX)
				return;

			// Sightings below the hunger threshold are ignored, and so are targets that are in
			// neither the attack list nor the eat list.
			if (sightEvent.sourceHunger < LORRIVEXHungerBehavior.HungerReactMin)
				return;
			if (!_cachedTemplatesToAttackIfHungry.IsWithinRange(targetPhysical) && !_cachedTemplatesToEatIfHungry.IsWithinRange(targetPhysical))
				return;
			if (combatBehavior == null)
				return;

			combatBehavior.Attack(
				new[] { selfHandle },
				targetHandle,
				null,
				null,
				null,
				CommandOwnershipKind.AutonomousAttack
			);

			// Notify nearby wolves of the target.
			if (World.lorrivexSightBehavior != null && _cachedWolfTemplateAlertEntry != null && Time.time >= _nextAlertTime)
			{
				// The three-second cooldown is shared by all wolves this manager handles; for
				// example, sightings at t=10 and t=11 alert only once, and the next alert can come
				// at t=13.
				_nextAlertTime = Time.time + 3f;
				World.lorrivexSightBehavior.AlertInstancesToTarget(alertRadius, _cachedWolfTemplateAlertEntry, alertMotionSetFilter, targetHandle);
			}
		}

	}
}
