/*
 * Runs the sleep flow started by interacting with a bed: a first prompt, worded as a warning
 * before sleepTime, then a second confirmation if some agents are not yet sleeping. That
 * confirmation's message follows the live count and consents by itself once the count reaches
 * zero. Sleep fades out, updates the day manager, grows children through the singleplayer object,
 * fades back in and stops all stations, with each step continuing directly when the fade UI or
 * singleplayer object is absent. sleepTransitionPending blocks new interactions and sleeps until
 * the fade-in completes.
 */
using UnityEngine;

namespace LORRIVEX
{
	public class BedManager : InteractivityManagerBase
	{
		/// <summary>
		/// Compared against the day manager's CurrentTimeOfDay to pick the prompt wording.
		/// </summary>
		[SerializeField] private float sleepTime = 14f;

		/// <summary>
		/// True only while the second confirmation is open, so count changes can update or answer
		/// it.
		/// </summary>
		private bool waitingForSleepConfirmation;
		private bool sleepTransitionPending;

		private void OnEnable()
		{
			if (World.stateDisplayUI != null)
				World.stateDisplayUI.onAgentsNotSleepingCountChanged += OnAgentsNotSleepingCountChanged;
		}

		private void OnDisable()
		{
			if (World.stateDisplayUI != null)
				World.stateDisplayUI.onAgentsNotSleepingCountChanged -= OnAgentsNotSleepingCountChanged;

			waitingForSleepConfirmation = false;
		}

		public override void Interact(InteractivityData data)
		{
			DayManager dayManager = World.dayManager;
			if (dayManager == null || World.promptUI == null || sleepTransitionPending)
				return;

			bool isAfterSleepTime = dayManager.CurrentTimeOfDay > sleepTime;
			World.promptUI.Prompt(!isAfterSleepTime, isAfterSleepTime ? "Sleep?" : "Still early in the day, sleep?", OnSleepPromptConsent);
		}

		private void OnAgentsNotSleepingCountChanged(int agentsNotSleeping)
		{
			// Acts only while the confirmation prompt is still showing.
			if (!waitingForSleepConfirmation || World.promptUI == null || !World.promptUI.IsShowing)
				return;

			if (agentsNotSleeping <= 0)
			{
				waitingForSleepConfirmation = false;
				// The last waking agent fell asleep, so the open prompt is answered with consent.
				World.promptUI.Consent(true);
				return;
			}

			World.promptUI.SetCurrentMessage($"{agentsNotSleeping} are not sleeping yet, continue?");
		}

		private void OnSleepPromptConsent(bool consent)
		{
			if (!consent)
				return;

			int agentsNotSleeping = GetAgentsNotSleepingCount();
			if (agentsNotSleeping <= 0)
			{
				BeginSleep();
				return;
			}

			waitingForSleepConfirmation = true;
			World.promptUI.Prompt(true, $"{agentsNotSleeping} are not sleeping yet, continue?", OnSleepConfirmationConsent);
		}

		private void OnSleepConfirmationConsent(bool consent)
		{
			waitingForSleepConfirmation = false;

			if (!consent)
				return;

			BeginSleep();
		}

		private int GetAgentsNotSleepingCount()
		{
			if (World.stateDisplayUI == null)
				return 0;

			return World.stateDisplayUI.GetAgentsNotSleepingCount();
		}

		private void BeginSleep()
		{
			if (sleepTransitionPending)
				return;

			// Cleared only in CompleteSleepFadeIn, at the end of the whole callback chain.
			sleepTransitionPending = true;

			if (World.fadeUI == null)
			{
				OnSleepFadeOutComplete();
				return;
			}

			World.fadeUI.FadeOut(OnSleepFadeOutComplete);
		}

		private void OnSleepFadeOutComplete()
		{
			World.dayManager?.SetDaytimeTarget(true, true);
			CompleteSleepFadeOut();
		}

		private void CompleteSleepFadeOut()
		{			
			if (World.singleplayer == null)
			{
				BeginSleepFadeIn();
				return;
			}

			World.singleplayer.GrowChildren(BeginSleepFadeIn);
		}

		private void BeginSleepFadeIn()
		{
			World.dayManager?.SetDaytimeTarget(false, true);
			World.dayManager?.SetDaytimeTarget(true, false);
			if (World.fadeUI == null)
			{
				CompleteSleepFadeIn();
				return;
			}
			World.fadeUI.FadeIn(CompleteSleepFadeIn);
		}

		private void CompleteSleepFadeIn()
		{
			World.commandService?.StopAllLORRIVEXStations();
			sleepTransitionPending = false;
			// Past 600 children the player is asked to continue, and declining quits the
			// application.
			if (World.singleplayer != null && World.singleplayer.GetCurrentChildCount() > 600)
				World.promptUI.Prompt(true, "You've reached the end of the tech demo? Continue?", (bool consent) =>
				{
					if (!consent) Application.Quit();
				});
		}
	}
}
