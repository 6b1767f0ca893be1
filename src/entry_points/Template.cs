/*
 * ScriptableObject asset, created from the editor's asset menu, that holds one template's data in
 * serializable fields and nested serializable classes. Most members are plain data.
 * EnsureAudioGroups sizes audioGroups to one entry per AudioGroupEnum value, and GetAudioGroup
 * reads an entry by enum value. AnimationCount and AudioGroupCount are computed once from the
 * number of enum values.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace LORRIVEX
{
    /// <summary>
    /// Describes one kind of creature or item: its meshes and LODs, the baked animation texture,
    /// animations and play graph, motion sets, blendshapes, sounds and gameplay defaults.
    /// </summary>
    [CreateAssetMenu(fileName = "New Template", menuName = "LORRIVEX/Template", order = 0)]
    public class Template : ScriptableObject
    {
        /// <summary>
        /// Both counts are taken once, at type initialization, from the enums' declared values.
        /// </summary>
        public static readonly int AnimationCount = Enum.GetValues(typeof(AnimationEnum)).Length;
        public static readonly int AudioGroupCount = Enum.GetValues(typeof(AudioGroupEnum)).Length;

        [Serializable]
        public class TemplateMesh
        {
            public Mesh mesh;
            // Camera distance up to which this LOD is used.
            public float distance = 10f;
            public bool highQualityAnimations = true;
            public int blendshapeVertexCount;
        }

        [Serializable]
        public class AnimationEvent
        {
            public string name;
            // Frame relative to the animation start; negative disables the event.
            public int localTriggerFrame = -1;
        }

        [Serializable]
        public class AnimationInfo
        {
            public string name;
            public int start;
            public int end;
            public bool allowLookTarget = true;
            public bool allowMovement;
            public AnimationEvent[] animationEvents = Array.Empty<AnimationEvent>();
        }

        [Serializable]
        public class BlendshapeSet
        {
            public string[] blendshapeNames = Array.Empty<string>();
        }

        [Serializable]
        public class MotionSet
        {
            public string idleAnimationName;
            public string walkAnimationName;
            public string runAnimationName;
        }

        [Serializable]
        public class PlayNode
        {
            public int animationIndex;
            // Indices into playGraph that may follow this node (at most 4).
            public int[] nextNodes = Array.Empty<int>();
        }

        [Serializable]
        public class SpawnGroup
        {
            /// <summary>
            /// LORRIVEXUtilities.CreateTemplateSpawnGroups spawns count instances at random offsets
            /// within radius on the horizontal plane. It skips an entry with a null template, a
            /// template the world has no index for, or a count of zero or less.
            /// </summary>
            public Template template;
            public int count = 1;
            public float radius = 0.5f;
        }

        [Header("Gameplay")]
        public Faction faction = Faction.PASSIVE;
        /// <summary>
        /// The default 15 is the largest value the 4-bit health field of LORRIVEXInstanceInfo can
        /// hold.
        /// </summary>
        public byte startHealth = 15;
        public bool isItem;
        public bool chunkCullable = true;
        // Spawned where an instance of this template dies.
        public SpawnGroup[] spawnGroups = Array.Empty<SpawnGroup>();

        [Header("Rendering")]
        public Material material;
        public Texture2D texture;
        public List<TemplateMesh> templateMeshes = new List<TemplateMesh>();
        public float minOcclusionDistance = 5f;

        [Header("Animation")]
        public int boneCount;
        public int frameCount;
        public AnimationInfo[] animations = Array.Empty<AnimationInfo>();
        // Animation name per AnimationEnum value.
        public string[] animationsByType = Array.Empty<string>();
        // The first idleAnimationCount animations are idles.
        public int idleAnimationCount = 1;
        public MotionSet[] motionSets = Array.Empty<MotionSet>();
        public PlayNode[] playGraph = Array.Empty<PlayNode>();
        public float minWalkSpeed = 0.1f;
        public float minRunSpeed = 2f;

        [Header("Look target")]
        public int lookAtBoneIndex = -1;
        public int lookAtBoneChildBoneEndIndex = -1;
        public Vector3 lookAtBoneBindPos;
        public float lookTargetLerpSpeed = 5f;
        public float lookTargetStateChangeSpeed = 2f;

        [Header("Blendshapes")]
        public BlendshapeSet[] blendshapeSets = Array.Empty<BlendshapeSet>();
        public string blendshapePhonemeA;
        public string blendshapePhonemeE;
        public string blendshapePhonemeO;

        [Header("Audio")]
        // Indexed by AudioGroupEnum.
        public AudioGroup[] audioGroups = Array.Empty<AudioGroup>();
        public AudioGroup pickupAudioGroup;
        public AudioGroup throwAudioGroup;

        public void EnsureAudioGroups()
        {
            // A null array is replaced by one full of null entries. For an array of the wrong
            // length, Array.Resize keeps the entries up to the shorter length, fills new slots
            // with null and drops any extra entries.
            if (audioGroups == null)
                audioGroups = new AudioGroup[AudioGroupCount];
            else if (audioGroups.Length != AudioGroupCount)
                Array.Resize(ref audioGroups, AudioGroupCount);
        }

        public AudioGroup GetAudioGroup(AudioGroupEnum audioGroup)
        {
            // Out-of-range values return null instead of throwing: enum value 2 read from a
            // 2-element array gives null.
            int index = (int)audioGroup;
            return audioGroups != null && index >= 0 && index < audioGroups.Length ? audioGroups[index] : null;
        }
    }
}
