/*
 * Shows one modal question or notice at a time from a FIFO queue and reports the answer to the
 * caller's callback. Prompt and ShowMessage enqueue a request and call ShowNextPrompt, which
 * promotes the head of the queue only when nothing is showing. Consent clears the visible request,
 * hides the panel, plays a sound, runs the callback and then promotes the next request. While a
 * request is visible, the PROMPT_UI reason is held in PlayerController.showCursor; SetVisible adds
 * or removes that reason as it toggles the panel, and OnDisable also removes it.
 */
namespace LORRIVEX
{
    using System;
    using System.Collections.Generic;
    using TMPro;
    using UnityEngine;

    /// <summary>
    /// Reusable cursor-capturing consent prompt. Prompts are queued FIFO so only one question is visible at a time;
    /// queued prompts wait until Button1/Button2 answers the visible one.
    /// </summary>
    public class PromptUI : MonoBehaviour
    {
        public bool IsShowing => currentPrompt != null;

        private void Awake()
        {
            SetVisible(false);
        }

        /// <summary>
        /// Re-shows a request that was still active when the object was disabled. OnDisable keeps
        /// currentPrompt, so the same question returns with its button layout.
        /// </summary>
        private void OnEnable()
        {
            if (currentPrompt != null)
            {
                SetButtonMode(currentPrompt.okOnly);
                SetVisible(true);
            }
        }

        /// <summary>
        /// Only the cursor reason is released here. The visible request and the queue survive, so
        /// OnEnable can restore them.
        /// </summary>
        private void OnDisable()
        {
            PlayerController.showCursor.Remove(PlayerController.ReasonToShowCursor.PROMPT_UI);
        }

        /// <summary>
        /// alert plays the alert clip when this request becomes visible. okOnly stays false, so the
        /// yes/no buttons are used. onConsent may be null.
        /// </summary>
        public void Prompt(bool alert, string message, Action<bool> onConsent)
        {
            promptQueue.Enqueue(new PromptRequest { alert = alert, message = message, onConsent = onConsent });
            ShowNextPrompt();
        }

        public void Consent(bool consent)
        {
            // Ignores extra clicks once the visible request is answered, so a callback runs at
            // most once.
            if (currentPrompt == null) return;

            PromptRequest handled = currentPrompt;
            // currentPrompt is cleared before the callback runs. A callback that calls Prompt
            // while the queue is empty therefore gets its request shown at once, and the finally
            // call then finds a request showing and returns.
            currentPrompt = null;
            SetVisible(false);
            PlayDecisionSound(consent);

            // The finally block advances the queue even when the callback throws, so an exception
            // from a handler does not leave later prompts stuck. The exception still propagates to
            // the caller.
            try { handled.onConsent?.Invoke(consent); }
            finally { ShowNextPrompt(); }
        }

        public void ShowMessage(string message)
        {
            // Notice variant: OK-only layout, alert sound and no callback, so answering it only
            // advances the queue.
            promptQueue.Enqueue(new PromptRequest { alert = true, message = message, okOnly = true });
            ShowNextPrompt();
        }

        /// <summary>
        /// Changes the text of the visible request only. Queued requests are unaffected, and
        /// nothing happens while no request is showing.
        /// </summary>
        public void SetCurrentMessage(string message)
        {
            if (currentPrompt == null) return;
            currentPrompt.message = message;
            if (messageText != null) messageText.text = message;
        }

        private void ShowNextPrompt()
        {
            // Returns while a request is visible, which keeps prompts strictly one at a time.
            if (currentPrompt != null || promptQueue.Count == 0) return;
            currentPrompt = promptQueue.Dequeue();

            if (messageText != null) messageText.text = currentPrompt.message;
            SetButtonMode(currentPrompt.okOnly);
            SetVisible(true);

            // The alert sound plays on promotion, not on enqueue, so a queued alert sounds when it
            // actually appears.
            if (currentPrompt.alert && alertAudioClip != null)
                World.soundManager?.PlayOneShot(alertAudioClip, 0.7f);
        }

        private void PlayDecisionSound(bool consent)
        {
            AudioClip clip = consent ? acceptAudioClip : cancelAudioClip;
            if (clip != null) World.soundManager?.PlayOneShot(clip, 1f);
        }

        private void SetButtonMode(bool okOnly)
        {
            // Exactly one of the two button groups is active: yes/no for questions, OK for
            // notices.
            if (yesNoContainer != null) yesNoContainer.SetActive(!okOnly);
            if (okContainer != null) okContainer.SetActive(okOnly);
        }

        private void SetVisible(bool visible)
        {
            if (visible) PlayerController.showCursor.Add(PlayerController.ReasonToShowCursor.PROMPT_UI);
            else PlayerController.showCursor.Remove(PlayerController.ReasonToShowCursor.PROMPT_UI);
            if (promptContainer == null) return;
            promptContainer.SetActive(visible);
        }

        [SerializeField] private TMP_Text messageText;
        [SerializeField] private GameObject promptContainer;
        [SerializeField] private GameObject yesNoContainer;
        [SerializeField] private GameObject okContainer;
        [SerializeField] private AudioClip acceptAudioClip;
        [SerializeField] private AudioClip cancelAudioClip;
        [SerializeField] private AudioClip alertAudioClip;
        private readonly Queue<PromptRequest> promptQueue = new Queue<PromptRequest>();
        private PromptRequest currentPrompt;

        private class PromptRequest
        {
            public bool alert;
            public string message;
            public Action<bool> onConsent;
            public bool okOnly;
        }
    }
}
