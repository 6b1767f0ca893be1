/*
 * Fills one build-menu entry from a BuildPart: its title, its thumbnail, and one requirement
 * widget per construction requirement, each showing the required amount and a material sprite
 * looked up through World.buildPartIcons. Initialize can run again on the same entry; each call
 * destroys the widgets from the previous call and re-registers the click handler, so state is
 * replaced rather than added to. A click hands the stored part to the callback given to
 * Initialize.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LORRIVEX
{
    public class BuildPartButton : MonoBehaviour
    {
        [SerializeField]
        private Button button;
        [SerializeField]
        private RawImage thumbnail;
        [SerializeField]
        private TMP_Text title;
        [SerializeField]
        private HorizontalLayoutGroup requirementsContainer;

        private BuildPart _buildPart;
        private Action<BuildPart> _onSelected;
        /// <summary>
        /// Widgets this entry spawned, kept so a later Initialize or OnDestroy destroys exactly
        /// these and nothing else in the container.
        /// </summary>
        private readonly List<ConstructionRequirementUI> _requirementInstances = new List<ConstructionRequirementUI>();

        public void Initialize(BuildPart buildPart, ConstructionRequirementUI requirementPrefab, Action<BuildPart> onSelected)
        {
            _buildPart = buildPart;
            _onSelected = onSelected;

            if (title != null)
            {
                title.text = buildPart != null ? buildPart.displayName : string.Empty;
            }

            SetThumbnail(buildPart != null ? buildPart.thumbnailAsset : null);
            ClearRequirements();

            if (buildPart != null && requirementPrefab != null && requirementsContainer != null && buildPart.constructionRequirements != null)
            {
                for (int r = 0; r < buildPart.constructionRequirements.Length; r++)
                {
                    ConstructionRequirement req = buildPart.constructionRequirements[r];
                    // Null entries are skipped, so there can be fewer widgets than array entries.
                    if (req == null)
                    {
                        continue;
                    }

                    ConstructionRequirementUI instance = Instantiate(requirementPrefab, requirementsContainer.transform);
                    // Without the icon provider the widget still appears, with a null sprite and
                    // only the amount.
                    Sprite materialSprite = World.buildPartIcons != null ? World.buildPartIcons.GetMaterialSprite(req.req) : null;
                    instance.Initialize(materialSprite, req.amount);
                    instance.gameObject.SetActive(true);
                    _requirementInstances.Add(instance);
                }
            }

            if (button != null)
            {
                // Removing first keeps a single listener when Initialize runs again on the same
                // button; otherwise each call would add one more and a click would fire the
                // callback repeatedly.
                button.onClick.RemoveListener(HandleClicked);
                button.onClick.AddListener(HandleClicked);
            }
        }

        private void SetThumbnail(Texture2D texture)
        {
            if (thumbnail == null)
            {
                return;
            }

            // A texture with zero width or height is cleared like a missing one, so the image
            // shows no texture.
            thumbnail.texture = texture != null && texture.width > 0 && texture.height > 0 ? texture : null;
        }

        private void HandleClicked()
        {
            // Passes the part captured at the last Initialize, which may be null; nothing happens
            // without a callback.
            _onSelected?.Invoke(_buildPart);
        }

        private void ClearRequirements()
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

        private void OnDestroy()
        {
            ClearRequirements();
        }
    }
}
