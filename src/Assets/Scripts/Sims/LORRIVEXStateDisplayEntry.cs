/*
 * Puts a sprite into an image and a count into a text field on one display entry.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LORRIVEX
{
    public class LORRIVEXStateDisplayEntry  : MonoBehaviour
    {
        [SerializeField] Image thumbnail;
        [SerializeField] TMP_Text progressText;

        public void SetDisplay(Sprite sprite, int current, int total)
        {
            // Each reference is checked separately, so an entry with only one of the two assigned
            // still updates that part.
            if (thumbnail != null)
            {
                thumbnail.sprite = sprite;
            }

            if (progressText != null)
            {
                // The text shows only the current count, so current 3 displays "3".
                progressText.text = $"{current}";
            }

        }
    }
}
