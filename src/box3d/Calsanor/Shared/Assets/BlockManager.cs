using System;
using System.Collections.Generic;
using Unity.Mathematics;
using UnityEngine;
using LORRIVEX;

namespace LORRIVEX
{
/// <summary>
/// Runs before scripts with the default execution order, so a pending grid rebuild in Update
/// happens before those scripts' Update in the same frame.
/// </summary>
[DefaultExecutionOrder(-10001)]
public class BlockManager : MonoBehaviour
{
    [SerializeField]
    ComputeShader collisionComputeShader;

    [Header("Box Colliders")]
    [SerializeField]
    bool generateBoxColliders = false; // Optional: generate Unity BoxCollider for external broadphase/optimization

    [SerializeField]
    int blockLayer = 0;

    Transform aabbBlocksParent;
    Transform nonAabbBlocksParent;

    [SerializeField]
    float capsuleRadius = 0.5f;
    [SerializeField]
    float capsuleHeight = 1f;
    [SerializeField]
    float collisionMargin = 0.01f;
    [SerializeField]
    float maxStepHeight = 0.2f;

    [SerializeField] float steepFriction = 0.996f;
    [SerializeField] float groundFriction = 0.9f;

    [Header("Heightfield")]
    [Header("Debug")]
    [SerializeField]
    bool showCubes = false;
    [SerializeField]
    bool showCells = false;
    [SerializeField]
    bool debugPlayerCollisions = false;

    // Public lookup helper: obtain block data by id from the block data buffer.
    // Returns true when the id is valid and block is copied into 'block'.
    public bool TryGetBlock(int id, out Block block)
    {
        return m_blocks.TryGetValue(id, out block);
    }

    Dictionary<int, Block> m_blocks = new Dictionary<int, Block>();
    int m_nextId = 0;

    Dictionary<int, BoxCollider> m_colliders = new Dictionary<int, BoxCollider>();

    bool lastGenerateBoxColliders = false;
    bool dirtyMapData = true;

    int clearKernel;
    int insertKernel;
    int applyKernel;

    ComputeBuffer allBlocksBuffer; // Now persistent for cross-frame stability
    ComputeBuffer gridCellCounts;  // 8192
    ComputeBuffer gridBlockIndices; // 8192 * 32
    ComputeBuffer pairsBuffer;

    List<GridPair> occupiedCells = new List<GridPair>();
    private HashSet<int3> occupiedCellsChanged = new HashSet<int3>();
    public event System.Action onOccupiedCellsChanged;

    Dictionary<int3, List<int>> m_chunkBlocks = new Dictionary<int3, List<int>>();
    readonly HashSet<int> queryVisited = new HashSet<int>();

    const int COLLISIONS_CELL_SIZE = 3;
    const int COLLISIONS_GRID_SIZE = 8192;
    const int COLLISIONS_MAX_PER_CELL = 32;
    const float COLLISIONS_CELL_EPSILON = 0.0001f; // small guard to avoid missing cells due to floating point inaccuracies
    const int DEBUG_PLAYER_COLLISION_CANDIDATE_CAPACITY = 256;

    public delegate void BlockVisitor(int blockId, Block block);

    public float GpuCellSize => COLLISIONS_CELL_SIZE;
    public int GpuBlockCount => m_blocks.Count;
    public int GpuGridSize => COLLISIONS_GRID_SIZE;
    public int GpuMaxPerCell => COLLISIONS_MAX_PER_CELL;
    public ComputeBuffer GpuAllBlocksBuffer => allBlocksBuffer;
    public ComputeBuffer GpuGridCellCounts => gridCellCounts;
    public ComputeBuffer GpuGridBlockIndices => gridBlockIndices;

    // Approximate sandbox-side GPU allocation size for non-debug occlusion paths.
    public long NonDebugBufferMemoryBytes =>
        GetComputeBufferMemoryBytes(allBlocksBuffer) +
        GetComputeBufferMemoryBytes(gridCellCounts) +
        GetComputeBufferMemoryBytes(gridBlockIndices) +
        GetComputeBufferMemoryBytes(pairsBuffer);

    /// <summary>
    /// Computed as long because count * stride can exceed int range for large buffers. Example:
    /// gridBlockIndices is 8192 * 32 * 4 = 1,048,576 bytes.
    /// </summary>
    static long GetComputeBufferMemoryBytes(ComputeBuffer buffer)
    {
        if (buffer == null)
            return 0;

        return (long)buffer.count * buffer.stride;
    }

    /// <summary>
    /// Query all blocks intersecting a world-space AABB (axis-aligned). This
    /// visits chunks overlapping the AABB and invokes `visit` for each unique
    /// block id exactly once. This is a lightweight spatial query that avoids
    /// building GPU grid structures and works on the  chunk map of the block
    /// manager. Does not allocate GC.
    /// </summary>
    public void QueryBlocksInAabb(Vector3 worldMin, Vector3 worldMax, BlockVisitor visit)
    {
        if (visit == null)
            return;
        if (m_chunkBlocks.Count == 0)
            return;

        // Chunk lists are keyed by Cell.GetChunkCoord of cell coordinates, while this converts
        // world coordinates by dividing by 24. The two agree only while a chunk spans 24 world
        // units (8 cells of COLLISIONS_CELL_SIZE 3). Raycast makes the same assumption.
        float chunkSize = 24f;

        int minChunkX = Mathf.FloorToInt(worldMin.x / chunkSize);
        int minChunkY = Mathf.FloorToInt(worldMin.y / chunkSize);
        int minChunkZ = Mathf.FloorToInt(worldMin.z / chunkSize);
        int maxChunkX = Mathf.FloorToInt(worldMax.x / chunkSize);
        int maxChunkY = Mathf.FloorToInt(worldMax.y / chunkSize);
        int maxChunkZ = Mathf.FloorToInt(worldMax.z / chunkSize);

        queryVisited.Clear();

        for (int cx = minChunkX; cx <= maxChunkX; cx++)
        {
            for (int cy = minChunkY; cy <= maxChunkY; cy++)
            {
                for (int cz = minChunkZ; cz <= maxChunkZ; cz++)
                {
                    if (!m_chunkBlocks.TryGetValue(new int3(cx, cy, cz), out List<int> ids))
                        continue;

                    for (int i = 0; i < ids.Count; i++)
                    {
                        int id = ids[i];
                        // Needed because an id repeats within one chunk list (once per overlapped
                        // cell) as well as across chunks. The set is a shared field, so a visitor
                        // must not call QueryBlocksInAabb again from inside the callback.
                        if (!queryVisited.Add(id))
                            continue; // already visited
                        // Every id in a chunk list is present in m_blocks, because RemoveBlock
                        // clears the chunk entries before removing the block.
                        visit(id, m_blocks[id]);
                    }
                }
            }
        }
    }

    void Start()
    {
        // hierarchy grouping for AABB blocks (uses fast BoxCollider)
        var aabbGo = new GameObject("AABB_Blocks");
        aabbGo.transform.SetParent(transform, false);
        // Static colliders are excluded from rigidbody simulation updates.
        aabbGo.isStatic = true; // mark blocks static only; no custom per-block layer.
        aabbGo.layer = blockLayer;
        aabbBlocksParent = aabbGo.transform;

        // hierarchy grouping for non-AABB (rotated) blocks (uses a rotated BoxCollider per block)
        var nonAabbGo = new GameObject("non-AABB_Blocks");
        nonAabbGo.transform.SetParent(transform, false);
        nonAabbGo.isStatic = true;
        nonAabbGo.layer = blockLayer;
        nonAabbBlocksParent = nonAabbGo.transform;
        lastGenerateBoxColliders = generateBoxColliders;
        clearKernel = collisionComputeShader.FindKernel("ClearGrid");
        insertKernel = collisionComputeShader.FindKernel("InsertGrid");
        applyKernel = collisionComputeShader.FindKernel("ApplyBlockCollisions");


        gridCellCounts = new ComputeBuffer(COLLISIONS_GRID_SIZE, sizeof(int));
        gridBlockIndices = new ComputeBuffer(COLLISIONS_GRID_SIZE * COLLISIONS_MAX_PER_CELL, sizeof(int));

        collisionComputeShader.SetBuffer(clearKernel, Constants.gridCellCountsID, gridCellCounts);
        collisionComputeShader.SetBuffer(insertKernel, Constants.gridCellCountsID, gridCellCounts);
        collisionComputeShader.SetBuffer(insertKernel, Constants.gridBlockIndicesID, gridBlockIndices);
        collisionComputeShader.SetBuffer(applyKernel, Constants.gridCellCountsID, gridCellCounts);
        collisionComputeShader.SetBuffer(applyKernel, Constants.gridBlockIndicesID, gridBlockIndices);
        // Most constants are static for the lifetime of the shader
        collisionComputeShader.SetFloat(Constants.cellSizeID, COLLISIONS_CELL_SIZE);
        // These are read once in Start, so later inspector edits do not reach this shader. The
        // heightfield mesh pass receives capsuleRadius and capsuleHeight fresh on every call.
        collisionComputeShader.SetFloat(Constants.capsuleRadiusID, capsuleRadius);
        collisionComputeShader.SetFloat(Constants.capsuleHeightID, capsuleHeight);
        collisionComputeShader.SetFloat(Constants.collisionMarginID, collisionMargin);
        collisionComputeShader.SetFloat(Constants.maxStepHeightID, maxStepHeight);
    }

    void UpdateInstanceCountChanges(LORRIVEX lorrivex)
    {
        collisionComputeShader.SetInt(Constants.instanceCountID, lorrivex.instanceCount);
        collisionComputeShader.SetBuffer(applyKernel, Constants.lorrivexInstanceMatricesID, lorrivex.GetInstanceMatricesBuffer());
        collisionComputeShader.SetBuffer(applyKernel, Constants.lorrivexInstanceVelocitiesID, lorrivex.GetInstanceVelocityBuffer());
        collisionComputeShader.SetBuffer(applyKernel, Constants.lorrivexLastTimeOnGroundID, lorrivex.GetLastTimeOnGroundBuffer());
    }

    // Returns a unique ID for the added block, which can be used to remove it later. O(1) performance regardless of total number of blocks
    public int AddBlock(Vector3 position, Quaternion rotation, Vector3 size)
    {
        var b = new Block
        {
            center = position,
            rotation = rotation,
            halfExtents = size * 0.5f,
            stepInfo = ComputeStepInfo(rotation)
        };
        int id = m_nextId++;
        m_blocks[id] = b;

        // The GPU grid is rebuilt in full from all blocks on the next Update, so any number of
        // adds or removes in one frame costs a single rebuild.
        dirtyMapData = true;

        // Create Unity collider (Optional): 
        if (generateBoxColliders)
        {
            CreateCollider(id, b);
        }

        // Find all cells that this block overlaps and add this block to them. O(1) per overlapped cell
        GetAllOverlappingCells(b, cellCoord =>
        {
            occupiedCellsChanged.Add(cellCoord);

            // --- NEW: Associate block with chunk ---
            Vector3Int chunkCoord = Cell.GetChunkCoord(new Vector3Int(cellCoord.x, cellCoord.y, cellCoord.z));
            int3 chunkKey = new int3(chunkCoord.x, chunkCoord.y, chunkCoord.z);
            if (!m_chunkBlocks.TryGetValue(chunkKey, out var list))
            {
                list = new List<int>();
                m_chunkBlocks[chunkKey] = list;
            }
            // One entry is added per overlapped cell, not per chunk, so a chunk list holds the
            // same id several times when the block spans several cells of that chunk. RemoveBlock
            // removes one entry per cell over the same cell set, so the two stay balanced only
            // while the block's stored data is unchanged between add and remove.
            list.Add(id);

            return true;
        });

        onBlockAdded?.Invoke(b);

        return id;
    }
    public event System.Action<Block> onBlockAdded;

    /// <summary>
    /// Picks the local axis whose world direction is most vertical. On ties the earlier axis wins,
    /// because the comparisons are strict. The normal is flipped so that its y is never negative.
    /// </summary>
    static uint ComputeStepInfo(Quaternion rotation)
    {
        Vector3 localX = rotation * Vector3.right;
        Vector3 localY = rotation * Vector3.up;
        Vector3 localZ = rotation * Vector3.forward;

        float bestAbsY = Mathf.Abs(localX.y);
        int bestAxisNumber = 0;
        int bestSign = localX.y >= 0f ? 1 : -1;
        Vector3 bestNormal = bestSign > 0 ? localX : -localX;

        float absY = Mathf.Abs(localY.y);
        if (absY > bestAbsY)
        {
            bestAbsY = absY;
            bestAxisNumber = 1;
            bestSign = localY.y >= 0f ? 1 : -1;
            bestNormal = bestSign > 0 ? localY : -localY;
        }

        absY = Mathf.Abs(localZ.y);
        if (absY > bestAbsY)
        {
            bestAxisNumber = 2;
            bestSign = localZ.y >= 0f ? 1 : -1;
            bestNormal = bestSign > 0 ? localZ : -localZ;
        }

        return PackStepInfo(bestNormal, bestAxisNumber, bestSign);
    }

    static uint PackStepInfo(Vector3 worldNormal, int axisNumber, int axisSign)
    {
        // Store an 8-bit encoded world-space face normal (0..127 per axis),
        // then the selected local axis number and sign in the top byte, mirroring the host decoding.
        uint packed = ((uint)axisNumber) | (axisSign < 0 ? 4u : 0u);
        return (PackStepNormalCoord(worldNormal.x)) |
               (PackStepNormalCoord(worldNormal.y) << 8) |
               (PackStepNormalCoord(worldNormal.z) << 16) |
               (packed << 24);
    }

    static uint PackStepNormalCoord(float coord)
    {
        // Maps -1..1 onto 0..127: -1 → 0, 0 → 64 (63.5 rounded), 1 → 127. The clamp covers
        // components slightly outside ±1.
        return (uint)Mathf.Clamp(Mathf.RoundToInt((coord * 0.5f + 0.5f) * 127f), 0, 127);
    }

    public void RemoveBlock(int id)
    {
        dirtyMapData = true;

        // Destroy Unity collider if exists. O(1) performance regardless of total number of blocks and colliders
        if (generateBoxColliders)
        {
            DestroyCollider(id);
        }

        // Find all cells that this block overlaps and remove this block from them. O(1) per overlapped cell
        GetAllOverlappingCells(m_blocks[id], cellCoord =>
        {
            occupiedCellsChanged.Add(cellCoord); //mark cell as changed

            // --- NEW: Remove block from chunk ---
            Vector3Int chunkCoord = Cell.GetChunkCoord(new Vector3Int(cellCoord.x, cellCoord.y, cellCoord.z));
            int3 chunkKey = new int3(chunkCoord.x, chunkCoord.y, chunkCoord.z);

            if (m_chunkBlocks.TryGetValue(chunkKey, out var list))
            {
                list.Remove(id);
                if (list.Count == 0)
                    m_chunkBlocks.Remove(chunkKey);
            }

            return true;
        });

        m_blocks.Remove(id);
    }

    void Update()
    {
        // Toggle creation/destruction of Unity BoxColliders at runtime
        if (generateBoxColliders != lastGenerateBoxColliders)
        {
            lastGenerateBoxColliders = generateBoxColliders;
            // Turning colliders on creates them for every existing block, including those added
            // while they were off.
            if (generateBoxColliders)
            {
                CreateAllColliders();
            }
            else
            {
                DestroyAllColliders();
            }
        }

        if (dirtyMapData)
        {
            RebuildGPUBlocks();
            dirtyMapData = false;
        }
    }

    public void ApplyBlockCollisions(LORRIVEX lorrivex)
    {
        if (lorrivex == null || !isActiveAndEnabled)
            return;

        //might have changed due to walk mode toggling or instance instantiation
        UpdateInstanceCountChanges(lorrivex);

        if (lorrivex.instanceCount == 0)
            return;

        // Collide instances against baked heightfields before dynamic block collisions.
        // Idempotent against stale state / static mapdata (null shader, no NetCDF, or placeholder textures early-out).
        if (World.heightfield != null)
        {
            World.heightfield.ApplyBlockCollisions(
                lorrivex.GetInstanceMatricesBuffer(),
                lorrivex.GetInstanceVelocityBuffer(),
                lorrivex.GetLastTimeOnGroundBuffer(),
                lorrivex.instanceCount,
                collisionMargin);

            var heightfieldMeshes = World.heightfieldMeshes;
            if (heightfieldMeshes != null)
            {
                foreach (var collMeshDef in heightfieldMeshes.CollisionMeshDefs)
                {
                    World.heightfield.ApplyHeightfieldMeshCollisions(
                        collMeshDef,
                        lorrivex.GetInstanceMatricesBuffer(),
                        lorrivex.GetInstanceVelocityBuffer(),
                        lorrivex.GetLastTimeOnGroundBuffer(),
                        lorrivex.instanceCount,
                        capsuleRadius,
                        capsuleHeight,
                        collisionMargin);
                }
            }
        }

        collisionComputeShader.SetFloat(Constants.deltaTimeID, Time.deltaTime);
        collisionComputeShader.SetFloat(Constants.currentTimeID, Time.time);
        collisionComputeShader.SetFloat(Constants.maxAirNavTimeID, LORRIVEX.maxAirNavTime);
        collisionComputeShader.SetFloat(Constants.steepFrictionID, ToolUtil.GetFrameDamping(steepFriction));
        collisionComputeShader.SetFloat(Constants.groundFrictionID, ToolUtil.GetFrameDamping(groundFriction));

        // Rounds up to whole groups of 256 threads. Example: 1000 instances gives 4 groups.
        var threadGroups = (lorrivex.instanceCount + 255) / 256;
        collisionComputeShader.Dispatch(applyKernel, threadGroups, 1, 1);
    }

    void RebuildGPUBlocks()
    {
        // Clear grid counts
        collisionComputeShader.Dispatch(clearKernel, (COLLISIONS_GRID_SIZE + 255) / 256, 1, 1);

        // Get all blocks as a list for iteration
        var blockList = new List<Block>(m_blocks.Count);
        // The position in this list, not the block id, is the GPU blockIndex. It follows
        // dictionary order, so the id-to-index mapping can change on every rebuild.
        foreach (var kv in m_blocks)
            blockList.Add(kv.Value);

        int numBlocks = blockList.Count;
        if (allBlocksBuffer == null || allBlocksBuffer.count != numBlocks)
        {
            allBlocksBuffer?.Release();
            // ComputeBuffer needs a count of at least 1. The buffer is reallocated on any change
            // in block count, so its count equals the block count except when there are no blocks.
            allBlocksBuffer = new ComputeBuffer(Mathf.Max(numBlocks, 1), System.Runtime.InteropServices.Marshal.SizeOf<Block>());
        }
        if (numBlocks > 0)
            allBlocksBuffer.SetData(blockList);

        // Publish this same allBlocksBuffer pool to GPU as the allBlocks buffer.
        collisionComputeShader.SetBuffer(insertKernel, Constants.allBlocksID, allBlocksBuffer);
        collisionComputeShader.SetBuffer(applyKernel, Constants.allBlocksID, allBlocksBuffer);

        // Build the grid pairs
        occupiedCells.Clear();
        for (int blockIndex = 0; blockIndex < numBlocks; blockIndex++)
        {
            var block = blockList[blockIndex];

            GetAllOverlappingCells(block, cellCoord =>
            {
                occupiedCells.Add(new GridPair
                {
                    cellCoord = cellCoord,
                    blockIndex = blockIndex
                });
                return true; 
            });
        }

        int numPairs = occupiedCells.Count;
        // The pairs buffer only grows, so its count can exceed numPairs; _PairsCount tells the
        // insert kernel how many entries are valid. The kernel binding is refreshed only when the
        // buffer is replaced.
        if (pairsBuffer == null || pairsBuffer.count < numPairs)
        {
            pairsBuffer?.Release();
            pairsBuffer = new ComputeBuffer(Mathf.Max(numPairs, 1), System.Runtime.InteropServices.Marshal.SizeOf<GridPair>());
            collisionComputeShader.SetBuffer(insertKernel, Constants.gridPairsID, pairsBuffer);
        }
        // With zero pairs, the insert pass and onOccupiedCellsChanged are both skipped. The grid
        // stays as cleared above, and occupiedCellsChanged keeps its entries until a later rebuild
        // that has pairs.
        if (numPairs > 0)
        {
            pairsBuffer.SetData<GridPair>(occupiedCells);
            collisionComputeShader.SetInt("_PairsCount", numPairs);

            int threadGroups = (numPairs + 255) / 256;
            collisionComputeShader.Dispatch(insertKernel, threadGroups, 1, 1);            
            onOccupiedCellsChanged?.Invoke();
            occupiedCellsChanged.Clear();
        }

        if (showCells)
        {
            Debug.Log($"[InstanceCollisionManager] RebuildGrid: {numBlocks} blocks, {numPairs} occupied cells");
        }
    }
    void GetAllOverlappingCells(Block block, Int3Callback onCellCoordFound)
    {
        Matrix4x4 rot = Matrix4x4.Rotate(block.rotation);
        // When the rotation is a multiple of 90°, the OBB equals its AABB, so every cell in the
        // AABB range overlaps and the SAT test is skipped entirely.
        bool enableOBBPrecheck = IsAxisAligned(block.rotation);

        // Compute conservative AABB of the OBB
        Vector3 localExtent = ComputeAabbHalfExtents(block.halfExtents, rot);

        // Expand AABB slightly by epsilon to guard precision issues for symmetric rotations
        Vector3 aabbMin = block.center - localExtent - Vector3.one * COLLISIONS_CELL_EPSILON;
        Vector3 aabbMax = block.center + localExtent + Vector3.one * COLLISIONS_CELL_EPSILON;

        // Convert world coordinates to cell coordinates for "floor" and "ceil"
        Vector3 minF = aabbMin / COLLISIONS_CELL_SIZE;
        Vector3 maxF = aabbMax / COLLISIONS_CELL_SIZE;

        int minX = Mathf.FloorToInt(minF.x);
        int minY = Mathf.FloorToInt(minF.y);
        int minZ = Mathf.FloorToInt(minF.z);

        int maxX = Mathf.FloorToInt(maxF.x);
        int maxY = Mathf.FloorToInt(maxF.y);
        int maxZ = Mathf.FloorToInt(maxF.z);

        for (int gx = minX; gx <= maxX; gx++)
        {
            for (int gy = minY; gy <= maxY; gy++)
            {
                for (int gz = minZ; gz <= maxZ; gz++)
                {
                    Vector3 cellMin = new Vector3(gx * COLLISIONS_CELL_SIZE, gy * COLLISIONS_CELL_SIZE, gz * COLLISIONS_CELL_SIZE);
                    Vector3 cellMax = cellMin + Vector3.one * COLLISIONS_CELL_SIZE;

                    // Axis aligned blocks allow this precheck test to skip OBB checks
                    if (enableOBBPrecheck || CellIntersectsOBB(block, cellMin, cellMax, rot))
                    {
                        int3 coord = new int3(gx, gy, gz);
                        // A false return from the callback ends the whole enumeration, not just
                        // this cell.
                        if (!onCellCoordFound(coord))
                            return;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Each rotated basis axis must have exactly one component above 0.0001 in magnitude, and that
    /// component must be at least 0.9999. Any rotation by multiples of 90° passes.
    /// </summary>
    static bool IsAxisAligned(Quaternion rotation)
    {
        Vector3[] axes = new Vector3[]
        {
            Vector3.right,
            Vector3.up,
            Vector3.forward
        };

        foreach (var axis in axes)
        {
            Vector3 rotated = rotation * axis;
            int nonZeroComponents = 0;
            float maxComponent = 0f;

            for (int i = 0; i < 3; i++)
            {
                float c = Mathf.Abs(rotated[i]);
                if (c > COLLISIONS_CELL_EPSILON)
                {
                    nonZeroComponents++;
                    if (c > maxComponent) maxComponent = c;
                }
            }

            if (nonZeroComponents != 1 || maxComponent < 0.9999f)
                return false;
        }

        return true;
    }

    // Test whether a candidate rotated cell-box intersects the block OBB.
    // min, max: candidate AABB in world space (may be expanded slightly by caller)
    // rot: precomputed rotation matrix for the block
    static bool CellIntersectsOBB(Block b, Vector3 cellMin, Vector3 cellMax, Matrix4x4 rot)
    {
        // Candidate center and half-extents
        Vector3 cCenter = (cellMin + cellMax) * 0.5f;
        Vector3 cHalf = (cellMax - cellMin) * 0.5f;

        // Translation from block to candidate in world/local candidate frame
        Vector3 t = cCenter - b.center;


        // Use columns of the provided rotation matrix for block axes
        Vector3 u0 = rot.GetColumn(0);
        Vector3 u1 = rot.GetColumn(1);
        Vector3 u2 = rot.GetColumn(2);

        // Test candidate face normals (world axes X, Y, Z)
        // X axis
        float t_proj = Mathf.Abs(t.x);
        float r = Mathf.Abs(u0.x) * b.halfExtents.x + Mathf.Abs(u1.x) * b.halfExtents.y + Mathf.Abs(u2.x) * b.halfExtents.z;
        if (t_proj > r + cHalf.x) return false;

        // Y axis
        t_proj = Mathf.Abs(t.y);
        r = Mathf.Abs(u0.y) * b.halfExtents.x + Mathf.Abs(u1.y) * b.halfExtents.y + Mathf.Abs(u2.y) * b.halfExtents.z;
        if (t_proj > r + cHalf.y) return false;

        // Z axis
        t_proj = Mathf.Abs(t.z);
        r = Mathf.Abs(u0.z) * b.halfExtents.x + Mathf.Abs(u1.z) * b.halfExtents.y + Mathf.Abs(u2.z) * b.halfExtents.z;
        if (t_proj > r + cHalf.z) return false;

        // Test block face normals (block local axes)
        // u0
        float rb = Mathf.Abs(Vector3.Dot(t, u0));
        float rc = Mathf.Abs(u0.x) * cHalf.x + Mathf.Abs(u0.y) * cHalf.y + Mathf.Abs(u0.z) * cHalf.z;
        if (rb > b.halfExtents.x + rc) return false;

        // u1
        rb = Mathf.Abs(Vector3.Dot(t, u1));
        rc = Mathf.Abs(u1.x) * cHalf.x + Mathf.Abs(u1.y) * cHalf.y + Mathf.Abs(u1.z) * cHalf.z;
        if (rb > b.halfExtents.y + rc) return false;

        // u2
        rb = Mathf.Abs(Vector3.Dot(t, u2));
        rc = Mathf.Abs(u2.x) * cHalf.x + Mathf.Abs(u2.y) * cHalf.y + Mathf.Abs(u2.z) * cHalf.z;
        if (rb > b.halfExtents.z + rc) return false;

        return true;
    }

    /// <summary>
    /// Example: half-extents (1,1,1) rotated 45° about Y give (1.414, 1, 1.414).
    /// </summary>
    static Vector3 ComputeAabbHalfExtents(Vector3 halfExtents, Matrix4x4 rot)
    {
        Vector3 ex = rot.MultiplyVector(Vector3.right * halfExtents.x);
        Vector3 ey = rot.MultiplyVector(Vector3.up * halfExtents.y);
        Vector3 ez = rot.MultiplyVector(Vector3.forward * halfExtents.z);

        Vector3 x = new Vector3(Mathf.Abs(ex.x), Mathf.Abs(ex.y), Mathf.Abs(ex.z));
        Vector3 y = new Vector3(Mathf.Abs(ey.x), Mathf.Abs(ey.y), Mathf.Abs(ey.z));
        Vector3 z = new Vector3(Mathf.Abs(ez.x), Mathf.Abs(ez.y), Mathf.Abs(ez.z));

        return x + y + z;
    }
    void CreateCollider(int id, Block block)
    {
        BoxCollider col;

        if (IsAxisAligned(block.rotation))
        {
            // If the block is axis-aligned in local space (only one local axis points along each world axis),
            // we can use a regular (fast) BoxCollider on the shared parent. Otherwise, attach a rotated BoxCollider to a per-block GameObject.
            col = aabbBlocksParent.gameObject.AddComponent<BoxCollider>();
            col.center = aabbBlocksParent.InverseTransformPoint(block.center);
            Matrix4x4 rot = Matrix4x4.Rotate(block.rotation);
            Vector3 localExtent = ComputeAabbHalfExtents(block.halfExtents, rot);
            // Uses world AABB extents because a 90° turn swaps axes. Example: size (1,2,4) rotated
            // 90° about Y gives a collider of size (4,2,1).
            col.size = localExtent * 2f;
        }
        else
        {
            //create unique gameobject for each non-AABB block to attach rotated BoxCollider to, since Unity does not support per-collider rotation
            var go2 = new GameObject($"Block_{id}");
            go2.transform.SetParent(nonAabbBlocksParent, false);
            go2.transform.position = block.center;
            go2.transform.rotation = block.rotation;
            go2.isStatic = true;
            go2.layer = blockLayer;
            col = go2.AddComponent<BoxCollider>();
            col.center = Vector3.zero;
            col.size = block.halfExtents * 2f;
        }

        m_colliders[id] = col;
    }

    void DestroyCollider(int id)
    {
        // There may be no entry, for example when the block was added while generateBoxColliders
        // was off.
        if (m_colliders.TryGetValue(id, out BoxCollider col))
        {
            if (col != null)
            {
                // If the collider lives on the AABB parent, destroy the collider component.
                // Otherwise (it was attached to a per-block GameObject), destroy that GameObject.
                if (col.gameObject == aabbBlocksParent.gameObject)
                {
                    Destroy(col);
                }
                else
                {
                    Destroy(col.gameObject);
                }
            }
            m_colliders.Remove(id);
        }
    }

    void CreateAllColliders()
    {
        foreach (var kv in m_blocks)
        {
            CreateCollider(kv.Key, kv.Value);
        }
    }

    void DestroyAllColliders()
    {
        // Destroy all colliders
        foreach (var kv in m_colliders)
        {
            if (kv.Value != null)
            {
                if (kv.Value.gameObject == aabbBlocksParent.gameObject)
                {
                    Destroy(kv.Value);
                }
                else
                {
                    Destroy(kv.Value.gameObject);
                }
            }
        }
        m_colliders.Clear();

        // Note: we keep the parent GameObjects ("AABB_Blocks" and "non-AABB_Blocks") so they can be reused
    }

    // --- Visual Debugging ---
    void OnDrawGizmos()
    {
        // Draw blocks OBB
        if (showCubes && m_blocks.Count > 0)
        {
            Gizmos.color = new Color(0f, 0f, 1f, 0.35f);
            foreach (var b in m_blocks.Values)
            {
                Matrix4x4 prev = Gizmos.matrix;
                Gizmos.matrix = Matrix4x4.TRS(b.center, b.rotation, b.halfExtents * 2f);
                Gizmos.DrawCube(Vector3.zero, Vector3.one);
                Gizmos.matrix = prev;
            }
        }

        // Draw occupied cells for debugging
        if (showCells && occupiedCells.Count > 0)
        {
            Gizmos.color = Color.grey;
            foreach (var pair in occupiedCells)
            {
                var cellCoord = pair.cellCoord;
                Vector3 center = (new Vector3(cellCoord.x, cellCoord.y, cellCoord.z) + Vector3.one * 0.5f) * COLLISIONS_CELL_SIZE;
                Vector3 size = Vector3.one * COLLISIONS_CELL_SIZE;
                Gizmos.DrawWireCube(center, size);
            }
        }
    }

    void OnDestroy()
    {
        allBlocksBuffer?.Release();
        gridCellCounts?.Release();
        gridBlockIndices?.Release();
        pairsBuffer?.Release();
    }

    //epsilon for encapsulation test. The block size must be greater than the test object by this amount
    const float ENCAPSULATE_EPSILON = 0.01f;

    /// <summary>
    /// Returns true when any existing block lies entirely inside the test box. Alternatively, when
    /// the test rotation is axis-aligned and maxVolumeOverlapPercent is in (0,1], it returns true
    /// when the summed overlap with axis-aligned blocks reaches that fraction of the test AABB
    /// volume.
    /// </summary>
    public bool BoxEncapsulates(
        Vector3 position,
        Quaternion rotation,
        Vector3 size,
        float maxVolumeOverlapPercent = 1.0f)
    {
        // Widened by 0.01 so a block exactly flush with the test box still counts as inside. The
        // volume check below uses the unwidened size.
        var halfExtents = size * 0.5f + Vector3.one * ENCAPSULATE_EPSILON;

        var b = new Block
        {
            center = position,
            rotation = rotation,
            halfExtents = halfExtents,
            stepInfo = ComputeStepInfo(rotation)
        };

        Quaternion invTestRot = Quaternion.Inverse(rotation);
        HashSet<int> candidates = new HashSet<int>();
        bool overlapped = false;
        bool allowVolumeApproximation = IsAxisAligned(rotation);
        bool doVolumeCheck = allowVolumeApproximation && maxVolumeOverlapPercent > 0.0f && maxVolumeOverlapPercent <= 1.0f;
        Vector3 testAabbMin = default;
        Vector3 testAabbMax = default;
        float volumeThreshold = 0.0f;
        float accumulatedOverlap = 0.0f;

        if (doVolumeCheck)
        {
            Vector3 testHalf = ComputeAabbHalfExtents(size * 0.5f, Matrix4x4.Rotate(rotation));
            testAabbMin = position - testHalf;
            testAabbMax = position + testHalf;
            float testVolume = (testHalf.x * 2f) * (testHalf.y * 2f) * (testHalf.z * 2f);
            // Example: a 2×2×2 test box with 0.5 gives a threshold of 4. A block covering half of
            // it overlaps 2×2×1 = 4 and triggers. Overlaps are summed per block, so regions where
            // existing blocks overlap each other are counted more than once.
            volumeThreshold = testVolume * maxVolumeOverlapPercent;
        }

        GetAllOverlappingCells(b, cellCoord =>
        {
            // Get chunk coordinate for this cell
            Vector3Int chunkCoord = Cell.GetChunkCoord(new Vector3Int(cellCoord.x, cellCoord.y, cellCoord.z));
            int3 chunkKey = new int3(chunkCoord.x, chunkCoord.y, chunkCoord.z);

            if (m_chunkBlocks.TryGetValue(chunkKey, out var idList))
            {
                foreach (int id in idList)
                {
                    // Chunk lists repeat ids across cells and chunks, so each block is tested only
                    // once.
                    if (!candidates.Add(id))
                        continue;

                    var b2 = m_blocks[id];

                    // existing exact OBB containment test remains
                    if (IsBlockEncapsulatedBy(b2, position, invTestRot, halfExtents))
                    {
                        overlapped = true;
                        // Returning false stops GetAllOverlappingCells, ending the whole search.
                        return false; // stop early
                    }

                    // conservative overlap volume accumulation
                    if (doVolumeCheck && IsAxisAligned(b2.rotation))
                    {
                        Vector3 h2 = ComputeAabbHalfExtents(b2.halfExtents, Matrix4x4.Rotate(b2.rotation));
                        Vector3 b2Min = b2.center - h2;
                        Vector3 b2Max = b2.center + h2;

                        float overX = Mathf.Min(testAabbMax.x, b2Max.x) - Mathf.Max(testAabbMin.x, b2Min.x);
                        if (overX <= 0f) continue;
                        float overY = Mathf.Min(testAabbMax.y, b2Max.y) - Mathf.Max(testAabbMin.y, b2Min.y);
                        if (overY <= 0f) continue;
                        float overZ = Mathf.Min(testAabbMax.z, b2Max.z) - Mathf.Max(testAabbMin.z, b2Min.z);
                        if (overZ <= 0f) continue;

                        accumulatedOverlap += overX * overY * overZ;
                        if (accumulatedOverlap >= volumeThreshold)
                        {
                            overlapped = true;
                            return false; // stop early
                        }
                    }
                }
            }
            return true;
        });

        return overlapped;
    }

    /// <summary>
    /// The box is convex, so it is inside exactly when all 8 corners are inside. Example: a unit
    /// block centered at the origin fits in a test box with half-extents 0.51 but not 0.49.
    /// </summary>
    static bool IsBlockEncapsulatedBy(Block b, Vector3 testCenter, Quaternion invTestRot, Vector3 testHalfExtents)
    {
        // Compute block axes in world space
        Vector3 ax = b.rotation * new Vector3(b.halfExtents.x, 0, 0);
        Vector3 ay = b.rotation * new Vector3(0, b.halfExtents.y, 0);
        Vector3 az = b.rotation * new Vector3(0, 0, b.halfExtents.z);
        // Check all 8 corners of the encapsulated block
        for (int sx = -1; sx <= 1; sx += 2)
            for (int sy = -1; sy <= 1; sy += 2)
                for (int sz = -1; sz <= 1; sz += 2)
                {
                    Vector3 cornerLocal = (float)sx * ax + (float)sy * ay + (float)sz * az;
                    Vector3 cornerWorld = b.center + cornerLocal;
                    // Transform corner to test box local space
                    Vector3 localCorner = invTestRot * (cornerWorld - testCenter);
                    // Check if corner is inside test box
                    if (Mathf.Abs(localCorner.x) > testHalfExtents.x ||
                        Mathf.Abs(localCorner.y) > testHalfExtents.y ||
                        Mathf.Abs(localCorner.z) > testHalfExtents.z)
                    {
                        return false;
                    }
                }
        return true;
    }

    /// <summary>
    /// Ray vs all blocks (OBB). Returns closest hit block, normal, and distance.
    /// Fast chunk-based ray travel. No GC allocation.
    /// </summary>
    public bool Raycast(Vector3 origin, Vector3 dir, float maxDistance,
                        out int blockId, out float tHit, out Vector3 normal)
    {
        blockId = -1;
        tHit = 0f;
        normal = Vector3.up;

        if (maxDistance <= 0f || m_chunkBlocks.Count == 0)
            return false;

        float chunkSize = 24f;
        float invChunkSize = 1f / chunkSize;

        Vector3 chunkWorldPos = origin * invChunkSize;
        int cx = Mathf.FloorToInt(chunkWorldPos.x);
        int cy = Mathf.FloorToInt(chunkWorldPos.y);
        int cz = Mathf.FloorToInt(chunkWorldPos.z);

        int stepX = dir.x > 0f ? 1 : dir.x < 0f ? -1 : 0;
        int stepY = dir.y > 0f ? 1 : dir.y < 0f ? -1 : 0;
        int stepZ = dir.z > 0f ? 1 : dir.z < 0f ? -1 : 0;

        // Parameter distance between successive chunk boundaries on this axis. Example: dir.x =
        // 0.5 gives 48.
        float dtX = stepX != 0 ? chunkSize / Mathf.Abs(dir.x) : float.PositiveInfinity;
        float dtY = stepY != 0 ? chunkSize / Mathf.Abs(dir.y) : float.PositiveInfinity;
        float dtZ = stepZ != 0 ? chunkSize / Mathf.Abs(dir.z) : float.PositiveInfinity;

        // Parameter t at which the ray first crosses a chunk boundary on this axis. Example:
        // origin.x = 30 with dir.x = 1 gives chunkWorldPos.x = 1.25 and cx = 1, so the boundary at
        // 48 is reached at t = (2 - 1.25) * 24 = 18.
        float tMaxX = stepX != 0 ? ((stepX > 0 ? cx + 1 : cx) - chunkWorldPos.x) * chunkSize / dir.x : float.PositiveInfinity;
        float tMaxY = stepY != 0 ? ((stepY > 0 ? cy + 1 : cy) - chunkWorldPos.y) * chunkSize / dir.y : float.PositiveInfinity;
        float tMaxZ = stepZ != 0 ? ((stepZ > 0 ? cz + 1 : cz) - chunkWorldPos.z) * chunkSize / dir.z : float.PositiveInfinity;

        float closestT = maxDistance;
        int hitId = -1;
        Vector3 bestNormal = Vector3.up;
        bool hasHit = false;

        float t = 0f;
        while (t <= maxDistance && t < closestT)
        {
            int3 chunkKey = new int3(cx, cy, cz);
            if (m_chunkBlocks.TryGetValue(chunkKey, out List<int> list))
            {
                for (int i = 0; i < list.Count; i++)
                {
                    int id = list[i];
                    if (RayOBB(origin, dir, m_blocks[id], out float hitT, out Vector3 hitNormal))
                    {
                        if (hitT >= 0f && hitT < closestT)
                        {
                            closestT = hitT;
                            bestNormal = hitNormal;
                            hitId = id;
                            hasHit = true;
                        }
                    }
                }
            }

            // Move to next chunk via DDA
            float nextT;
            if (tMaxX < tMaxY)
            {
                if (tMaxX < tMaxZ)
                {
                    nextT = tMaxX;
                    cx += stepX;
                    tMaxX += dtX;
                }
                else
                {
                    nextT = tMaxZ;
                    cz += stepZ;
                    tMaxZ += dtZ;
                }
            }
            else
            {
                if (tMaxY < tMaxZ)
                {
                    nextT = tMaxY;
                    cy += stepY;
                    tMaxY += dtY;
                }
                else
                {
                    nextT = tMaxZ;
                    cz += stepZ;
                    tMaxZ += dtZ;
                }
            }

            // Every hit before nextT lies in a chunk already visited, and blocks are listed in
            // every chunk they overlap, so the closest hit is final. An infinite nextT only
            // happens with a zero direction, which ends the walk after the origin chunk.
            if (closestT <= nextT || float.IsInfinity(nextT))
                break;

            t = nextT;
        }

        if (!hasHit)
            return false;

        blockId = hitId;
        tHit = closestT;
        normal = bestNormal;
        return true;
    }
    /// <summary>
    /// Ray vs single OBB using the slab method. No GC allocation.
    /// </summary>
    static bool RayOBB(Vector3 origin, Vector3 dir, Block b,
                       out float tHit, out Vector3 normal)
    {
        tHit = 0f;
        normal = Vector3.up;

        // Transform ray into block's local space
        Quaternion inv = Quaternion.Inverse(b.rotation);
        Vector3 localOrigin = inv * (origin - b.center);
        Vector3 localDir = inv * dir;

        float tMin = float.NegativeInfinity;
        float tMax = float.PositiveInfinity;
        int nHitAxis = 0;
        float nHitSign = 1f;

        for (int i = 0; i < 3; i++)
        {
            float o = localOrigin[i];
            float d = localDir[i];
            float hx = b.halfExtents[i];

            // A ray parallel to the slab misses if the origin lies outside it; otherwise this axis
            // adds no limit.
            if (Mathf.Abs(d) < 1e-7f)
            {
                if (o < -hx || o > hx)
                    return false;
                continue;
            }

            float invD = 1f / d;
            float t1 = (-hx - o) * invD;
            float t2 = (hx - o) * invD;

            // Entering through the negative face gives a -axis normal. If d < 0 the slabs swap, so
            // the ray enters through the positive face. Example: a ray moving -x hits the +x face
            // and gets normal +x.
            float sign = -1f;
            if (t1 > t2)
            {
                float tmp = t1; t1 = t2; t2 = tmp;
                sign = 1f;
            }

            // Strict comparison keeps the earlier axis when entry times tie, such as at an exact
            // edge or corner hit.
            if (t1 > tMin)
            {
                tMin = t1;
                nHitAxis = i;
                nHitSign = sign;
            }
            if (t2 < tMax)
                tMax = t2;

            if (tMin > tMax)
                return false;
        }

        // A negative entry time means the box is behind the ray or contains the origin. A ray
        // starting inside a block therefore never reports that block, and a zero direction never
        // hits anything.
        if (tMin < 0f)
            return false;

        tHit = tMin;
        Vector3 localNormal = Vector3.zero;
        localNormal[nHitAxis] = nHitSign;
        normal = b.rotation * localNormal;
        return true;
    }
}
}
