/*
 * Holds the settings for one kind of instanced mesh as an editor-created asset: LOD entries,
 * culling and occlusion distances, distribution, scale ranges, collision capsules and loot to
 * spawn when chopped. InstanceLOD and RigidItemSpawn are serializable so their arrays can be
 * edited inline on the asset. Whenever the asset is edited, OnValidate asks every
 * HeightfieldMeshes object in the loaded scenes to regenerate for this definition.
 */
using System;
using UnityEngine;
using UnityEngine.Serialization;

namespace LORRIVEX
{
    /// <summary>
    /// One LOD band: the mesh and material to draw, whether depth occlusion and shadows apply, and
    /// the distance limit that goes with the band.
    /// </summary>
    [Serializable]
    public class InstanceLOD
    {
        public Mesh mesh;
        public Material material;
        public bool enableDepthOcclusion, renderShadows;
        public float maxDistance = 30f;
    }

    /// <summary>
    /// Entry in onChopped: a prefab plus a position offset and an Euler rotation offset.
    /// </summary>
    [Serializable]
    public class RigidItemSpawn
    {
        public GameObject prefab;
        public Vector3 posOffset;
        public Vector3 eulerOffset;
    }
    [CreateAssetMenu(fileName = "HeightfieldMesh", menuName = "LORRIVEX/Heightfield Mesh")]
    public class HeightfieldMesh : ScriptableObject
    {
        [Tooltip("Camera frustum offset used by the near-cull expansion. Applied per mesh.")]
        public float frustumCullOffset;

        [Header("Orientation & Scale")]
        [Range(0f, 1f)]
        public float orientToGround;

        [Header("Chunk System")]
        [Tooltip("When true, this mesh is driven by the large (distant-view) chunk listener instead of the small one.")]
        public bool useDistantChunks;

        [Header("Collisions")]
        [Tooltip("Enable dense environment collision capsules for LORRIVEX instances. Requires gridSize == chunk listener chunkSize (default: 16) so each grid cell is exactly 1 world unit.")]
        public bool collisions;

        /// <summary>
        /// Unity calls this in the editor when the asset loads or a field changes in the Inspector.
        /// Inactive objects are included so disabled ones also regenerate, and with no sorting the
        /// order of the RegenerateForDef calls is unspecified.
        /// </summary>
        void OnValidate()
        {
            foreach (var inst in UnityEngine.Object.FindObjectsByType<HeightfieldMeshes>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                inst.RegenerateForDef(this);
        }
        [Header("LODs")]
        public InstanceLOD[] lods = new InstanceLOD[] { new InstanceLOD { maxDistance = 30 }, new InstanceLOD { maxDistance = 80 } };

        [Header("Frustum Cull")]
        [Tooltip("Minimum camera distance before frustum culling is allowed. Uses XZ squared distance only.")]
        public float minFrustumCullDistance = 1f;

        [Header("Depth Occlusion")]
        [Tooltip("Minimum camera distance before depth occlusion is allowed. Uses XZ squared distance only.")]
        public float minOcclusionDistance = 5f;
        public float occlusionHeightOffset = 0.25f;

        [Header("Distribution")]
        [Range(0f, 1f)] public float density = 0.5f;
        [Range(0f, 1f)] public float randomness = 1f;
        [Range(1, 64)] public int gridSize = 16;

        [Tooltip("Per-axis scale minimum. Packed to 10 bits; valid range 0.1–2.0.")]
        public Vector3 scaleMin = Vector3.one;
        [Tooltip("Per-axis scale maximum. Packed to 10 bits; valid range 0.1–2.0.")]
        public Vector3 scaleMax = Vector3.one;

        [Tooltip("Fraction of 1-unit world cells that spawn a collision capsule.")]
        [Range(0f, 1f)] public float collisionDensity = .5f;
        [Tooltip("Random XZ offset within each cell, further bounded so capsules cannot overlap into adjacent cells.")]
        [Range(0f, 1f)] public float collisionRandomness = .5f;
        [Tooltip("Capsule radius (max 0.5 prevents cross-cell overlap). OrientToGround is forced to 0 (upright) for collision meshes.")]
        [Range(0.1f, 0.5f)] public float collisionRadius = 0.3f;
        [Tooltip("Full height of the collision capsule from base to tip.")]
        public float collisionHeight = 2f;

        [Header("Chop Loot")]
        public RigidItemSpawn[] onChopped = Array.Empty<RigidItemSpawn>();

    }
}
