using System;
using System.Collections;
using TMPro;
using UnityEngine;

namespace LORRIVEX
{
    /// <summary>
    /// UI shown when the colony grows overnight: counts "+N" up from zero to the number of new children,
    /// holds it, calls back and removes itself.
    /// </summary>
    public class ChildGrowthAnimation : MonoBehaviour
    {
        [SerializeField] private TMP_Text counterText;
        [SerializeField] private float countDuration = 1.5f;
        [SerializeField] private float holdDuration = 1f;

        public void AnimateChildCounter(int count, Action onDone)
        {
            StartCoroutine(Animate(count, onDone));
        }

        private IEnumerator Animate(int count, Action onDone)
        {
            float t = 0f;
            while (t < countDuration)
            {
                SetCount(Mathf.RoundToInt(Mathf.Lerp(0f, count, t / countDuration)));
                t += Time.deltaTime;
                yield return null;
            }

            SetCount(count);
            yield return new WaitForSeconds(holdDuration);
            onDone?.Invoke();
            Destroy(gameObject);
        }

        private void SetCount(int value)
        {
            if (counterText != null)
                counterText.text = $"+{value}";
        }
    }
}
