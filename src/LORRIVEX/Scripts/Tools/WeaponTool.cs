/*
 * Each frame, finds the rigid body the hand's last world hit points at within maxDistance and
 * outlines all its child renderers in selectColor. It also spawns a particle effect at that hit
 * point and normal when the primary action starts. The outline is rebuilt only when the hovered
 * rigid id changes, and it is cleared when the hand is missing or the component is disabled.
 */
using System.Collections.Generic;
using UnityEngine;

namespace LORRIVEX
{
    /// <summary>
    /// Weapon tool. Outlines the hovered rigid, spawns one destruction effect at the
    /// hit point per primary click.
    /// </summary>
    public class WeaponTool : Tool
    {
        [SerializeField] private string particleType;
        [SerializeField] private float  maxDistance = 50f;
        [SerializeField] private Color  selectColor = new Color(1f, 0.6f, 0f, 1f);

        /// <summary>
        /// Reused buffer for child renderers, so each outline change fills the same list instead of
        /// a new one.
        /// </summary>
        private readonly List<Renderer> _scratchRenderers = new List<Renderer>();
        /// <summary>
        /// Null means nothing is hovered.
        /// </summary>
        private int? _hoveredRigidId;

        private void Update()
        {
            UpdateHoverOutline();
        }

        private void OnDisable()
        {
            ClearOutline();
        }

        // Hover outline — runs every frame

        private void UpdateHoverOutline()
        {
            HandService hand = PlayerController.hand;
            if (hand == null) { ClearOutline(); return; }

            int? rigidId = null;
            Transform hitTransform = null;

            if (hand.TryGetLastWorldHit(maxDistance, out World.HitInfo info)
                && info.rigidId.HasValue
                && RigidTransform.TryGetById(info.rigidId.Value, out RigidTransform rigid)
                && rigid != null
                && rigid.transform != null)
            {
                rigidId      = info.rigidId.Value;
                hitTransform = rigid.transform;
            }

            // Returns early while the id is unchanged, for example null to null when aiming at
            // empty space, so the outline manager is called only on changes.
            if (rigidId == _hoveredRigidId) return;
            _hoveredRigidId = rigidId;

            OutlineManager outline = OutlineManager.Instance;
            if (outline == null) return;

            _scratchRenderers.Clear();
            Color? outlineColor = null;

            if (hitTransform != null)
            {
                hitTransform.GetComponentsInChildren<Renderer>(_scratchRenderers);
                outlineColor = selectColor;
            }

            // When nothing is hovered, this passes an empty list and a null colour, the same
            // arguments ClearOutline passes.
            outline.SetRendererGroupOutline(_scratchRenderers, outlineColor, 1.0f);
        }

        private void ClearOutline()
        {
            _hoveredRigidId = null;
            _scratchRenderers.Clear();
            OutlineManager.Instance?.SetRendererGroupOutline(_scratchRenderers, null, 1.0f);
        }

        /// <summary>
        /// Spawns the particle effect at the hit point when the primary action starts.
        /// </summary>
        /// <param name="started">True when the primary action begins</param>
        public override void UseToolPrimary(bool started)
        {
            // Acts only on the press and ignores the release call, so each click spawns one
            // effect.
            if (!started) return;

            HandService hand = PlayerController.hand;
            if (hand == null) return;

            if (hand.TryGetLastWorldHit(maxDistance, out World.HitInfo info))
            {
                World.Instance.SpawnParticles(info.point, info.normal, particleType);
            }
        }

    }
}
