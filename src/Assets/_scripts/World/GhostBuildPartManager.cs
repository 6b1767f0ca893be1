/*
 * Holds the list of planned parts. Creating a ghost checks the template and the cell, rejects an
 * exact duplicate, computes the world matrix, and registers one static GHOST_BUILD_PART box per
 * collision shape with the ghost as the box's entity. Ray queries go through those boxes back to
 * the ghost. Removal and construction both go through Forget, so a ghost raises at most one of
 * onGhostRemoved or onGhostConstructed. LateUpdate draws every ghost's meshes each frame.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace LORRIVEX
{
    /// <summary>
    /// Keeps the planned (ghost) build parts: each has the collision boxes of its part as
    /// GHOST_BUILD_PART boxes, so rays can point at it, and is drawn with the ghost material.
    /// A constructed ghost becomes a build part of the BuildPartManager.
    /// </summary>
    public class GhostBuildPartManager : MonoBehaviour
    {
        public class GhostBuildPart
        {
            public int templateIndex;
            public Vector3Int gridPos;
            public BuildPart.Rotation rotation;
            public BuildPart buildPart;
            public Matrix4x4 localToWorld;
            /// <summary>World position of the centre of the part's meshes.</summary>
            public Vector3 position;
            /// <summary>
            /// Ids of the boxes registered for this ghost; Forget removes those boxes and empties
            /// the list.
            /// </summary>
            internal readonly List<int> boxIds = new List<int>();
        }

        [SerializeField] private Material ghostMaterial;

        private readonly List<GhostBuildPart> ghosts = new List<GhostBuildPart>();

        public event Action<GhostBuildPart> onGhostCreated;
        public event Action<GhostBuildPart> onGhostRemoved;
        public event Action<GhostBuildPart> onGhostConstructed;

        /// <returns>False when the template is unknown, the cell is out of bounds or the same ghost is planned already.</returns>
        public bool CreateGhostBuildPart(int templateIndex, Vector3Int gridPos, BuildPart.Rotation rotation)
        {
            IReadOnlyList<BuildPart> templates = World.buildPartManager != null ? World.buildPartManager.BuildPartTemplates : null;
            if (templates == null || templateIndex < 0 || templateIndex >= templates.Count || templates[templateIndex] == null
                || !Cell.IsCellCoordInBounds(gridPos))
                return false;

            foreach (GhostBuildPart existing in ghosts)
            {
                // A duplicate needs all three values to match, so the same template in the same
                // cell with another rotation is accepted.
                if (existing.templateIndex == templateIndex && existing.gridPos == gridPos && existing.rotation == rotation)
                    return false;
            }

            BuildPart part = templates[templateIndex];
            var ghost = new GhostBuildPart
            {
                templateIndex = templateIndex,
                gridPos = gridPos,
                rotation = rotation,
                buildPart = part,
                localToWorld = Matrix4x4.TRS(gridPos, Quaternion.Euler(0, 90 * (int)rotation, 0), Vector3.one),
            };
            // The mesh bounds centre is moved into world space. Example: centre (0,1,0) at grid
            // (4,0,2) with no rotation gives (4,1,2).
            ghost.position = ghost.localToWorld.MultiplyPoint3x4(part.GetCombinedMeshBounds().center);

            if (World.box3DManager != null && part.collisionShapes != null)
            {
                foreach (Matrix4x4 shape in part.collisionShapes)
                {
                    // Collision shapes are given in part space, so they are multiplied by the
                    // ghost matrix before the position, rotation and scale are split out for the
                    // box.
                    Matrix4x4 ltw = ghost.localToWorld * shape;
                    int boxId = World.box3DManager.CreateStaticBox(ltw.GetPosition(), ltw.rotation, ltw.lossyScale, CPUCollisionType.GHOST_BUILD_PART, ghost);
                    // A negative id means no box was made. Such a shape cannot be hit by rays, and
                    // a ghost with no boxes cannot be pointed at.
                    if (boxId >= 0)
                        ghost.boxIds.Add(boxId);
                }
            }

            ghosts.Add(ghost);
            onGhostCreated?.Invoke(ghost);
            return true;
        }

        /// <summary>The closest ghost hit by a ray from origin along direction within maxDistance.</summary>
        public bool GetGhostBuildPart(Vector3 origin, Vector3 direction, float maxDistance, out GhostBuildPart ghost)
        {
            ghost = null;
            if (World.box3DManager == null || maxDistance <= 0f || direction.sqrMagnitude <= 0f)
                return false;

            // The direction is normalized and scaled, so the length of the ray vector equals
            // maxDistance.
            if (World.box3DManager.TryRaycast(origin, direction.normalized * maxDistance, CPUCollisionMask.GHOST_BUILD_PART, out Box3DManager.Hit hit))
                ghost = hit.entity as GhostBuildPart;
            // The hit counts only if its entity is a ghost still in this list.
            return ghost != null && ghosts.Contains(ghost);
        }

        public void RemoveGhostBuildPart(GhostBuildPart ghost)
        {
            // The event fires only when the ghost was actually removed, so calling this again for
            // the same ghost does nothing.
            if (Forget(ghost))
                onGhostRemoved?.Invoke(ghost);
        }

        /// <summary>Builds the planned part in place of the ghost.</summary>
        public bool ConstructGhostBuildPart(GhostBuildPart ghost)
        {
            // Forget runs first, so the ghost's boxes are gone before the real part is created in
            // the same cell.
            if (World.buildPartManager == null || !Forget(ghost))
                return false;

            World.buildPartManager.CreateBuildPart(ghost.templateIndex, ghost.gridPos, ghost.rotation);
            onGhostConstructed?.Invoke(ghost);
            return true;
        }

        private bool Forget(GhostBuildPart ghost)
        {
            if (ghost == null || !ghosts.Remove(ghost))
                return false;

            foreach (int boxId in ghost.boxIds)
                World.box3DManager?.RemoveBox(boxId);
            ghost.boxIds.Clear();
            return true;
        }

        private void LateUpdate()
        {
            if (ghostMaterial == null)
                return;

            foreach (GhostBuildPart ghost in ghosts)
            {
                // Graphics.DrawMesh draws for one frame only, so every ghost is submitted again
                // each LateUpdate, using the ghost material on submesh 0 with shadows and light
                // probes off.
                for (int i = 0; i < ghost.buildPart.MeshMaterialCount; i++)
                {
                    Mesh mesh = ghost.buildPart.GetMesh(i);
                    if (mesh != null)
                        Graphics.DrawMesh(mesh, ghost.localToWorld, ghostMaterial, 0, null, 0, null, ShadowCastingMode.Off, false);
                }
            }
        }
    }
}
