/*
 * Runs a modal build menu: one button per non-null template from World.buildPartManager, laid out
 * in a grid, plus a one-shot callback for the part the player picks. PickBuildPartFor stores the
 * callback and shows the menu. Enabling the object marks the menu open, asks PlayerController to
 * show the cursor and builds the buttons; disabling undoes each of these and drops the callback. A
 * selection raises onBuildPartSelected, then runs the stored callback, then closes the menu.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace LORRIVEX
{
    public class BuildPartUI : MonoBehaviour
    {
        [SerializeField]
        private GridLayoutGroup gridLayoutContainer;
        [SerializeField]
        private BuildPartButton buildPartButtonPrefab;
        [SerializeField]
        private ConstructionRequirementUI buildPartRequirementPrefab;
        [SerializeField]
        private AudioClip openMenuSound;

        private readonly List<BuildPartButton> _buttonInstances = new List<BuildPartButton>();
        private Action<BuildPart> _onSelected;

        /// <summary>
        /// Static, so it is set true by the enable and false by the disable of any instance.
        /// </summary>
        public static bool IsOpen { get; private set; }

        public event Action onBuildMenuOpened;
        public event Action<BuildPart> onBuildPartSelected;

        public void PickBuildPartFor(Action<BuildPart> onSelected)
        {
            _onSelected = onSelected;

            // An inactive menu is rebuilt by OnEnable when activated; an already active one gets
            // no OnEnable, so it rebuilds here to pick up the current templates.
            if (gameObject.activeSelf) RebuildEntries();
            else gameObject.SetActive(true);

            // The sound and the opened event fire on every call, including when the menu was
            // already open.
            World.soundManager?.PlayOneShot(openMenuSound, 1f);
            onBuildMenuOpened?.Invoke();
        }

        public void Close()
        {
            _onSelected = null;
            if (gameObject.activeSelf) gameObject.SetActive(false);
        }

        private void OnEnable()
        {
            PlayerController.showCursor.Add(PlayerController.ReasonToShowCursor.BUILD_PART_UI);
            IsOpen = true;
            RebuildEntries();
        }

        private void OnDisable()
        {
            IsOpen = false;
            _onSelected = null;
            ClearEntries();
            PlayerController.showCursor.Remove(PlayerController.ReasonToShowCursor.BUILD_PART_UI);
        }

        private void RebuildEntries()
        {
            ClearEntries();

            if (gridLayoutContainer == null || buildPartButtonPrefab == null)
            {
                return;
            }

            IReadOnlyList<BuildPart> buildParts = World.buildPartManager != null ? World.buildPartManager.BuildPartTemplates : null;
            if (buildParts == null)
            {
                return;
            }

            for (int i = 0; i < buildParts.Count; i++)
            {
                BuildPart buildPart = buildParts[i];
                if (buildPart == null)
                {
                    continue;
                }

                BuildPartButton instance = Instantiate(buildPartButtonPrefab, gridLayoutContainer.transform);
                instance.Initialize(buildPart, buildPartRequirementPrefab, HandleSelection);
                instance.gameObject.SetActive(true);
                _buttonInstances.Add(instance);
            }
        }

        private void HandleSelection(BuildPart buildPart)
        {
            // The callback is taken and cleared before anything runs, so it belongs to this one
            // selection only.
            Action<BuildPart> callback = _onSelected;
            _onSelected = null;

            onBuildPartSelected?.Invoke(buildPart);
            callback?.Invoke(buildPart);

            // Closing disables the object, and OnDisable then destroys the buttons and removes the
            // cursor reason.
            Close();
        }

        private void ClearEntries()
        {
            for (int i = 0; i < _buttonInstances.Count; i++)
            {
                if (_buttonInstances[i] != null)
                {
                    Destroy(_buttonInstances[i].gameObject);
                }
            }
            _buttonInstances.Clear();
        }
    }
}
