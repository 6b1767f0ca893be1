/*
 * Keeps a GPU-resident, template-sorted table of instances, addressed by stable handles. The table
 * holds matrices, velocities, per-instance info and ground times, and the code drives repulsion,
 * LOD selection and instanced drawing over it. Creates and deletes by handle are only queued, and
 * Update flushes them once per frame: either by appending rows in place, or by compacting every
 * buffer into a new layout through an old-to-new index table. Two maps (stable index to physical
 * row, and physical row to handle) plus each template entry's startIndex/count range are the state
 * that every lookup, flag command and render pass depends on. Rendering runs a per-camera LOD
 * prepass whose counts return asynchronously and are swapped in per template once complete. The
 * same state is written to, and rebuilt from, a binary world-save section.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.RenderGraphModule;

namespace LORRIVEX
{

    /// <summary>
    /// With a strongly negative execution order, Unity runs this component's Awake and Update ahead
    /// of scripts left at the default order, so queued structural changes are flushed before
    /// default-order behaviours use handles or buffers in the same frame.
    /// </summary>
    [DefaultExecutionOrder(-10000)]
    public class LORRIVEX : MonoBehaviour, IWorldSerializationParticipant
    {
        /// <summary>
        /// Section key under which RegisterWorldSerialization files the core save data.
        /// </summary>
        private const string WorldSerializationSectionId = "lorrivex.core";
        /// <summary>
        /// Describes one flush of queued inserts and deletes. One instance is reused and passed to
        /// World.bufferRelayoutUtil.RaiseRelayout so that dependents can patch their own
        /// per-instance data. In the in-place append path, reallocated is false and indexOffsets is
        /// null; in the compaction path, it carries the old-to-new row table.
        /// </summary>
        public sealed class StructuralDelta
        {
            public bool reallocated;
            public int oldInstanceCount;
            public int newInstanceCount;
            public int newCapacity;
            // Non-null when reallocated == true. Indexed by PRE-delete index;
            // value is NEW index or -1 if deleted. Valid until the next structural flush.
            public ComputeBuffer indexOffsets;

            // Template ranges of newly inserted instances.
            // Bindings using these ranges need repatching.
            // Contains LORRIVEXTemplateModifiedRange with AFTER-delete/insert index.
            public readonly List<LORRIVEXTemplateModifiedRange> newRanges = new List<LORRIVEXTemplateModifiedRange>();

            /// <summary>
            /// Refills the reused delta for a new flush and empties newRanges, so ranges from an
            /// earlier flush are never carried into the next one.
            /// </summary>
            public void Reset(bool reallocated, int oldCount, int newCount, int capacity, ComputeBuffer offsets)
            {
                this.reallocated = reallocated;
                this.oldInstanceCount = oldCount;
                this.newInstanceCount = newCount;
                this.newCapacity = capacity;
                this.indexOffsets = offsets;
                this.newRanges.Clear();
            }
        }

        /// <summary>
        /// Values are bit positions, not masks: callers shift 1u by them, so Movement becomes 2,
        /// Collision 4 and RigidPush 8, and bit 0 is never set by this code.
        /// </summary>
        public enum InstanceFlags
        {
            Movement = 1, // bit 1
            Collision = 2, // bit 2
            RigidPush = 3 // bit 3
        }

        /// <summary>
        /// One queued flag update per handle: dirty holds the flag bits to write and values holds
        /// their new states; merged by SetInstanceFlag and packed by FlushPendingFlagCommands.
        /// </summary>
        private struct PendingFlagCommand
        {
            public Handle handle;
            public uint dirty;
            public uint values;
        }

        /// <summary>
        /// Flow-field byte written into instance info for newly spawned and reloaded instances.
        /// </summary>
        public const int nullFlowFieldIndex = 255;

        public const float ORIGIN_SAMPLE_Y_PADDING = 0.1f;
        public const float ORIGIN_SAMPLE_HORIZ_PADDING = 0.1f;

        [SerializeField] private ComputeShader lodPrepassComputeShader;
        [Header("Repulsion")]
        [SerializeField] private ComputeShader repulsionComputeShader;
        [Header("Navigation")]
        [SerializeField] private LORRIVEXApplyNavigationBehavior applyNavigationBehavior;
        [Header("Utility")]
        [SerializeField] private ComputeShader setInstanceFlagsShader;
        [SerializeField] private Template ghostDummyTemplate;

        [Header("Bunching")]
        [SerializeField] private LORRIVEXBuncher buncher;

        /// <summary>
        /// Per-instance GPU buffers that share one capacity and one physical row layout; a
        /// compaction replaces all four together, and BindConstantShaderData then rebinds them
        /// everywhere.
        /// </summary>
        private ComputeBuffer instanceMatricesBuffer;
        private ComputeBuffer velocityBuffer;
        private ComputeBuffer instanceInfoBuffer;
        private ComputeBuffer lastTimeOnGroundBuffer;
        /// <summary>
        /// Spatial grid for the repulsion kernels, created once on first bind with fixed sizes
        /// independent of the instance count.
        /// </summary>
        private ComputeBuffer gridCellCounts;
        private ComputeBuffer gridParticleIndices;

        [Header("Rendering")]
        [SerializeField] private List<LORRIVEXTemplateEntry> templates = new List<LORRIVEXTemplateEntry>();
        [SerializeField] private float frustumCullRadiusOffset = 1f;
        [SerializeField] private float repulsionRange = 2f;
        [SerializeField] private float repulsionStrength = 80f;
        
        /// <summary>
        /// Old-to-new physical index table uploaded during compaction and shared through
        /// StructuralDelta; a new one is allocated on each compaction, and the previous one is
        /// released through the relayout utility when present.
        /// </summary>
        private ComputeBuffer _indexOffsetsBuffer;
        private ComputeBuffer _flagCmdsBuffer;
        /// <summary>
        /// CPU staging for _indexOffsetsBuffer; it only grows.
        /// </summary>
        private int[] _indexOffsetsScratch = Array.Empty<int>();
        private readonly StructuralDelta _structuralDelta = new StructuralDelta();
        /// <summary>
        /// Runs of deleted rows collected per template during compaction, in old physical indices;
        /// they are later turned into deletion events.
        /// </summary>
        private readonly List<LORRIVEXTemplateModifiedRange> _deletedRangesScratch = new List<LORRIVEXTemplateModifiedRange>();

        /// <summary>
        /// Deletion events wait here and are raised by FlushDeletedNotifications, so listeners run
        /// outside the structural flush.
        /// </summary>
        private readonly List<DeletedNotification> _deletedNotifications = new List<DeletedNotification>();
        private readonly List<PendingFlagCommand> _pendingFlagCmds = new List<PendingFlagCommand>();
        /// <summary>
        /// Maps a handle to its slot in _pendingFlagCmds, so repeated flag changes for one handle
        /// merge into a single command.
        /// </summary>
        private readonly Dictionary<Handle, int> _pendingFlagMap = new Dictionary<Handle, int>();
        /// <summary>
        /// Kernel indices stay -1 until InitializeStaticVariables finds them; -1 makes the flag and
        /// matrix paths return early.
        /// </summary>
        private int _setInstanceFlagsKernel = -1;
        private int _setInstanceMatrixKernel = -1;
        /// <summary>
        /// CPU copy of the core state in physical order: index i of every array belongs to the
        /// instance at physical row i.
        /// </summary>
        private sealed class CoreWorldSnapshot
        {
            public ushort nextStableIndex;
            public bool stableIndexWrapped;
            public int templateCount;
            public int[] templateIndices;
            public Handle[] handles;
            public Matrix4x4[] matrices;
            public Vector3[] velocities;
            public byte[] hungers;
            public byte[] healths;
        }

        /// <summary>
        /// Position of ghostDummyTemplate in templates, or -1 when no ghost template is assigned.
        /// </summary>
        private int _ghostTemplateIndex = -1;
        /// <summary>
        /// Set in OnEnable and cleared in OnDisable or OnDestroy by the component that owns it.
        /// </summary>
        public static LORRIVEX ActiveInstance { get; private set; }
        /// <summary>
        /// Builds a table with one slot per possible ushort stable index, with every slot marked
        /// unmapped.
        /// </summary>
        private static ushort[] CreateHandleTable()
        {
            ushort[] table = new ushort[ushort.MaxValue + 1];
            Array.Fill(table, Handle.INVALID_INDEX);
            return table;
        }

        /// <summary>
        /// Maps stable index to physical row. INVALID_INDEX marks handles with no row, including
        /// handles whose insert is still queued.
        /// </summary>
        private readonly ushort[] _handleToPhysical = CreateHandleTable();

        /// <summary>
        /// Maps physical row to handle. It grows in powers of two to at least the instance count,
        /// and rows at or beyond instanceCount may hold stale or default entries.
        /// </summary>
        private Handle[] _physicalToHandle = new Handle[0]; // Dense physical -> stable handle
        /// <summary>
        /// Handles queued for deletion keep their physical row until the next flush, but
        /// ResolveHandle and IsHandleValid already treat them as gone.
        /// </summary>
        private readonly HashSet<Handle> _pendingDeletes = new HashSet<Handle>();

        /// <summary>
        /// Deletion reason per queued handle, read when deletion events are built after compaction.
        /// </summary>
        private readonly Dictionary<Handle, DeletionReason> _pendingDeleteReasons =
            new Dictionary<Handle, DeletionReason>();
        /// <summary>
        /// Starts true so the first refresh builds runtime materials regardless of the hash.
        /// </summary>
        private bool _templateLayoutDirty = true;
        private int _templateLayoutHash;

        private struct DeletedNotification
        {
            public Handle handle;
            public DeletionReason reason;
        }

        public event Action<Handle, DeletionReason> onHandleDeleted;
        public event Action onLORRIVEXInstanceLayoutChanged;
        public event Action onLORRIVEXInstanceCountChanged;
        public event Action OnTemplateEntriesLayourChanged;
        public event Action onBeforeRepulsionApplied;
        public event Action onAfterRepulsionApplied;

        public int instanceCount { get { return _instanceCount; } }

        /// <summary>
        /// Random offset of up to ±0.1 horizontally and 0 to 0.1 upward, taken from the padding
        /// constants; each read produces a new value.
        /// </summary>
        public Vector3 sampleJitter => new Vector3(
            UnityEngine.Random.Range(-ORIGIN_SAMPLE_HORIZ_PADDING, ORIGIN_SAMPLE_HORIZ_PADDING),
            UnityEngine.Random.Range(0f, ORIGIN_SAMPLE_Y_PADDING),
            UnityEngine.Random.Range(-ORIGIN_SAMPLE_HORIZ_PADDING, ORIGIN_SAMPLE_HORIZ_PADDING)
        );

        /// <summary>
        /// Row capacity of the per-instance buffers, read from the matrices buffer; it is 0 before
        /// any allocation, which sends the first insert down the reallocation path.
        /// </summary>
        private int bufferCapacity
        {
            get { return instanceMatricesBuffer == null ? 0 : instanceMatricesBuffer.count; }
        }

        public ComputeBuffer GetInstanceMatricesBuffer() => instanceMatricesBuffer;
        public ComputeBuffer GetInstanceVelocityBuffer() => velocityBuffer;
        public ComputeBuffer GetInstanceInfoBuffer() => instanceInfoBuffer;
        public ComputeBuffer GetLastTimeOnGroundBuffer() => lastTimeOnGroundBuffer;
        public ComputeBuffer GetGridCellCountsBuffer() => gridCellCounts;
        public ComputeBuffer GetGridParticleIndicesBuffer() => gridParticleIndices;

        /// <summary>
        /// Returns the live list; entry ranges in it change on every structural flush.
        /// </summary>
        public IReadOnlyList<LORRIVEXTemplateEntry> GetTemplateEntries()
        {
            return templates;
        }

        public int ghostTemplateIndex => _ghostTemplateIndex;

        public static float maxAirNavTime => 0.06f;
        public static float maxGraceSteepTime => 0.1f;

        /// <summary>
        /// Raw lookup that, unlike ResolveHandle, ignores queued deletes.
        /// </summary>
        public ushort HandleToPhysical(Handle handle)
        {
            if (handle.stableIndex >= _handleToPhysical.Length)
                return Handle.INVALID_INDEX; // Out of range.
            return _handleToPhysical[handle.stableIndex];
        }

        /// <summary>
        /// Maps a handle to its current physical row. It returns INVALID_INDEX for a null handle, a
        /// handle queued for deletion, or one whose insert has not been flushed yet. Rows move at
        /// each structural flush, so a result is only good until the next one.
        /// </summary>
        public ushort ResolveHandle(Handle handle)
        {
            if (handle.isNull)
                return Handle.INVALID_INDEX;

            if (_pendingDeletes.Contains(handle))
                return Handle.INVALID_INDEX;

            return _handleToPhysical[handle.stableIndex];
        }

        /// <summary>
        /// Resolves element by element; the output keeps the input's order and length, with
        /// INVALID_INDEX for each entry that does not resolve.
        /// </summary>
        public ushort[] ResolveHandles(Handle[] handles)
        {
            var resolved = new ushort[handles.Length];
            for (int i = 0; i < handles.Length; i++)
                resolved[i] = ResolveHandle(handles[i]);
            return resolved;
        }

        /// <summary>
        /// True only for a non-null handle that has a physical row and no queued delete; a freshly
        /// created handle stays false until the next Update flush.
        /// </summary>
        public bool IsHandleValid(Handle handle)
        {
            return !_pendingDeletes.Contains(handle)
                   && !handle.isNull
                   && _handleToPhysical[handle.stableIndex] != Handle.INVALID_INDEX;
        }

        /// <summary>
        /// Reverse lookup that returns Handle.Null for rows past the map and for handles that are
        /// queued for deletion or unmapped.
        /// </summary>
        public Handle GetHandle(ushort physicalIndex)
        {
            if (physicalIndex >= _physicalToHandle.Length)
                return Handle.Null;

            var handle = _physicalToHandle[physicalIndex];
            return IsHandleValid(handle) ? handle : Handle.Null;
        }

        /// <summary>
        /// Walks live rows, counting down a random startIndex and skipping rows queued for
        /// deletion. With count 5, startIndex 3 and row 1 queued, rows 0, 2 and 3 count down and
        /// row 4 is returned. If fewer live rows remain than needed, the second loop returns the
        /// first live one.
        /// </summary>
        public Handle GetRandomHandle()
        {
            int count = instanceCount;
            if (count == 0) return Handle.Null;
            int startIndex = UnityEngine.Random.Range(0, count);
            // Pick the startIndex-th live handle.
            for (int i = 0; i < count; i++)
            {
                Handle handle = _physicalToHandle[i];
                if (_pendingDeletes.Contains(handle)) continue;
                if (startIndex-- <= 0) return handle;
            }
            // Fallback: first live handle.
            for (int i = 0; i < count; i++)
            {
                Handle handle = _physicalToHandle[i];
                if (_pendingDeletes.Contains(handle)) continue;
                return handle;
            }
            return Handle.Null;
        }

        /// <summary>
        /// Raises both layout events; called after compaction, load and clear, when physical rows
        /// may have moved.
        /// </summary>
        private void NotifyInstanceHandlesChanged()
        {
            onLORRIVEXInstanceLayoutChanged?.Invoke();
            OnTemplateEntriesLayourChanged?.Invoke();
        }

        private void NotifyLORRIVEXCountChanged()
        {
            onLORRIVEXInstanceCountChanged?.Invoke();
        }

        /// <summary>
        /// Forces a material rebuild even when the template list hash is unchanged.
        /// </summary>
        public void NotifyTemplateLayoutChanged()
        {
            RefreshTemplateLayoutIfNeeded(force: true);
        }

        /// <summary>
        /// Rebuilds runtime materials when forced, when marked dirty, or when the template list
        /// hash differs from the stored one, then raises OnTemplateEntriesLayourChanged after the
        /// animation manager re-targets materials.
        /// </summary>
        private void RefreshTemplateLayoutIfNeeded(bool force = false)
        {
            int newHash = ComputeTemplateLayoutHash();
            if (!force && !_templateLayoutDirty && newHash == _templateLayoutHash)
                return;

            _templateLayoutDirty = false;
            _templateLayoutHash = newHash;
            ApplyTemplateMaterialSettings();
            World.lorrivexAnimationManager?.SetTargetMaterials(); // May have modified target materials.
            OnTemplateEntriesLayourChanged?.Invoke();
        }

        /// <summary>
        /// Order-sensitive hash over the template count and each template's instance ID (0 for
        /// empty slots). For two templates with IDs a and b it is ((17*31 + 2)*31 + a)*31 + b,
        /// wrapping on overflow. Swapping, adding, removing or replacing a template changes it;
        /// edits inside a template asset do not.
        /// </summary>
        private int ComputeTemplateLayoutHash()
        {
            unchecked
            {
                int hash = 17;
                hash = hash * 31 + templates.Count;
                for (int i = 0; i < templates.Count; i++)
                {
                    Template template = templates[i].template;
                    hash = hash * 31 + (template != null ? template.GetInstanceID() : 0);
                }
                return hash;
            }
        }

        /// <summary>
        /// Recreates one runtime material per template mesh (LOD level) as a copy of the template's
        /// material, so runtimeMaterials[lod] lines up with templateMeshes[lod]. A null entry is
        /// still added when the template has no material, which keeps that alignment, and
        /// RenderLODs skips it.
        /// </summary>
        private void ApplyTemplateMaterialSettings()
        {
            for (int i = 0; i < templates.Count; i++)
            {
                LORRIVEXTemplateEntry templateEntry = templates[i];
                Template template = templateEntry.template;

                // ALWAYS release the prior runtime materials, unconditionally, either in
                // recompile or new material paths, to avoid leaks.)
                templateEntry.ReleaseRuntimeMaterials();

                if (template == null)
                    continue;
                
                if (template.templateMeshes == null)
                    continue;

                for (int j = 0; j < template.templateMeshes.Count; j++)
                {
                    Template.TemplateMesh meshSettings = template.templateMeshes[j];
                    Material runtimeMaterial = template.material != null ? new Material(template.material) : null;
                    templateEntry.runtimeMaterials.Add(runtimeMaterial);

                    if (runtimeMaterial == null)
                        continue;

                    // Each copy gets instancing, the instancing keyword and the current matrices
                    // buffer; the two optional keywords follow the mesh's highQualityAnimations
                    // flag and blendshape vertex count.
                    runtimeMaterial.enableInstancing = true;
                    runtimeMaterial.EnableKeyword("_LORRIVEX_INSTANCING");
                    if (instanceMatricesBuffer != null)
                        runtimeMaterial.SetBuffer(Constants.lorrivexInstanceMatricesID, instanceMatricesBuffer);
                    if (meshSettings != null && meshSettings.highQualityAnimations)
                    {
                        runtimeMaterial.EnableKeyword("_LORRIVEX_ANIMATION_TRANSITION");
                    }
                    else
                    {
                        runtimeMaterial.DisableKeyword("_LORRIVEX_ANIMATION_TRANSITION");
                    }

                    if (meshSettings != null && meshSettings.blendshapeVertexCount > 0)
                    {
                        runtimeMaterial.EnableKeyword("_LORRIVEX_BLENDSHAPES");
                    }
                    else
                    {
                        runtimeMaterial.DisableKeyword("_LORRIVEX_BLENDSHAPES");
                    }
                }
            }
        }

        /// <summary>
        /// Grows each template's LOD buffers to the given row capacity, with one set per template
        /// mesh, or a single set for a template without meshes; a non-positive capacity does
        /// nothing.
        /// </summary>
        private void EnsureTemplateLODBuffersCapacity(int capacity)
        {
            if (capacity <= 0)
                return;

            for (int i = 0; i < templates.Count; i++)
            {
                Template template = templates[i].template;
                int lodCount = (template != null && template.templateMeshes != null)
                    ? template.templateMeshes.Count
                    : 1;

                templates[i].EnsureLODBuffersCapacity(capacity, lodCount);
            }
        }

        /// <summary>
        /// Publishes the handle's current physical row globally; the value goes stale once a
        /// structural flush moves rows, and a null or queued-for-deletion handle publishes
        /// INVALID_INDEX.
        /// </summary>
        public void SetActiveHideHandle(Handle handle)
        {
            Shader.SetGlobalInt(Constants.activeHideHandleID, ResolveHandle(handle));
        }

        /// <summary>
        /// Rebinds every per-instance buffer to the repulsion, LOD, animation, utility and material
        /// consumers. It must run after each reallocation because the buffers become new objects;
        /// on first call it also creates the repulsion grid and finds kernel indices.
        /// </summary>
        private void BindConstantShaderData()
        {
            if (gridCellCounts == null)
            {
                InitializeStaticVariables();
            }

            RefreshTemplateLayoutIfNeeded();
            if (repulsionComputeShader != null)
            {
                repulsionComputeShader.SetFloat(Constants.repulsionRangeID, repulsionRange);
                repulsionComputeShader.SetFloat(Constants.repulsionStrengthID, repulsionStrength);
                repulsionComputeShader.SetBuffer(clearKernel, Constants.gridCellCountsID, gridCellCounts);
                repulsionComputeShader.SetBuffer(insertKernel, Constants.lorrivexInstanceMatricesID, instanceMatricesBuffer);
                repulsionComputeShader.SetBuffer(insertKernel, Constants.gridCellCountsID, gridCellCounts);
                repulsionComputeShader.SetBuffer(insertKernel, Constants.gridParticleIndicesID, gridParticleIndices);
                repulsionComputeShader.SetBuffer(applyKernel, Constants.lorrivexInstanceMatricesID, instanceMatricesBuffer);
                repulsionComputeShader.SetBuffer(applyKernel, Constants.gridCellCountsID, gridCellCounts);
                repulsionComputeShader.SetBuffer(applyKernel, Constants.gridParticleIndicesID, gridParticleIndices);
                repulsionComputeShader.SetBuffer(applyKernel, Constants.lorrivexInstanceVelocitiesID, velocityBuffer);
            }

            World.lorrivexAnimationManager?.BindShaderData(instanceMatricesBuffer, velocityBuffer, lastTimeOnGroundBuffer);

            if (lodPrepassComputeShader != null)
            {
                lodPrepassComputeShader.SetBuffer(_appendLODKernel, Constants.lorrivexInstanceMatricesID, instanceMatricesBuffer);
            }

            World.lorrivexUtilities?.BindShaderData(instanceInfoBuffer);

            for (int i = 0; i < templates.Count; i++)
            {
                LORRIVEXTemplateEntry templateEntry = templates[i];
                for (int j = 0; j < templateEntry.runtimeMaterials.Count; j++)
                {
                    Material runtimeMaterial = templateEntry.runtimeMaterials[j];
                    if (runtimeMaterial != null)
                        runtimeMaterial.SetBuffer(Constants.lorrivexInstanceMatricesID, instanceMatricesBuffer);
                }
            }
        }

        private int clearKernel = -1;
        private int insertKernel = -1;
        private int applyKernel = -1;
        private int _appendLODKernel = -1;

        /// <summary>
        /// Instance cap per DrawMeshInstancedProcedural call in RenderLODBatches.
        /// </summary>
        private const int maxInstancesPerBatch = 500;
        /// <summary>
        /// Cell count of the repulsion grid; the clear dispatch uses 4096 / 256 = 16 thread groups.
        /// </summary>
        private const int REPULSION_GRID_SIZE = 4096;
        /// <summary>
        /// Particle slots per grid cell, so gridParticleIndices holds 4096 * 16 = 65536 entries.
        /// </summary>
        private const int REPULSION_MAX_PER_CELL = 16;
        /// <summary>
        /// Smallest size for the instance buffers, the index-offset table and the handle map; sizes
        /// round up with NextPowerOfTwo, so 5 rows get 16 and 100 rows get 128.
        /// </summary>
        private const int minBufferCapacity = 16;
        /// <summary>
        /// Byte stride of one element in instanceInfoBuffer, used for allocation and for GPU
        /// relayout.
        /// </summary>
        private const int instanceInfoStride = 16;
        
        private int _instanceCount;

        /// <summary>
        /// Creates the repulsion grid buffers and finds kernel indices for each compute shader that
        /// is assigned; kernels of unassigned shaders stay -1.
        /// </summary>
        private void InitializeStaticVariables()
        {
            gridCellCounts = new ComputeBuffer(REPULSION_GRID_SIZE, sizeof(uint));
            gridParticleIndices = new ComputeBuffer(REPULSION_GRID_SIZE * REPULSION_MAX_PER_CELL, sizeof(uint));
            if (repulsionComputeShader != null)
            {
                clearKernel = repulsionComputeShader.FindKernel("ClearGrid");
                insertKernel = repulsionComputeShader.FindKernel("InsertParticles");
                applyKernel = repulsionComputeShader.FindKernel("ApplyRepulsion");
            }
            if (lodPrepassComputeShader != null)
            {
                _appendLODKernel = lodPrepassComputeShader.FindKernel("AppendLOD");
            }
            if (setInstanceFlagsShader != null)
            {
                _setInstanceFlagsKernel = setInstanceFlagsShader.FindKernel("SetInstanceFlags");
                _setInstanceMatrixKernel = setInstanceFlagsShader.FindKernel("SetInstanceMatrix");
            }

            RefreshTemplateLayoutIfNeeded(force: false);
        }

        /// <summary>
        /// Registers the ghost template before any flush sizes template ranges, and sets global
        /// shader state to no possessed index and no hidden handle.
        /// </summary>
        private void Awake()
        {
            EnsureGhostTemplateRegistered();
            Shader.SetGlobalInt(Constants.possessedIndexID, -1); // No authority.
            Shader.SetGlobalInt(Constants.activeHideHandleID, Handle.INVALID_INDEX);
        }

        /// <summary>
        /// Hooks save and load into the world serializer at order 100; a null serializer is
        /// ignored.
        /// </summary>
        public void RegisterWorldSerialization(WorldSerializer serializer)
        {
            if (serializer == null)
            {
                return;
            }

            serializer.Register(
                WorldSerializationSectionId,
                this,
                order: 100,
                save: SaveWorldSerialization,
                load: LoadWorldSerialization);
        }

        /// <summary>
        /// Coroutine that gathers the core state. Template index and handle per physical row come
        /// from the CPU maps; matrices, velocities, hunger and health come from three async GPU
        /// readbacks. It yields each frame until all three completion callbacks have run, rethrows
        /// the last readback error, then writes the section.
        /// </summary>
        private System.Collections.IEnumerator SaveWorldSerialization(MemoryStream stream)
        {
            if (stream == null || !stream.CanWrite)
            {
                throw new ArgumentException("A writable stream is required.", nameof(stream));
            }

            // Takes the current count; creates and deletes still queued are not part of the
            // snapshot.
            int count = instanceCount;
            var snapshot = new CoreWorldSnapshot
            {
                nextStableIndex = _nextStableIndex,
                stableIndexWrapped = _stableIndexWrapped,
                templateCount = templates.Count,
                templateIndices = new int[count],
                handles = new Handle[count],
                matrices = new Matrix4x4[count],
                velocities = new Vector3[count],
                hungers = new byte[count],
                healths = new byte[count],
            };

            for (int i = 0; i < count; i++)
            {
                snapshot.templateIndices[i] = GetTemplateIndexFromPhysical((ushort)i);
                snapshot.handles[i] = _physicalToHandle[i];
            }

            if (count > 0)
            {
                if (instanceMatricesBuffer == null || velocityBuffer == null || instanceInfoBuffer == null)
                {
                    throw new InvalidOperationException("LORRIVEX core buffers are not initialized.");
                }

                // Counts outstanding readbacks; each completion callback decrements it once.
                int pending = 3;
                Exception readbackError = null;

                Tools.RequestBufferReadback<Matrix4x4>(
                    instanceMatricesBuffer,
                    count * System.Runtime.InteropServices.Marshal.SizeOf<Matrix4x4>(),
                    data => snapshot.matrices = data,
                    () => pending--,
                    error => readbackError = error,
                    "LORRIVEX core buffer readback failed.");

                Tools.RequestBufferReadback<Vector3>(
                    velocityBuffer,
                    count * System.Runtime.InteropServices.Marshal.SizeOf<Vector3>(),
                    data => snapshot.velocities = data,
                    () => pending--,
                    error => readbackError = error,
                    "LORRIVEX core buffer readback failed.");

                // Only hunger and health are kept from instance info; faction and flow field are
                // rebuilt from defaults on load.
                Tools.RequestBufferReadback<LORRIVEXInstanceInfo>(
                    instanceInfoBuffer,
                    count * System.Runtime.InteropServices.Marshal.SizeOf<LORRIVEXInstanceInfo>(),
                    data =>
                    {
                        for (int i = 0; i < count; i++)
                        {
                            snapshot.hungers[i] = data[i].hunger;
                            snapshot.healths[i] = data[i].health;
                        }
                    },
                    () => pending--,
                    error => readbackError = error,
                    "LORRIVEX core buffer readback failed.");

                while (pending > 0)
                {
                    yield return null;
                }

                if (readbackError != null)
                {
                    throw readbackError;
                }
            }

            WriteCoreSnapshot(stream, snapshot);
        }

        /// <summary>
        /// Parses and validates the whole section before touching live state, so a malformed stream
        /// throws without changing any instance.
        /// </summary>
        private System.Collections.IEnumerator LoadWorldSerialization(MemoryStream stream)
        {
            CoreWorldSnapshot snapshot = ReadCoreSnapshot(stream);
            ApplyCoreSnapshot(snapshot);
            yield break;
        }

        /// <summary>
        /// Layout: magic, next stable index (ushort), wrapped flag, instance count, template count,
        /// then per instance its stable index, template index, matrix, velocity, hunger byte and
        /// health byte, in physical order.
        /// </summary>
        private static void WriteCoreSnapshot(Stream stream, CoreWorldSnapshot snapshot)
        {
            using (var writer = new BinaryWriter(stream, Encoding.UTF8, leaveOpen: true))
            {
                Tools.WriteSerializationMagic(writer, 'G', 'A', 'T');
                writer.Write(snapshot.nextStableIndex);
                writer.Write(snapshot.stableIndexWrapped);
                writer.Write(snapshot.templateIndices.Length);
                writer.Write(snapshot.templateCount);
                for (int i = 0; i < snapshot.templateIndices.Length; i++)
                {
                    writer.Write(snapshot.handles[i].stableIndex);
                    writer.Write(snapshot.templateIndices[i]);
                    Tools.WriteMatrix4x4(writer, snapshot.matrices[i]);
                    Tools.WriteVector3(writer, snapshot.velocities[i]);
                    writer.Write(snapshot.hungers[i]);
                    writer.Write(snapshot.healths[i]);
                }
            }
        }

        /// <summary>
        /// Reads the layout written by WriteCoreSnapshot and rejects data that cannot map onto this
        /// scene. That covers a template count different from the current list, a reserved or
        /// repeated stable index, template indices out of range or decreasing, hunger or health
        /// above 15, and bytes left after the last instance.
        /// </summary>
        private CoreWorldSnapshot ReadCoreSnapshot(Stream stream)
        {
            if (stream == null || !stream.CanRead)
            {
                throw new ArgumentException("A readable stream is required.", nameof(stream));
            }

            using (var reader = new BinaryReader(stream, Encoding.UTF8, leaveOpen: true))
            {
                Tools.ReadSerializationMagic(reader, stream, 'G', 'A', 'T', "LORRIVEX core section");
                var snapshot = new CoreWorldSnapshot
                {
                    nextStableIndex = reader.ReadUInt16(),
                    stableIndexWrapped = reader.ReadBoolean(),
                };

                int count = reader.ReadInt32();
                int savedTemplateCount = reader.ReadInt32();
                if (count < 0 || savedTemplateCount < 0 || savedTemplateCount != templates.Count)
                {
                    throw new InvalidDataException("LORRIVEX core template or instance count is incompatible with this scene.");
                }

                snapshot.templateCount = savedTemplateCount;
                snapshot.templateIndices = new int[count];
                snapshot.handles = new Handle[count];
                snapshot.matrices = new Matrix4x4[count];
                snapshot.velocities = new Vector3[count];
                snapshot.hungers = new byte[count];
                snapshot.healths = new byte[count];

                // One flag per possible stable index, so duplicates are caught in a single pass.
                var handleSeen = new bool[ushort.MaxValue + 1];
                int previousTemplate = -1;
                for (int i = 0; i < count; i++)
                {
                    ushort stableIndex = reader.ReadUInt16();
                    int templateIndex = reader.ReadInt32();
                    if (stableIndex == Handle.INVALID_INDEX || handleSeen[stableIndex])
                    {
                        throw new InvalidDataException("LORRIVEX core contains a duplicate or reserved handle.");
                    }
                    // Template indices must not decrease because ApplyCoreSnapshot derives each
                    // template's contiguous range from counts alone; an order like 0, 1, 0 would
                    // split a template.
                    if (templateIndex < 0 || templateIndex >= templates.Count || templateIndex < previousTemplate)
                    {
                        throw new InvalidDataException("LORRIVEX core contains an invalid physical template order.");
                    }
                    handleSeen[stableIndex] = true;
                    previousTemplate = templateIndex;
                    snapshot.handles[i] = new Handle { stableIndex = stableIndex };
                    snapshot.templateIndices[i] = templateIndex;
                    snapshot.matrices[i] = Tools.ReadMatrix4x4(reader);
                    snapshot.velocities[i] = Tools.ReadVector3(reader);
                    snapshot.hungers[i] = reader.ReadByte();
                    snapshot.healths[i] = reader.ReadByte();
                    if (snapshot.hungers[i] > 15 || snapshot.healths[i] > 15)
                    {
                        throw new InvalidDataException("LORRIVEX core contains an invalid hunger or health value.");
                    }
                }

                // The check is against the whole stream's length, so this section must be the last
                // data in the stream it is given.
                if (stream.Position != stream.Length)
                {
                    throw new InvalidDataException("LORRIVEX core section contains trailing data.");
                }

                return snapshot;
            }
        }

        /// <summary>
        /// Replaces all runtime state with the snapshot. Queued inserts, deletes and flag commands
        /// are dropped, the GPU buffers are released, and both handle maps are rebuilt from the
        /// saved physical order. Template ranges are then laid out back to back from per-template
        /// counts: counts [2, 0, 3] give starts 0, 2 and 2.
        /// </summary>
        private void ApplyCoreSnapshot(CoreWorldSnapshot snapshot)
        {
            _pendingInserts.Clear();
            _pendingDeletes.Clear();
            _pendingDeleteReasons.Clear();
            _pendingFlagCmds.Clear();
            _pendingFlagMap.Clear();
            instanceMatricesBuffer?.Release();
            velocityBuffer?.Release();
            instanceInfoBuffer?.Release();
            lastTimeOnGroundBuffer?.Release();
            instanceMatricesBuffer = null;
            velocityBuffer = null;
            instanceInfoBuffer = null;
            lastTimeOnGroundBuffer = null;
            Array.Fill(_handleToPhysical, Handle.INVALID_INDEX);
            Array.Clear(_physicalToHandle, 0, _physicalToHandle.Length);
            EnsurePhysicalToHandleCapacity(snapshot.handles.Length);

            var counts = new int[templates.Count];
            for (int i = 0; i < snapshot.handles.Length; i++)
            {
                int templateIndex = snapshot.templateIndices[i];
                counts[templateIndex]++;
                _physicalToHandle[i] = snapshot.handles[i];
                _handleToPhysical[snapshot.handles[i].stableIndex] = (ushort)i;
            }

            int start = 0;
            for (int i = 0; i < templates.Count; i++)
            {
                templates[i].startIndex = start;
                templates[i].count = counts[i];
                start += counts[i];
            }

            _nextStableIndex = snapshot.nextStableIndex;
            _stableIndexWrapped = snapshot.stableIndexWrapped;
            _instanceCount = snapshot.handles.Length;

            // Buffers are recreated only for a non-empty snapshot; with zero instances they stay
            // null until the next insert allocates them.
            if (_instanceCount > 0)
            {
                // Capacity rounds up as in a flush, so 300 instances give 512 rows.
                int cap = Mathf.NextPowerOfTwo(Mathf.Max(minBufferCapacity, _instanceCount));
                instanceMatricesBuffer = new ComputeBuffer(cap, sizeof(float) * 4 * 4);
                velocityBuffer = new ComputeBuffer(cap, sizeof(float) * 3);
                instanceInfoBuffer = new ComputeBuffer(cap, instanceInfoStride);
                lastTimeOnGroundBuffer = new ComputeBuffer(cap, sizeof(float) * 2);
                instanceMatricesBuffer.SetData(snapshot.matrices, 0, 0, _instanceCount);
                velocityBuffer.SetData(snapshot.velocities, 0, 0, _instanceCount);

                // Flow field and faction are reset to defaults because the snapshot does not store
                // them, and ground times start at zero.
                var info = new LORRIVEXInstanceInfo[_instanceCount];
                for (int i = 0; i < _instanceCount; i++)
                {
                    int templateIndex = snapshot.templateIndices[i];
                    info[i] = new LORRIVEXInstanceInfo(
                        nullFlowFieldIndex,
                        GetTemplateDefaultFaction(templateIndex),
                        Vector3.zero,
                        snapshot.hungers[i],
                        snapshot.healths[i]);
                }
                instanceInfoBuffer.SetData(info, 0, 0, _instanceCount);
                lastTimeOnGroundBuffer.SetData(new Vector2[_instanceCount], 0, 0, _instanceCount);
                // LOD buffers and all shader bindings must follow the new buffers; otherwise
                // consumers would still reference the released ones.
                EnsureTemplateLODBuffersCapacity(cap);
                BindConstantShaderData();
            }

            World.lorrivexAnimationManager?.ResetInstanceState(_instanceCount);
            NotifyInstanceHandlesChanged();
            NotifyLORRIVEXCountChanged();
        }

        /// <summary>
        /// Allows one active instance: a second component logs an error, disables itself and leaves
        /// ActiveInstance unchanged.
        /// </summary>
        private void OnEnable()
        {
            if (ActiveInstance != null && ActiveInstance != this)
            {
                Debug.LogError("[LORRIVEX] Only one active LORRIVEX instance is supported.", this);
                enabled = false;
                return;
            }

            ActiveInstance = this;
        }

        private void OnDisable()
        {
            if (ActiveInstance == this)
            {
                ActiveInstance = null;
            }
        }

        /// <summary>
        /// Linear search for the template whose range contains the row; returns -1 when none does,
        /// for example for a row at or past instanceCount.
        /// </summary>
        public int GetTemplateIndexFromPhysical(ushort physicalIndex)
        {
            if (templates == null)
                return -1;

            for (int i = 0; i < templates.Count; i++)
            {
                if (templates[i].IsWithinRange(physicalIndex))
                    return i;
            }

            return -1;
        }

        /// <summary>
        /// Returns -1 for null, queued-for-deletion or not yet flushed handles.
        /// </summary>
        public int GetTemplateIndexFromHandle(Handle handle)
        {
            var physicalInd = ResolveHandle(handle);
            if (physicalInd == Handle.INVALID_INDEX)
                return -1;
            return GetTemplateIndexFromPhysical(physicalInd);
        }

        public Template GetTemplate(int templateIndex)
        {
            if (templates == null)
                return null;

            if (templateIndex < 0 || templateIndex >= templates.Count)
                return null;

            return templates[templateIndex]?.template;
        }

        public Template GetTemplateFromHandle(Handle handle)
        {
            int templateIndex = GetTemplateIndexFromHandle(handle);
            if (templateIndex == -1)
                return null;

            return templates[templateIndex].template;
        }

        public int GetTemplateIndex(Template template)
        {
            if (templates == null || template == null)
                return -1;

            for (int i = 0; i < templates.Count; i++)
            {
                if (templates[i].template == template)
                    return i;
            }

            return -1;
        }

        /// <summary>
        /// Makes sure the ghost dummy template has an entry, appending it at the end if absent and
        /// forcing a material rebuild; its index is cached in _ghostTemplateIndex.
        /// </summary>
        private void EnsureGhostTemplateRegistered()
        {
            if (templates == null)
            {
                templates = new List<LORRIVEXTemplateEntry>();
            }

            if (ghostDummyTemplate == null)
            {
                _ghostTemplateIndex = -1;
                Debug.LogError("Ghost dummy template is not assigned.");
                return;
            }

            int existingIndex = GetTemplateIndex(ghostDummyTemplate);
            if (existingIndex >= 0)
            {
                _ghostTemplateIndex = existingIndex;
                return;
            }

            templates.Add(new LORRIVEXTemplateEntry
            {
                template = ghostDummyTemplate
            });
            _ghostTemplateIndex = templates.Count - 1;
            _templateLayoutDirty = true;
            RefreshTemplateLayoutIfNeeded(force: true);
        }

        /// <summary>
        /// One entry per requested template, null where the template is not registered; a null
        /// array yields the default value.
        /// </summary>
        public LORRIVEXTemplateRanges GetTemplateRanges(Template[] templates)
        {
            if (templates == null)
                return default;

            var ranges = new LORRIVEXTemplateEntry[templates.Length];
            for (int i = 0; i < templates.Length; i++)
            {
                int index = this.templates.FindIndex(e => e.template == templates[i]);
                ranges[i] = index >= 0 ? this.templates[index] : null;
            }
            return new LORRIVEXTemplateRanges { entries = ranges };
        }

        /// <summary>
        /// Wraps the single matching entry, or returns the default value when the template is null
        /// or not registered.
        /// </summary>
        public LORRIVEXTemplateRanges GetTemplateRanges(Template template)
        {
            if (template == null)
                return default;

            int index = templates.FindIndex(e => e.template == template);
            if (index < 0)
                return default;
            return new LORRIVEXTemplateRanges { entries = new [] { templates[index] } };
        }

        /// <summary>
        /// After compaction, rewrites the physical indices held in each template's last completed
        /// LOD render buffers through the old-to-new table, so the next draw uses the moved rows.
        /// An in-flight prepass is abandoned by bumping the epoch, which makes OnLodCountReady
        /// ignore its readbacks.
        /// </summary>
        private void RemapLODRenderBuffers(int oldCount)
        {
            var utility = World.bufferRelayoutUtil;
            if (utility == null || _indexOffsetsBuffer == null) return;

            for (int t = 0; t < templates.Count; t++)
            {
                LORRIVEXTemplateEntry entry = templates[t];
                int levelCount = Mathf.Min(entry.lodRenderBuffers.Count, entry.cachedLodCounts.Count);
                for (int lod = 0; lod < levelCount; lod++)
                {
                    int count = entry.cachedLodCounts[lod];
                    ComputeBuffer buffer = entry.lodRenderBuffers[lod];
                    if (count <= 0 || buffer == null) continue;
                    utility.RemapPhysicalIndices(buffer, count, oldCount, _indexOffsetsBuffer);
                }

                if (entry.lodPrepassInProgress)
                {
                    entry.lodPrepassInProgress = false;
                    entry.pendingLodReadbacks = 0;
                    entry.lodPrepassEpoch++;
                }
            }
        }
        
        /// <summary>
        /// Ensures the CPU scratch holds count entries and allocates a fresh GPU table of
        /// power-of-two size; the previous table is released later through the relayout utility
        /// when it exists, or released at once otherwise.
        /// </summary>
        private void EnsureIndexOffsetsBuffer(int count)
        {
            if (_indexOffsetsScratch.Length < count)
            {
                _indexOffsetsScratch = new int[Mathf.NextPowerOfTwo(Mathf.Max(minBufferCapacity, count))];
            }
            var old = _indexOffsetsBuffer;
            _indexOffsetsBuffer = new ComputeBuffer(
                Mathf.NextPowerOfTwo(Mathf.Max(minBufferCapacity, count)), sizeof(int));
            if (old==null) return;
            if (World.bufferRelayoutUtil!=null)
                World.bufferRelayoutUtil.ScheduleBufferRelease(old);
            else
                old.Release();
        }

        /// <summary>
        /// Raises queued deletion events in queue order, then empties the queue.
        /// </summary>
        private void FlushDeletedNotifications()
        {
            if (_deletedNotifications.Count == 0) return;
            for (int d = 0; d < _deletedNotifications.Count; d++)
            {
                var notification = _deletedNotifications[d];
                onHandleDeleted?.Invoke(notification.handle, notification.reason);
            }
            _deletedNotifications.Clear();
        }

        public LORRIVEXTemplateEntry[] GetLORRIVEXTemplateEntries(Template[] templates)
        {
            if (templates == null)
                return null;

            var results = new LORRIVEXTemplateEntry[templates.Length];
            for (int i = 0; i < templates.Length; i++)
            {
                int index = this.templates.FindIndex(e => e.template == templates[i]);
                results[i] = index >= 0 ? this.templates[index] : null;
            }
            return results;
        }

        private ushort _nextStableIndex;
        private bool _stableIndexWrapped;

        /// <summary>
        /// Hands out stable indices by incrementing until the counter reaches INVALID_INDEX. After
        /// that it sets the wrapped flag and scans from the counter for an index that has no
        /// physical row and is not held by a queued insert, stepping over INVALID_INDEX. Indices
        /// that are still mapped, including those queued for deletion, are skipped until a flush
        /// frees them.
        /// </summary>
        private Handle AllocateHandle()
        {
            if (_stableIndexWrapped == false)
            {
                if (_nextStableIndex < Handle.INVALID_INDEX)
                {
                    return new Handle { stableIndex = _nextStableIndex++ };
                }

                _stableIndexWrapped = true;
                _nextStableIndex = 0;
            }

            // Once wrapping starts, allocation is no longer a mere increment.
            // Scan the active ring for the next free stable index.
            Debug.LogError("[LORRIVEX] Handle index wrapped around. Expensive allocation.");
            // Handles allocated by queued inserts are not yet in _handleToPhysical, so they are
            // collected here to keep them from being reused.
            var pendingInsertStableIndices = new HashSet<ushort>(minBufferCapacity);
            for (int i = 0; i < _pendingInserts.Count; i++)
            {
                var pending = _pendingInserts[i];
                if (pending.handles == null) continue;
                for (int j = 0; j < pending.handles.Length; j++)
                    pendingInsertStableIndices.Add(pending.handles[j].stableIndex);
            }

            while (_handleToPhysical[_nextStableIndex] != Handle.INVALID_INDEX ||
                   pendingInsertStableIndices.Contains(_nextStableIndex))
            {
                _nextStableIndex++;
                if (_nextStableIndex == Handle.INVALID_INDEX) _nextStableIndex = 0;
            }

            var handle = new Handle { stableIndex = _nextStableIndex };
            _nextStableIndex++;
            if (_nextStableIndex == Handle.INVALID_INDEX) _nextStableIndex = 0;
            return handle;
        }

        /// <summary>
        /// Falls back to Faction.UNUSED_1 when the template slot is empty or the index is out of
        /// range.
        /// </summary>
        private Faction GetTemplateDefaultFaction(int templateIndex)
        {
            Template template = GetTemplate(templateIndex);
            return template != null ? template.faction : Faction.UNUSED_1;
        }

        private readonly List<PendingInsert> _pendingInserts = new List<PendingInsert>();

        /// <summary>
        /// A queued create: matrices and handles are parallel arrays, and factions may be null
        /// (template default), length 1 (shared) or one per instance.
        /// </summary>
        private struct PendingInsert
        {
            public int templateIndex;
            public Matrix4x4[] matrices;
            public Handle[] handles;
            public Faction[] factions;        // non-null only on replay
            public Action<Handle[]> onCreated;
        }

        /// <summary>
        /// Returns a handle at once, but the instance gets a physical row only at the next Update
        /// flush, and until then ResolveHandle returns INVALID_INDEX. The callback runs after the
        /// flush with the same handle, or with Handle.Null if the template index is out of range.
        /// </summary>
        public Handle CreateInstance(Matrix4x4 localToWorldMatrix, int templateIndex, Action<Handle> onCreated)
        {
            var handle = AllocateHandle();
            _pendingInserts.Add(new PendingInsert
            {
                templateIndex = templateIndex,
                matrices = new[] { localToWorldMatrix },
                handles = new[] { handle },
                factions = null,
                onCreated = handles =>
                    onCreated?.Invoke(handles != null && handles.Length > 0 ? handles[0] : Handle.Null)
            });
            return handle;
        }

        /// <summary>
        /// Queues all matrices as one insert for a single template, and returns handles in matrix
        /// order. The array reference itself is queued, so changing its contents before the next
        /// flush changes what gets inserted.
        /// </summary>
        public Handle[] CreateInstances(Matrix4x4[] localToWorldMatrices, int templateIndex, Action<Handle[]> onCreated)
        {
            int count = localToWorldMatrices.Length;
            var handles = new Handle[count];
            for (int i = 0; i < count; i++)
                handles[i] = AllocateHandle();
            _pendingInserts.Add(new PendingInsert
            {
                templateIndex = templateIndex,
                matrices = localToWorldMatrices,
                handles = handles,
                factions = null,
                onCreated = onCreated
            });
            return handles;
        }

        /// <summary>
        /// Splits a mixed batch into one queued insert per template; the returned handles follow
        /// input order, but onCreated is called once per template group with only that group's
        /// handles.
        /// </summary>
        public Handle[] CreateInstances(Matrix4x4[] localToWorldMatrices, int[] templateIndices, Action<Handle[]> onCreated)
        {
            int count = localToWorldMatrices.Length;
            var handles = new Handle[count];
            for (int i = 0; i < count; i++)
                handles[i] = AllocateHandle();

            // Group by templateIndex for efficient replay.
            var byTemplate = new Dictionary<int, (List<Matrix4x4> mats, List<Handle> hands)>();
            for (int i = 0; i < count; i++)
            {
                int t = templateIndices[i];
                if (!byTemplate.TryGetValue(t, out var group))
                {
                    group = (new List<Matrix4x4>(), new List<Handle>());
                    byTemplate[t] = group;
                }
                group.mats.Add(localToWorldMatrices[i]);
                group.hands.Add(handles[i]);
            }

            foreach (var kvp in byTemplate)
            {
                var (mats, hands) = kvp.Value;
                Handle[] handlesForCallback = hands.ToArray();
                _pendingInserts.Add(new PendingInsert
                {
                    templateIndex = kvp.Key,
                    matrices = mats.ToArray(),
                    handles = handlesForCallback,
                    factions = null,
                    onCreated = onCreated == null
                        ? null
                        : (handlesFromGroup => onCreated(handlesFromGroup ?? Array.Empty<Handle>()))
                });
            }
            return handles;
        }

        public void DeleteInstance(Handle handle)
        {
            DeleteInstance(handle, DeletionReason.NONE);
        }

        public void DeleteInstance(Handle handle, DeletionReason reason)
        {
            DeleteInstances(new[] { handle }, reason);
        }

        public void DeleteInstances(Handle[] handles)
        {
            DeleteInstances(handles, DeletionReason.NONE);
        }

        /// <summary>
        /// Drops null and duplicate handles, then removes handles from queued inserts or marks live
        /// rows for deletion at the next flush. Removed queued inserts get their deletion events
        /// queued right away; marked rows carry the given reason. A handle already queued keeps its
        /// first reason, and unknown handles are ignored. Queued flag commands for every deleted
        /// handle are discarded.
        /// </summary>
        public void DeleteInstances(Handle[] handles, DeletionReason reason)
        {
            if (handles == null || handles.Length == 0) return;
            var toDelete = new HashSet<Handle>();
            for (int i = 0; i < handles.Length; i++)
            {
                if (!handles[i].isNull)
                    toDelete.Add(handles[i]);
            }

            if (toDelete.Count == 0) return;

            var deleted = new HashSet<Handle>();
            RemovePendingInsertHandles(toDelete, deleted, reason);
            foreach (var handle in toDelete)
            {
                if (_pendingDeletes.Contains(handle) || handle.isNull) continue;
                if (_handleToPhysical[handle.stableIndex] == Handle.INVALID_INDEX) continue;
                _pendingDeletes.Add(handle);
                _pendingDeleteReasons[handle] = reason;
                deleted.Add(handle);
            }

            if (deleted.Count == 0) return;
            RemovePendingFlagCommands(deleted);
        }

        /// <summary>
        /// Walks queued inserts backwards so that RemoveAt does not shift entries still to be
        /// visited, and compacts each insert's arrays to the handles that stay. Per-instance
        /// faction arrays are compacted alongside, while null or shared single factions are kept as
        /// they are. An insert left empty is removed, and its callback is then never called.
        /// </summary>
        private void RemovePendingInsertHandles(HashSet<Handle> handlesToDelete, HashSet<Handle> deleted, DeletionReason reason)
        {
            if (_pendingInserts.Count == 0) return;
            for (int p = _pendingInserts.Count - 1; p >= 0; p--)
            {
                var pending = _pendingInserts[p];
                int oldCount = pending.handles != null ? pending.handles.Length : 0;
                if (oldCount == 0) continue;

                int keepCount = 0;
                for (int i = 0; i < oldCount; i++)
                {
                    if (handlesToDelete.Contains(pending.handles[i]))
                    {
                        _deletedNotifications.Add(new DeletedNotification { handle = pending.handles[i], reason = reason });
                        deleted.Add(pending.handles[i]);
                    }
                    else
                        keepCount++;
                }

                if (keepCount == oldCount) continue;

                if (keepCount == 0)
                {
                    _pendingInserts.RemoveAt(p);
                    continue;
                }

                var newMatrices = new Matrix4x4[keepCount];
                var newHandles  = new Handle[keepCount];
                var newFactions = (pending.factions != null && pending.factions.Length == oldCount)
                    ? new Faction[keepCount]
                    : pending.factions;
                int w = 0;
                for (int i = 0; i < oldCount; i++)
                {
                    if (!handlesToDelete.Contains(pending.handles[i]))
                    {
                        newMatrices[w] = pending.matrices[i];
                        newHandles[w]  = pending.handles[i];
                        if (newFactions != null && pending.factions != null &&
                            pending.factions.Length == oldCount)
                            newFactions[w] = pending.factions[i];
                        w++;
                    }
                }
                pending.matrices = newMatrices;
                pending.handles  = newHandles;
                pending.factions = newFactions;
                _pendingInserts[p] = pending;
            }
        }

        /// <summary>
        /// Compacts the command list in place, dropping commands for the given handles, and
        /// rebuilds _pendingFlagMap with the shifted slots; removing the middle of three commands
        /// moves the third one to slot 1.
        /// </summary>
        private void RemovePendingFlagCommands(HashSet<Handle> handlesToDelete)
        {
            if (_pendingFlagCmds.Count == 0) return;
            _pendingFlagMap.Clear();
            int w = 0;
            for (int r = 0; r < _pendingFlagCmds.Count; r++)
            {
                var cmd = _pendingFlagCmds[r];
                if (handlesToDelete.Contains(cmd.handle)) continue;
                if (w != r) _pendingFlagCmds[w] = cmd;
                _pendingFlagMap[cmd.handle] = w;
                w++;
            }
            if (w < _pendingFlagCmds.Count)
                _pendingFlagCmds.RemoveRange(w, _pendingFlagCmds.Count - w);
        }

        private byte GetDefaultSpawnFlowFieldIndex()
        {
            return LORRIVEX.nullFlowFieldIndex;
        }

        /// <summary>
        /// Fills rows start to start+count-1 of all four per-instance buffers for new instances.
        /// Each matrix gets the handle's stable index stamped into m33, velocity and ground time
        /// start at zero, and info gets the spawn flow field, the group's faction, hunger 0 and the
        /// template's start health.
        /// </summary>
        private void WriteInsertedCoreRange(
            LORRIVEXTemplateEntry entry,
            int start,
            List<Matrix4x4> mats,
            List<Handle> handles,
            List<Faction> factions)
        {
            int groupCount = mats.Count;
            if (groupCount <= 0) return;
            var matSlice = new Matrix4x4[groupCount];
            for (int j = 0; j < groupCount; j++)
            {
                var m = mats[j];
                m.m33 = handles[j].stableIndex;
                matSlice[j] = m;
            }
            instanceMatricesBuffer.SetData(matSlice, 0, start, groupCount);
            velocityBuffer.SetData(new Vector3[groupCount], 0, start, groupCount);
            byte startHealth = entry.template != null ? entry.template.startHealth : (byte)0;
            var infoSlice = new LORRIVEXInstanceInfo[groupCount];
            for (int j = 0; j < groupCount; j++)
                infoSlice[j] = new LORRIVEXInstanceInfo(GetDefaultSpawnFlowFieldIndex(), factions[j], Vector3.zero, 0, startHealth);
            instanceInfoBuffer.SetData(infoSlice, 0, start, groupCount);
            lastTimeOnGroundBuffer.SetData(new Vector2[groupCount], 0, start, groupCount);
        }
        
        /// <summary>
        /// Runs each create callback with its handles, logging and swallowing any exception so that
        /// one failing callback does not stop the others.
        /// </summary>
        private static void InvokePendingInsertCallbacks(
            List<(Action<Handle[]> callback, Handle[] handles)> callbacks)
        {
            if (callbacks == null || callbacks.Count == 0) return;
            for (int i = 0; i < callbacks.Count; i++)
            {
                var callback = callbacks[i].callback;
                if (callback == null) continue;
                try
                {
                    callback(callbacks[i].handles ?? Array.Empty<Handle>());
                }
                catch (Exception ex)
                {
                    Debug.LogException(ex);
                }
            }
        }

        /// <summary>
        /// Applies all queued creates and deletes once per frame. When no instance is deleted and
        /// each insert fits after its template's range, rows are written in place. Otherwise every
        /// per-instance buffer is rebuilt template by template into new buffers, with survivors
        /// moved on the GPU through an old-to-new index table. Either way, handle maps, template
        /// ranges, dependents and events are updated, and create callbacks run last.
        /// </summary>
        private void FlushPendingStructuralChanges()
        {
            if (_pendingInserts.Count == 0 && _pendingDeletes.Count == 0) return;

            // 1. Snapshot before any defrag work.
            int oldInstanceCount = instanceCount;
            int oldCapacity = bufferCapacity;
            // Callbacks are collected during grouping and invoked only after the maps are rebuilt,
            // so the handles they receive already resolve.
            var pendingInsertCallbacks = new List<(Action<Handle[]> callback, Handle[] handles)>();

            // 2. Group inserts by template (one SetData call per group).
            var insertGroups
                = new Dictionary<int, (List<Matrix4x4> mats, List<Handle> hands, List<Faction> facs)>();
            foreach (var pending in _pendingInserts)
            {
                // Capture pending create callbacks before defrag so they are not lost.
                if (pending.onCreated != null)
                {
                    // An insert for an unknown template still reports back, with an empty array,
                    // while its matrices are skipped just below.
                    var handlesForCallback = pending.templateIndex >= 0
                        && pending.templateIndex < templates.Count
                        && pending.handles != null
                            ? (Handle[])pending.handles.Clone()
                            : Array.Empty<Handle>();
                    pendingInsertCallbacks.Add((
                        pending.onCreated,
                        handlesForCallback));
                }

                if (pending.templateIndex < 0 || pending.templateIndex >= templates.Count)
                    continue;
                if (!insertGroups.TryGetValue(pending.templateIndex, out var group))
                {
                    group = (new List<Matrix4x4>(), new List<Handle>(), new List<Faction>());
                    insertGroups[pending.templateIndex] = group;
                }
                group.Item1.AddRange(pending.matrices);
                group.Item2.AddRange(pending.handles);
                // Factions are expanded to one per matrix: null gives the template default, a
                // single value is repeated, and anything else is appended as given.
                var defaultFaction = GetTemplateDefaultFaction(pending.templateIndex);
                if (pending.factions == null)
                {
                    for (int k = 0; k < pending.matrices.Length; k++)
                        group.Item3.Add(defaultFaction);
                }
                else if (pending.factions.Length == 1)
                {
                    for (int k = 0; k < pending.matrices.Length; k++)
                        group.Item3.Add(pending.factions[0]);
                }
                else
                {
                    group.Item3.AddRange(pending.factions);
                }
            }
            // The queue is emptied before any layout work, so creates issued by later callbacks
            // wait for the next flush.
            _pendingInserts.Clear();

            // 3. Count surviving instances per template.
            var survivingByTemplate = new int[templates.Count];
            int totalSurviving = 0;

            // Identify valid pending deletes (those that exist in _physicalToHandle)
            var validDeleteIndices = oldInstanceCount > 0
                ? new bool[oldInstanceCount]
                : Array.Empty<bool>();
            // Marks each physical row with a queued delete once; handles whose row is already
            // unmapped, and rows beyond the old count, are ignored.
            int uniquePhysicalDeleteCount = 0;
            foreach (var handle in _pendingDeletes)
            {
                var physical = _handleToPhysical[handle.stableIndex];
                if (physical == Handle.INVALID_INDEX)
                    continue;

                int physicalIndex = physical;
                if (physicalIndex < oldInstanceCount && !validDeleteIndices[physicalIndex])
                {
                    validDeleteIndices[physicalIndex] = true;
                    uniquePhysicalDeleteCount++;
                }
            }

            // Even a batch that contains only stale/duplicate delete requests should be cleared.
            if (uniquePhysicalDeleteCount == 0)
            {
                // No real row to delete, so stale requests are cleared now, since the in-place
                // path below does not clear them.
                _pendingDeletes.Clear();
                _pendingDeleteReasons.Clear();
            }

            // Count surviving instances: iterate dense layout once (O(N)) instead of per-handle.
            for (int t = 0; t < templates.Count; t++)
            {
                // A row survives when it is not marked deleted and its handle still maps back to
                // that same row.
                var entry = templates[t];
                for (int i = 0; i < entry.count; i++)
                {
                    int p = entry.startIndex + i;
                    if (p < 0 || p >= oldInstanceCount) continue;
                    // Skip deleted instances
                    if (validDeleteIndices[p]) continue;
                    var handle = p < _physicalToHandle.Length ? _physicalToHandle[p] : Handle.Null;
                    if (handle.isNull) continue;
            
                    // Only count if handle is still valid (not deleted)
                    var physicalIdx = _handleToPhysical[handle.stableIndex];
                    if (physicalIdx == Handle.INVALID_INDEX) continue;
                    if (physicalIdx != p) continue; // stale alias
                    survivingByTemplate[t]++;
                    totalSurviving++;
                }
            }

            // 4. Add inserted counts per template (for contiguous layout).
            var newCountByTemplate = new int[templates.Count];
            // New per-template counts start from the survivors, and each template's inserted rows
            // are added on top.
            for (int t = 0; t < templates.Count; t++) newCountByTemplate[t] = survivingByTemplate[t];
            int totalInserted = 0;
            foreach (var kvp in insertGroups)
            {
                totalInserted += kvp.Value.mats.Count;
                newCountByTemplate[kvp.Key] += kvp.Value.mats.Count;
            }

            // Skip flush if nothing changed measurably.
            if (uniquePhysicalDeleteCount == 0 && totalInserted == 0)
            {
                // Nothing to apply; callbacks still run, which only happens for inserts with an
                // invalid template index or with no matrices.
                InvokePendingInsertCallbacks(pendingInsertCallbacks);
                return;
            }

            // 5. Structural = row-count change OR capacity changed OR template range changed.
            //    Capacity alone is insufficient: the repulsion stride deliberately oversizes
            //    every buffer, and the stride itself can grow the capacity mid-session.
            int newTotal = totalSurviving + totalInserted;
            // Any delete forces compaction. Otherwise, inserting into template t stays in place
            // only if no later template holds rows or receives inserts: with A at rows 0-2 and B
            // at rows 3-4, an insert into A needs row 3, which B occupies.
            bool templateRangeChanged = uniquePhysicalDeleteCount > 0;
            if (templateRangeChanged == false)
            {
                foreach (int t in insertGroups.Keys)
                {
                    for (int k = t + 1; k < templates.Count; k++)
                    {
                        if (templates[k].count > 0 || insertGroups.ContainsKey(k)) { templateRangeChanged = true; break; }
                    }
                    if (templateRangeChanged) break;
                }
            }
            // Growth past the current capacity needs new buffers: with capacity 16 and 10 rows,
            // adding 7 gives 17 and reallocates to 32.
            bool reallocated = newTotal > oldCapacity;
            bool structural = templateRangeChanged || reallocated;

            // Compute new startIndex values for each template.
            var newStartByTemplate = new int[templates.Count];
            // Start positions of the new layout, packed in template order from the new counts.
            int runStart = 0;
            for (int t = 0; t < templates.Count; t++)
            {
                newStartByTemplate[t] = runStart;
                runStart += newCountByTemplate[t];
            }

            // 7. Non-structural path: write inserted rows appended at each template's
            // reserved capacity tail. Preserve physical order within each template.
            if (structural == false)
            {
                // In-place path: rows are appended right after each touched template's range,
                // which is the end of the used rows because later templates are empty, and no
                // index table is needed.
                _structuralDelta.Reset(false, oldInstanceCount, newTotal, oldCapacity, null);
                foreach (var kvp in insertGroups)
                {
                    int t = kvp.Key;
                    if (t < 0 || t >= templates.Count) continue;
                    var entry = templates[t];
                    var (mats, hands, facs) = kvp.Value;
                    int start = entry.startIndex + entry.count;
                    int groupCount = mats.Count;

                    WriteInsertedCoreRange(entry, start, mats, hands, facs);
                    // Grows the reverse map to cover the new rows before writing into it.
                    EnsurePhysicalToHandleCapacity(start + groupCount);
                    for (int j = 0; j < groupCount; j++)
                    {
                        var stableIndex = hands[j].stableIndex;
                        int physicalIndex = start + j;
                        _handleToPhysical[stableIndex] = (ushort)physicalIndex;
                        _physicalToHandle[physicalIndex] = hands[j];
                    }

                    entry.count += groupCount;
                    _instanceCount += groupCount;
                    _structuralDelta.newRanges.Add(new LORRIVEXTemplateModifiedRange
                    {
                        templateIndex = t,
                        rangeStart = start,
                        rangeLength = groupCount,
                    });
                }

                // Recomputes start positions so that empty templates after the touched one begin
                // past the appended rows.
                int runStart2 = 0;
                for (int t = 0; t < templates.Count; t++)
                {
                    templates[t].startIndex = runStart2;
                    runStart2 += templates[t].count;
                }
                // Dependents learn of the new rows through the delta's newRanges, with reallocated
                // false and no offset table.
                EnsureTemplateLODBuffersCapacity(bufferCapacity);
                World.lorrivexAnimationManager?.SetInstanceCount(instanceCount);
                World.bufferRelayoutUtil?.RaiseRelayout(_structuralDelta);
                NotifyLORRIVEXCountChanged();
                InvokePendingInsertCallbacks(pendingInsertCallbacks);
                return;
            }

            // 6. Allocate new buffers.
            int newCapacity = reallocated ? Mathf.NextPowerOfTwo(Mathf.Max(minBufferCapacity, newTotal)) : oldCapacity;
            // Compaction path: new buffers are allocated even when capacity is unchanged, because
            // survivors are copied on the GPU from the old buffers into the new ones.
            var oldInstanceMatricesBuffer = instanceMatricesBuffer;
            var oldVelocityBuffer = velocityBuffer;
            var oldInstanceInfoBuffer = instanceInfoBuffer;
            var oldLastTimeOnGroundBuffer = lastTimeOnGroundBuffer;
            instanceMatricesBuffer = new ComputeBuffer(newCapacity, sizeof(float) * 4 * 4);
            velocityBuffer = new ComputeBuffer(newCapacity, sizeof(float) * 3);
            instanceInfoBuffer = new ComputeBuffer(newCapacity, instanceInfoStride);
            lastTimeOnGroundBuffer = new ComputeBuffer(newCapacity, sizeof(float) * 2);

            // Snapshot old handle mapping.
            var oldPhysicalToHandle = (Handle[])_physicalToHandle.Clone();

            // The old reverse map was cloned above because this one is cleared and refilled with
            // the new layout, while survivor checks and deletion events still need the old rows.
            EnsurePhysicalToHandleCapacity(newCapacity);
            Array.Clear(_physicalToHandle, 0, _physicalToHandle.Length);

            // Allocate index-offset buffer: -1 = deleted, >= 0 = new physical index.
            EnsureIndexOffsetsBuffer(Mathf.Max(1, oldInstanceCount));
            // Every old row starts as deleted (-1), and survivors overwrite their entry with their
            // new row below; old rows [A, B, C] with B deleted become [0, -1, 1].
            for (int i = 0; i < oldInstanceCount; i++)
                _indexOffsetsScratch[i] = -1;
            _structuralDelta.Reset(true, oldInstanceCount, newTotal, newCapacity, _indexOffsetsBuffer);
            _deletedRangesScratch.Clear();

            // 8. Compact surviving instances per template; insert new instances at tail.
            for (int t = 0; t < templates.Count; t++)
            {
                // Walks the template's old range, packing survivors from the template's new start
                // and recording contiguous runs of deleted rows, in old indices, for deletion
                // events.
                var entry = templates[t];
                int newStart = newStartByTemplate[t];
                int write = 0;
                int deleteRunStart = -1;
                int deleteRunLength = 0;

                for (int i = 0; i < entry.count; i++)
                {
                    int p = entry.startIndex + i;
                    bool isValidPending = p >= 0 && p < oldInstanceCount && validDeleteIndices[p];

                    // Mark deleted if this is a valid pending delete
                    if (isValidPending)
                    {
                        if (deleteRunStart < 0)
                        {
                            deleteRunStart = p;
                            deleteRunLength = 0;
                        }
                        deleteRunLength++;
                        continue;
                    }
                    if (deleteRunStart >= 0)
                    {
                        _deletedRangesScratch.Add(new LORRIVEXTemplateModifiedRange
                        {
                            templateIndex = t,
                            rangeStart = deleteRunStart,
                            rangeLength = deleteRunLength,
                        });
                        deleteRunStart = -1;
                        deleteRunLength = 0;
                    }

                    // Not deleted - check if survivor
                    if (p >= 0 && p < oldInstanceCount)
                    {
                        // Survivor test against the old map: the handle must still map to this
                        // very row, so aliases left by earlier layouts are skipped.
                        var h = p < oldPhysicalToHandle.Length ? oldPhysicalToHandle[p] : Handle.Null;
                        if (!h.isNull)
                        {
                            var physicalIdx = _handleToPhysical[h.stableIndex];
                            if (physicalIdx != Handle.INVALID_INDEX && physicalIdx == p)
                            {
                                int newIdx = newStart + write;
                                _indexOffsetsScratch[p] = newIdx;
                                _physicalToHandle[newIdx] = h;
                                write++;
                            }
                        }
                    }
                }
                // Closes a delete run that reaches the end of the template's range.
                if (deleteRunStart >= 0)
                {
                    _deletedRangesScratch.Add(new LORRIVEXTemplateModifiedRange
                    {
                        templateIndex = t,
                        rangeStart = deleteRunStart,
                        rangeLength = deleteRunLength,
                    });
                }

                // This template's inserts go right after its packed survivors, filling the space
                // up to the next template's new start.
                if (insertGroups.TryGetValue(t, out var inserted))
                {
                    var (mats, hands, facs) = inserted;
                    int tailStart = newStart + write;
                    int groupCount = mats.Count;

                    WriteInsertedCoreRange(entry, tailStart, mats, hands, facs);
                    for (int j = 0; j < groupCount; j++)
                        _physicalToHandle[tailStart + j] = hands[j];
                    _structuralDelta.newRanges.Add(new LORRIVEXTemplateModifiedRange
                    {
                        templateIndex = t,
                        rangeStart = tailStart,
                        rangeLength = groupCount,
                    });
                }
            }

            // 9. Rebuild _handleToPhysical from dense _physicalToHandle.
            Array.Fill(_handleToPhysical, Handle.INVALID_INDEX);
            // The forward map is rebuilt from scratch, so handles of deleted rows end up with
            // INVALID_INDEX.
            for (int i = 0; i < newTotal; i++)
            {
                var handle = _physicalToHandle[i];
                if (handle.isNull)
                    continue;
                _handleToPhysical[handle.stableIndex] = (ushort)i;
            }
            _pendingDeletes.Clear();

            // 10. GPU upload + buffer swap + template range rewrite.
            if (oldInstanceCount > 0)
            {
                // Uploads only the entries for old rows, then copies each buffer's surviving rows
                // to their new positions on the GPU; the byte strides match the allocations above.
                _indexOffsetsBuffer.SetData(_indexOffsetsScratch, 0, 0, oldInstanceCount);
                var utility = World.bufferRelayoutUtil;
                if (utility != null)
                {
                    utility.RelayoutStructuredBuffer(
                        oldInstanceMatricesBuffer, instanceMatricesBuffer, _indexOffsetsBuffer,
                        oldInstanceCount, sizeof(float) * 4 * 4);
                    utility.RelayoutStructuredBuffer(
                        oldVelocityBuffer, velocityBuffer, _indexOffsetsBuffer,
                        oldInstanceCount, sizeof(float) * 3);
                    utility.RelayoutStructuredBuffer(
                        oldInstanceInfoBuffer, instanceInfoBuffer, _indexOffsetsBuffer,
                        oldInstanceCount, instanceInfoStride);
                    utility.RelayoutStructuredBuffer(
                        oldLastTimeOnGroundBuffer, lastTimeOnGroundBuffer, _indexOffsetsBuffer,
                        oldInstanceCount, sizeof(float) * 2);
                }

                // Keeps the last completed LOD index lists pointing at the moved rows.
                RemapLODRenderBuffers(oldInstanceCount);
            }

            if (World.bufferRelayoutUtil != null)
            {
                World.bufferRelayoutUtil.ScheduleBufferRelease(oldInstanceMatricesBuffer);
                World.bufferRelayoutUtil.ScheduleBufferRelease(oldVelocityBuffer);
                World.bufferRelayoutUtil.ScheduleBufferRelease(oldInstanceInfoBuffer);
                World.bufferRelayoutUtil.ScheduleBufferRelease(oldLastTimeOnGroundBuffer);
            }

            // The instance count is rebuilt as the sum of the new template counts.
            _instanceCount = 0; // computed from template ranges below
            for (int t = 0; t < templates.Count; t++)
            {
                templates[t].startIndex = newStartByTemplate[t];
                templates[t].count = newCountByTemplate[t];
                _instanceCount += newCountByTemplate[t];
            }
            EnsureTemplateLODBuffersCapacity(newCapacity);
            World.lorrivexAnimationManager?.SetInstanceCount(instanceCount);
            World.bufferRelayoutUtil?.RaiseRelayout(_structuralDelta);

            // New buffers must be rebound to every consumer before anything reads them.
            BindConstantShaderData();
            NotifyInstanceHandlesChanged();
            NotifyLORRIVEXCountChanged();

            // Deletion events are queued from the recorded runs using the old reverse map; a
            // handle without a recorded reason gets the enum's default value.
            for (int r = 0; r < _deletedRangesScratch.Count; r++)
            {
                var range = _deletedRangesScratch[r];
                for (int i = 0; i < range.rangeLength; i++)
                {
                    int index = range.rangeStart + i;
                    var handle = index < oldPhysicalToHandle.Length ? oldPhysicalToHandle[index] : Handle.Null;
                    if (handle.isNull) continue;
                    _pendingDeleteReasons.TryGetValue(handle, out var reason);
                    _deletedNotifications.Add(new DeletedNotification { handle = handle, reason = reason });
                }
            }
            _pendingDeleteReasons.Clear();
            InvokePendingInsertCallbacks(pendingInsertCallbacks);
        }

        /// <summary>
        /// Grows to a power of two of at least 16 and keeps the existing entries.
        /// </summary>
        private void EnsurePhysicalToHandleCapacity(int required)
        {
            if (_physicalToHandle.Length < required)
            {
                var next = new Handle[Mathf.NextPowerOfTwo(Mathf.Max(minBufferCapacity, required))];
                Array.Copy(_physicalToHandle,
                    next, _physicalToHandle.Length);
                _physicalToHandle = next;
            }
        }

        /// <summary>
        /// Per-frame order: flush creates and deletes, raise deletion events, and refresh materials
        /// if the template list changed. Then, while instances exist, apply queued flag commands,
        /// repulsion, block collisions, navigation and bunching.
        /// </summary>
        void Update()
        {
            // Flush pending structural changes (inserts/deletes)
            FlushPendingStructuralChanges();
            // Flag commands queued by deletion listeners are still applied later in this Update,
            // while creates and deletes they queue wait for the next frame's flush.
            FlushDeletedNotifications(); // Notification may enqueue additional commands.
            RefreshTemplateLayoutIfNeeded();

            if (instanceCount <= 0) return;
            
            FlushPendingFlagCommands();

            if (repulsionComputeShader)
            {
                ApplyRepulsion();
            }

            if (World.blockManager)
            {
                World.blockManager.ApplyBlockCollisions(this);
            }

            if (applyNavigationBehavior)
            {
                applyNavigationBehavior.ApplyNavigation(this);
            }

            if (buncher)
            {
                buncher.ApplyConstraints();
            }
        }

        /// <summary>
        /// Three dispatches over the repulsion grid: clear all cells, insert every instance, then
        /// run the apply kernel; 1000 instances give (1000 + 255) / 256 = 4 groups for the last
        /// two.
        /// </summary>
        private void ApplyRepulsion()
        {
            // Before we run repulsion etc., broadcast that it is about to occur.
            // Some systems may need to enqueue some flags or run validations prior.
            onBeforeRepulsionApplied?.Invoke();
            
            repulsionComputeShader.SetFloat(Constants.deltaTimeID, Time.deltaTime);
            repulsionComputeShader.SetInt("_InstanceCount", instanceCount);
            var clearThreadGroups = REPULSION_GRID_SIZE / 256;
            repulsionComputeShader.Dispatch(clearKernel, clearThreadGroups, 1, 1);
            var dispatchX = (instanceCount + 255) / 256;
            repulsionComputeShader.Dispatch(insertKernel, dispatchX, 1, 1);
            repulsionComputeShader.Dispatch(applyKernel, dispatchX, 1, 1);

            onAfterRepulsionApplied?.Invoke();
        }

        /// <summary>
        /// Resolves each queued command to its physical row now, after this frame's structural
        /// flush, and packs it into one uint: row in bits 0-15, dirty mask in 16-23 and values in
        /// 24-31. Enabling Collision (mask 4) on row 5 gives 5 | 4&lt;&lt;16 | 4&lt;&lt;24 =
        /// 0x04040005. Commands whose handle no longer resolves are dropped, and once past the
        /// shader check the queue is emptied even if none survive.
        /// </summary>
        private void FlushPendingFlagCommands()
        {
            if (_pendingFlagCmds.Count <= 0 || setInstanceFlagsShader == null
                                            || _setInstanceFlagsKernel < 0) return;
            var meta = new uint[_pendingFlagCmds.Count];
            int count = 0;
            for (int i = 0; i < _pendingFlagCmds.Count; i++)
            {
                var c = _pendingFlagCmds[i];
                var physicalInd = ResolveHandle(c.handle);
                if (physicalInd == Handle.INVALID_INDEX || physicalInd >= instanceCount) continue;
                meta[count++] = (physicalInd & 0xFFFFu)
                        | ((c.dirty  & 0xFFu) << 16)
                        | ((c.values & 0xFFu) << 24);
            }
            _pendingFlagCmds.Clear();
            _pendingFlagMap.Clear();
            if (count <= 0) return;
            // The command buffer only grows, to a power of two, and is reused between frames; the
            // kernel runs 64 commands per thread group.
            if (_flagCmdsBuffer == null || _flagCmdsBuffer.count < count)
            {
                _flagCmdsBuffer?.Release();
                _flagCmdsBuffer = new ComputeBuffer(
                    Mathf.NextPowerOfTwo(count), sizeof(uint));
            }
            _flagCmdsBuffer.SetData(meta, 0, 0, count);
            setInstanceFlagsShader.SetBuffer(
                _setInstanceFlagsKernel, Constants.lorrivexInstanceMatricesID, instanceMatricesBuffer);
            setInstanceFlagsShader.SetBuffer(
                _setInstanceFlagsKernel, Constants.flagCmdsID, _flagCmdsBuffer);
            setInstanceFlagsShader.SetInt("_CmdCount", count);
            setInstanceFlagsShader.Dispatch(_setInstanceFlagsKernel, (count + 63) / 64, 1, 1);
        }

        /// <summary>
        /// Draws every template for one camera. With a LOD prepass kernel, per-template index lists
        /// and counts come from the prepass, possibly from an earlier frame. Without one, each
        /// template's full count is put in LOD0 and the other levels are zeroed. The current render
        /// buffers are then drawn.
        /// </summary>
        public void RenderForCamera(
            UnsafeCommandBuffer cmd,
            Camera camera,
            TextureHandle depthTarget,
            int pixelWidth,
            int pixelHeight,
            bool renderTargetProjectionFlipped = false)
        {
            if (cmd == null || camera == null || instanceCount <= 0)
                return;

            if (lodPrepassComputeShader != null && _appendLODKernel >= 0)
            {
                PerformLODPrepass(cmd, camera, depthTarget, pixelWidth, pixelHeight, renderTargetProjectionFlipped);
            }
            else
            {
                // No LOD prepass available, so naively specify everything as LOD0.
                for (int t = 0; t < templates.Count; t++)
                {
                    var entry = templates[t];
                    int levelCount = entry.cachedLodCounts.Count;
                    if (levelCount == 0) continue;
                    for (int i = 0; i < levelCount; i++)
                        entry.cachedLodCounts[i] = 0;
                    entry.cachedLodCounts[0] = entry.count;
                }
            }

            RenderLODs(cmd);
        }

        // For each LOD band the append counter of the band's index buffer is reset to 0,
        // lodPrepassComputeShader appends the indices of instances that pass the range
        // and depth checks, and the counter is copied into the LOD count buffer.
        // The counts are read back with an async GPU readback and then used
        // for the instanced draws with the template materials.
        private void PerformLODPrepass(
             UnsafeCommandBuffer cmd,
             Camera camera,
             TextureHandle depthTarget,
             int pixelWidth,
             int pixelHeight,
             bool renderTargetProjectionFlipped)
        {
            if (lodPrepassComputeShader == null || instanceMatricesBuffer == null)
                return;
            

            // Depth occlusion is enabled only when a valid depth texture is passed.
            bool hasDepth = depthTarget.IsValid();
            cmd.SetComputeBufferParam(lodPrepassComputeShader, _appendLODKernel, "_LORRIVEXInstanceMatrices", instanceMatricesBuffer);
            // Frustum tests use the widened matrix from BuildFrustumMatrix, while depth tests use
            // the camera's actual projection so that lookups line up with the depth texture.
            cmd.SetComputeMatrixParam(
                lodPrepassComputeShader,
                "_ViewProjectionMatrix",
                BuildFrustumMatrix(camera, renderTargetProjectionFlipped));
            cmd.SetComputeMatrixParam(lodPrepassComputeShader, "_CameraViewMatrix", camera.worldToCameraMatrix);
            cmd.SetComputeMatrixParam(
                lodPrepassComputeShader,
                "_DepthViewProjectionMatrix",
                GL.GetGPUProjectionMatrix(camera.projectionMatrix, renderTargetProjectionFlipped) * camera.worldToCameraMatrix);
            cmd.SetComputeVectorParam(lodPrepassComputeShader, "_CameraPosition", camera.transform.position);
            cmd.SetComputeIntParam(lodPrepassComputeShader, "_EnableDepthOcclusion", hasDepth ? 1 : 0);
            if (hasDepth)
            {
                cmd.SetComputeTextureParam(
                    lodPrepassComputeShader,
                    _appendLODKernel,
                    "_LORRIVEX_OcclusionDepthTexture",
                    depthTarget);
            }

            for (int t = 0; t < templates.Count; t++)
            {
                LORRIVEXTemplateEntry templateEntry = templates[t];
                Template template = templateEntry.template;
                if (template == null)
                    continue;
                if (template.templateMeshes == null)
                    continue;
                if (templateEntry.count <= 0 || templateEntry.lodWriteBuffers.Count == 0)
                    continue;
                if (templateEntry.lodPrepassInProgress)
                {
                    // Keep last completed LOD counts/buffers until current request finishes.
                    continue;
                }
                cmd.SetComputeFloatParam(
                    lodPrepassComputeShader,
                    "_MinDistanceToOccludeSq",
                    template.minOcclusionDistance * template.minOcclusionDistance);

                // Bands are cumulative: mesh distances 10 and 20 give bands 0-10 and 10-30, passed
                // squared as 0-100 and 100-900, and each distance is at least 0.001. Instances are
                // processed 128 per thread group.
                int lodCount = Mathf.Min(template.templateMeshes.Count, templateEntry.lodWriteBuffers.Count);
                if (lodCount <= 0)
                    continue;
                int countThreadGroups = (templateEntry.count + 127) / 128;

                float prev = 0f;
                for (int lod = 0; lod < lodCount; lod++)
                {
                    float distance = Mathf.Max(0.001f, template.templateMeshes[lod] != null ?
                        template.templateMeshes[lod].distance : 0.001f);
                    float next = prev + distance;
                    DispatchLODBand(cmd, templateEntry,
                        templateEntry.lodWriteBuffers[lod],
                        templateEntry.lodCountBuffers[lod],
                        prev * prev, next * next, countThreadGroups);
                    prev = next;
                }

                // Marks the template busy until every band's count arrives, and captures the epoch
                // so that readbacks made stale by a later relayout are ignored; -1 marks counts
                // not yet received.
                templateEntry.lodPrepassInProgress = true;
                templateEntry.pendingLodReadbacks = lodCount;
                int readbackEpoch = templateEntry.lodPrepassEpoch;

                while (templateEntry.tempLodCounts.Count < lodCount)
                    templateEntry.tempLodCounts.Add(0);
                while (templateEntry.cachedLodCounts.Count < lodCount)
                    templateEntry.cachedLodCounts.Add(0);
                for (int i = 0; i < lodCount; i++)
                    templateEntry.tempLodCounts[i] = -1;

                for (int lod = 0; lod < lodCount; lod++)
                    RequestLodCountReadback(cmd, t, lod, templateEntry.lodCountBuffers[lod], readbackEpoch);
            }
        }

        /// <summary>
        /// The append counter must be reset before the dispatch and copied after it, because the
        /// copied counter is the number of indices appended for this band.
        /// </summary>
        private void DispatchLODBand(
            UnsafeCommandBuffer cmd,
            LORRIVEXTemplateEntry entry,
            ComputeBuffer indicesBuffer,
            ComputeBuffer countBuffer,
            float lodMin,
            float lodMax,
            int threadGroups)
        {
            cmd.SetBufferCounterValue(indicesBuffer, 0);
            cmd.SetComputeBufferParam(lodPrepassComputeShader, _appendLODKernel, "_LORRIVEXInstanceIndices", indicesBuffer);
            cmd.SetComputeIntParam(lodPrepassComputeShader, "_StartIndex", entry.startIndex);
            cmd.SetComputeIntParam(lodPrepassComputeShader, "_InstanceCount", entry.count);
            cmd.SetComputeFloatParam(lodPrepassComputeShader, "_LODMin", lodMin);
            cmd.SetComputeFloatParam(lodPrepassComputeShader, "_LODMax", lodMax);
            cmd.DispatchCompute(lodPrepassComputeShader, _appendLODKernel, threadGroups, 1, 1);
            cmd.CopyCounterValue(indicesBuffer, countBuffer, 0);
        }

        /// <summary>
        /// The one-element persistent array outlives this call and is disposed in the completion
        /// callback, also on error or when the result is ignored; a failed read reports 0.
        /// </summary>
        private void RequestLodCountReadback(
            UnsafeCommandBuffer cmd,
            int templateIndex,
            int lodLevel,
            ComputeBuffer countBuffer,
            int epoch)
        {
            var countData = new NativeArray<uint>(1, Allocator.Persistent);
            cmd.RequestAsyncReadbackIntoNativeArray<uint>(
                ref countData,
                countBuffer,
                request =>
                {
                    try
                    {
                        int count = (int)(request.hasError ? 0 : countData[0]);
                        OnLodCountReady(templateIndex, lodLevel, count, request.hasError, epoch);
                    }
                    finally
                    {
                        if (countData.IsCreated)
                            countData.Dispose();
                    }
                });
        }

        /// <summary>
        /// Ignores results after shutdown, for out-of-range templates, for stale epochs and for
        /// finished prepasses. When the last band arrives, write and render buffers are swapped so
        /// the next draw uses the new lists, and all finished counts replace the cached ones at
        /// once.
        /// </summary>
        private void OnLodCountReady(int templateIndex, int lodLevel, int count, bool hasError, int epoch)
        {
            if (World.isShuttingDown)
                return;
            if (templateIndex < 0 || templateIndex >= templates.Count)
                return;

            LORRIVEXTemplateEntry entry = templates[templateIndex];
            if (epoch != entry.lodPrepassEpoch)
                return;
            if (!entry.lodPrepassInProgress)
                return;
            if (lodLevel < 0 || lodLevel >= entry.tempLodCounts.Count)
                return;

            if (hasError)
            {
                Debug.LogError($"[LORRIVEX] AsyncGPUReadback LOD{lodLevel} count failed (template {templateIndex})");
            }

            entry.tempLodCounts[lodLevel] = count;
            entry.pendingLodReadbacks--;
            if (entry.pendingLodReadbacks > 0)
                return;

            int bufferLevels = Mathf.Min(entry.lodWriteBuffers.Count, entry.lodRenderBuffers.Count);
            for (int i = 0; i < bufferLevels; i++)
            {
                (entry.lodWriteBuffers[i], entry.lodRenderBuffers[i]) = (entry.lodRenderBuffers[i], entry.lodWriteBuffers[i]);
            }

            int countLevels = Mathf.Min(entry.cachedLodCounts.Count, entry.tempLodCounts.Count);
            for (int i = 0; i < countLevels; i++)
                entry.cachedLodCounts[i] = entry.tempLodCounts[i];
            entry.lodPrepassInProgress = false;
        }
        
        /// <summary>
        /// Draws each LOD level that has a mesh, a runtime material, a render buffer and a positive
        /// cached count; the level count is capped by the shortest of the mesh, render buffer and
        /// count lists.
        /// </summary>
        private void RenderLODs(UnsafeCommandBuffer cmd)
        {
            for (int t = 0; t < templates.Count; t++)
            {
                LORRIVEXTemplateEntry templateEntry = templates[t];
                Template template = templateEntry.template;
                if (template == null)
                    continue;
                if (template.templateMeshes == null)
                    continue;

                int levelCount = Mathf.Min(template.templateMeshes.Count,
                    Mathf.Min(templateEntry.lodRenderBuffers.Count, templateEntry.cachedLodCounts.Count));
                for (int lod = 0; lod < levelCount; lod++)
                {
                    Template.TemplateMesh meshSettings = template.templateMeshes[lod];
                    if (meshSettings == null || meshSettings.mesh == null)
                        continue;
                    Material runtimeMaterial = lod < templateEntry.runtimeMaterials.Count
                        ? templateEntry.runtimeMaterials[lod]
                        : null;
                    if (runtimeMaterial == null)
                        continue;
                    if (templateEntry.lodRenderBuffers[lod] == null || templateEntry.cachedLodCounts[lod] <= 0)
                        continue;

                    RenderLODBatches(cmd, runtimeMaterial, meshSettings.mesh,
                        templateEntry.lodRenderBuffers[lod], templateEntry.cachedLodCounts[lod]);
                }
            }
        }

        /// <summary>
        /// Splits the draw into batches of at most 500, each given the shared index buffer and its
        /// starting offset; 1200 indices give batches of 500, 500 and 200 at offsets 0, 500 and
        /// 1000.
        /// </summary>
        private void RenderLODBatches(
            UnsafeCommandBuffer cmd,
            Material material,
            Mesh mesh,
            ComputeBuffer indicesBuffer,
            int count)
        {
            if (material == null || mesh == null || indicesBuffer == null || count <= 0)
                return;
            for (int i = 0; i < count; i += maxInstancesPerBatch)
            {
                int batchCount = Mathf.Min(maxInstancesPerBatch, count - i);
                var propertyBlock = new MaterialPropertyBlock();
                propertyBlock.SetBuffer(Constants.lorrivexInstanceIndicesID, indicesBuffer);
                propertyBlock.SetInt("_InstanceOffset", i);
                cmd.DrawMeshInstancedProcedural(mesh, 0, material, 0, batchCount, propertyBlock);
            }
        }
        
        /// <summary>
        /// Computes view-projection after moving the camera back along its forward axis by
        /// frustumCullRadiusOffset and pushing the near plane out by the same amount. That keeps
        /// the near plane in place while widening the frustum's sides at every depth. The camera's
        /// position and near plane are restored before returning.
        /// </summary>
        private Matrix4x4 BuildFrustumMatrix(Camera camera, bool renderTargetProjectionFlipped)
        {
            // This helps specifically for elevated targets, which, pre LOD pre-pass, appear as if under the surface.
            float originalNear = camera.nearClipPlane;
            var originalPos = camera.transform.position;
            camera.transform.position -= camera.transform.forward * frustumCullRadiusOffset;
            camera.nearClipPlane += frustumCullRadiusOffset;
            Matrix4x4 gpuProjection = GL.GetGPUProjectionMatrix(camera.projectionMatrix, renderTargetProjectionFlipped);
            Matrix4x4 cameraWorldToCamera = camera.worldToCameraMatrix;
            Matrix4x4 viewProj = gpuProjection * cameraWorldToCamera;
            camera.nearClipPlane = originalNear;
            camera.transform.position = originalPos;
            return viewProj;
        }

        /// <summary>
        /// Writes one velocity straight to the GPU row; ignored for handles that do not resolve,
        /// including ones still queued for creation.
        /// </summary>
        public void SetInstanceVelocity(Handle handle, Vector3 velocity)
        {
            var physicalInd = ResolveHandle(handle);
            if (physicalInd >= instanceCount || velocityBuffer == null)
                return;
            velocityBuffer.SetData(new[] { velocity }, 0, physicalInd, 1);
        }

        /// <summary>
        /// Overwrites the whole info element of the row, so callers must supply every field, not
        /// only the ones they mean to change.
        /// </summary>
        public void SetInstanceInfo(Handle handle, LORRIVEXInstanceInfo info)
        {
            var physicalInd = ResolveHandle(handle);
            if (physicalInd >= instanceCount || instanceInfoBuffer == null)
                return;
            instanceInfoBuffer.SetData(new[] { info }, 0, physicalInd, 1);
        }

        /// <summary>
        /// Synchronous GPU read of one matrix. Row 3 of the stored matrix holds flag values and the
        /// stable index, so it is replaced with (0, 0, 0, 1) before returning.
        /// </summary>
        public Matrix4x4? GetInstanceMatrixImmediate(Handle handle)
        {
            var physicalInd = ResolveHandle(handle);
            if (physicalInd >= instanceCount || instanceMatricesBuffer == null)
                return null;
            Matrix4x4[] matrices = new Matrix4x4[1];
            instanceMatricesBuffer.GetData(matrices, 0, physicalInd, 1);
            // Handle is not preserved.
            matrices[0].SetRow(3, new Vector4(0f, 0f, 0f, 1f));
            return matrices[0];
        }

        // Note about physical indices: they are ephemeral and should not be saved across frames.
        public void GetInstanceMatrixAsync(Handle handle, Action<Matrix4x4?> callback)
        {
            // Reads one 64-byte matrix at byte offset physical * 64 asynchronously. A flush may
            // move rows before the read completes, so the result is dropped (null) unless the
            // handle still resolves to the same row; errors and shutdown also yield null.
            var physical = ResolveHandle(handle);
            if (physical >= instanceCount || instanceMatricesBuffer == null)
            {
                callback?.Invoke(null);
                return;
            }
            
            AsyncGPUReadback.Request(instanceMatricesBuffer,
                Marshal.SizeOf(typeof(Matrix4x4)), Marshal.SizeOf(typeof(Matrix4x4)) * physical,
                request =>
                {
                    if (request.hasError || World.isShuttingDown)
                    {
                        callback?.Invoke(null);
                        return;
                    }
                    // Check if physical index is still the same.
                    if (ResolveHandle(handle) != physical)
                    {
                        callback?.Invoke(null);
                        return;
                    }
                    var mats = request.GetData<Matrix4x4>();
                    var matrix = mats[0];
                    // Handles are not preserved.
                    matrix.SetRow(3, new Vector4(0f, 0f, 0f, 1f));
                    callback?.Invoke(matrix);
                });
        }

        /// <summary>
        /// Writes a full matrix from the CPU with row 3 rebuilt: m30 to m32 are 0 when the matching
        /// flag is enabled and 1 when it is disabled, and m33 is the stable index. Enabling only
        /// Collision gives row 3 = (1, 0, 1, stableIndex).
        /// </summary>
        public bool SetInstanceMatrix(Handle handle, Matrix4x4 matrix,
            bool movementEnabled, bool collisionEnabled, bool rigidPushEnabled)
        {
            var physicalInd = ResolveHandle(handle);
            if (physicalInd >= instanceCount || instanceMatricesBuffer == null)
                return false;

            uint movementBit = 1u << (int)InstanceFlags.Movement;
            uint collisionBit = 1u << (int)InstanceFlags.Collision;
            uint rigidPushBit = 1u << (int)InstanceFlags.RigidPush;
            uint flagMask = 0u;
            if (movementEnabled)
                flagMask |= movementBit;
            if (collisionEnabled)
                flagMask |= collisionBit;
            if (rigidPushEnabled)
                flagMask |= rigidPushBit;

            matrix.m30 = (flagMask & movementBit) != 0 ? 0f : 1f;
            matrix.m31 = (flagMask & collisionBit) != 0 ? 0f : 1f;
            matrix.m32 = (flagMask & rigidPushBit) != 0 ? 0f : 1f;
            matrix.m33 = handle.stableIndex; // Reset to stable index, in case we had despossessed.
            instanceMatricesBuffer.SetData(new[] { matrix }, 0, physicalInd, 1);
            return true;
        }

        /// <summary>
        /// Hands the row and matrix to the matrix-setting kernel instead of writing the row from
        /// the CPU; it does not rebuild row 3 on the CPU side, and it returns false when the kernel
        /// is missing.
        /// </summary>
        public bool SetInstanceMatrix(Handle handle, Matrix4x4 matrix)
        {
            var physicalInd = ResolveHandle(handle);
            if (physicalInd >= instanceCount || instanceMatricesBuffer == null ||
                setInstanceFlagsShader==null || _setInstanceMatrixKernel<0)
                return false;
            setInstanceFlagsShader.SetBuffer(_setInstanceMatrixKernel, Constants.lorrivexInstanceMatricesID, instanceMatricesBuffer);
            setInstanceFlagsShader.SetInt("_SetInstanceMatrixPhysicalIndex", physicalInd);
            setInstanceFlagsShader.SetMatrix("_SetInstanceMatrixValue", matrix);
            setInstanceFlagsShader.Dispatch(_setInstanceMatrixKernel, 1, 1, 1);
            return true;
        }
        
        /// <summary>
        /// Queues a flag change, merging it with an earlier command for the same handle: enabling
        /// Movement (bit 1) and then disabling Collision (bit 2) leaves dirty 6 and values 2. The
        /// change is applied in the next FlushPendingFlagCommands, and handles that do not resolve
        /// now are ignored.
        /// </summary>
        public void SetInstanceFlag(Handle handle, InstanceFlags flag, bool enable)
        {
            if (ResolveHandle(handle) >= instanceCount) return;

            uint bit = 1u << (int)flag;
            uint value = enable ? bit : 0u;

            if (_pendingFlagMap.TryGetValue(handle, out int idx))
            {
                var existing = _pendingFlagCmds[idx];
                existing.dirty  |= bit;
                existing.values  = (existing.values & ~bit) | value;
                _pendingFlagCmds[idx] = existing;
            }
            else
            {
                _pendingFlagMap[handle] = _pendingFlagCmds.Count;
                _pendingFlagCmds.Add(new PendingFlagCommand
                {
                    handle = handle,
                    dirty  = bit,
                    values = value,
                });
            }
        }

        /// <summary>
        /// Releases every GPU buffer and the templates' LOD buffers and runtime materials; buffers
        /// handed to the relayout utility earlier are left to it.
        /// </summary>
        private void OnDestroy()
        {
            if (ActiveInstance == this)
                ActiveInstance = null;
            instanceMatricesBuffer?.Release();
            velocityBuffer?.Release();
            gridCellCounts?.Release();
            gridParticleIndices?.Release();
            instanceInfoBuffer?.Release();
            lastTimeOnGroundBuffer?.Release();
            _flagCmdsBuffer?.Release();
            _indexOffsetsBuffer?.Release();

            for (int i = 0; i < templates.Count; i++)
            {
                templates[i].ReleaseLODBuffers();
                templates[i].ReleaseRuntimeMaterials();
            }
        }

        /// <summary>
        /// Drops every instance immediately without touching the GPU buffers. Queued inserts,
        /// deletes and flag commands are discarded, so callbacks of queued creates are never
        /// called. Deletion events fire synchronously at the end, once per live or queued-create
        /// handle, with reason NONE; handles already queued for deletion get no event here.
        /// </summary>
        public void ClearInstances()
        {
            var runtimeHandles = new HashSet<Handle>();
            int oldCount = instanceCount;
            for (int p = 0; p < oldCount; p++)
            {
                var h = _physicalToHandle[p];
                if (h.isNull || _pendingDeletes.Contains(h)) continue;
                runtimeHandles.Add(h);
            }

            foreach (var pending in _pendingInserts)
            {
                if (pending.handles == null) continue;
                for (int i = 0; i < pending.handles.Length; i++)
                {
                    if (!pending.handles[i].isNull)
                        runtimeHandles.Add(pending.handles[i]);
                }
            }

            _pendingInserts.Clear();
            _pendingDeletes.Clear();
            _pendingDeleteReasons.Clear();
            _pendingFlagCmds.Clear();
            _pendingFlagMap.Clear();
            Array.Fill(_handleToPhysical, Handle.INVALID_INDEX);
            _instanceCount = 0;
            for (int i = 0; i < templates.Count; i++)
            {
                templates[i].startIndex = 0;
                templates[i].count = 0;
            }
            // Keep the allocation for faster structural modification.
            Array.Clear(_physicalToHandle, 0, _physicalToHandle.Length);
            World.lorrivexAnimationManager?.SetInstanceCount(0);
            NotifyInstanceHandlesChanged();
            NotifyLORRIVEXCountChanged();
            foreach (var handle in runtimeHandles)
                onHandleDeleted?.Invoke(handle, DeletionReason.NONE);
        }

        /// <summary>
        /// Copies the template's slice of the reverse map in physical order; handles queued for
        /// deletion are still included until the next flush.
        /// </summary>
        public Handle[] GetAllHandlesByTemplate(int templateIndex)
        {
            if (templateIndex < 0 || templateIndex >= templates.Count)
                return Array.Empty<Handle>();

            LORRIVEXTemplateEntry entry = templates[templateIndex];
            if (entry.count <= 0)
                return Array.Empty<Handle>();

            Handle[] handles = new Handle[entry.count];
            Array.Copy(_physicalToHandle, entry.startIndex, handles, 0, entry.count);
            return handles;
        }
    }
}
