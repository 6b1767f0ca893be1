/*
 * Shows the construction requirements of one BuildPart as prefab copies parented under this
 * object, each with the amount as text and a material sprite whose layout size scales with the
 * sprite. It remembers the part it shows, so asking again for that same part keeps the current
 * copies, while any other part, null included, destroys them and builds anew. Disabling clears the
 * display and forgets the part. GetMaterialSprite maps a material to a sprite by the enum's
 * integer value and is also called by the build-menu buttons.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LORRIVEX
{
    public class BuildPartIcons : MonoBehaviour
    {
        /// <summary>
        /// Indexed by the integer value of ConstructionMaterial, so list order must follow the enum
        /// order.
        /// </summary>
        [SerializeField]
        private List<Sprite> materialSprites = new List<Sprite>();
        [SerializeField]
        private RectTransform requirementPrefab;
        [SerializeField]
        private float spriteSizeMultiplier = 0.5f;

        private readonly List<RectTransform> _requirementInstances = new List<RectTransform>();
        private BuildPart _displayedBuildPart;

        public void DisplayConstructionRequirements(BuildPart buildPart)
        {
            if (_displayedBuildPart == buildPart)
                return;

            _displayedBuildPart = buildPart;
            ClearDisplay();

            if (buildPart == null || requirementPrefab == null || buildPart.constructionRequirements == null)
                return;

            for (int r = 0; r < buildPart.constructionRequirements.Length; r++)
            {
                ConstructionRequirement req = buildPart.constructionRequirements[r];
                if (req == null)
                    continue;

                var instance = Instantiate(requirementPrefab, transform);
                var tmpText = instance.GetComponentInChildren<TMP_Text>();
                var image = instance.GetComponentInChildren<Image>();

                if (tmpText != null)
                    tmpText.text = req.amount.ToString();

                if (image != null)
                {
                    image.sprite = GetMaterialSprite(req.req);
                    var layoutElement = image.GetComponent<LayoutElement>();
                    if (image.sprite != null && layoutElement != null)
                    {
                        // Example: a 64 by 32 pixel sprite rect with the default multiplier of 0.5
                        // gives a preferred size of 32 by 16.
                        Vector2 size = image.sprite.rect.size * spriteSizeMultiplier;
                        layoutElement.preferredWidth = size.x;
                        layoutElement.preferredHeight = size.y;
                    }
                }

                _requirementInstances.Add(instance);
                instance.gameObject.SetActive(true);
            }
        }

        private void OnDisable()
        {
            // Passing null also resets _displayedBuildPart, so after re-enabling, the same part is
            // not mistaken for one already shown.
            DisplayConstructionRequirements(null);
        }

        private void ClearDisplay()
        {
            for (int i = 0; i < _requirementInstances.Count; i++)
            {
                if (_requirementInstances[i] != null)
                {
                    Destroy(_requirementInstances[i].gameObject);
                }
            }
            _requirementInstances.Clear();
        }

        public Sprite GetMaterialSprite(ConstructionMaterial material)
        {
            // Example: with three sprites, values 0 to 2 return a sprite and 3 or a negative value
            // returns null.
            int index = (int)material;
            if (materialSprites == null || index < 0 || index >= materialSprites.Count)
                return null;

            return materialSprites[index];
        }
    }
}
