using UnityEngine;

namespace LORRIVEX
{
    /// <summary>
    /// The cell grid overlay of the shovel and blueprint tools: a grid around its position, optional
    /// height lines, and a marker on the targeted cell corner. Shown while enabled and visible.
    /// </summary>
    public class GridHelper : MonoBehaviour
    {
        [SerializeField] private Renderer gridRenderer;
        [SerializeField] private GameObject heightLines;
        [SerializeField] private Renderer cornerMarker;

        private bool _visible;

        private void OnEnable() => Refresh(true);

        private void OnDisable() => Refresh(false);

        public void SetVisible(bool visible)
        {
            _visible = visible;
            Refresh(isActiveAndEnabled);
        }

        public void SetEnableHeightLines(bool enable)
        {
            if (heightLines != null)
                heightLines.SetActive(enable);
        }

        public void SetCornerColor(Color color)
        {
            if (cornerMarker != null)
                cornerMarker.material.color = color;
        }

        public void SetTargetCornerPos(Vector3 position)
        {
            if (cornerMarker != null)
                cornerMarker.transform.position = position;
        }

        private void Refresh(bool active)
        {
            bool show = _visible && active;
            if (gridRenderer != null)
                gridRenderer.enabled = show;
            if (cornerMarker != null)
                cornerMarker.enabled = show;
        }
    }
}
