using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;

namespace LORRIVEX
{
    /// <summary>
    /// Fades a CanvasGroup through four states. Requests made mid-fade are queued, and every queued
    /// completion runs exactly once when its fade finishes.
    /// </summary>
    public class FadeUI : MonoBehaviour
    {
        private enum FadeState
        {
            Clear,
            FadingOut,
            Black,
            FadingIn
        }

        [SerializeField] private CanvasGroup fadeCanvasGroup;
        [SerializeField] private float fadeOutDuration = 0.5f;

        private FadeState state;
        private Coroutine fadeCoroutine;
        private readonly List<Action> fadeOutCompletions = new List<Action>();
        private readonly List<Action> fadeInCompletions = new List<Action>();

        private void Awake()
        {
            // Falls back to a CanvasGroup on the same object. If none is found, alpha reads as 0
            // and writes are ignored, but fades still run their timing and complete.
            if (fadeCanvasGroup == null) fadeCanvasGroup = GetComponent<CanvasGroup>();
            // Start transparent so the game is visible in scene view and during gameplay.
            SetAlpha(0f);
            state = FadeState.Clear;
        }

        /// Fade alpha 0 → 1. Safe to call repeatedly – every queued completion is invoked.
        public void FadeOut(Action onComplete)
        {
            if (onComplete != null)
                fadeOutCompletions.Add(onComplete);

            if (state == FadeState.FadingOut)
                return; // animation already running; completions will notify when it finishes.

            // A running fade-in is stopped here, but its queued completions stay queued.
            // CompleteFadeOut then sees them and chains the fade-in after this fade-out.
            StopFadeCoroutine();

            // Already black, so there is nothing to animate. Callbacks queued so far run
            // synchronously before FadeOut returns.
            if (state == FadeState.Black)
            {
                CompleteFadeOut();
                return;
            }

            state = FadeState.FadingOut;
            fadeCoroutine = StartCoroutine(FadeTo(1f, CompleteFadeOut));
        }

        /// Fade alpha 1 → 0. Safe to call repeatedly – every queued completion is invoked.
        public void FadeIn(Action onComplete)
        {
            // While fading out, even a null entry is queued. The non-empty list is what makes
            // CompleteFadeOut chain into the fade-in; InvokeCallbacks skips the null.
            if (onComplete != null || state == FadeState.FadingOut)
                fadeInCompletions.Add(onComplete);

            if (state == FadeState.FadingIn)
                return; // animation already running; completions will notify when it finishes.

            // Never interrupt a fade-out in progress – the queued completion fires
            // when CompleteFadeOut chains into the fade-in itself.
            if (state == FadeState.FadingOut)
                return;

            // Already clear, so queued completions run synchronously.
            if (state == FadeState.Clear)
            {
                CompleteFadeIn();
                return;
            }

            state = FadeState.FadingIn;
            fadeCoroutine = StartCoroutine(FadeTo(0f, CompleteFadeIn));
        }

        private IEnumerator FadeTo(float targetAlpha, Action onComplete)
        {
            // Starts from the current alpha, so an interrupted fade resumes from where it stopped.
            // For example, going from 0.4 to 1 still takes the full duration.
            float initialAlpha = GetAlpha();
            // Both directions use fadeOutDuration. A zero or negative value skips the loop and
            // snaps to the target without dividing by zero.
            float duration = Mathf.Max(0f, fadeOutDuration);
            float elapsed = 0f;

            while (elapsed < duration)
            {
                elapsed += Time.deltaTime;
                // elapsed/duration can pass 1 on the last frame; Lerp clamps it.
                SetAlpha(Mathf.Lerp(initialAlpha, targetAlpha, elapsed / duration));
                yield return null;
            }

            SetAlpha(targetAlpha);
            // Cleared before the callback so a fade started from inside onComplete keeps its own
            // coroutine handle.
            fadeCoroutine = null;
            onComplete?.Invoke();
        }

        private void CompleteFadeOut()
        {
            // Enter Black before invoking callbacks so a FadeIn requested from a
            // fade-out callback starts normally instead of being deferred.
            state = FadeState.Black;
            InvokeCallbacks(fadeOutCompletions);

            // A callback may already have changed state, for example by calling FadeIn, which
            // starts the fade-in itself. Chaining here then would run two fades.
            if (state == FadeState.Black && fadeInCompletions.Count > 0)
            {
                state = FadeState.FadingIn;
                fadeCoroutine = StartCoroutine(FadeTo(0f, CompleteFadeIn));
            }
        }

        private void CompleteFadeIn()
        {
            state = FadeState.Clear;
            InvokeCallbacks(fadeInCompletions);
        }

        private static void InvokeCallbacks(List<Action> callbacks)
        {
            if (callbacks.Count == 0) return;

            // Snapshot and clear before invoking, so completions queued by these callbacks wait
            // for the next fade instead of running now. One throwing callback does not stop the
            // rest.
            var snapshot = callbacks.ToArray();
            callbacks.Clear();

            for (int i = 0; i < snapshot.Length; i++)
            {
                try
                {
                    snapshot[i]?.Invoke();
                }
                catch (Exception ex)
                {
                    Debug.LogException(ex);
                }
            }
        }

        private void StopFadeCoroutine()
        {
            if (fadeCoroutine == null) return;
            StopCoroutine(fadeCoroutine);
            fadeCoroutine = null;
        }

        private float GetAlpha() => fadeCanvasGroup != null ? fadeCanvasGroup.alpha : 0f;

        private void SetAlpha(float alpha)
        {
            if (fadeCanvasGroup == null) return;
            fadeCanvasGroup.alpha = Mathf.Clamp01(alpha);
        }
    }
}
