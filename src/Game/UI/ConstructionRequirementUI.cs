using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LORRIVEX
{
    /// <summary>One material a build part needs: its icon and the amount.</summary>
    public class ConstructionRequirementUI : MonoBehaviour
    {
        [SerializeField]
        private Image icon;
        [SerializeField]
        private TMP_Text count;

        public void Initialize(Sprite sprite, int amount)
        {
            if (icon != null)
                icon.sprite = sprite;
            if (count != null)
                count.text = amount.ToString();
        }
    }
}
