using System.Collections.Generic;
using UnityEngine;

namespace LORRIVEX
    {
    /// <summary>
    /// Outlines groups of renderers. A group is identified by the list the caller passes; calling again with the
    /// same list replaces that group (a null color or an empty list clears it). The outline color (scaled by
    /// intensity) goes to each renderer's "_OutlineColor" through a property block; where groups overlap the
    /// latest set group wins, and renderers in no group get a clear color.
    /// </summary>
    public class OutlineManager : MonoBehaviour
        {
        private static readonly int OutlineColorID = Shader.PropertyToID("_OutlineColor");

        public static OutlineManager Instance { get; private set; }

        private class Group
            {
            public readonly List<Renderer> renderers = new List<Renderer>();
            public Color color;
            public int order;
            }

        private readonly Dictionary<List<Renderer>, Group> _groups = new Dictionary<List<Renderer>, Group>();
        private MaterialPropertyBlock _block;
        private int _nextOrder;

        private void Awake()
            {
            Instance = this;
            _block = new MaterialPropertyBlock();
            }

        private void OnDestroy()
            {
            if (Instance == this)
                Instance = null;
            }

        public void SetRendererGroupOutline(List<Renderer> renderers, Color? color = null, float intensity = 1f)
            {
            if (renderers == null)
                return;

            if (_groups.Remove(renderers, out Group previous))
                {
                foreach (Renderer renderer in previous.renderers)
                    Apply(renderer);
                }

            if (!color.HasValue || renderers.Count == 0)
                return;

            Color c = color.Value;
            var group = new Group { color = new Color(c.r * intensity, c.g * intensity, c.b * intensity, c.a), order = _nextOrder++ };
            group.renderers.AddRange(renderers);
            _groups[renderers] = group;
            foreach (Renderer renderer in group.renderers)
                Apply(renderer);
            }

        private void Apply(Renderer renderer)
            {
            if (renderer == null)
                return;

            Color color = Color.clear;
            int best = -1;
            foreach (Group group in _groups.Values)
                {
                if (group.order > best && group.renderers.Contains(renderer))
                    {
                    color = group.color;
                    best = group.order;
                    }
                }

            renderer.GetPropertyBlock(_block);
            _block.SetColor(OutlineColorID, color);
            renderer.SetPropertyBlock(_block);
            }
        }
    }
