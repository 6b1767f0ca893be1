/*
 * Routes player commands to a set of cooperating controllers and relays their results as public
 * events. Awake builds the visuals, attack, station, pickup, construction and follow controllers,
 * then links them to each other. Each frame Update refreshes the hover outline, continuous
 * selection, follow and construction ghosts, and LateUpdate draws the HUD markers. A short
 * interact press tries attack, then construction, station and pickup, stopping at the first that
 * succeeds; a long press tries continuous attack selection, then continuous queue selection, then
 * dropoff placement. OnEnable and OnDisable add and remove the input and player subscriptions, and
 * disabling also clears all command state.
 */
using System;
using UnityEngine;
using UnityEngine.InputSystem;

namespace LORRIVEX
    {
    public class CommandService : MonoBehaviour
        {
        /// <summary>
        /// Shared by the visuals, construction and follow controllers; the visuals use it for the
        /// hover raycast and as the only camera the HUD quads render to.
        /// </summary>
        [SerializeField] Camera camera;
        [SerializeField] AudioGroup commandStartAudioGroup;
        [SerializeField] AudioGroup commandStopAudioGroup;
        [SerializeField] AudioGroup dropOffStartAudioGroup;
        [SerializeField] AudioGroup queueAddAudioGroup;
        [SerializeField] AudioGroup queueRemoveAudioGroup;
        [SerializeField] AudioGroup commandConstructionAudioGroup;
        [SerializeField] AudioGroup commandAttackAudioGroup;
        [SerializeField] AudioGroup commandStationAudioGroup;
        [SerializeField] AutonomyManager autonomyManager;
        [SerializeField] AudioGroup followStartAudioGroup;
        [SerializeField] AudioGroup followEndAudioGroup;
        [SerializeField] Mesh quadMesh;
        [SerializeField] Material dropoffHudMaterial;
        [SerializeField] Material gotoHudMaterial;
        [SerializeField] Material constructionHudMaterial;

        UserInput _input;
        CommandVisuals _visuals;
        AttackCommandController _attack;
        StationCommandController _station;
        PickupWorkerScheduler _pickup;
        ConstructionScheduler _construction;
        FollowController _follow;
        /// <summary>
        /// Remembers which hold crosshair a continuous selection set, so StopContinuousSelection
        /// can reset that exact style; null means no continuous-selection crosshair is active.
        /// </summary>
        CrosshairStyle? _continuousSelectionCrosshair;

        public event Action onFollowStarted;
        public event Action onQuickFollowStarted;
        public event Action onFollowStopped;
        public event Action onGoToCommand;
        public event Action<RigidTransform> onPickupCommand;
        public event Action onDropoffCommand;
        public event Action onDropoffCompleted;
        public event Action onAttackCommand;
        public event Action onAutoBuildCommand;

        public AutonomyManager AutonomyManager => autonomyManager;

        /// <summary>
        /// Controllers are built in dependency order: visuals before pickup, which receives them;
        /// pickup before construction; follow last, because it takes the four others. Links that
        /// point back to follow or attack are set as properties afterwards, since those objects do
        /// not exist yet when the earlier constructors run.
        /// </summary>
        void Awake()
            {
            CommandOwnershipService ownership = World.commandOwnershipService;
            // Without an assigned autonomy manager every controller receives the default range.
            LORRIVEXTemplateRanges wolfTemplateRange = autonomyManager != null
                ? autonomyManager.WolfTemplateRange
                : default;

            // The tuning fields declared at the end of the class are already deserialized by Unity
            // when Awake runs, so their inspector values reach these constructors.
            _visuals = new CommandVisuals(
                gameObject,
                camera,
                commandReachDistance,
                quadMesh,
                dropoffHudMaterial,
                gotoHudMaterial,
                constructionHudMaterial,
                pickupHoverColor,
                queuedPickupColor,
                constructionColor);

            _attack = new AttackCommandController(
                ownership,
                wolfTemplateRange,
                commandAttackAudioGroup,
                queueAddAudioGroup,
                queueRemoveAudioGroup);
            _station = new StationCommandController(
                World.lorrivexSmartCombatBehavior,
                ownership,
                wolfTemplateRange,
                commandStationAudioGroup,
                commandStopAudioGroup,
                maxDistanceFromSourceCommand);

            _pickup = new PickupWorkerScheduler(
                ownership,
                wolfTemplateRange,
                _visuals,
                commandStartAudioGroup,
                commandStopAudioGroup,
                dropOffStartAudioGroup,
                queueAddAudioGroup,
                queueRemoveAudioGroup);
            // Removed again in OnDestroy together with the follow subscriptions.
            _pickup.onManualDropoffCompleted += OnManualDropoffCompleted;

            _construction = new ConstructionScheduler(
                _pickup,
                camera,
                commandConstructionAudioGroup,
                commandReachDistance,
                maxDistanceFromSourceCommand,
                constructionGhostRefreshTime);

            _follow = new FollowController(
                _attack,
                _station,
                _pickup,
                _construction,
                ownership,
                wolfTemplateRange,
                autonomyManager,
                followPathRefreshTime,
                followCursorMaxDistance,
                followLongPressDuration,
                followStartAudioGroup,
                followEndAudioGroup,
                camera);
            // These back-references close the cycle between follow and the other controllers; they
            // are not usable until this point.
            _attack.Follow = _follow;
            _station.Follow = _follow;
            _pickup.Attack = _attack;
            _pickup.Follow = _follow;
            _construction.Follow = _follow;
            _follow.onFollowingStarted += OnFollowingStarted;
            _follow.onQuickFollowingStarted += OnQuickFollowingStarted;
            _follow.onFollowingStopped += OnFollowingStopped;
            _follow.onGoToCommand += OnGoToCommand;

            // Must exist before OnEnable enables it; Unity runs Awake before the first OnEnable.
            _input = new UserInput();
            }

        void Update()
            {
            // The queued set is passed in, so the hover colour can switch to the queued colour
            // when the hovered rigid is already queued.
            _visuals.UpdateHoverOutline(_pickup.QueuedRigids);
            // Runs before the follow update, so a selection started this frame is advanced before
            // follow acts.
            UpdateContinuousSelection();
            _follow.UpdateFollow();
            _construction.RefreshGhostsIfNeeded();
            _construction.ResumeAfterDeletedGhost();
            }

        /// <summary>
        /// Graphics.DrawMesh renders only for the current frame, so every marker that should stay
        /// visible is issued again here each frame; up to three markers can be shown at once.
        /// </summary>
        void LateUpdate()
            {
            if (_pickup.ActiveDropoffHudPosition != null)
                {
                _visuals.DrawHud(CommandVisuals.HudKind.Dropoff, _pickup.ActiveDropoffHudPosition.Value);
                }

            if (_follow.ShowFollowCursorHud)
                {
                _visuals.DrawHud(CommandVisuals.HudKind.Goto, _follow.FollowCursorTargetPosition);
                }

            if (_construction.SourceHudPosition.HasValue)
                {
                _visuals.DrawHud(CommandVisuals.HudKind.Construction, _construction.SourceHudPosition.Value);
                }
            }

        /// <summary>
        /// The hand and the player controller are static references and can be null; when they are,
        /// those subscriptions are skipped until the next enable.
        /// </summary>
        void OnEnable()
            {
            _input.User.Enable();
            _input.User.Follow.started += OnFollowStarted;
            _input.User.Follow.canceled += OnFollowCanceled;
            if (PlayerController.hand != null)
                {
                PlayerController.hand.onLORRIVEXInstanceGrabbed += _follow.OnLORRIVEXInstanceGrabbed;
                PlayerController.hand.onLORRIVEXInstanceReleased += _follow.OnLORRIVEXInstanceReleased;
                }

            if (World.playerController != null)
                {
                World.playerController.onInteract += OnInteract;
                World.playerController.onLongPressInteract += OnLongPressInteract;
                }
            }

        /// <summary>
        /// Mirrors OnEnable, then clears all command state, so disabling the component cancels
        /// pending commands, selection and outlines.
        /// </summary>
        void OnDisable()
            {
            _input.User.Follow.started -= OnFollowStarted;
            _input.User.Follow.canceled -= OnFollowCanceled;
            _input.User.Disable();
            if (PlayerController.hand != null)
                {
                PlayerController.hand.onLORRIVEXInstanceGrabbed -= _follow.OnLORRIVEXInstanceGrabbed;
                PlayerController.hand.onLORRIVEXInstanceReleased -= _follow.OnLORRIVEXInstanceReleased;
                }

            if (World.playerController != null)
                {
                World.playerController.onInteract -= OnInteract;
                World.playerController.onLongPressInteract -= OnLongPressInteract;
                }

            ClearForWorldLoad();
            }

        /// <summary>
        /// Resets each controller, then the global map and ownership services (skipped when
        /// absent), ends any continuous selection so its crosshair is restored, and last removes
        /// the outline highlights.
        /// </summary>
        public void ClearForWorldLoad()
            {
            _attack.ClearForWorldLoad();
            _pickup.ClearForWorldLoad();
            _station.ClearForWorldLoad();
            _follow.ClearForWorldLoad();
            _construction.ClearForWorldLoad();
            World.mapManager?.ResetForWorldLoad();
            World.commandOwnershipService?.ResetForWorldLoad();
            StopContinuousSelection();
            _visuals.ClearOutline();
            }

        public void StopAllLORRIVEXStations()
            {
            // The null-conditional lets this run before Awake has created the station controller;
            // the static station cleanup still runs in that case.
            _station?.StopAll();
            LORRIVEXStation.RemoveInstancesFromAllStations();
            }

        /// <summary>
        /// The null checks let this run when Awake never built the controllers.
        /// </summary>
        void OnDestroy()
            {
            if (_follow != null)
                {
                _follow.onFollowingStarted -= OnFollowingStarted;
                _follow.onQuickFollowingStarted -= OnQuickFollowingStarted;
                _follow.onFollowingStopped -= OnFollowingStopped;
                _follow.onGoToCommand -= OnGoToCommand;
                }
            if (_pickup != null)
                {
                _pickup.onManualDropoffCompleted -= OnManualDropoffCompleted;
                }

            _input?.Dispose();
            }

        /// <summary>
        /// These handlers only re-raise controller events on this component's public events, so
        /// listeners need not reach the controllers.
        /// </summary>
        void OnFollowingStarted()
            {
            onFollowStarted?.Invoke();
            }

        void OnQuickFollowingStarted()
            {
            onQuickFollowStarted?.Invoke();
            }

        void OnFollowingStopped()
            {
            onFollowStopped?.Invoke();
            }

        void OnGoToCommand()
            {
            onGoToCommand?.Invoke();
            }

        void OnManualDropoffCompleted()
            {
            onDropoffCompleted?.Invoke();
            }

        /// <summary>
        /// The callback context is not used; follow decides from press and release alone whether
        /// the hold counts as a follow.
        /// </summary>
        void OnFollowStarted(InputAction.CallbackContext context)
            {
            _follow.OnFollowInputStarted();
            }

        void OnFollowCanceled(InputAction.CallbackContext context)
            {
            _follow.OnFollowInputCanceled();
            }

        /// <summary>
        /// Only the press is handled; a release does nothing. Attack takes priority: once an attack
        /// command starts, no other command is tried for that press.
        /// </summary>
        void OnInteract(bool started)
            {
            if (!started)
                {
                return;
                }

            if (_attack.TryStartAttackCommand())
                {
                onAttackCommand?.Invoke();
                return;
                }

            ContinueInteractAfterAttack();
            }

        /// <summary>
        /// Besides cancelling attacks, this turns off autonomous sight behaviours, so the exclusive
        /// command that follows runs without them.
        /// </summary>
        void CancelAttacksForExclusiveCommand()
            {
            _attack.CancelForExclusiveCommand();
            autonomyManager?.SetEnableAutonomousSightBehaviors(false);
            }

        void ContinueInteractAfterAttack()
            {
            // A pending primary claim ends the press before attacks are cancelled, so ongoing
            // attacks keep running.
            if (_pickup.PrimaryClaimPending)
                {
                return;
                }

            CancelAttacksForExclusiveCommand();

            // Construction is tried before the lorrivex check below, so it can start even when
            // those world objects are missing.
            if (_construction.TryStartConstructionCommand())
                {
                onAutoBuildCommand?.Invoke();
                return;
                }

            if (World.lorrivex == null || World.lorrivexSightBehavior == null)
                {
                return;
                }

            // A hovered station box takes precedence over a hovered rigid; the visuals only report
            // a box id when the raycast hit a station.
            if (_visuals.HoveredBoxId != null && World.box3DManager != null &&
                World.box3DManager.TryGetStation(_visuals.HoveredBoxId.Value, out LORRIVEXStation station))
                {
                _station.StartNearbyStationCommands(station, station.Position);
                return;
                }

            if (_visuals.HoveredRigidId == null)
                {
                return;
                }

            RigidTransform rigid = _visuals.HoveredRigid;
            // Falls back to a lookup by id when no cached reference is held; the press is dropped
            // if neither finds the rigid.
            if (rigid == null && !RigidTransform.TryGetById(_visuals.HoveredRigidId.Value, out rigid))
                {
                return;
                }

            // The event fires only when the toggle succeeds.
            if (_pickup.TryTogglePrimaryPickup(rigid))
                {
                onPickupCommand?.Invoke(rigid);
                }
            }

        /// <summary>
        /// A release ends any continuous selection. A press also ends the previous one first, then
        /// tries, in order: continuous attack selection, continuous queue selection on a hovered
        /// rigid, and dropoff placement.
        /// </summary>
        void OnLongPressInteract(bool started)
            {
            if (!started)
                {
                StopContinuousSelection();
                return;
                }

            StopContinuousSelection();

            HandService hand = PlayerController.hand;
            if (hand == null || World.lorrivexCommandManager == null)
                {
                return;
                }

            // Attack selection needs an attack command in the command manager and a target under
            // the hand; the hand also returns a position hint used as the first last-known
            // position.
            if (World.lorrivexCommandManager.GetCommand<LORRIVEXAttackBehavior>() != null &&
                hand.TryGetAttackTarget(out Handle attackTarget, out Vector3 targetPosHint, out float targetRadius))
                {
                BeginContinuousAttackSelection(attackTarget, targetPosHint);
                onAttackCommand?.Invoke();
                return;
                }

            // Checked after the attack branch, so long-press attacks work without a nav manager.
            if (World.navManager == null)
                {
                return;
                }

            // Only rigids with a command shape start a queue selection; this branch cancels
            // attacks first, while the attack branch above does not.
            if (_visuals.HoveredRigidId != null &&
                RigidTransform.TryGetById(_visuals.HoveredRigidId.Value, out RigidTransform hoveredRigid) &&
                hoveredRigid != null &&
                hoveredRigid.CommandShape != LORRIVEXPickupBehavior.CommandShape.None)
                {
                CancelAttacksForExclusiveCommand();
                BeginContinuousQueueSelection(hoveredRigid);
                return;
                }

            // A dropoff is only placed when something is queued or a pickup is active.
            if (_pickup.QueuedCount == 0 && !_pickup.HasActivePickup())
                {
                return;
                }

            if (!hand.TryGetLastWorldHit(out World.HitInfo hit))
                {
                return;
                }

            // The hit is floored to its voxel cell, for example (3.7, 2.0, -0.2) becomes (3, 2,
            // -1); that cell must be walkable, and the exact hit point is passed along too.
            Vector3Int dropoff = Vector3Int.FloorToInt(hit.point);
            if (World.navManager.IsWalkableSurface(dropoff))
                {
                _pickup.SetOrUpdateDropoffTarget(dropoff, hit.point);
                onDropoffCommand?.Invoke();
                }
            }

        void BeginContinuousQueueSelection(RigidTransform firstRigid)
            {
            // The style is stored so StopContinuousSelection can clear this crosshair later.
            _continuousSelectionCrosshair = CrosshairStyle.SELECT_HOLD;
            PlayerController.hand?.SetToolCrosshair(CrosshairStyle.SELECT_HOLD, 0f);
            _pickup.BeginContinuousSelection(firstRigid);
            }

        void BeginContinuousAttackSelection(Handle firstTarget, Vector3 lastKnownTargetPosHint)
            {
            _continuousSelectionCrosshair = CrosshairStyle.ATTACK_HOLD;
            PlayerController.hand?.SetToolCrosshair(CrosshairStyle.ATTACK_HOLD, 0f);
            _attack.BeginContinuousSelection(firstTarget, lastKnownTargetPosHint);
            }

        void UpdateContinuousSelection()
            {
            // Attack selection takes precedence: while it is active the pickup selection is not
            // advanced that frame.
            if (_attack.ContinuousSelectionActive)
                {
                _attack.UpdateContinuousSelection();
                return;
                }

            _pickup.UpdateContinuousSelection();
            }

        /// <summary>
        /// Both selections are stopped regardless of which one is active; the crosshair is reset
        /// only if one of the Begin methods set it.
        /// </summary>
        void StopContinuousSelection()
            {
            _pickup.StopContinuousSelection();
            _attack.StopContinuousSelection();
            if (_continuousSelectionCrosshair.HasValue)
                {
                PlayerController.hand?.SetToolCrosshair(_continuousSelectionCrosshair.Value, null);
                _continuousSelectionCrosshair = null;
                }
            }

        [Header("Construction")]
        [SerializeField] float commandReachDistance = 30f;
        /// <summary>
        /// Passed to both the station and construction controllers.
        /// </summary>
        [SerializeField] float maxDistanceFromSourceCommand = 20f;
        [SerializeField] float constructionGhostRefreshTime = 10f;

        [Header("Follow")]
        [SerializeField] float followPathRefreshTime = 1f;
        [SerializeField] float followCursorMaxDistance = 40f;
        [SerializeField] float followLongPressDuration = 0.2f;

        /// <summary>
        /// The hover outline is drawn brighter than this colour: CommandVisuals adds half of white
        /// to it.
        /// </summary>
        [SerializeField] Color pickupHoverColor = new Color(1f, 0.6f, 0f, 1f);
        [SerializeField] Color queuedPickupColor = new Color(0.1f, 0.9f, 0.3f, 1f);
        [SerializeField] Color constructionColor = new Color(0.2f, 0.65f, 1f, 1f);
        }
    }
