/*
 * Tracks what the command camera points at and shows it through outline highlights and HUD marker
 * quads. UpdateHoverOutline raycasts from the camera, records whether a station box or a
 * commandable rigid is hovered, and recolours the hover outline only when that state changes, then
 * rebuilds the queued outline. Hover, queued, primary, dropoff and construction targets each keep
 * their own renderer group, which is handed to OutlineManager with a colour, or with null when the
 * group is empty. Each group pairs a list with a hash set so a renderer shared by several targets
 * is added once while list order is kept. SuppressHover lets a caller hide the hover on one rigid
 * until the ray moves off it.
 */
using System.Collections.Generic;
using UnityEngine;

namespace LORRIVEX
    {
    public sealed class CommandVisuals
        {
        readonly Camera _camera;
        readonly float _commandReachDistance;
        readonly Mesh _quadMesh;
        readonly Material _dropoffHudMaterial;
        readonly Material _gotoHudMaterial;
        readonly Material _constructionHudMaterial;
        readonly Color _pickupHoverColor;
        readonly Color _queuedPickupColor;
        readonly Color _constructionColor;
        /// <summary>
        /// Only its layer is used, as the layer for the HUD quads.
        /// </summary>
        readonly GameObject _owner;

        /// <summary>
        /// Keeps the last hover group between frames; when nothing is hovered it is emptied and
        /// sent with no colour.
        /// </summary>
        readonly List<Renderer> _hoverRenderers = new List<Renderer>();
        readonly List<Renderer> _primaryRenderers = new List<Renderer>();
        readonly HashSet<Renderer> _primaryRendererSet = new HashSet<Renderer>();
        readonly List<Renderer> _primaryDropoffRenderers = new List<Renderer>();
        readonly HashSet<Renderer> _primaryDropoffRendererSet = new HashSet<Renderer>();
        readonly List<Renderer> _constructionRenderers = new List<Renderer>();
        readonly HashSet<Renderer> _constructionRendererSet = new HashSet<Renderer>();
        readonly List<Renderer> _queuedRenderers = new List<Renderer>();
        readonly HashSet<Renderer> _queuedRendererSet = new HashSet<Renderer>();
        /// <summary>
        /// Reused buffer for GetComponentsInChildren, so gathering renderers does not create a new
        /// list per target.
        /// </summary>
        readonly List<Renderer> _scratchRenderers = new List<Renderer>();
        int? _hoveredRigidId;
        int? _hoveredBoxId;
        /// <summary>
        /// A rigid that must not count as hovered while the ray stays on it; reset when the ray
        /// hits another rigid or nothing.
        /// </summary>
        int? _suppressedHoverRigidId;
        RigidTransform _hoveredRigid;
        /// <summary>
        /// Records whether the current hover uses the queued colour; it is part of the change
        /// check, so queuing the hovered rigid recolours it.
        /// </summary>
        bool _hoverUsesQueuedColor;

        public CommandVisuals(
            GameObject owner,
            Camera camera,
            float commandReachDistance,
            Mesh quadMesh,
            Material dropoffHudMaterial,
            Material gotoHudMaterial,
            Material constructionHudMaterial,
            Color pickupHoverColor,
            Color queuedPickupColor,
            Color constructionColor)
            {
            _owner = owner;
            _camera = camera;
            _commandReachDistance = commandReachDistance;
            _quadMesh = quadMesh;
            _dropoffHudMaterial = dropoffHudMaterial;
            _gotoHudMaterial = gotoHudMaterial;
            _constructionHudMaterial = constructionHudMaterial;
            _pickupHoverColor = pickupHoverColor;
            _queuedPickupColor = queuedPickupColor;
            _constructionColor = constructionColor;
            }

        public int? HoveredRigidId => _hoveredRigidId;
        public int? HoveredBoxId => _hoveredBoxId;
        public RigidTransform HoveredRigid => _hoveredRigid;

        /// <summary>
        /// Acts only when the given rigid is the currently hovered one. The outline is not cleared
        /// here: on the next update the ray still hits, say, id 42, the candidate is skipped, the
        /// hover becomes null, and the change check clears the outline.
        /// </summary>
        public void SuppressHover(RigidTransform rigid)
            {
            if (_hoveredRigidId.HasValue && ReferenceEquals(_hoveredRigid, rigid))
                {
                _suppressedHoverRigidId = _hoveredRigidId.Value;
                }
            }

        public void UpdateHoverOutline(ICollection<RigidTransform> queuedRigids)
            {
            if (_camera == null || World.Instance == null)
                {
                return;
                }

            int? hoveredRigidId = null;
            int? hoveredBoxId = null;
            Transform hoveredTransform = null;
            bool hoveredInQueue = false;
            RigidTransform hoveredRigid = null;

            // The mask adds station boxes to the default targets, and the ray reaches only the
            // command distance.
            bool raycastHit = World.Raycast(_camera.transform.position, _camera.transform.forward, _commandReachDistance,
                out World.HitInfo hitInfo, CPUCollisionMask.DEFAULT | CPUCollisionMask.LORRIVEX_STATION);

            // A station hit wins, but only if the box manager confirms the box is a station; this
            // branch leaves any suppressed id untouched.
            if (raycastHit &&
                hitInfo.cpuCollisionType == CPUCollisionType.LORRIVEX_STATION &&
                hitInfo.boxId != null &&
                World.box3DManager != null &&
                World.box3DManager.TryGetStation(hitInfo.boxId.Value, out _))
                {
                hoveredBoxId = hitInfo.boxId.Value;
                }
            else if (raycastHit && hitInfo.rigidId != null)
                {
                if (!_suppressedHoverRigidId.HasValue ||
                    hitInfo.rigidId.Value != _suppressedHoverRigidId.Value)
                    {
                    _suppressedHoverRigidId = null;
                    RigidTransform candidateRigid = RigidTransform.TryGetById(hitInfo.rigidId.Value, out RigidTransform foundRigid)
                        ? foundRigid
                        : null;
                    // Rigids whose command shape is None are ignored, so looking at them reads as
                    // hovering nothing.
                    if (candidateRigid != null &&
                        candidateRigid.transform != null &&
                        candidateRigid.CommandShape != LORRIVEXPickupBehavior.CommandShape.None)
                        {
                        hoveredRigidId = hitInfo.rigidId.Value;
                        hoveredTransform = candidateRigid.transform;
                        hoveredRigid = candidateRigid;
                        hoveredInQueue = queuedRigids.Contains(candidateRigid);
                        }
                    }
                }
            else
                {
                _suppressedHoverRigidId = null;
                }

            // Nothing changed, so the renderers are not gathered again; on this path the queued
            // outline is not rebuilt either.
            if (_hoveredRigidId == hoveredRigidId && _hoveredBoxId == hoveredBoxId &&
                hoveredInQueue == _hoverUsesQueuedColor)
                {
                return;
                }

            // The cache is updated before the outline manager check, so without a manager an
            // unchanged hover does not lead to new calls on later frames.
            _hoveredRigidId = hoveredRigidId;
            _hoveredBoxId = hoveredBoxId;
            _hoveredRigid = hoveredRigid;
            _hoverUsesQueuedColor = hoveredInQueue;

            _hoverRenderers.Clear();
            Color? outlineColor = null;
            float intensity = 1f;
            if (hoveredTransform != null)
                {
                hoveredTransform.GetComponentsInChildren(_hoverRenderers);
                // Colour addition is per channel and not clamped: with the default hover colour
                // (1, 0.6, 0, 1) this gives (1.5, 1.1, 0.5, 1.5). Queued rigids also get twice the
                // intensity.
                outlineColor = hoveredInQueue ? _queuedPickupColor + Color.white * 0.5f : _pickupHoverColor + Color.white * 0.5f;
                intensity = hoveredInQueue ? 2f : 1f;
                }

            OutlineManager outlineManager = OutlineManager.Instance;
            if (outlineManager == null)
                {
                return;
                }

            outlineManager.SetRendererGroupOutline(_hoverRenderers, outlineColor, intensity);
            // Runs after the hover cache is set, so the queued rebuild skips the newly hovered
            // rigid and its hover outline stays in place.
            RefreshQueuedOutline(queuedRigids);
            }

        /// <summary>
        /// Rebuilds the queued group from scratch on each call, skipping null or destroyed entries
        /// and the hovered rigid; an empty queue sends the group with no colour.
        /// </summary>
        public void RefreshQueuedOutline(ICollection<RigidTransform> queuedRigids)
            {
            OutlineManager outlineManager = OutlineManager.Instance;
            if (outlineManager == null)
                {
                return;
                }

            _queuedRenderers.Clear();
            _queuedRendererSet.Clear();
            foreach (RigidTransform queued in queuedRigids)
                {
                if (queued == null || queued.transform == null || queued == _hoveredRigid)
                    {
                    continue;
                    }

                _scratchRenderers.Clear();
                queued.transform.GetComponentsInChildren(_scratchRenderers);
                for (int i = 0; i < _scratchRenderers.Count; i++)
                    {
                    Renderer renderer = _scratchRenderers[i];
                    if (renderer != null && _queuedRendererSet.Add(renderer))
                        {
                        _queuedRenderers.Add(renderer);
                        }
                    }
                }

            outlineManager.SetRendererGroupOutline(
                _queuedRenderers,
                _queuedRenderers.Count > 0 ? _queuedPickupColor : (Color?)null);
            }

        /// <summary>
        /// Rebuilds three groups from the entries: Dropoff uses the queued colour, Construction the
        /// construction colour, and every other kind the hover colour without the hover
        /// brightening. The sets are per group, so one renderer listed under two kinds joins both
        /// groups.
        /// </summary>
        public void RefreshPrimaryOutline(List<PrimaryOutlineEntry> entries)
            {
            OutlineManager outlineManager = OutlineManager.Instance;
            if (outlineManager == null)
                {
                return;
                }

            _primaryRenderers.Clear();
            _primaryRendererSet.Clear();
            _primaryDropoffRenderers.Clear();
            _primaryDropoffRendererSet.Clear();
            _constructionRenderers.Clear();
            _constructionRendererSet.Clear();
            for (int i = 0; i < entries.Count; i++)
                {
                PrimaryOutlineEntry entry = entries[i];
                if (entry.target == null)
                    {
                    continue;
                    }

                _scratchRenderers.Clear();
                entry.target.GetComponentsInChildren(_scratchRenderers);
                for (int j = 0; j < _scratchRenderers.Count; j++)
                    {
                    Renderer renderer = _scratchRenderers[j];
                    if (renderer == null)
                        {
                        continue;
                        }

                    switch (entry.kind)
                        {
                        case PrimaryOutlineKind.Dropoff:
                            if (_primaryDropoffRendererSet.Add(renderer))
                                {
                                _primaryDropoffRenderers.Add(renderer);
                                }

                            break;
                        case PrimaryOutlineKind.Construction:
                            if (_constructionRendererSet.Add(renderer))
                                {
                                _constructionRenderers.Add(renderer);
                                }

                            break;
                        default:
                            if (_primaryRendererSet.Add(renderer))
                                {
                                _primaryRenderers.Add(renderer);
                                }

                            break;
                        }
                    }
                }

            outlineManager.SetRendererGroupOutline(
                _primaryRenderers,
                _primaryRenderers.Count > 0 ? _pickupHoverColor : (Color?)null);
            outlineManager.SetRendererGroupOutline(
                _primaryDropoffRenderers,
                _primaryDropoffRenderers.Count > 0 ? _queuedPickupColor : (Color?)null);
            outlineManager.SetRendererGroupOutline(
                _constructionRenderers,
                _constructionRenderers.Count > 0 ? _constructionColor : (Color?)null);
            }

        /// <summary>Clears all command outline highlights.</summary>
        public void ClearOutline()
            {
            _hoveredRigidId = null;
            _hoveredBoxId = null;
            _hoveredRigid = null;
            _hoverUsesQueuedColor = false;
            _hoverRenderers.Clear();
            _primaryRenderers.Clear();
            _primaryRendererSet.Clear();
            _primaryDropoffRenderers.Clear();
            _primaryDropoffRendererSet.Clear();
            _constructionRenderers.Clear();
            _constructionRendererSet.Clear();
            _queuedRenderers.Clear();
            _queuedRendererSet.Clear();
            OutlineManager outlineManager = OutlineManager.Instance;
            if (outlineManager == null)
                {
                return;
                }

            outlineManager.SetRendererGroupOutline(_hoverRenderers);
            outlineManager.SetRendererGroupOutline(_primaryRenderers);
            outlineManager.SetRendererGroupOutline(_primaryDropoffRenderers);
            outlineManager.SetRendererGroupOutline(_constructionRenderers);
            outlineManager.SetRendererGroupOutline(_queuedRenderers);
            }

        /// <summary>
        /// Draws one quad for this frame only, so callers issue it again each frame. An unknown
        /// kind, or a missing camera, mesh or material, draws nothing. The placement comes from
        /// CommandGeometry, and only the stored camera renders it.
        /// </summary>
        public void DrawHud(HudKind kind, Vector3 position)
            {
            if (_camera == null || _quadMesh == null)
                {
                return;
                }

            Material material = kind switch
                {
                HudKind.Dropoff => _dropoffHudMaterial,
                HudKind.Goto => _gotoHudMaterial,
                HudKind.Construction => _constructionHudMaterial,
                _ => null,
                };

            if (material == null)
                {
                return;
                }

            Matrix4x4 matrix = CommandGeometry.CreateTargetMatrix(position);
            Graphics.DrawMesh(_quadMesh, matrix, material, _owner.layer, _camera);
            }

        public enum HudKind
            {
            Dropoff,
            Goto,
            Construction,
            }

        public enum PrimaryOutlineKind
            {
            Primary,
            Dropoff,
            Construction,
            }

        /// <summary>
        /// Pairs a transform, whose child renderers are outlined, with the group it belongs to.
        /// </summary>
        public readonly struct PrimaryOutlineEntry
            {
            public readonly Transform target;
            public readonly PrimaryOutlineKind kind;

            public PrimaryOutlineEntry(Transform target, PrimaryOutlineKind kind)
                {
                this.target = target;
                this.kind = kind;
                }
            }
        }
    }
