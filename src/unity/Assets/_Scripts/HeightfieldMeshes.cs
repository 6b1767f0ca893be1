using System;
using System.Collections.Generic;
using Unity.Collections;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.RenderGraphModule;

namespace LORRIVEX {
public class HeightfieldMeshes : MonoBehaviour {
    // -------------------------------------------------------------------------
    // Compute shaders
    // -------------------------------------------------------------------------

    [Header("Compute shaders")]
    [SerializeField] private ComputeShader generateComputeShader;
    [SerializeField] private ComputeShader compactComputeShader;
    [SerializeField] private ComputeShader lodPrepassComputeShader;

    // -------------------------------------------------------------------------
    // Meshes
    // -------------------------------------------------------------------------

    [SerializeField] private List<HeightfieldMesh> meshes = new();

    // -------------------------------------------------------------------------
    // Chunks
    // -------------------------------------------------------------------------

    [Header("Chunks")]
    [SerializeField] private CameraChunkChangeListener smallChunkListener;
    [SerializeField] private CameraChunkChangeListener largeChunkListener;

    // -------------------------------------------------------------------------
    // Shadows
    // -------------------------------------------------------------------------
    
    [Header("Shadows")]
    // The main directional light. Orientation drives the OBB rotation.
    [SerializeField] private Transform mainLight;
    // How far from the main camera shadow casters are drawn. Long shadows
    // from beyond this distance cast into the visible region of the world,
    // so the value should be at least as far as the longest shadow
    // projections you want to preserve.
    [SerializeField] private float maxShadowCasterDistance = 200f;
    // Margin added to the cross-light extents so casters just outside the
    // frustum are not culled.
    [SerializeField] private float shadowOBBDilate = 10f;
    // World→shadow-OBB-LOCAL. Built once per frame in Update from the main
    // camera's frustum corners and the directional light rotation. NOT the
    // shadow camera VP — there is no orthographic camera, lightmap-AABB, or
    // NDC projection involved.
    private Matrix4x4  shadowOBBWorldToLocal;
    private Vector3    shadowOBBHalfExtents;     // local-space, already dilated
    private bool       shadowOBBValid;

    // Upper bound on instances per procedural draw.
    private const int MAX_BATCH = 500;

    // -------------------------------------------------------------------------
    // Private members
    // -------------------------------------------------------------------------

    // Compute kernel indices
    //
    // `generateComputeShader` carries four kernels:
    //   ResetCounters      — per-chunk counter reset (scene build only)
    //   GeneratePoints     — hash-based point placement + counter increment
    //   WriteChunkInfo     — per-chunk matrixInfo header (scene build only)
    //   MarkDead           — per-chunk alive bit cleared (chunk removal)
    //
    // `compactComputeShader` carries one kernel (`Compact`) that reads
    // `_MatricesTable` + `_ChunkMatrixInfo` and AppendStructured-writes the
    // compacted-live subset to a final buffer. Runs after each batch of
    // chunk changes.
    //
    // `lodPrepassComputeShader` carries two kernels:
    //   AppendLOD        — main vegetation draw LOD compaction (per-band),
    //                      frustum/occlusion tested against the view's near
    //                      and depth camera.
    //   AppendShadowLOD  — shadow-caster LOD compaction (per-band),
    //                      tested against the shadow OBB
    //                      (`_ShadowOBBWorldToLocal/HalfExtents`).
    //   Both run on the same MeshInstance buffers; they share
    //   set-per-kernel uniform slots.
    private int kReset      = -1;
    /// <summary>
    /// A kernel stays at -1 when its compute shader is not assigned.
    /// </summary>
    private int kGenerate   = -1;
    private int kWriteInfo  = -1;
    private int kMarkDead   = -1;
    private int kCompact    = -1;
    private int kAppendLOD  = -1;
    private int kAppendShadowLOD = -1;
    // Whether the current LOD prepass bound an occlusion depth texture.
    private bool lodPrepassDepthOcclusionBound;

    // MeshInstance internal state
    private class MeshInstance
    {
        public HeightfieldMesh def;           // asset this instance was created from
        public Material[] runtimeMaterials;
        public int[] forwardPassIndices;      // Pass index per LOD for instanced forward shading
        public int maxSlots;                  // chunk capacity (= listener.MaxChunkCount)
        public int tile;                      // grid^2; constant after scene build
        public ComputeBuffer matricesTable;   // RWStructured, maxSlots * tile entries            — persistent
        public ComputeBuffer chunkMatrixInfo; // RWStructured, maxSlots × ChunkInfo              — persistent
        public ComputeBuffer perChunkCounters;// RWStructured, maxSlots × uint                   — persistent
        // Double buffer for the compacted final-matrix output. `finalMatricesPair[SStable]`
        // is the CURRENT STABLE buffer; `[1-SStable]` is the BACK buffer being filled
        // by The compaction dispatch (when one is in flight). When `SStable` flips at the
        // refinement callback, the back buffer becomes the new stable and the old stable
        // buffer becomes the new write target — so render-time SetBuffer on the *live*
        // stable buffer doesn't happen until after the GPU's final write.
        public ComputeBuffer[] finalMatricesPair = new ComputeBuffer[2];
        public int             stableFinalIndex;      // index of the current stable buffer
        public ComputeBuffer   finalCountBuffer;      // shared FinalCountPool entry
        public int             stableIndicesIndex;    // SStable: which Indices/LodCount buffer is currently stable
        public int[]           cachedLodCountsStable; // [LODCount] live-subset counts, refreshed at refinement time.
                                                      // DrawLOD uses this instead of `instanceCountsBuffer` so
                                                      // the blue-noise progressive fill (which mutates back-buffer
                                                      // LODCount/Indices per frame) doesn't bleed into the stable
                                                      // draw range.
        public ComputeBuffer newChunksBuffer;          // grow-on-demand
        public ComputeBuffer removedSlotsBuffer;       // grow-on-demand
        public int newChunksCapacity;
        public int removedSlotsCapacity;
        public int[] shadowPassIndices; // "ShadowCaster" pass index per LOD; -1 if unavailable
        public int  cachedFinalCount;   // slot count at last compaction; drives LOD prepass
        public bool lodPrepassInProgress;
        public bool compactInProgress;
        // Refinement-deferral handshake. This prevents stale readback data from
        // being promoted while the pool has hit a different slot count during
        // regen, and prevents the chicken-and-egg problem of refinement being
        // deferred indefinitely when the readback doesn't arrive on the same
        // frame the count changes.
        public bool lodNeedsRefresh = false;
        public int  compactGeneration = 0;
        public int  lodGeneration = 0;

        // Mesh-level double-buffered shadow draw data. shadowMatricesStable
        // follows the same SStable flip that Final/Indices/LodCount do, and
        // the per-LOD cascade counts are refreshed in tandem once the
        // LOD-prepass readback lands. Without this, SubmitInstanceShadows would
        // read the shared `finalMatricesPair` (which Compact may overwrite
        // independently) via _InstanceMatrices, and read
        // `cascadeCountsBuffer` (which the next prepass atomicCounts into
        // and the GPU does NOT zero between dispatches) as flat per-LOD
        // counts. The combination races: shadow pass binds steady-state
        // draw range while the GPU is mid-write of the new compaction or
        // mid prepass atomicAdd, producing corrupted/stale draw calls.
        public int      stableShadowIndex = 0;     // parallels stableIndicesIndex
        public ComputeBuffer shadowMatricesStable; // points to finalMatricesPair[stableFinalIndex]
        public int[]    cachedShadowLodCounts;     // [LODCount] cascade-survivor counts at last prepass

        // Shadow LOD prepass coordination. The shadow prepass runs
        // unconditionally every refresh — no visibility-list-changed gate
        // (unlike the main LOD prepass's lodPrepassInProgress when count
        // didn't change). Where the main prepass uses a bool flag, this uses
        // Nullable<bool>: false means "just completed, promote and clear",
        // true means "in flight", null means "no prepass queued".
        public bool? shadowPrepassInProgress = null;
        public int  shadowGeneration = 0;

        // Accessors that hide the dual-buffer indexing. Draw should call
        // these, not the Pair arrays directly, so the SStable swap is
        // observed consistently. Prepass writes use explicit `[1-S]`
        // indexing because that's the back buffer it fills.

        public ComputeBuffer FinalStable      => finalMatricesPair[stableFinalIndex];
        public ComputeBuffer FinalBack        => finalMatricesPair[1 - stableFinalIndex];
        public ComputeBuffer IndicesStable    => instanceIndicesPair[stableIndicesIndex];
        public ComputeBuffer IndicesBack      => instanceIndicesPair[1 - stableIndicesIndex];
        public ComputeBuffer LodCountStable   => lodCountBufferPair[stableIndicesIndex];
        public ComputeBuffer LodCountBack     => lodCountBufferPair[1 - stableIndicesIndex];
        public ComputeBuffer ShadowIndicesStable => shadowIndicesPair[stableShadowIndex];
        public ComputeBuffer ShadowIndicesBack   => shadowIndicesPair[1 - stableShadowIndex];
        public ComputeBuffer ShadowLodCountBack  => shadowLodCountPair[1 - stableShadowIndex];

        public MaterialPropertyBlock renderProperties = new();

        public ComputeBuffer[] instanceIndicesPair = new ComputeBuffer[2];
        public ComputeBuffer[] lodCountBufferPair = new ComputeBuffer[2];

        // CPU-side slot bookkeeping (read/written on the main thread only).
        public Dictionary<Vector2Int, int> chunkToSlot = new();
        public Stack<int> freeSlots = new();
        public List<Vector3Int> pendingAdds = new();             // (chunkX, chunkZ, slot)
        public List<int> pendingRemoves = new();                 // slots to mark dead

        // Shadow buffers — shadow prepass output mirrors the main LOD prepass.
        public ComputeBuffer[] shadowIndicesPair = new ComputeBuffer[2];
        public ComputeBuffer[] shadowLodCountPair = new ComputeBuffer[2];
    }

    // Per-slot header in chunkMatrixInfo (16 bytes).
    private struct ChunkInfo {
        public int chunkX;
        public int chunkZ;
        public int rangeStart;
        public int rangeEnd;
    }

    private readonly List<MeshInstance> instances = new(); // runtime instances

    // -------------------------------------------------------------------------
    // Chunk tracking
    // -------------------------------------------------------------------------

    private readonly HashSet<Vector2Int> queuedAdd = new();
    private readonly HashSet<Vector2Int> queuedRemove = new();
    private readonly HashSet<Vector2Int> queuedEffectsRefresh = new();
    private readonly HashSet<Vector2Int> queuedLargeAdd = new();
    private readonly HashSet<Vector2Int> queuedLargeRemove = new();
    private readonly HashSet<Vector2Int> queuedLargeEffectsRefresh = new();
    /// <summary>
    /// One uint per rented buffer, holding a compaction count. The pool is static and shared by
    /// every HeightfieldMeshes.
    /// </summary>
    private static readonly ComputeBufferPool FinalCountPool  = ComputeBufferPool.GetShared(sizeof(uint), ComputeBufferType.Raw);
    private static readonly Bounds s_shadowBounds = new(Vector3.zero, Vector3.one * 10000);
    /// <summary>
    /// This is true only if some instance has compacted data and at least one of its LODs asks for
    /// depth occlusion.
    /// </summary>
    public bool UsesDepthOcclusion {
        get {
            for (int mi = 0; mi < instances.Count; mi++) {
                MeshInstance inst = instances[mi];
                if (inst.cachedFinalCount > 0 && inst.def != null && inst.def.lods != null) {
                    foreach (InstanceLOD lod in inst.def.lods) {
                        if (lod != null && lod.enableDepthOcclusion) return true;
                    }
                }
            }
            return false;
        }
    }

    // -------------------------------------------------------------------------
    // Unity lifecycle
    // -------------------------------------------------------------------------

    private void Awake() {
        if (generateComputeShader != null) {
            kReset     = generateComputeShader.FindKernel("ResetCounters");
            kGenerate  = generateComputeShader.FindKernel("GeneratePoints");
            kWriteInfo = generateComputeShader.FindKernel("WriteChunkInfo");
            kMarkDead  = generateComputeShader.FindKernel("MarkDead");
        }

        if (compactComputeShader != null) {
            kCompact = compactComputeShader.FindKernel("Compact");
        }

        if (lodPrepassComputeShader != null) {
            kAppendLOD = lodPrepassComputeShader.FindKernel("AppendLOD");
            kAppendShadowLOD = lodPrepassComputeShader.FindKernel("AppendShadowLOD");
        }
        
        if (smallChunkListener != null) {
            smallChunkListener.Subscribe(OnChunkAdd, OnChunkRemove);
        }
        if (largeChunkListener != null) {
            largeChunkListener.Subscribe(OnLargeChunkAdd, OnLargeChunkRemove);
        }

        // These events feed the same per-frame queues as the chunk listeners. RegenerateAllMeshes
        // rebuilds every instance once all tiles are uploaded.
        if (World.heightfield != null) {
            World.heightfield.OnAllTilesUploaded += RegenerateAllMeshes;
            World.heightfield.OnEffectsTexturePixelChange += OnEffectsPixelChanged;
            World.heightfield.OnHeightfieldPointModified   += OnHeightfieldPointModified;
        }

        foreach (HeightfieldMesh def in meshes) {
            AddHeightfieldMesh(def);
        }
    }

    private void OnDestroy() {
        if (World.heightfield != null) {
            World.heightfield.OnAllTilesUploaded -= RegenerateAllMeshes;
            World.heightfield.OnEffectsTexturePixelChange -= OnEffectsPixelChanged;
            World.heightfield.OnHeightfieldPointModified   -= OnHeightfieldPointModified;
        }
        if (smallChunkListener != null) {
            smallChunkListener.Unsubscribe(OnChunkAdd, OnChunkRemove);
        }
        if (largeChunkListener != null) {
            largeChunkListener.Unsubscribe(OnLargeChunkAdd, OnLargeChunkRemove);
        }
        foreach (MeshInstance mi in instances) {
            ReleaseInstance(mi);
        }
        instances.Clear();
    }

    /// <summary>
    /// Recompute the shadow OBB from the CURRENT frustum corners + light rotation
    /// and draw the result in-scene while the object is selected. Lets you eyeball
    /// where the box sits without needing shadow casters visible. Independent of
    /// the per-frame upload — same math, plus a translucent gizmo.
    /// </summary>
    private void OnDrawGizmosSelected() {
        if (!TryComputeShadowOBB(out var obbW2L, out var obbHalf, out var obbCenter)) return;
        var rot = mainLight.rotation;
        var sz = obbHalf * 2f;
        Gizmos.color = new Color(0.4f, 0.4f, 0f, 0.35f);
        Matrix4x4 prev = Gizmos.matrix;
        Gizmos.matrix = Matrix4x4.TRS(obbCenter, rot, Vector3.one);
        sz.x = -sz.x;
        Gizmos.DrawWireCube(Vector3.zero, sz);
        Gizmos.matrix = prev;
    }

    // Shadow OBB world→local + half-extents from the main camera's frustum
    // corners and the directional light's rotation. Hoisted so the gizmo path
    // and the upload path share the same OBB without redundant work.
    private bool TryComputeShadowOBB(out Matrix4x4 worldToLocal, out Vector3 halfExtents, out Vector3 worldCenter) {
        worldToLocal = Matrix4x4.identity;
        halfExtents = Vector3.zero;
        worldCenter = Vector3.zero;
        Camera camera = Camera.main;
        if (camera == null || mainLight == null) return false;

        float camNear = camera.nearClipPlane;
        // The far distance is clamped so the OBB only spans the part of the view where casters are
        // drawn. With a far plane of 1000 and the default 200, the corners are taken at 200.
        float camFar = Mathf.Min(camera.farClipPlane, maxShadowCasterDistance);
        var nearCorners = new Vector3[4];
        var farCorners = new Vector3[4];
        camera.CalculateFrustumCorners(new Rect(0f, 0f, 1f, 1f), camNear, Camera.MonoOrStereoscopicEye.Mono, nearCorners);
        camera.CalculateFrustumCorners(new Rect(0f, 0f, 1f, 1f), camFar, Camera.MonoOrStereoscopicEye.Mono, farCorners);

        var points = new Vector3[8];
        for (int i = 0; i < 4; i++) {
            points[i]     = camera.transform.TransformPoint(nearCorners[i]);
            points[i + 4] = camera.transform.TransformPoint(farCorners[i]);
        }

        Quaternion lightRot = mainLight.rotation;
        Quaternion invLightRot = Quaternion.Inverse(lightRot);
        Vector3 lMin = invLightRot * points[0];
        Vector3 lMax = lMin;
        for (int i = 1; i < 8; i++) {
            Vector3 l = invLightRot * points[i];
            lMin = Vector3.Min(lMin, l);
            lMax = Vector3.Max(lMax, l);
        }

        // The box is axis-aligned in light space. Its x and y come from the eight frustum corners.
        // z is replaced by maxShadowCasterDistance on each side of the centre, so casters up to
        // that far along the light direction are kept.
        Vector3 localCenter = (lMin + lMax) * 0.5f;
        halfExtents = (lMax - lMin) * 0.5f;
        // Cover the full caster projection range along the light direction.
        halfExtents.z = maxShadowCasterDistance;
        halfExtents.x += shadowOBBDilate;
        halfExtents.y += shadowOBBDilate;

        worldCenter = lightRot * localCenter;
        // The matrix rotates a world point into light space and then subtracts the box centre. The
        // box therefore sits at the origin of its local space, with halfExtents on each side.
        worldToLocal = Matrix4x4.Translate(-localCenter) * Matrix4x4.Rotate(invLightRot);
        return true;
    }

    // -------------------------------------------------------------------------
    // Heightfield mesh registry
    // -------------------------------------------------------------------------

    /// <summary>
    /// All HeightfieldMesh assets that request collision capsules.
    /// </summary>
    public IEnumerable<HeightfieldMesh> CollisionMeshDefs {
        get {
            foreach (HeightfieldMesh d in meshes)
                if (d != null && d.collisions) yield return d;
        }
    }

    // -------------------------------------------------------------------------
    // Runtime instance management
    // -------------------------------------------------------------------------

    public void AddHeightfieldMesh(HeightfieldMesh def) {
        if (def == null) return;
        // Registering the same def twice does nothing.
        for (int i = 0; i < instances.Count; i++) {
            if (instances[i].def == def) return;
        }

        MeshInstance mi = CreateInstance(def);
        instances.Add(mi);

        // Backfill from the relevant listener's currently-visible set.
        var listener = ListenerForDef(def);
        if (listener != null) {
            // The new instance is filled from the chunks already in view, instead of waiting for
            // the next boundary crossing.
            foreach (Vector2Int chunk in listener.CurrentlyVisible) {
                AssignSlotForAdd(mi, chunk);
            }
        }
    }

    public void RemoveHeightfieldMesh(HeightfieldMesh def) {
        for (int i = 0; i < instances.Count; i++) {
            // Only the first instance for the def is released. AddHeightfieldMesh ensures there is
            // at most one.
            if (instances[i].def != def) continue;
            ReleaseInstance(instances[i]);
            instances.RemoveAt(i);
            return;
        }
    }

    /// <summary>
    /// Full scene rebuild — re-creates buffers across all instances from
    /// current def properties, and re-issues per-chunk generate dispatches.
    /// Used on tile upload.
    /// </summary>
    public void RegenerateAllMeshes() {
        for (int i = 0; i < instances.Count; i++) {
            RegenerateInstance(instances[i]);
        }
    }

    /// <summary>Targeted rebuild for a single def — leaves other instances untouched.</summary>
    public void RegenerateForDef(HeightfieldMesh def) {
        for (int i = 0; i < instances.Count; i++) {
            if (instances[i].def != def) continue;
            RegenerateInstance(instances[i]);
            return;
        }
    }

    private void RegenerateInstance(MeshInstance mi) {
        // Release pool-backed refinement GPU work: any in-flight compaction or
        // LOD prepass must not write or promote into the next regenerated
        // buffer set. The generations also invalidate callbacks that were
        // already queued by the GPU readback API before this point.
        mi.compactInProgress = false;
        mi.lodPrepassInProgress = false;
        mi.shadowPrepassInProgress = false;
        mi.lodNeedsRefresh = false;
        // The generation bumps make readback callbacks that are already queued return without
        // touching the rebuilt buffers. Clearing the in-progress flags lets new work start at
        // once.
        mi.lodGeneration++;
        mi.compactGeneration++;
        mi.shadowGeneration++;
        // The chunk-change gate in Update requires shadowMatricesStable to equal FinalStable.
        // Re-pointing it here keeps a regen from stalling behind a shadow prepass that will never
        // promote.
        mi.shadowMatricesStable = mi.FinalStable;

        int grid       = EffectiveGridSize(mi.def);
        int newTile    = grid * grid;
        int maxSlots   = mi.maxSlots;

        // Tile-sized buffers are recreated only when the grid changes. When it doesn't, the
        // existing buffers are reused and their contents are rewritten by the re-queued chunks.
        if (newTile != mi.tile) {
            int matricesTableCount = maxSlots * newTile;
            mi.tile = newTile;
            mi.matricesTable?.Release();
            mi.matricesTable = new ComputeBuffer(matricesTableCount, 16);

            // final matrices, double-buffered
            for (int i = 0; i < 2; i++) {
                mi.finalMatricesPair[i]?.Release();
                mi.finalMatricesPair[i] = new ComputeBuffer(matricesTableCount, 16, ComputeBufferType.Append);
            }
            mi.stableFinalIndex = 0;

            // indices, double-buffered. LOD count buffers resize separately
            // below when the LOD count changes; bumping newTile alone
            // doesn't require redoing them.
            for (int i = 0; i < 2; i++) {
                mi.instanceIndicesPair[i]?.Release();
                mi.instanceIndicesPair[i] = new ComputeBuffer(matricesTableCount, sizeof(uint), ComputeBufferType.Append);
            }
            // The stable indices are reset together with the freshly allocated pairs, so
            // FinalStable and IndicesStable both point at index 0.
            mi.stableIndicesIndex = 0;
            // Zero the stable LOD-count mirror so the next DrawLODs after a
            // regen doesn't try to draw from a stale (now meaningless) range.
            if (mi.cachedLodCountsStable != null) {
                for (int i = 0; i < mi.cachedLodCountsStable.Length; i++) mi.cachedLodCountsStable[i] = 0;
            }

            // Shadow buffers — same resize policy.
            for (int i = 0; i < 2; i++) {
                mi.shadowIndicesPair[i]?.Release();
                mi.shadowIndicesPair[i] = new ComputeBuffer(matricesTableCount, sizeof(uint), ComputeBufferType.Append);
            }
            mi.stableShadowIndex = 0;
            mi.shadowMatricesStable = mi.FinalStable;

            // Rebind the materials to the new stable buffers.
            if (mi.runtimeMaterials != null) {
                foreach (Material mat in mi.runtimeMaterials) {
                    if (mat == null) continue;
                    // New buffers invalidate the old bindings, so every material is re-pointed at
                    // the new stable buffers here.
                    mat.SetBuffer(Constants.hfmInstanceMatricesID, mi.FinalStable);
                    mat.SetBuffer(Constants.hfmInstanceIndicesID, mi.IndicesStable);
                }
            }
        }

        int lodCount = mi.def.lods?.Length ?? 0;
        // Materials and per-LOD arrays are rebuilt only when the number of LODs changes. Otherwise
        // the existing ones are kept.
        if (lodCount != (mi.runtimeMaterials?.Length ?? 0)) {
            if (mi.runtimeMaterials != null) {
                foreach (Material mat in mi.runtimeMaterials) {
                    if (mat != null) Destroy(mat);
                }
            }
            mi.runtimeMaterials  = new Material[lodCount];
            mi.forwardPassIndices = new int[lodCount];

            mi.shadowPassIndices = new int[lodCount];
            mi.cachedLodCountsStable = new int[lodCount];
            mi.cachedShadowLodCounts = new int[lodCount];

            // double-buffered LOD count
            for (int i = 0; i < 2; i++) {
                mi.shadowLodCountPair[i]?.Release();
                // ComputeBuffer needs a count of at least 1, so a def with no LODs still gets a
                // one-element buffer.
                mi.shadowLodCountPair[i] = new ComputeBuffer(Mathf.Max(1, lodCount), sizeof(uint), ComputeBufferType.IndirectArguments);
            }
            for (int i = 0; i < 2; i++) {
                mi.lodCountBufferPair[i]?.Release();
                mi.lodCountBufferPair[i] = new ComputeBuffer(Mathf.Max(1, lodCount), sizeof(uint), ComputeBufferType.IndirectArguments);
            }

            for (int i = 0; i < lodCount; i++) {
                if (mi.def.lods[i]?.material != null) {
                    Material mat = new(mi.def.lods[i].material) {
                        enableInstancing = true
                    };
                    int forwardPassIndex = mat.FindPass("UniversalForward");
                    // When a material has no UniversalForward pass, pass 0 is used for forward
                    // drawing.
                    if (forwardPassIndex < 0) forwardPassIndex = 0;
                    mat.SetBuffer(Constants.hfmInstanceMatricesID, mi.FinalStable);
                    mat.SetBuffer(Constants.hfmInstanceIndicesID, mi.IndicesStable);
                    mat.EnableKeyword("HFM_INSTANCING_ENABLED");
                    mi.runtimeMaterials[i] = mat;
                    mi.forwardPassIndices[i] = forwardPassIndex;
                    // FindPass returns -1 when there is no ShadowCaster pass.
                    // SubmitInstanceShadows skips such LODs.
                    mi.shadowPassIndices[i] = mat.FindPass("ShadowCaster");
                } else {
                    mi.shadowPassIndices[i] = -1;
                }
            }
        }

        // Reset slot table — every previously visible chunk is re-queued as a
        // pending add and gets a fresh slot.
        mi.chunkToSlot.Clear();
        mi.freeSlots.Clear();
        // Slots are pushed in reverse so Pop hands out slot 0 first, then 1, and so on, keeping
        // live slots packed toward the start.
        for (int i = maxSlots - 1; i >= 0; i--) mi.freeSlots.Push(i);

        // Clear the chunk info buffer (so dead-slot chunk-info from steady
        // state can't leak through we haven't given a range to).
        var emptyInfo = new ChunkInfo[maxSlots];
        // Establish matrix info buffer.
        mi.chunkMatrixInfo.SetData(emptyInfo);

        // Invalidate the refinement cache until the next readback lands.
        mi.cachedFinalCount = 0;
        if (mi.cachedLodCountsStable != null) {
            for (int i = 0; i < mi.cachedLodCountsStable.Length; i++) mi.cachedLodCountsStable[i] = 0;
        }
        if (mi.cachedShadowLodCounts != null) {
            for (int i = 0; i < mi.cachedShadowLodCounts.Length; i++) mi.cachedShadowLodCounts[i] = 0;
        }
        mi.pendingAdds.Clear();
        mi.pendingRemoves.Clear();

        // Re-queue the currently visible chunks so the slot grid gets
        // generated next frame; without this the buffers stay empty until the
        // player next crosses a chunk boundary.
        var listener = ListenerForDef(mi.def);
        if (listener != null) {
            foreach (Vector2Int chunk in listener.CurrentlyVisible) {
                AssignSlotForAdd(mi, chunk);
            }
        }
    }

    // -------------------------------------------------------------------------
    // Listener callbacks (queue chunk events; the actual processing happens in Update)
    // -------------------------------------------------------------------------

    private void OnChunkAdd(Vector2Int c) {
        // A pending remove is dropped before the add is queued. If the chunk still holds its slot,
        // AssignSlotForAdd keeps it, so there is no regeneration.
        queuedRemove.Remove(c);
        queuedAdd.Add(c);
    }

    private void OnChunkRemove(Vector2Int c) {
        // An add that has not been drained yet is simply cancelled, so a chunk that enters and
        // leaves view within one frame never gets a slot.
        if (!queuedAdd.Remove(c)) queuedRemove.Add(c);
    }

    private void OnLargeChunkAdd(Vector2Int c) {
        queuedLargeRemove.Remove(c);
        queuedLargeAdd.Add(c);
    }

    private void OnLargeChunkRemove(Vector2Int c) {
        if (!queuedLargeAdd.Remove(c)) queuedLargeRemove.Add(c);
    }

    private CameraChunkChangeListener ListenerForDef(HeightfieldMesh def) {
        return def != null && def.useDistantChunks ? largeChunkListener : smallChunkListener;
    }

    /// <summary>
    /// Thread-saver divisor for a def's listener (1 if no listener). Cadence
    /// events are scaled by this on both sides so the consumer's world-rate
    /// cell sizing stays consistent with the enumerator's chunk-multiplier
    /// check — see CameraChunkChangeListener.threadPerformanceDivisor.
    /// </summary>
    public int GetListenerDivisor(HeightfieldMesh def) {
        var listener = ListenerForDef(def);
        // The result is clamped to 1 so a listener configured with 0 or less can't cause a divide
        // by zero in callers.
        return listener != null ? Mathf.Max(1, listener.threadPerformanceDivisor) : 1;
    }

    /// <summary>
    /// World-unit size of a grid cell for the given def — the spacing the
    /// instances are actually generated at, accounting for the thread-saver
    /// divisor (chunkSize / (EffectiveGridSize / divisor)). Exposed so
    /// scripts conforming content to instances can read the exact cell
    /// size the shader expects via a plain getter rather than
    /// recomputing — and thereby possibly diverging from — this formula.
    /// Uses a chunk size of 1 if no listener resolves for the def.
    /// </summary>
    public float GetCellSizeForDef(HeightfieldMesh def) {
        // Max(1, …) keeps a grid smaller than the divisor from dividing by zero. For example,
        // chunkSize 32, grid 32 and divisor 2 give an effective grid of 16 and a cell size of 2.0.
        int effective = Mathf.Max(1, EffectiveGridSize(def) / GetListenerDivisor(def));
        int chunkSize = ListenerForDef(def)?.chunkSize ?? 1;
        return chunkSize / (float)effective;
    }

    /// <summary>
    /// Grid size used for collision (chunkSize) regardless of the configured gridSize.
    /// Render-only instances keep their configured gridSize.
    /// </summary>
    private int EffectiveGridSize(HeightfieldMesh def) {
        // With collisions on, the grid equals chunkSize, which with a divisor of 1 places one cell
        // per world unit. Without a listener the configured gridSize is used.
        if (def == null || !def.collisions) return def?.gridSize ?? 1;
        var listener = ListenerForDef(def);
        return listener != null ? listener.chunkSize : def.gridSize;
    }

    // -------------------------------------------------------------------------
    // Per-instance buffer build
    // -------------------------------------------------------------------------

    private MeshInstance CreateInstance(HeightfieldMesh def) {
        var listener = ListenerForDef(def);
        // Fallback slot capacity, used when the def resolves to no listener.
        int maxSlots = listener != null ? listener.MaxChunkCount : 49;

        int grid = EffectiveGridSize(def);
        int tile = grid * grid;
        int matricesTableCount = maxSlots * tile;

        int lodCount = def.lods?.Length ?? 0;

        var mi = new MeshInstance {
            def              = def,
            maxSlots         = maxSlots,
            tile             = tile,
            runtimeMaterials = new Material[lodCount],
            forwardPassIndices = new int[lodCount],
            shadowPassIndices  = new int[lodCount],
            cachedLodCountsStable = new int[lodCount],
            cachedShadowLodCounts = new int[lodCount],
            matricesTable   = new ComputeBuffer(matricesTableCount, 16),
            chunkMatrixInfo = new ComputeBuffer(maxSlots, 4 * sizeof(uint)),
            perChunkCounters= new ComputeBuffer(maxSlots, sizeof(uint)),
            finalCountBuffer = FinalCountPool.Rent(1)
        };

        // double-buffered final matrices, LOD counts, and shadow buffers
        mi.finalMatricesPair[0] = new ComputeBuffer(matricesTableCount, 16, ComputeBufferType.Append);
        mi.finalMatricesPair[1] = new ComputeBuffer(matricesTableCount, 16, ComputeBufferType.Append);
        mi.instanceIndicesPair[0] = new ComputeBuffer(matricesTableCount, sizeof(uint), ComputeBufferType.Append);
        mi.instanceIndicesPair[1] = new ComputeBuffer(matricesTableCount, sizeof(uint), ComputeBufferType.Append);
        mi.lodCountBufferPair[0] = new ComputeBuffer(Mathf.Max(1, lodCount), sizeof(uint), ComputeBufferType.IndirectArguments);
        mi.lodCountBufferPair[1] = new ComputeBuffer(Mathf.Max(1, lodCount), sizeof(uint), ComputeBufferType.IndirectArguments);
        mi.shadowIndicesPair[0] = new ComputeBuffer(matricesTableCount, sizeof(uint), ComputeBufferType.Append);
        mi.shadowIndicesPair[1] = new ComputeBuffer(matricesTableCount, sizeof(uint), ComputeBufferType.Append);
        mi.shadowLodCountPair[0] = new ComputeBuffer(Mathf.Max(1, lodCount), sizeof(uint), ComputeBufferType.IndirectArguments);
        mi.shadowLodCountPair[1] = new ComputeBuffer(Mathf.Max(1, lodCount), sizeof(uint), ComputeBufferType.IndirectArguments);
        mi.shadowMatricesStable = mi.FinalStable;

        // Clear the chunk info buffer (so empty slots can't leak through).
        var emptyInfo = new ChunkInfo[maxSlots];
        // Establish matrix info buffer.
        mi.chunkMatrixInfo.SetData(emptyInfo);

        // Same reverse push as in RegenerateInstance: slot 0 is the first popped.
        for (int i = maxSlots - 1; i >= 0; i--) mi.freeSlots.Push(i);

        for (int i = 0; i < lodCount; i++) {
            if (def.lods[i]?.material != null) {
                Material mat = new(def.lods[i].material) {
                    enableInstancing = true
                };
                int forwardPassIndex = mat.FindPass("UniversalForward");
                if (forwardPassIndex < 0) forwardPassIndex = 0;
                mat.SetBuffer(Constants.hfmInstanceMatricesID, mi.FinalStable);
                mat.SetBuffer(Constants.hfmInstanceIndicesID, mi.IndicesStable);
                mat.EnableKeyword("HFM_INSTANCING_ENABLED");
                mi.runtimeMaterials[i] = mat;
                mi.forwardPassIndices[i] = forwardPassIndex;
                mi.shadowPassIndices[i] = mat.FindPass("ShadowCaster");
            } else {
                mi.shadowPassIndices[i] = -1;
            }
        }
        return mi;
    }

    private void ReleaseInstance(MeshInstance mi) {
        mi.matricesTable?.Release();
        mi.chunkMatrixInfo?.Release();
        mi.perChunkCounters?.Release();
        for (int i = 0; i < 2; i++) mi.finalMatricesPair[i]?.Release();
        for (int i = 0; i < 2; i++) mi.instanceIndicesPair[i]?.Release();
        for (int i = 0; i < 2; i++) mi.lodCountBufferPair[i]?.Release();
        // The pooled count buffer is returned to the shared pool, not released, since the pool
        // owns it.
        FinalCountPool.Release(mi.finalCountBuffer);
        mi.newChunksBuffer?.Release();
        mi.removedSlotsBuffer?.Release();
        for (int i = 0; i < 2; i++) mi.shadowIndicesPair[i]?.Release();
        for (int i = 0; i < 2; i++) mi.shadowLodCountPair[i]?.Release();

        if (mi.runtimeMaterials != null) {
            foreach (Material mat in mi.runtimeMaterials) {
                if (mat != null) Destroy(mat);
            }
        }
    }

    // -------------------------------------------------------------------------
    // Slot allocation / release
    // -------------------------------------------------------------------------

    private void AssignSlotForAdd(MeshInstance mi, Vector2Int chunk) {
        // A chunk that already has a slot keeps it, so a repeated add never allocates twice.
        if (mi.chunkToSlot.ContainsKey(chunk)) {
            // Already has a slot; nothing to do.
            return;
        }
        // When no slot is free, the chunk is dropped without a slot, so it will not be generated
        // until a later add finds a free one.
        if (mi.freeSlots.Count == 0) {
            // Out of capacity; skip. Shouldn't happen if MaxChunkCount is sized
            // against the listener's view-distance.
            return;
        }
        int slot = mi.freeSlots.Pop();
        mi.chunkToSlot[chunk] = slot;
        mi.pendingAdds.Add(new Vector3Int(chunk.x, chunk.y, slot));
    }

    private void HandleRemoveForInstance(MeshInstance mi, Vector2Int chunk) {
        // Removing a chunk that has no slot does nothing.
        if (!mi.chunkToSlot.TryGetValue(chunk, out int slot)) return;
        mi.chunkToSlot.Remove(chunk);
        mi.freeSlots.Push(slot);
        mi.pendingRemoves.Add(slot);
    }

    private void ForceRegenerateChunkForInstance(MeshInstance mi, Vector2Int chunk) {
        if (!mi.chunkToSlot.ContainsKey(chunk)) return;
        // Remove then add reuses the same slot index, because freeSlots is a stack and the freed
        // slot is the next one popped. The slot then appears in both pendingRemoves and
        // pendingAdds. ProcessChunkChanges runs MarkDead before Generate/WriteChunkInfo, so the
        // slot ends up alive with fresh data.
        HandleRemoveForInstance(mi, chunk);   // queue slot free (pendingRemove)
        AssignSlotForAdd(mi, chunk);          // queue regeneration (pendingAdd)
    }

    private void OnEffectsPixelChanged(int2 worldXZ) {
        if (smallChunkListener != null) {
            // FloorToInt is used instead of integer division so negative coordinates land in the
            // right chunk. With chunkSize 32, x = -1 maps to chunk -1, not 0.
            int cx = Mathf.FloorToInt((float)worldXZ.x / smallChunkListener.chunkSize);
            int cz = Mathf.FloorToInt((float)worldXZ.y / smallChunkListener.chunkSize);
            queuedEffectsRefresh.Add(new Vector2Int(cx, cz));
        }
        if (largeChunkListener != null) {
            int cx = Mathf.FloorToInt((float)worldXZ.x / largeChunkListener.chunkSize);
            int cz = Mathf.FloorToInt((float)worldXZ.y / largeChunkListener.chunkSize);
            queuedLargeEffectsRefresh.Add(new Vector2Int(cx, cz));
        }
    }

    // Sculpting changes the heightfield without touching the effects
    // texture, so the affected chunks are queued for regeneration here too
    // and their instances are rebuilt against the updated heightfield.
    private void OnHeightfieldPointModified(int2 worldXZ, byte newHeight) {
        if (smallChunkListener != null) {
            // Same floor mapping as the effects path. The event is queued for both listener
            // scales, because distant and near instances use different chunk sizes.
            int cx = Mathf.FloorToInt((float)worldXZ.x / smallChunkListener.chunkSize);
            int cz = Mathf.FloorToInt((float)worldXZ.y / smallChunkListener.chunkSize);
            queuedEffectsRefresh.Add(new Vector2Int(cx, cz));
        }
        if (largeChunkListener != null) {
            int cx = Mathf.FloorToInt((float)worldXZ.x / largeChunkListener.chunkSize);
            int cz = Mathf.FloorToInt((float)worldXZ.y / largeChunkListener.chunkSize);
            queuedLargeEffectsRefresh.Add(new Vector2Int(cx, cz));
        }
    }

    // -------------------------------------------------------------------------
    // Per-frame drain (compute the work; visibility-master skip if no pending changes)
    // -------------------------------------------------------------------------

    private void Update() {
        // Process pending chunk changes (directly, no intermediate queue).
        if (queuedAdd.Count > 0 || queuedRemove.Count > 0) {
            for (int mi = 0; mi < instances.Count; mi++) {
                MeshInstance inst = instances[mi];

                // Only dispatch per-instance as needed
                if (inst.def.useDistantChunks) continue;

                // Removes are applied before adds so that slots freed this frame can be handed
                // straight to new chunks. This keeps peak usage within maxSlots when the view
                // slides.
                foreach (Vector2Int c in queuedRemove) {
                    HandleRemoveForInstance(inst, c);
                }

                foreach (Vector2Int c in queuedAdd) {
                    AssignSlotForAdd(inst, c);
                }
            }

            queuedAdd.Clear();
            queuedRemove.Clear();
        }

        // Process large chunk add/remove queues
        if (queuedLargeAdd.Count > 0 || queuedLargeRemove.Count > 0) {
            for (int mi = 0; mi < instances.Count; mi++) {
                MeshInstance inst = instances[mi];

                // Only dispatch per-instance as needed
                if (!inst.def.useDistantChunks) continue;
                {
                    foreach (Vector2Int c in queuedLargeRemove) {
                        HandleRemoveForInstance(inst, c);
                    }

                    foreach (Vector2Int c in queuedLargeAdd) {
                        AssignSlotForAdd(inst, c);
                    }
                }
            }

            queuedLargeAdd.Clear();
            queuedLargeRemove.Clear();
        }
        
        // Process effects re-queue
        if (queuedEffectsRefresh.Count > 0) {
            for (int mi = 0; mi < instances.Count; mi++) {
                MeshInstance inst = instances[mi];
                
                if (inst.def.useDistantChunks) continue;

                foreach (Vector2Int c in queuedEffectsRefresh) {
                    ForceRegenerateChunkForInstance(inst, c);
                }
            }

            queuedEffectsRefresh.Clear();
        }

        // Process large effects re-queue
        if (queuedLargeEffectsRefresh.Count > 0) {
            for (int mi = 0; mi < instances.Count; mi++) {
                MeshInstance inst = instances[mi];
                
                if (!inst.def.useDistantChunks) continue;

                foreach (Vector2Int c in queuedLargeEffectsRefresh) {
                    ForceRegenerateChunkForInstance(inst, c);
                }
            }

            queuedLargeEffectsRefresh.Clear();
        }
        
        // -------------------------------------------------------------
        // Compute phase for this frame.
        for (int mi = 0; mi < instances.Count; mi++) {
            MeshInstance inst = instances[mi];

            bool hasChunkChanges = inst.pendingAdds.Count > 0 || inst.pendingRemoves.Count > 0;
            bool shadowStableAvailable = inst.shadowMatricesStable == inst.FinalStable;

            // Chunk changes are held back while any earlier result is still unconsumed. Compaction
            // writes FinalBack. After an LOD prepass flips stableFinalIndex, the old stable buffer
            // becomes FinalBack, and shadow draws keep reading it through shadowMatricesStable
            // until the next shadow prepass promotes. lodNeedsRefresh means FinalBack holds a
            // compaction that has not yet been promoted. In every blocked case the pending lists
            // are kept and retried next frame.
            if (hasChunkChanges && shadowStableAvailable && inst.shadowPrepassInProgress != true
                && !inst.compactInProgress && !inst.lodNeedsRefresh) {
                ProcessChunkChanges(inst);
            }
        }

        // Compute the shadow OBB once for the shadow prepass.
        UpdateShadowOBB();

        // Dispatch AppendShadowLOD and clear finished shadow prepasses.
        // _InstanceMatrices = the CURRENT STABLE final matrices buffer
        // (FinalStable); writes into ShadowIndicesBack + ShadowLodCountBack
        // (the parallel back-pair for the shadow LOD outputs).
        if (shadowOBBValid && lodPrepassComputeShader != null && kAppendShadowLOD >= 0) {
            for (int i = 0; i < instances.Count; i++) {
                MeshInstance inst = instances[i];
                // Skip while ANY prepass or compaction is writing the back-
                // buffer pair: Compact rewrites the final buffer's counter
                // concurrently, so a shadow prepass dispatched while a
                // compaction or LOD prepass is in flight would race with it.
                // The next successful prepass picks the work up.
                bool needsPrepassOrCompactionWork = inst.compactInProgress || inst.lodNeedsRefresh;
                // A shadow prepass is dispatched only when there is compacted data, none is
                // pending or in flight, and neither compaction nor the LOD prepass is busy.
                if (inst.cachedFinalCount > 0 && !inst.shadowPrepassInProgress.HasValue
                    && !needsPrepassOrCompactionWork && !inst.lodPrepassInProgress) {
                    DispatchShadowPrepassAsync(inst);
                }
                // false means the readback finished last frame. Resetting to null re-arms the
                // dispatch check above for the next frame. true, meaning in flight, is left alone.
                if (inst.shadowPrepassInProgress == false) inst.shadowPrepassInProgress = null;
            }
        }

        // Submit shadow draws every frame.
        SubmitShadowCasters();
    
    }

    // -------------------------------------------------------------------------
    // Graphics.DrawMeshInstancedProcedural shadow-caster submission for the
    // instances kept by the shadow prepass.
    // -------------------------------------------------------------------------
    private void SubmitShadowCasters() {
        for (int i = 0; i < instances.Count; i++) {
            MeshInstance inst = instances[i];
            if (inst.cachedFinalCount <= 0) continue;
            if (inst.cachedShadowLodCounts == null) continue;
            if (inst.ShadowIndicesStable == null) continue;
            if (inst.shadowMatricesStable == null) continue;
            SubmitInstanceShadows(inst);
        }
    }

    private void SubmitInstanceShadows(MeshInstance mi) {
        if (mi.def.lods == null || mi.cachedShadowLodCounts == null
            || mi.ShadowIndicesStable == null
            || mi.shadowMatricesStable == null
            || mi.runtimeMaterials == null) return;

        int tileOffset = 0;
        for (int lod = 0; lod < mi.def.lods.Length && lod < mi.cachedShadowLodCounts.Length; lod++) {
            int count = mi.cachedShadowLodCounts[lod];
            InstanceLOD lodEntry = mi.def.lods[lod];
            if (lodEntry == null || !lodEntry.renderShadows || lodEntry.mesh == null || count <= 0
                || mi.runtimeMaterials[lod] == null
                || mi.shadowPassIndices == null || mi.shadowPassIndices[lod] < 0) {
                // Counts of skipped LODs still advance the offset. The shadow indices are laid out
                // contiguously per band in LOD order, so not advancing would draw a later LOD from
                // an earlier LOD's range.
                tileOffset += count;
                continue;
            }

            Material mat = mi.runtimeMaterials[lod];

            int remaining = count;
            while (remaining > 0) {
                int tileSize = Mathf.Min(MAX_BATCH, remaining);
                mi.renderProperties.Clear();
                mi.renderProperties.SetBuffer(Constants.hfmInstanceMatricesID, mi.shadowMatricesStable);
                mi.renderProperties.SetBuffer(Constants.hfmInstanceIndicesID,  mi.ShadowIndicesStable);
                mi.renderProperties.SetInt   ("_InstanceOffset",               tileOffset);

                Graphics.DrawMeshInstancedProcedural(
                    lodEntry.mesh, 0, mat,
                    s_shadowBounds,
                    tileSize, mi.renderProperties,
                    ShadowCastingMode.ShadowsOnly, true, 0, null, LightProbeUsage.BlendProbes);

                tileOffset += tileSize;
                remaining  -= tileSize;
            }
        }
    }

    // -------------------------------------------------------------------------
    // Shadow OBB — computed once per frame from the main camera's frustum corners
    // and the directional light's rotation. Used by the shadow prepass.
    // -------------------------------------------------------------------------
    private void UpdateShadowOBB() {
        shadowOBBValid = TryComputeShadowOBB(out shadowOBBWorldToLocal, out shadowOBBHalfExtents, out _);
    }

    // -------------------------------------------------------------------------
    // Shadow LOD prepass — same per-band AppendLOD pattern as the forward LOD
    // prepass, but culled against the light-aligned shadow OBB rather than
    // the main camera frustum.
    //
    // Writes into ShadowIndicesBack + ShadowLodCountBack — the parallel
    // back-pair for the shadow LOD output. Its readback callback promotes
    // them to stable.
    // -------------------------------------------------------------------------
    private void DispatchShadowPrepassAsync(MeshInstance mi) {
        if (mi.def.lods == null || mi.def.lods.Length == 0) return;
        Camera camera = Camera.main;
        if (camera == null) return;

        int count = mi.cachedFinalCount;
        // Read from StableFinal + write shadow LOD outputs to the parallel
        // shadow back buffers. SetBuffer by buffer reference means we can't
        // use shader double-buffer indexing — both reads and writes explicitly
        // named per-pair fields above.
        ComputeBuffer sourceMatrices   = mi.FinalStable;
        ComputeBuffer appendShadowIndicesBack  = mi.ShadowIndicesBack;
        ComputeBuffer countShadowBuf           = mi.ShadowLodCountBack;
        // The counter is reset once, not per band, so each CopyCount after a band captures an
        // inclusive end rather than a per-band count.
        appendShadowIndicesBack.SetCounterValue(0);
        lodPrepassComputeShader.SetBuffer(kAppendShadowLOD, Constants.matricesID, sourceMatrices);
        lodPrepassComputeShader.SetBuffer(kAppendShadowLOD, Constants.shadowInstanceIndicesID, appendShadowIndicesBack);
        lodPrepassComputeShader.SetInt("_InstanceCount", count);
        // Shadow OBB (the AppendShadowLOD culling goal): a caster is kept
        // only if it lies inside the light-aligned box.
        lodPrepassComputeShader.SetMatrix("_ShadowOBBWorldToLocal", shadowOBBWorldToLocal);
        lodPrepassComputeShader.SetVector("_ShadowOBBHalfExtents", new Vector4(
            shadowOBBHalfExtents.x, shadowOBBHalfExtents.y, shadowOBBHalfExtents.z, 0f));
        lodPrepassComputeShader.SetVector("_CameraPosition", camera.transform.position);

        // The number of groups is count/128 rounded up. For example, 300 instances gives 3 groups.
        int tg = (count + 127) / 128;
        float lodMin = 0f;
        for (int lod = 0; lod < mi.def.lods.Length; lod++) {
            // Bands are in squared distance. maxDistance values of 20 and 50 give [0, 400) and
            // [400, 2500). A null LOD gets an empty band [lodMin, lodMin) and does not move the
            // boundary.
            float lodMax = mi.def.lods[lod] != null ? mi.def.lods[lod].maxDistance * mi.def.lods[lod].maxDistance : lodMin;
            lodPrepassComputeShader.SetFloat("_LODMin", lodMin);
            lodPrepassComputeShader.SetFloat("_LODMax", lodMax);
            lodPrepassComputeShader.Dispatch(kAppendShadowLOD, tg, 1, 1);
            ComputeBuffer.CopyCount(appendShadowIndicesBack, countShadowBuf, lod * sizeof(uint));
            lodMin = lodMax;
        }

        int shadowGen = ++mi.shadowGeneration;
        mi.shadowPrepassInProgress = true;
        AsyncGPUReadback.Request(countShadowBuf, (AsyncGPUReadbackRequest req) => {
            // A regeneration bumped shadowGeneration and already reset shadowPrepassInProgress
            // itself, so this stale readback leaves all state as it is.
            if (shadowGen != mi.shadowGeneration) return;
            if (World.isShuttingDown || req.hasError || countShadowBuf == null || !countShadowBuf.IsValid()) {
                mi.shadowPrepassInProgress = false;
                return;
            }

            // Cache shadow counts per LOD for the next draw frame.
            NativeArray<uint> shadowCountData = req.GetData<uint>(0);
            int shadowRunningTotal = 0;
            for (int lod = 0; lod < mi.cachedShadowLodCounts.Length && lod < shadowCountData.Length; lod++) {
                int inclusiveEnd = (int)shadowCountData[lod];
                // The shadow bands share one append counter, which is reset once per prepass, so
                // the readback holds inclusive ends. These are turned into per-LOD counts here,
                // for example 40, 90 → 40, 50.
                mi.cachedShadowLodCounts[lod] = inclusiveEnd - shadowRunningTotal;
                shadowRunningTotal = inclusiveEnd;
            }

            // Promote ShadowIndicesBack + ShadowLodCountBack to stable for the next
            // draw frame's SubmitShadowCasters.
            mi.stableShadowIndex = 1 - mi.stableShadowIndex;
            // The shadow indices are only meaningful against the matrices they were culled from.
            // They are paired with the buffer captured at dispatch, not with whatever FinalStable
            // is when the callback runs.
            mi.shadowMatricesStable = sourceMatrices;
            mi.shadowPrepassInProgress = false;
        });
    }

    // -------------------------------------------------------------------------
    // Per-frame rendering driver. Encodes the LOD prepass (async readback) and
    // the per-LOD forward draws into the command buffer. SubmitShadowCasters
    // remains separate (runs every Update).
    // -------------------------------------------------------------------------
    public void RenderForCamera(
        UnsafeCommandBuffer cmd,
        Camera camera,
        TextureHandle depthTarget,
        int pixelWidth, int pixelHeight,
        bool renderTargetProjectionFlipped = false) {
        if (cmd == null || camera == null || lodPrepassComputeShader == null) return;

        for (int mi = 0; mi < instances.Count; mi++) {
            MeshInstance inst = instances[mi];
            if (inst.cachedFinalCount <= 0) continue;

            RunLODAndRender(inst, cmd, camera, depthTarget, pixelWidth, pixelHeight, renderTargetProjectionFlipped);
        }
    }

    // -------------------------------------------------------------------------
    // Per-frame: ensure compaction stays current with pending chunk changes.
    // When pending changes exist it runs the mark-dead and generate
    // dispatches, then the compaction.
    // -------------------------------------------------------------------------

    /// <summary>
    /// Grow the pre-allocated <see cref="MeshInstance.newChunksBuffer"/>
    /// geometrically. Allocation churn here is rare (only on a new peak of
    /// simultaneously pending add slots) but the Vector3Int stride means
    /// each allocate could briefly stall — 2× growth keeps amortised cost
    /// low. After warm-up no allocations occur on the per-frame path.
    /// </summary>
    private void EnsureNewChunkBuffer(MeshInstance mi, int needed) {
        if (mi.newChunksCapacity >= needed) return;
        mi.newChunksBuffer?.Release();
        // The buffer grows to the next power of two, with a minimum of 8: needing 3 gives 8,
        // needing 9 gives 16. Its old contents are discarded, which is fine because SetData
        // follows every call.
        int newCap = Mathf.NextPowerOfTwo(Mathf.Max(8, needed));
        mi.newChunksBuffer = new ComputeBuffer(newCap, sizeof(int) * 3);
        mi.newChunksCapacity = newCap;
    }

    /// <summary>Same as EnsureNewChunkBuffer but for the removed-slots buffer (uint per entry).</summary>
    private void EnsureRemoveBuffer(MeshInstance mi, int needed) {
        if (mi.removedSlotsCapacity >= needed) return;
        mi.removedSlotsBuffer?.Release();
        int newCap = Mathf.NextPowerOfTwo(Mathf.Max(8, needed));
        mi.removedSlotsBuffer = new ComputeBuffer(newCap, sizeof(uint));
        mi.removedSlotsCapacity = newCap;
    }

    private void ProcessChunkChanges(MeshInstance mi) {
        // Removals must be dispatched before additions. A slot freed and reused in the same batch
        // is in both lists, and marking it dead after regeneration would hide the new chunk.
        if (mi.pendingRemoves.Count > 0 && generateComputeShader != null) {
            int removeCount = mi.pendingRemoves.Count;
            EnsureRemoveBuffer(mi, removeCount);
            mi.removedSlotsBuffer.SetData(mi.pendingRemoves);

            generateComputeShader.SetBuffer(kMarkDead, Constants.chunkMatrixInfoID, mi.chunkMatrixInfo);
            generateComputeShader.SetBuffer(kMarkDead, Constants.removedSlotsID,  mi.removedSlotsBuffer);
            generateComputeShader.SetInt   ("_RemovedChunkCount", removeCount);
            // The group count is removeCount/64 rounded up, so 65 removals need 2 groups.
            int groups = (removeCount + 63) / 64;
            generateComputeShader.Dispatch(kMarkDead, groups, 1, 1);
        }

        if (mi.pendingAdds.Count > 0 && generateComputeShader != null) {
            int newChunkCount = mi.pendingAdds.Count;
            EnsureNewChunkBuffer(mi, newChunkCount);
            mi.newChunksBuffer.SetData(mi.pendingAdds);

            SetupGenerateUniforms(mi, newChunkCount);

            int resetGroups = (newChunkCount + 63) / 64;
            generateComputeShader.Dispatch(kReset, resetGroups, 1, 1);

            int divisor = GetListenerDivisor(mi.def);
            // Thread groups per axis over the divisor-reduced grid, one
            // z-slice per new chunk.
            int groupsPerAxis = Mathf.Max(1, Mathf.CeilToInt(EffectiveGridSize(mi.def) / 16f / divisor));
            generateComputeShader.Dispatch(kGenerate, groupsPerAxis, groupsPerAxis, newChunkCount);
            generateComputeShader.Dispatch(kWriteInfo, resetGroups, 1, 1);
        }

        mi.pendingAdds.Clear();
        mi.pendingRemoves.Clear();

        if (compactComputeShader != null) {
            CompactInstance(mi);
        }
    }

    private void SetupGenerateUniforms(MeshInstance mi, int newChunkCount) {
        HeightfieldMesh def = mi.def;

        int[] kernels = { kReset, kGenerate, kWriteInfo };
        foreach (int k in kernels) {
            generateComputeShader.SetBuffer(k, Constants.newChunksID, mi.newChunksBuffer);
            generateComputeShader.SetBuffer(k, Constants.perChunkCountersID,   mi.perChunkCounters);
            generateComputeShader.SetBuffer(k, Constants.chunkMatrixInfoID,     mi.chunkMatrixInfo);
            generateComputeShader.SetBuffer(k, Constants.matricesTableID,   mi.matricesTable);
        }

        // Uses the heightfield's effects texture when one exists.
        generateComputeShader.SetTexture(kGenerate, "_MeshVisibilityTex", World.heightfield?.EffectsTexture);

        generateComputeShader.SetInt  ("_NewChunkCount",  newChunkCount);
        // This is integer division, so a grid of 33 with a divisor of 2 runs as 16.
        generateComputeShader.SetInt  ("_GridSize",       EffectiveGridSize(def) / GetListenerDivisor(def));
        generateComputeShader.SetInt  ("_Tile",           mi.tile);
        generateComputeShader.SetFloat(Constants.chunkSizeID,      (ListenerForDef(def)?.chunkSize ?? 1));
        generateComputeShader.SetVector(Constants.scaleMinID,     def.scaleMin);
        generateComputeShader.SetVector(Constants.scaleMaxID,     def.scaleMax);

        if (def.collisions) {
            generateComputeShader.SetInt  ("_UseCollisionHash", 1);
            generateComputeShader.SetFloat("_CollisionRadius",  def.collisionRadius);
            generateComputeShader.SetFloat(Constants.densityID,         def.collisionDensity);
            generateComputeShader.SetFloat(Constants.randomnessID,      def.collisionRandomness);
            // Force-upright for collision-radius trunks.
            generateComputeShader.SetFloat(Constants.orientToGroundID,  0f);
        } else {
            generateComputeShader.SetInt  ("_UseCollisionHash", 0);
            generateComputeShader.SetFloat("_CollisionRadius",  0f);
            generateComputeShader.SetFloat(Constants.densityID,         def.density);
            generateComputeShader.SetFloat(Constants.randomnessID,      def.randomness);
            generateComputeShader.SetFloat(Constants.orientToGroundID,  def.orientToGround);
        }
    }

    /// <summary>
    /// Trigger the compaction into the back buffer of the final-matrices
    /// pair. The async readback callback stores the compacted count in
    /// cachedFinalCount and flags the next LOD prepass to promote the back
    /// buffer to stable.
    /// </summary>
    private void CompactInstance(MeshInstance mi) {
        ComputeBuffer compactToBuf = mi.FinalBack;
        compactToBuf.SetCounterValue(0);

        compactComputeShader.SetBuffer(kCompact, Constants.matricesTableID,      mi.matricesTable);
        compactComputeShader.SetBuffer(kCompact, Constants.chunkMatrixInfoID,      mi.chunkMatrixInfo);
        compactComputeShader.SetBuffer(kCompact, Constants.finalMatricesOutputID, compactToBuf);
        compactComputeShader.SetInt   ("_MaxSlots", mi.maxSlots);
        compactComputeShader.SetInt   ("_Tile",     mi.tile);

        // Compaction walks every slot's whole tile, live or not. For example, 49 slots × 256 cells
        // = 12544 units gives 196 groups of 64.
        int totalUnits = mi.maxSlots * mi.tile;
        int groups = (totalUnits + 63) / 64;
        compactComputeShader.Dispatch(kCompact, groups, 1, 1);

        // The append counter after compaction is the number of live matrices. It is copied to the
        // pooled buffer so it can be read back without stalling.
        ComputeBuffer.CopyCount(compactToBuf, mi.finalCountBuffer, 0);

        int compactGen = mi.compactGeneration;
        mi.compactInProgress = true;
        AsyncGPUReadback.Request(mi.finalCountBuffer, (AsyncGPUReadbackRequest req) => {
            // During shutdown only the flag is cleared, so nothing else is touched on buffers that
            // may already be released.
            if (World.isShuttingDown) {
                mi.compactInProgress = false;
                return;
            }
            if (req.hasError || mi.finalCountBuffer == null || !mi.finalCountBuffer.IsValid()) {
                mi.compactInProgress = false;
                return;
            }

            // A full regen while this readback was in flight invalidates it.
            if (compactGen != mi.compactGeneration) {
                mi.compactInProgress = false;
                return;
            }

            mi.cachedFinalCount = (int)req.GetData<uint>(0)[0];
            // The flag is raised only for a non-zero count. RunLODAndRender returns early when the
            // count is zero, so no prepass would ever clear a raised flag, and Update would then
            // block ProcessChunkChanges forever.
            mi.lodNeedsRefresh = mi.cachedFinalCount > 0;
            // Bumping the generation makes any LOD prepass readback already in flight return
            // without promoting. Its counts were computed from the matrices that this compaction
            // replaces.
            mi.lodGeneration++;
            mi.compactInProgress = false;
        });
    }

    // -------------------------------------------------------------------------
    // Per-frame render driver. Encodes the LOD-prepass dispatches and the
    // per-LOD draws into the provided command buffer.
    // Called from HeightfieldMeshes.RenderForCamera.
    // -------------------------------------------------------------------------

    private void RunLODAndRender(
        MeshInstance                              mi,
        UnsafeCommandBuffer                       cmd,
        Camera                                    camera,
        TextureHandle                             depthTarget,
        int pixelWidth, int pixelHeight,
        bool renderTargetProjectionFlipped) {
        if (mi.def.lods == null || mi.def.lods.Length == 0 || mi.def.lods[0]?.mesh == null) return;
        if (mi.runtimeMaterials == null || mi.runtimeMaterials.Length == 0) return;

        // cachedFinalCount comes from the readback callback set in
        // CompactInstance. = 0 until the first successful compaction
        // lands; the LOD prepass dispatch is skipped in that window and
        // AppendLOD would otherwise be a no-op anyway.
        int count = mi.cachedFinalCount;
        if (count <= 0) return;

        // Run the (async) LOD prepass dispatch. Visibility-list change → back
        // buffers + pending counters get the new frustum-filtered IndexBuffer
        // + LodCount.
        if (lodPrepassComputeShader != null) {
            // After a compaction the prepass reads FinalBack and, on readback, promotes it.
            // Otherwise it re-culls FinalStable against this frame's camera.
            if (mi.lodNeedsRefresh) {
                // Compaction just finished: AppendLOD reads the freshly
                // compacted back buffer and its readback promotes it to
                // the stable final matrices buffer.
                if (!mi.lodPrepassInProgress) {
                    PerformLODPrepassAsync(mi, count, cmd, camera, depthTarget, pixelWidth, pixelHeight, renderTargetProjectionFlipped,
                        refreshCompactedMatrices: true);
                }
            } else if (!mi.lodPrepassInProgress) {
                PerformLODPrepassAsync(mi, count, cmd, camera, depthTarget, pixelWidth, pixelHeight, renderTargetProjectionFlipped,
                    refreshCompactedMatrices: false);
            }
        }

        RenderLODs(mi, cmd);
    }

    // -------------------------------------------------------------------------
    // LOD prepass: dispatch + per-LOD counts so the per-LOD draws see the
    // right instance range.
    // -------------------------------------------------------------------------

    /// <summary>
    /// Establish before `AppendLOD`-kernel is called. Returns `false`
    /// to indicate the prepass should be skipped.
    /// </summary>
    private bool BeginLODPrepass(
        MeshInstance    mi,
        ComputeBuffer   sourceMatrices,
        int             count,
        UnsafeCommandBuffer cmd,
        Camera          camera,
        TextureHandle   depthTarget,
        int pixelWidth, int pixelHeight,
        bool renderTargetProjectionFlipped,
        out int          tg) {
        tg = 0;
        if (camera == null) return false;

        HeightfieldMesh def = mi.def;
        // Depth occlusion only when a depth target exists and some LOD asks for it.
        bool enableDepthOcclusion = depthTarget.IsValid()
            && def.lods != null
            && Array.Exists(def.lods, l => l != null && l.enableDepthOcclusion);
        // This field carries the decision to DispatchAllLODBands. It is set per instance
        // immediately before that instance's bands are encoded.
        lodPrepassDepthOcclusionBound = enableDepthOcclusion;

        // This is reset once for all bands, which gives the running-total layout that
        // PromoteBackToStable decodes.
        cmd.SetBufferCounterValue(mi.IndicesBack, 0); // Reset append pointer
        cmd.SetComputeBufferParam(lodPrepassComputeShader, kAppendLOD, "_Matrices", sourceMatrices);
        cmd.SetComputeBufferParam(lodPrepassComputeShader, kAppendLOD, "_InstanceIndices", mi.IndicesBack);

        cmd.SetComputeMatrixParam(lodPrepassComputeShader, "_ViewProjectionMatrix",
            BuildFrustumMatrix(camera, renderTargetProjectionFlipped, def.frustumCullOffset));
        cmd.SetComputeMatrixParam(lodPrepassComputeShader, "_CameraViewMatrix", camera.worldToCameraMatrix);
        cmd.SetComputeMatrixParam(lodPrepassComputeShader, "_DepthViewProjectionMatrix",
            GL.GetGPUProjectionMatrix(camera.projectionMatrix, renderTargetProjectionFlipped) * camera.worldToCameraMatrix);
        cmd.SetComputeVectorParam(lodPrepassComputeShader, "_CameraPosition",  camera.transform.position);
        cmd.SetComputeVectorParam(lodPrepassComputeShader, "_DepthTextureSize",
            new Vector4(pixelWidth, pixelHeight, pixelWidth > 0 ? 1f / pixelWidth : 0f, pixelHeight > 0 ? 1f / pixelHeight : 0f));

        cmd.SetComputeIntParam  (lodPrepassComputeShader, "_InstanceCount", count);

        cmd.SetComputeFloatParam(lodPrepassComputeShader, "_MinDistanceToOccludeSq", def.minOcclusionDistance * def.minOcclusionDistance);
        cmd.SetComputeFloatParam(lodPrepassComputeShader, "_MinFrustumCullDistSq",   def.minFrustumCullDistance   * def.minFrustumCullDistance);

        if (enableDepthOcclusion) {
            cmd.SetComputeTextureParam(lodPrepassComputeShader, kAppendLOD, "_HFM_OcclusionDepthTexture",
                depthTarget);
        }

        // threadgroups = dispatch size
        tg = (count + 127) / 128;
        return true;
    }

    /// <summary>
    /// Computes the camera view-projection matrix used by the LOD compaction cull,
    /// nudging the camera position/near-plane by <c>frustumCullOffset</c>
    /// before reading the matrices.
    /// </summary>
    private Matrix4x4 BuildFrustumMatrix(Camera camera, bool renderTargetProjectionFlipped, float frustumCullOffset) {
        float orgNear = camera.nearClipPlane;
        Vector3 orgPos  = camera.transform.position;
        // The camera is moved back along its forward axis and the near plane is pushed out by the
        // same offset. The near plane stays in the same place in world space while the frustum
        // apex moves back, which widens the sides of the culling volume. The camera is restored
        // before returning, so rendering never sees the change.
        camera.transform.position -= camera.transform.forward * frustumCullOffset;
        camera.nearClipPlane += frustumCullOffset;
        Matrix4x4 proj = GL.GetGPUProjectionMatrix(camera.projectionMatrix, renderTargetProjectionFlipped);
        Matrix4x4 view = camera.worldToCameraMatrix;
        camera.nearClipPlane = orgNear;
        camera.transform.position   = orgPos;
        return proj * view;
    }

    /// <summary>
    /// Dispatches AppendLOD for one band `[lodMin, lodMax)`, then copies
    /// the writer-counter value into `countBuf[countOffsetUints]` so the
    /// per-LOD count survives into the commit step.
    /// </summary>
    private void DispatchLODBand(
        MeshInstance mi, UnsafeCommandBuffer cmd, float lodMin, float lodMax, int tg,
        int countOffsetUints, bool enableDepthOcclusion, float occlusionHeightOffset) {
        cmd.SetComputeIntParam(lodPrepassComputeShader, "_EnableDepthOcclusion", enableDepthOcclusion ? 1 : 0);
        cmd.SetComputeFloatParam(lodPrepassComputeShader,  "_OcclusionHeightOffset", occlusionHeightOffset);

        cmd.SetComputeFloatParam(lodPrepassComputeShader,  "_LODMin", lodMin);
        cmd.SetComputeFloatParam(lodPrepassComputeShader,  "_LODMax", lodMax);
        cmd.DispatchCompute(lodPrepassComputeShader, kAppendLOD, tg, 1, 1);
        // The counter value is written at byte offset band × 4, so LodCountBack holds one uint per
        // LOD in band order.
        cmd.CopyCounterValue(mi.IndicesBack, mi.LodCountBack, (uint)(countOffsetUints * sizeof(uint)));
    }

    /// <summary>
    /// Iterates LOD bands (mesh indirection index = band) and dispatches each one.
    /// Uses running-total semantics from the shader side; the readback callback
    /// converts inclusive ends to per-LOD counts.
    /// </summary>
    private void DispatchAllLODBands(MeshInstance mi, UnsafeCommandBuffer cmd, int threadGroups) {
        InstanceLOD[] lods = mi.def.lods;
        if (lods == null || lods.Length == 0) return;
        float lodMin = 0f;
        for (int i = 0; i < lods.Length; i++) {
            // Same squared-distance banding as the shadow prepass. A null LOD entry yields an
            // empty band but still gets its own count slot at index i.
            float lodMax = lods[i] != null ? lods[i].maxDistance * lods[i].maxDistance : lodMin;
            bool depthOccl = lodPrepassDepthOcclusionBound && lods[i] != null && lods[i].enableDepthOcclusion;
            DispatchLODBand(mi, cmd, lodMin, lodMax, threadGroups, i, depthOccl, mi.def.occlusionHeightOffset);
            lodMin = lodMax; // running total into the next band
        }
    }

    /// <summary>
    /// Low-cost Stable buffer swap after an LOD prepass readback lands:
    /// flips the per-instance stable/back indices, converts the cumulative-end
    /// counts into cached per-LOD counts, and refreshes material buffer bindings.
    /// </summary>
    private void PromoteBackToStable(MeshInstance mi, NativeArray<uint> countData) {
        mi.stableIndicesIndex = 1 - mi.stableIndicesIndex;

        int running = 0;
        for (int lod = 0; lod < mi.cachedLodCountsStable.Length && lod < countData.Length; lod++) {
            int inclusiveEnd = (int)countData[lod];
            // The append counter is reset only once, before the first band, so each copied value
            // is a running total. Inclusive ends of 120, 300 and 450 give per-LOD counts of 120,
            // 180 and 150.
            mi.cachedLodCountsStable[lod] = inclusiveEnd - running;
            running = inclusiveEnd;
        }

        if (mi.runtimeMaterials != null) {
            foreach (Material mat in mi.runtimeMaterials) {
                if (mat == null) continue;
                mat.SetBuffer(Constants.hfmInstanceMatricesID, mi.FinalStable);
                mat.SetBuffer(Constants.hfmInstanceIndicesID,  mi.IndicesStable);
            }
        }
    }

    /// <summary>
    /// Async LOD prepass orchestrator. The body is split across helpers
    /// so the per-concern logic (uniform binding, LOD band dispatch,
    /// readback post-processing) stays separate; this
    /// method just sequences them and kicks off the async readback.
    /// </summary>
    private void PerformLODPrepassAsync(
        MeshInstance                              mi,
        int                                       count,
        UnsafeCommandBuffer                       cmd,
        Camera                                    camera,
        TextureHandle                             depthTarget,
        int pixelWidth, int pixelHeight,
        bool                                      renderTargetProjectionFlipped,
        bool                                      refreshCompactedMatrices) {
        // COMPACTION-DONE branch reads the freshly compacted back buffer
        // (FinalBack); the regular branch reads FinalStable.
        ComputeBuffer sourceMatrices = refreshCompactedMatrices ? mi.FinalBack : mi.FinalStable;
        if (!BeginLODPrepass(mi, sourceMatrices, count, cmd, camera, depthTarget, pixelWidth, pixelHeight, renderTargetProjectionFlipped,
            out int threadGroups)) return;
        int gen = mi.lodGeneration;

        DispatchAllLODBands(mi, cmd, threadGroups);

        // LodCountBack holds the count value for each active LOD, but also captures
        // count for LODs that don't have meshes, fine as long as cachedLodCountsStable uses
        // the indirection.
        ComputeBuffer countBuf = mi.LodCountBack;
        int lodLen = mi.def.lods?.Length ?? 0;
        // The array is sized to the LOD count, with a minimum of 1, to match LodCountBack.
        NativeArray<uint> countData = new(Mathf.Max(1, lodLen), Allocator.Persistent);

        mi.lodPrepassInProgress = true;
        cmd.RequestAsyncReadbackIntoNativeArray(ref countData, countBuf, (AsyncGPUReadbackRequest r) => {
            try {
                // Main thread shutting down — PromoteBackToStable's
                // SetBuffer on each LOD base material would touch the
                // destroyed render-thread manager. Also skip if the
                // back-pair count/matrices buffers were Released out-from-
                // under us by a regeneration mid-flight.
                if (World.isShuttingDown || r.hasError || countBuf == null || !countBuf.IsValid()) return;
                // A regeneration or a newer compaction bumped lodGeneration after this request, so
                // these counts belong to buffers that have since changed and must not be promoted.
                if (gen != mi.lodGeneration) return;

                // Now that we know a compacted matrices buffer is stable
                // we can flip it back to stable (if this async job is for it).
                if (refreshCompactedMatrices) {
                    // This flip must happen before PromoteBackToStable, which rebinds the
                    // materials to FinalStable. Otherwise the materials would keep pointing at the
                    // pre-compaction buffer.
                    mi.stableFinalIndex = 1 - mi.stableFinalIndex;
                    mi.lodNeedsRefresh  = false;
                }
                PromoteBackToStable(mi, countData);
            } finally {
                if (countData.IsCreated) countData.Dispose();
                mi.lodPrepassInProgress = false;
            }
        });
    }

    private void RenderLODs(MeshInstance mi, UnsafeCommandBuffer cmd) {
        if (mi.def.lods == null || mi.cachedLodCountsStable == null) return;

        int runningOffset = 0;
        for (int lod = 0; lod < mi.def.lods.Length && lod < mi.cachedLodCountsStable.Length; lod++) {
            int count = mi.cachedLodCountsStable[lod];
            Mesh mesh = mi.def.lods[lod]?.mesh;

            // Tile the LOD's visible-instance range in MAX_BATCH-sized bites;
            // _InstanceOffset shifts which tile portion the vertex shader
            // indexes into InstanceIndices.
            for (int o = 0; o < count; o += MAX_BATCH) {
                int batch = Mathf.Min(MAX_BATCH, count - o);
                DrawLOD(cmd, mi, mesh, runningOffset + o, batch, lod);
            }

            // The offset advances even for LODs whose mesh or material is missing, so each later
            // LOD still starts at its own range in the shared index buffer. For counts of 120 and
            // 180, LOD 1 starts at index 120.
            runningOffset += count;
        }
    }

    private void DrawLOD(UnsafeCommandBuffer cmd, MeshInstance mi, Mesh mesh, int instanceOffset, int batch, int lodIndex) {
        if (mesh == null || batch <= 0) return;

        Material mat = mi.runtimeMaterials != null && lodIndex < mi.runtimeMaterials.Length
            ? mi.runtimeMaterials[lodIndex] : null;
        if (mat == null) return;

        mi.renderProperties.Clear();
        mi.renderProperties.SetInt ("_InstanceOffset",             instanceOffset);

        // _InstanceOffset shifts where this batch starts in the stable indices. The buffers
        // themselves were bound on the material at promotion time.
        cmd.DrawMeshInstancedProcedural(mesh, 0, mat, mi.forwardPassIndices[lodIndex], batch, mi.renderProperties);
    }
}
}
