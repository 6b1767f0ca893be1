/*
 * Streams the instances of chunk-cullable templates in and out around the camera on a 32 by 32
 * grid of 128-unit chunks, and seeds new instances the first time a chunk is seen each day. Camera
 * chunk events only fill pending sets, and LateUpdate drains them in a fixed order: restore cached
 * chunks, spawn on new-day visits, then dispatch a GPU cull if no restore is outstanding. The cull
 * appends out-of-range instances to a GPU buffer, reads them back asynchronously in two steps,
 * caches them per chunk and deletes them. Restores recreate the instances with identity matrices,
 * then a second kernel writes their stored cell positions and yaw back. Generation counters stop
 * callbacks from a disabled or destroyed component from acting, and a 64K ownership table indexed
 * by stable index ties each spawned instance to the chunk and spawn entry whose count it holds.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Rendering;

namespace LORRIVEX
{
    /// <summary>
    /// The order value of -9990 runs this component's Awake and OnEnable ahead of scripts with
    /// higher order values in the same scene load.
    /// </summary>
    [DefaultExecutionOrder(-9990)]
    public class LORRIVEXChunkManager : MonoBehaviour
    {
        /// <summary>
        /// Spawn settings for one template. Its position in templateSpawnInfos is the spawn info
        /// index packed into ownership values, which is why the list is limited to 32 entries.
        /// </summary>
        [Serializable]
        public class TemplateSpawnInfo
        {
            public Template template;
            /// <summary>
            /// Random.Range is called with maxSpawnClusters + 1, so both this bound and
            /// maxSpawnClusters are inclusive.
            /// </summary>
            public int minSpawnClusters = 2;
            public int maxSpawnClusters = 4;
            /// <summary>
            /// Every cluster spawns exactly this many instances, not up to it.
            /// </summary>
            public int maxSpawnClusterCount = 5;
            /// <summary>
            /// Clamped to the range 0 to 64 (half a chunk) when used, and it keeps cluster centres
            /// that far inside the chunk edges.
            /// </summary>
            public int spawnClusterRadius = 8;
            /// <summary>
            /// A chunk is reseeded for this template only while its live count is at or below this
            /// value; a count of 3 with the default of 2 skips spawning.
            /// </summary>
            public int minBeforeSpawningMore = 2;
        }

        /// <summary>
        /// Per-chunk state kept in chunkRuntimeInfos, one slot per grid cell in the order
        /// TryGetChunkIndex computes.
        /// </summary>
        [Serializable]
        public class ChunkRuntimeInfo
        {
            /// <summary>
            /// One live-instance count per templateSpawnInfos entry. It is raised on spawn, lowered
            /// on non-cull deletion, and resized by EnsureChunkRuntimeInfos.
            /// </summary>
            public int[] templateCounts;
            /// <summary>
            /// Starts at -1, so the first visit on any day value other than -1 triggers SpawnChunk.
            /// </summary>
            public int lastDayVisited = -1;

            public ChunkRuntimeInfo()
            {
            }

            public ChunkRuntimeInfo(int templateCount)
            {
                templateCounts = new int[templateCount];
            }
        }

        /// <summary>
        /// Must equal CameraChunkChangeListener.chunkSize; Awake disables the component otherwise.
        /// </summary>
        public const int ChunkSize = 128;
        public const int ChunksPerAxis = 32;
        public const int ChunkCount = ChunksPerAxis * ChunksPerAxis;
        /// <summary>
        /// With 32 chunks per axis, valid chunk coordinates run from -16 to 15 on each axis, which
        /// fits the 5-bit packed fields after adding 16.
        /// </summary>
        public const int MinChunkCoordinate = -ChunksPerAxis / 2;
        public const int MaxChunkCoordinate = ChunksPerAxis / 2 - 1;

        [SerializeField, Header("Chunk Streaming")]
        private CameraChunkChangeListener chunkChangeListener;
        [SerializeField]
        private DayManager dayManager;
        [SerializeField]
        private ComputeShader chunkCullComputeShader;
        [SerializeField]
        private bool debugCullingAndRestores;
        [SerializeField]
        public List<TemplateSpawnInfo> templateSpawnInfos = new List<TemplateSpawnInfo>();
        [SerializeField]
        private ChunkRuntimeInfo[] chunkRuntimeInfos = new ChunkRuntimeInfo[ChunkCount];

        /// <summary>
        /// Chunks currently inside the listener's visible set. Cull results in these chunks are
        /// ignored, and queued visits for chunks that left are dropped.
        /// </summary>
        private readonly HashSet<Vector2Int> visibleChunks = new HashSet<Vector2Int>();
        private readonly HashSet<Vector2Int> pendingRestoreChunks = new HashSet<Vector2Int>();
        private readonly HashSet<Vector2Int> pendingChunkVisits = new HashSet<Vector2Int>();
        /// <summary>
        /// The scratch arrays can hold every grid chunk, and the pending sets only ever receive
        /// coordinates that passed TryGetChunkIndex, so CopyTo always fits.
        /// </summary>
        private readonly Vector2Int[] pendingRestoreChunksScratch = new Vector2Int[ChunkCount];
        private readonly Vector2Int[] pendingChunkVisitsScratch = new Vector2Int[ChunkCount];
        /// <summary>
        /// Culled instance records keyed by chunk, held until the chunk is restored.
        /// </summary>
        private readonly Dictionary<Vector2Int, List<ChunkCacheRecord>> cachedInstances = new Dictionary<Vector2Int, List<ChunkCacheRecord>>();
        /// <summary>
        /// Indexed by Handle.stableIndex, so 65536 entries cover every ushort. An entry is either
        /// UnmanagedOwnership or a PackOwnership value naming the spawn chunk and spawn info.
        /// </summary>
        private readonly ushort[] managedOwnershipByStableIndex = CreateManagedOwnershipTable();
        /// <summary>
        /// The one-uint count buffer is rented from a shared pool and returned in
        /// ReleaseCullBuffers.
        /// </summary>
        private readonly ComputeBufferPool _cullCountPool = ComputeBufferPool.GetShared(sizeof(uint), ComputeBufferType.Raw);

        /// <summary>
        /// Byte sizes of LORRIVEXChunkCullResult (three 4-byte fields) and RestoreCommand (four),
        /// which the GPU buffers and readback use as strides.
        /// </summary>
        private const int CullResultStride = sizeof(uint) * 3;
        private const int RestoreCommandStride = sizeof(uint) * 4;
        /// <summary>
        /// Metadata layout in one uint: bits 0-15 stable index, bits 16-21 template index, bits
        /// 22-26 chunk X + 16, bits 27-31 chunk Z + 16.
        /// </summary>
        private const int PackedTemplateIndexShift = 16;
        private const int PackedChunkXShift = 22;
        private const int PackedChunkZShift = 27;
        private const uint PackedTemplateIndexMask = 63u;
        private const uint PackedChunkCoordinateMask = ChunksPerAxis - 1;
        /// <summary>
        /// Ownership layout in one ushort: bits 0-4 chunk X + 16, bits 5-9 chunk Z + 16, bits 10-14
        /// spawn info index.
        /// </summary>
        private const int PackedOwnershipSpawnInfoShift = 10;
        private const int MaxPackedSpawnInfoCount = 32;
        private const uint PackedOwnershipSpawnInfoMask = MaxPackedSpawnInfoCount - 1;
        /// <summary>
        /// Bit 15 is never set by PackOwnership, whose largest value is 0x7FFF, so this value
        /// cannot collide with a real owner.
        /// </summary>
        private const ushort UnmanagedOwnership = 1 << 15;
        private int cullKernel = -1;
        private int restoreKernel = -1;
        private ComputeBuffer cullResultsBuffer;
        private ComputeBuffer cullCountBuffer;
        private int cullResultsCapacity;
        private ComputeBuffer restoreCommandsBuffer;
        private int restoreCommandsCapacity;
        /// <summary>
        /// Bumped on disable, destroy and each cull dispatch; a data readback only acts when its
        /// captured value still matches.
        /// </summary>
        private uint cullGeneration;
        /// <summary>
        /// Bumped on disable and destroy so restore callbacks already queued with the old value
        /// skip their work and delete what they created.
        /// </summary>
        private uint restoreGeneration;
        private bool cullRequested;
        private bool cullReadbackInFlight;
        private bool releaseCullBuffersAfterReadback;
        /// <summary>
        /// Number of CreateInstances callbacks still outstanding in the current restore batch; the
        /// batch's commands are dispatched when it returns to zero.
        /// </summary>
        private int pendingRestoreCallbackCount;
        /// <summary>
        /// Generation captured when the current batch began. Callbacks carrying another value do
        /// not count down this batch.
        /// </summary>
        private uint pendingRestoreGeneration;
        private bool subscribed;
        private bool initialized;
        private bool destroyed;
        private bool packedTemplateIndexErrorLogged;

        private readonly List<RestoreCommand> pendingRestoreCommands = new List<RestoreCommand>();

        private static ushort[] CreateManagedOwnershipTable()
        {
            var table = new ushort[64 * 1024];
            Array.Fill(table, UnmanagedOwnership);
            return table;
        }

        public IReadOnlyList<ChunkRuntimeInfo> ChunkRuntimeInfos => chunkRuntimeInfos;

        /// <summary>
        /// Editor-only checks that log problems without changing the data. A null list ends the
        /// checks early.
        /// </summary>
        private void OnValidate()
        {
            if (chunkChangeListener != null && chunkChangeListener.chunkSize != ChunkSize)
            {
                Debug.LogError($"[LORRIVEXChunkManager] CameraChunkChangeListener.chunkSize must be {ChunkSize}.", this);
            }

            var seenTemplates = new HashSet<Template>();
            if (templateSpawnInfos == null)
            {
                return;
            }

            if (templateSpawnInfos.Count > MaxPackedSpawnInfoCount)
            {
                Debug.LogError($"[LORRIVEXChunkManager] templateSpawnInfos cannot contain more than {MaxPackedSpawnInfoCount} entries.", this);
            }

            for (var index = 0; index < templateSpawnInfos.Count; index++)
            {
                var info = templateSpawnInfos[index];
                if (info == null)
                {
                    continue;
                }

                if (info.template == null)
                {
                    Debug.LogError($"[LORRIVEXChunkManager] Spawn info {index} has no template.", this);
                }
                else if (!seenTemplates.Add(info.template))
                {
                    Debug.LogError($"[LORRIVEXChunkManager] Template '{info.template.name}' appears more than once in templateSpawnInfos.", this);
                }

                // minSpawnClusters is not checked here; SpawnChunk skips the entry when the random
                // cluster count comes out zero or negative.
                if (info.maxSpawnClusters < 0 ||
                    info.maxSpawnClusterCount < 0 ||
                    info.spawnClusterRadius < 0 ||
                    info.minBeforeSpawningMore < 0)
                {
                    Debug.LogError($"[LORRIVEXChunkManager] Spawn info {index} contains a negative limit.", this);
                }
            }
        }

        /// <summary>
        /// EnsureChunkRuntimeInfos runs first so the runtime table exists even when a later check
        /// returns early. A missing listener or compute shader leaves initialized false, which
        /// turns OnEnable and LateUpdate into no-ops without disabling the component.
        /// </summary>
        private void Awake()
        {
            EnsureChunkRuntimeInfos();

            if (chunkChangeListener == null)
            {
                Debug.LogError("[LORRIVEXChunkManager] A CameraChunkChangeListener is required.", this);
                return;
            }

            if (chunkChangeListener.chunkSize != ChunkSize)
            {
                Debug.LogError($"[LORRIVEXChunkManager] CameraChunkChangeListener.chunkSize must be {ChunkSize}.", this);
                enabled = false;
                return;
            }

            if (dayManager == null)
            {
                Debug.LogError("[LORRIVEXChunkManager] A DayManager is required.", this);
                enabled = false;
                return;
            }

            if (chunkCullComputeShader == null)
            {
                Debug.LogError("[LORRIVEXChunkManager] A chunk cull compute shader is required.", this);
                return;
            }

            cullKernel = chunkCullComputeShader.FindKernel("CullOutOfView");
            restoreKernel = chunkCullComputeShader.FindKernel("RestoreInstances");
            // Both kernels must be found for any streaming to run.
            initialized = cullKernel >= 0 && restoreKernel >= 0;
        }

        /// <summary>
        /// Subscribes once to camera chunk events and, if the world exists, to handle deletions.
        /// The subscribed flag keeps repeat enables from registering twice.
        /// </summary>
        private void OnEnable()
        {
            if (!initialized || subscribed)
            {
                return;
            }

            chunkChangeListener.Subscribe(OnChunkBecameVisible, OnChunkBecameInvisible);
            if (World.lorrivex != null)
            {
                World.lorrivex.onHandleDeleted += OnHandleDeleted;
            }
            subscribed = true;
        }

        /// <summary>
        /// Besides unsubscribing, bumps both generations so in-flight readbacks and restore
        /// callbacks go inert, and drops all queued work. Cached instances and runtime counts are
        /// kept.
        /// </summary>
        private void OnDisable()
        {
            if (subscribed)
            {
                chunkChangeListener.Unsubscribe(OnChunkBecameVisible, OnChunkBecameInvisible);
                if (World.lorrivex != null)
                {
                    World.lorrivex.onHandleDeleted -= OnHandleDeleted;
                }
                subscribed = false;
            }

            cullGeneration++;
            restoreGeneration++;
            pendingRestoreChunks.Clear();
            pendingChunkVisits.Clear();
            pendingRestoreCommands.Clear();
            pendingRestoreCallbackCount = 0;
            cullRequested = false;
        }

        /// <summary>
        /// Clears every ownership entry so deletions arriving afterwards are treated as unmanaged.
        /// Cull buffers are released now, or after the in-flight readback finishes if one is
        /// pending, because its callback still reads the result buffer.
        /// </summary>
        private void OnDestroy()
        {
            destroyed = true;
            cullGeneration++;
            restoreGeneration++;
            pendingRestoreCommands.Clear();
            pendingRestoreCallbackCount = 0;
            Array.Fill(managedOwnershipByStableIndex, UnmanagedOwnership);
            if (subscribed && chunkChangeListener != null)
            {
                chunkChangeListener.Unsubscribe(OnChunkBecameVisible, OnChunkBecameInvisible);
            }

            if (cullReadbackInFlight)
            {
                releaseCullBuffersAfterReadback = true;
            }
            else
            {
                ReleaseCullBuffers();
            }
        }

        /// <summary>
        /// Runs in LateUpdate so chunk events raised during Update are handled in the same frame.
        /// </summary>
        private void LateUpdate()
        {
            if (!initialized || !isActiveAndEnabled || World.isShuttingDown)
            {
                return;
            }

            RestorePendingChunks();
            ProcessPendingChunkVisits();

            // A cull is held back while restores are outstanding: restored instances still carry
            // identity matrices until the restore kernel has been dispatched, so culling waits
            // until those commands are sent.
            if (cullRequested && !cullReadbackInFlight && pendingRestoreCallbackCount == 0 && pendingRestoreCommands.Count == 0)
            {
                DispatchCull();
            }
        }

        /// <summary>
        /// Returns null for coordinates outside the -16 to 15 grid.
        /// </summary>
        public ChunkRuntimeInfo GetChunkRuntimeInfo(Vector2Int chunkCoord)
        {
            return TryGetChunkIndex(chunkCoord, out var index) ? chunkRuntimeInfos[index] : null;
        }

        public int GetCachedInstanceCount(Vector2Int chunkCoord)
        {
            return cachedInstances.TryGetValue(chunkCoord, out var instances) ? instances.Count : 0;
        }

        /// <summary>
        /// Only sets a flag; the cull runs in a later LateUpdate once no readback or restore is
        /// pending.
        /// </summary>
        public void CullOutOfView()
        {
            cullRequested = true;
        }

        /// <summary>
        /// Out-of-grid coordinates are ignored, which keeps pendingRestoreChunks within the scratch
        /// array's size.
        /// </summary>
        public void RestoreChunk(Vector2Int chunkCoord)
        {
            if (!TryGetChunkIndex(chunkCoord, out _))
            {
                return;
            }
            pendingRestoreChunks.Add(chunkCoord);
        }

        /// <summary>
        /// A newly visible chunk is queued for restore and for a daily spawn check, and a cull is
        /// requested because the visible area has moved.
        /// </summary>
        private void OnChunkBecameVisible(Vector2Int chunkCoord)
        {
            if (!TryGetChunkIndex(chunkCoord, out _))
            {
                return;
            }

            visibleChunks.Add(chunkCoord);
            pendingRestoreChunks.Add(chunkCoord);
            pendingChunkVisits.Add(chunkCoord);
            cullRequested = true;
        }

        /// <summary>
        /// Removing the chunk from the pending sets cancels restores and visits that have not yet
        /// run. Its live instances are removed by the requested cull.
        /// </summary>
        private void OnChunkBecameInvisible(Vector2Int chunkCoord)
        {
            if (!TryGetChunkIndex(chunkCoord, out _))
            {
                return;
            }

            visibleChunks.Remove(chunkCoord);
            pendingRestoreChunks.Remove(chunkCoord);
            pendingChunkVisits.Remove(chunkCoord);
            cullRequested = true;
        }

        /// <summary>
        /// Copies the set into the scratch array and clears it before iterating, so the loop works
        /// on a fixed snapshot.
        /// </summary>
        private void RestorePendingChunks()
        {
            if (World.lorrivex == null || pendingRestoreChunks.Count == 0)
            {
                return;
            }

            var count = pendingRestoreChunks.Count;
            pendingRestoreChunks.CopyTo(pendingRestoreChunksScratch);
            pendingRestoreChunks.Clear();
            for (var index = 0; index < count; index++)
            {
                var chunkCoord = pendingRestoreChunksScratch[index];
                RestoreCachedInstances(chunkCoord);
            }
        }

        /// <summary>
        /// Spawns at most once per chunk per day. A chunk that went invisible between the event and
        /// this frame is skipped and keeps its old lastDayVisited.
        /// </summary>
        private void ProcessPendingChunkVisits()
        {
            if (World.lorrivex == null || dayManager == null || pendingChunkVisits.Count == 0)
            {
                return;
            }

            var count = pendingChunkVisits.Count;
            pendingChunkVisits.CopyTo(pendingChunkVisitsScratch);
            pendingChunkVisits.Clear();
            var currentDay = dayManager.Day;
            for (var index = 0; index < count; index++)
            {
                var chunkCoord = pendingChunkVisitsScratch[index];
                if (!visibleChunks.Contains(chunkCoord) || !TryGetChunkIndex(chunkCoord, out var runtimeIndex))
                {
                    continue;
                }

                var runtimeInfo = chunkRuntimeInfos[runtimeIndex];
                // A repeat visit on the same day does nothing, so moving back and forth across a
                // chunk border does not reseed it.
                if (runtimeInfo.lastDayVisited == currentDay)
                {
                    continue;
                }

                runtimeInfo.lastDayVisited = currentDay;
                SpawnChunk(chunkCoord, runtimeInfo);
            }
        }

        /// <summary>
        /// For each spawn entry whose live count in this chunk is at or below
        /// minBeforeSpawningMore, it scatters clusters of seeds inside the chunk and queues one
        /// CreateInstances call for that template.
        /// </summary>
        private void SpawnChunk(Vector2Int chunkCoord, ChunkRuntimeInfo runtimeInfo)
        {
            if (templateSpawnInfos == null || runtimeInfo == null || runtimeInfo.templateCounts == null)
            {
                return;
            }

            for (var spawnInfoIndex = 0; spawnInfoIndex < templateSpawnInfos.Count; spawnInfoIndex++)
            {
                // Entries past index 31 cannot be packed into ownership values, so they never
                // spawn.
                if (spawnInfoIndex >= MaxPackedSpawnInfoCount)
                {
                    break;
                }

                var spawnInfo = templateSpawnInfos[spawnInfoIndex];
                if (spawnInfo == null ||
                    spawnInfo.template == null ||
                    spawnInfoIndex >= runtimeInfo.templateCounts.Length ||
                    runtimeInfo.templateCounts[spawnInfoIndex] > spawnInfo.minBeforeSpawningMore)
                {
                    continue;
                }

                var templateIndex = World.lorrivex.GetTemplateIndex(spawnInfo.template);
                // Template indices above 63 do not fit the 6-bit metadata field and are skipped.
                if (templateIndex < 0 || templateIndex > PackedTemplateIndexMask)
                {
                    continue;
                }

                // The int overload's upper bound is exclusive, so the +1 makes maxSpawnClusters
                // reachable; with 2 and 4 the result is 2, 3 or 4.
                var clusterCount = UnityEngine.Random.Range(
                    spawnInfo.minSpawnClusters,
                    spawnInfo.maxSpawnClusters + 1);
                if (clusterCount <= 0 || spawnInfo.maxSpawnClusterCount <= 0)
                {
                    continue;
                }

                // Worked example for chunk (1, 0) with radius 8: X spans 128 to 255 and cluster
                // centres are drawn from 136 to 247, so a full-radius offset stays inside the
                // chunk.
                var maximumClusterRadius = Mathf.Min(Mathf.Max(0f, spawnInfo.spawnClusterRadius), ChunkSize / 2f);
                var chunkMinX = chunkCoord.x * ChunkSize;
                var chunkMinZ = chunkCoord.y * ChunkSize;
                var chunkMaxX = chunkMinX + ChunkSize - 1;
                var chunkMaxZ = chunkMinZ + ChunkSize - 1;
                var centerMinX = chunkMinX + maximumClusterRadius;
                var centerMaxX = chunkMaxX - maximumClusterRadius;
                var centerMinZ = chunkMinZ + maximumClusterRadius;
                var centerMaxZ = chunkMaxZ - maximumClusterRadius;

                var seeds = new List<RestoreSeed>(clusterCount * spawnInfo.maxSpawnClusterCount);
                for (var clusterIndex = 0; clusterIndex < clusterCount; clusterIndex++)
                {
                    // The midpoint is a fallback for a centre range that ends up empty.
                    var clusterCenterX = centerMinX <= centerMaxX
                        ? UnityEngine.Random.Range(centerMinX, centerMaxX)
                        : (chunkMinX + chunkMaxX) * 0.5f;
                    var clusterCenterZ = centerMinZ <= centerMaxZ
                        ? UnityEngine.Random.Range(centerMinZ, centerMaxZ)
                        : (chunkMinZ + chunkMaxZ) * 0.5f;

                    for (var instanceIndex = 0; instanceIndex < spawnInfo.maxSpawnClusterCount; instanceIndex++)
                    {
                        var offset = UnityEngine.Random.insideUnitCircle * maximumClusterRadius;
                        // Offsets are clamped back into the chunk, so every seed belongs to the
                        // chunk that counts it.
                        var cellX = Mathf.Clamp(
                            Mathf.FloorToInt(clusterCenterX + offset.x),
                            Mathf.FloorToInt(chunkMinX),
                            Mathf.FloorToInt(chunkMaxX));
                        var cellZ = Mathf.Clamp(
                            Mathf.FloorToInt(clusterCenterZ + offset.y),
                            Mathf.FloorToInt(chunkMinZ),
                            Mathf.FloorToInt(chunkMaxZ));
                        var cellY = GetSpawnCellY(cellX, cellZ);

                        // Seeds hold only a packed cell position and yaw; the instances are
                        // created with identity matrices and the restore kernel later places them
                        // from these values.
                        seeds.Add(new RestoreSeed
                        {
                            packedCellPosition = Cell.Pack(new Vector3Int(
                                cellX,
                                cellY,
                                cellZ)),
                            yaw = UnityEngine.Random.Range(0f, Mathf.PI * 2f)
                        });
                    }
                }

                QueueCreatedInstances(templateIndex, chunkCoord, spawnInfoIndex, seeds);
            }
        }

        /// <summary>
        /// Uses the heightfield at the cell, floored and clamped to the Cell Y range. Returns 0
        /// when there is no heightfield or the height is NaN or infinite.
        /// </summary>
        private static int GetSpawnCellY(int cellX, int cellZ)
        {
            if (World.heightfield == null)
            {
                return 0;
            }

            var height = World.heightfield.GetWorldHeight(cellX, cellZ);
            if (float.IsNaN(height) || float.IsInfinity(height))
            {
                return 0;
            }

            return Mathf.Clamp(Mathf.FloorToInt(height), Cell.minY, Cell.maxY);
        }

        /// <summary>
        /// Creates the instances asynchronously. The callback records ownership, raises the chunk's
        /// count and adds a restore command for each handle that resolves. Seeds are paired with
        /// handles by index, and any beyond the shorter of the two lists are dropped.
        /// </summary>
        private void QueueCreatedInstances(int templateIndex, Vector2Int spawnChunk, int spawnInfoIndex, List<RestoreSeed> seeds)
        {
            if (seeds == null || seeds.Count == 0 || World.lorrivex == null)
            {
                return;
            }

            var matrices = new Matrix4x4[seeds.Count];
            for (var index = 0; index < matrices.Length; index++)
            {
                matrices[index] = Matrix4x4.identity;
            }

            // Joins the current restore batch, or starts one if none is outstanding, and counts
            // this callback into it before CreateInstances is called.
            var operationGeneration = BeginRestoreBatch();
            pendingRestoreCallbackCount++;
            World.lorrivex.CreateInstances(matrices, templateIndex, handles =>
            {
                // A stale callback deletes the instances it just created, so nothing is left
                // sitting at the identity matrix, and still counts down the batch.
                if (!CanApplyRestore(operationGeneration))
                {
                    if (handles != null && handles.Length > 0)
                    {
                        World.lorrivex?.DeleteInstances(handles);
                    }
                    CompleteRestoreCallback(operationGeneration);
                    return;
                }

                World.lorrivexSightBehavior?.Add(handles);
                var resultCount = Mathf.Min(handles != null ? handles.Length : 0, seeds.Count);
                for (var index = 0; index < resultCount; index++)
                {
                    var physicalIndex = World.lorrivex.ResolveHandle(handles[index]);
                    // ushort.MaxValue means the handle has no physical slot; that seed gets no
                    // ownership, count or command.
                    if (physicalIndex == ushort.MaxValue)
                    {
                        continue;
                    }

                    var handle = handles[index];
                    managedOwnershipByStableIndex[handle.stableIndex] = PackOwnership(
                        spawnChunk,
                        spawnInfoIndex);
                    IncrementManagedCount(spawnChunk, spawnInfoIndex);
                    DrawDebugInstanceLine(seeds[index].packedCellPosition, Color.green);
                    // Metadata uses the spawn chunk rather than one derived from the position; the
                    // clamping in SpawnChunk keeps the two the same.
                    pendingRestoreCommands.Add(new RestoreCommand
                    {
                        physicalIndex = physicalIndex,
                        packedMetadata = PackMetadata(handle.stableIndex, templateIndex, spawnChunk),
                        packedCellPosition = seeds[index].packedCellPosition,
                        yaw = seeds[index].yaw
                    });
                }

                CompleteRestoreCallback(operationGeneration);
            });
        }

        /// <summary>
        /// Commands are cleared only when no callback is outstanding, so calls made while callbacks
        /// are pending add to the same batch and share its generation.
        /// </summary>
        private uint BeginRestoreBatch()
        {
            if (pendingRestoreCallbackCount == 0)
            {
                pendingRestoreGeneration = restoreGeneration;
                pendingRestoreCommands.Clear();
            }

            return pendingRestoreGeneration;
        }

        /// <summary>
        /// True only if the component is alive, enabled, in the current restore generation, and the
        /// world exists and is not shutting down.
        /// </summary>
        private bool CanApplyRestore(uint operationGeneration)
        {
            return !destroyed &&
                   operationGeneration == restoreGeneration &&
                   isActiveAndEnabled &&
                   !World.isShuttingDown &&
                   World.lorrivex != null;
        }

        /// <summary>
        /// Worked example: stable index 5, template 3, chunk (-16, 15) gives X bits 0 and Z bits
        /// 31, so the value is 5 | 3 &lt;&lt; 16 | 0 &lt;&lt; 22 | 31 &lt;&lt; 27. Callers must
        /// keep coordinates within -16 to 15, because the mask wraps anything outside.
        /// </summary>
        private static uint PackMetadata(ushort stableIndex, int templateIndex, Vector2Int chunkCoord)
        {
            var chunkXBits = unchecked((uint)(chunkCoord.x - MinChunkCoordinate) & PackedChunkCoordinateMask);
            var chunkZBits = unchecked((uint)(chunkCoord.y - MinChunkCoordinate) & PackedChunkCoordinateMask);
            return (uint)(stableIndex | ((templateIndex & PackedTemplateIndexMask) << PackedTemplateIndexShift)) |
                   (chunkXBits << PackedChunkXShift) |
                   (chunkZBits << PackedChunkZShift);
        }

        /// <summary>
        /// Entries outside 0 to 31 get the unmanaged marker. Worked example: chunk (0, 0) with
        /// spawn info 2 gives 16 | 16 &lt;&lt; 5 | 2 &lt;&lt; 10 = 2576.
        /// </summary>
        private static ushort PackOwnership(Vector2Int spawnChunk, int spawnInfoIndex)
        {
            if (spawnInfoIndex < 0 || spawnInfoIndex >= MaxPackedSpawnInfoCount)
            {
                return UnmanagedOwnership;
            }

            var chunkXBits = unchecked((uint)(spawnChunk.x - MinChunkCoordinate) & PackedChunkCoordinateMask);
            var chunkZBits = unchecked((uint)(spawnChunk.y - MinChunkCoordinate) & PackedChunkCoordinateMask);
            return (ushort)(chunkXBits |
                            (chunkZBits << 5) |
                            ((spawnInfoIndex & PackedOwnershipSpawnInfoMask) << PackedOwnershipSpawnInfoShift));
        }

        /// <summary>
        /// Inverse of the chunk bits of PackOwnership; it does not check the unmanaged marker, so
        /// callers test for it first.
        /// </summary>
        private static Vector2Int UnpackOwnershipChunk(ushort packedOwnership)
        {
            var chunkX = unchecked((int)(packedOwnership & PackedChunkCoordinateMask)) + MinChunkCoordinate;
            var chunkZ = unchecked((int)((packedOwnership >> 5) & PackedChunkCoordinateMask)) + MinChunkCoordinate;
            return new Vector2Int(chunkX, chunkZ);
        }

        private static int UnpackOwnershipSpawnInfoIndex(ushort packedOwnership)
        {
            return unchecked((int)((packedOwnership >> PackedOwnershipSpawnInfoShift) & PackedOwnershipSpawnInfoMask));
        }

        /// <summary>
        /// When debugging is on, draws a 50-unit vertical line for 5 seconds at the cell: green for
        /// spawn, blue for restore, red for cull.
        /// </summary>
        private void DrawDebugInstanceLine(uint packedCellPosition, Color color)
        {
            if (!debugCullingAndRestores)
            {
                return;
            }

            var position = (Vector3)Cell.Unpack(packedCellPosition);
            var end = position + Vector3.up * 50f;
            Debug.DrawLine(position, end, color, 5f);
        }

        /// <summary>
        /// Out-of-grid chunks and spawn indices beyond the chunk's count array are ignored.
        /// </summary>
        private void IncrementManagedCount(Vector2Int chunkCoord, int spawnInfoIndex)
        {
            if (!TryGetChunkIndex(chunkCoord, out var runtimeIndex))
            {
                return;
            }

            var runtimeInfo = chunkRuntimeInfos[runtimeIndex];
            if (runtimeInfo.templateCounts == null || spawnInfoIndex < 0 || spawnInfoIndex >= runtimeInfo.templateCounts.Length)
            {
                return;
            }

            runtimeInfo.templateCounts[spawnInfoIndex]++;
        }

        /// <summary>
        /// Counts are floored at 0, so an extra release cannot make a count negative.
        /// </summary>
        private void DecrementManagedCount(ushort packedOwnership)
        {
            var chunkCoord = UnpackOwnershipChunk(packedOwnership);
            var spawnInfoIndex = UnpackOwnershipSpawnInfoIndex(packedOwnership);
            if (!TryGetChunkIndex(chunkCoord, out var runtimeIndex))
            {
                return;
            }

            var runtimeInfo = chunkRuntimeInfos[runtimeIndex];
            if (runtimeInfo.templateCounts == null || spawnInfoIndex >= runtimeInfo.templateCounts.Length)
            {
                return;
            }

            runtimeInfo.templateCounts[spawnInfoIndex] = Mathf.Max(0, runtimeInfo.templateCounts[spawnInfoIndex] - 1);
        }

        /// <summary>
        /// Deletions other than chunk culls lower the owner's count, which lets SpawnChunk reseed
        /// the chunk on a later day. A cull leaves the count alone, because the cached record still
        /// holds that ownership.
        /// </summary>
        private void OnHandleDeleted(Handle handle, DeletionReason reason)
        {
            var packedOwnership = managedOwnershipByStableIndex[handle.stableIndex];
            if (packedOwnership == UnmanagedOwnership)
            {
                return;
            }

            managedOwnershipByStableIndex[handle.stableIndex] = UnmanagedOwnership;
            if (reason != DeletionReason.CHUNK_CULL)
            {
                DecrementManagedCount(packedOwnership);
            }
        }

        /// <summary>
        /// Takes the chunk's cached records out of the cache and groups them by template index so
        /// there is one CreateInstances call per template. Records whose template is gone or no
        /// longer cullable are released, so their counts are lowered instead of restored.
        /// </summary>
        private void RestoreCachedInstances(Vector2Int chunkCoord)
        {
            if (!cachedInstances.TryGetValue(chunkCoord, out var records) || records.Count == 0)
            {
                return;
            }

            cachedInstances.Remove(chunkCoord);
            var recordsByTemplate = new Dictionary<int, List<ChunkCacheRecord>>();
            var templateEntries = World.lorrivex.GetTemplateEntries();
            for (var index = 0; index < records.Count; index++)
            {
                var record = records[index];
                var templateIndex = unchecked((int)((record.packedMetadata >> PackedTemplateIndexShift) & PackedTemplateIndexMask));
                if (templateIndex < 0 || templateIndex >= templateEntries.Count)
                {
                    ReleaseManagedCachedRecord(record);
                    continue;
                }

                var template = World.lorrivex.GetTemplate(templateIndex);
                if (template == null || !template.chunkCullable)
                {
                    ReleaseManagedCachedRecord(record);
                    continue;
                }

                if (!recordsByTemplate.TryGetValue(templateIndex, out var templateRecords))
                {
                    templateRecords = new List<ChunkCacheRecord>();
                    recordsByTemplate.Add(templateIndex, templateRecords);
                }
                templateRecords.Add(record);
            }

            if (recordsByTemplate.Count == 0)
            {
                return;
            }

            // A single generation covers every per-template callback below; the batch dispatches
            // only after all of them, plus any others already outstanding, have returned.
            var operationGeneration = BeginRestoreBatch();
            foreach (var entry in recordsByTemplate)
            {
                var templateRecords = entry.Value;
                var templateIndex = entry.Key;
                var matrices = new Matrix4x4[templateRecords.Count];
                for (var index = 0; index < matrices.Length; index++)
                {
                    matrices[index] = Matrix4x4.identity;
                }

                pendingRestoreCallbackCount++;
                World.lorrivex.CreateInstances(matrices, templateIndex, handles =>
                {
                    if (!CanApplyRestore(operationGeneration))
                    {
                        // A stale callback releases every record's ownership count, because the
                        // records were already removed from the cache and are not restored.
                        ReleaseManagedCachedRecords(templateRecords);
                        if (handles != null && handles.Length > 0)
                        {
                            World.lorrivex?.DeleteInstances(handles);
                        }
                        CompleteRestoreCallback(operationGeneration);
                        return;
                    }

                    World.lorrivexSightBehavior?.Add(handles);
                    var resultCount = Mathf.Min(handles != null ? handles.Length : 0, templateRecords.Count);
                    // Marks which records got a live instance; the rest, including any beyond the
                    // returned handle count, are released after the loop.
                    var wasRestored = new bool[templateRecords.Count];
                    for (var index = 0; index < resultCount; index++)
                    {
                        var physicalIndex = World.lorrivex.ResolveHandle(handles[index]);
                        if (physicalIndex == ushort.MaxValue)
                        {
                            continue;
                        }

                        var record = templateRecords[index];
                        if (record.packedOwnership != UnmanagedOwnership)
                        {
                            // The new instance has a new stable index, so the saved ownership
                            // moves to that slot and the chunk's count stays as it was.
                            managedOwnershipByStableIndex[handles[index].stableIndex] = record.packedOwnership;
                        }
                        wasRestored[index] = true;
                        DrawDebugInstanceLine(record.packedCellPosition, Color.blue);
                        pendingRestoreCommands.Add(new RestoreCommand
                        {
                            physicalIndex = physicalIndex,
                            packedMetadata = PackMetadata(handles[index].stableIndex, templateIndex, chunkCoord),
                            packedCellPosition = record.packedCellPosition,
                            yaw = record.yaw
                        });
                    }

                    for (var index = 0; index < wasRestored.Length; index++)
                    {
                        if (!wasRestored[index])
                        {
                            ReleaseManagedCachedRecord(templateRecords[index]);
                        }
                    }
                    CompleteRestoreCallback(operationGeneration);
                });
            }
        }

        /// <summary>
        /// Releases each record's ownership count; records marked unmanaged are skipped.
        /// </summary>
        private void ReleaseManagedCachedRecords(List<ChunkCacheRecord> records)
        {
            for (var index = 0; index < records.Count; index++)
            {
                ReleaseManagedCachedRecord(records[index]);
            }
        }

        private void ReleaseManagedCachedRecord(ChunkCacheRecord record)
        {
            if (record.packedOwnership != UnmanagedOwnership)
            {
                DecrementManagedCount(record.packedOwnership);
            }
        }

        /// <summary>
        /// Counts down the batch that restoreGeneration names and dispatches its commands when the
        /// last callback returns. Callbacks from an older batch, or extra calls once the count is
        /// zero, are ignored.
        /// </summary>
        private void CompleteRestoreCallback(uint restoreGeneration)
        {
            if (restoreGeneration != pendingRestoreGeneration || pendingRestoreCallbackCount <= 0)
            {
                return;
            }

            pendingRestoreCallbackCount--;
            if (pendingRestoreCallbackCount == 0)
            {
                DispatchRestoreCommands(restoreGeneration);
            }
        }

        /// <summary>
        /// Uploads the batch's commands and runs RestoreInstances over them in groups of 64; 100
        /// commands use 2 groups. Commands are dropped without dispatch if the component or world
        /// is no longer usable.
        /// </summary>
        private void DispatchRestoreCommands(uint restoreGeneration)
        {
            if (!CanApplyRestore(restoreGeneration))
            {
                pendingRestoreCommands.Clear();
                return;
            }

            var count = pendingRestoreCommands.Count;
            if (count == 0)
            {
                return;
            }

            EnsureRestoreCommandsBuffer(count);
            restoreCommandsBuffer.SetData(pendingRestoreCommands, 0, 0, count);
            chunkCullComputeShader.SetBuffer(
                restoreKernel,
                "_LORRIVEXInstanceMatrices",
                World.lorrivex.GetInstanceMatricesBuffer());
            chunkCullComputeShader.SetBuffer(restoreKernel, "_RestoreCommands", restoreCommandsBuffer);
            chunkCullComputeShader.SetInt("_RestoreCount", count);
            chunkCullComputeShader.Dispatch(restoreKernel, (count + 63) / 64, 1, 1);
            pendingRestoreCommands.Clear();
        }

        /// <summary>
        /// The request is consumed once a camera chunk and live instances exist, even when no
        /// template qualifies. Each cullable template is dispatched over its own instance range
        /// with its index, so the kernel can pack metadata for the results it appends.
        /// </summary>
        private void DispatchCull()
        {
            if (World.lorrivex == null || World.lorrivex.instanceCount <= 0 || !chunkChangeListener.HasCurrentCameraChunk)
            {
                return;
            }

            var templates = World.lorrivex.GetTemplateEntries();
            var dispatchableTemplates = 0;
            for (var templateIndex = 0; templateIndex < templates.Count; templateIndex++)
            {
                var templateEntry = templates[templateIndex];
                if (templateEntry != null &&
                    templateEntry.count > 0 &&
                    templateEntry.template != null &&
                    templateEntry.template.chunkCullable)
                {
                    dispatchableTemplates++;
                }
            }

            cullRequested = false;
            if (dispatchableTemplates == 0)
            {
                return;
            }

            // The results buffer is sized to the world's total instance count, so it can hold
            // every instance even if all are culled.
            EnsureCullBuffers(World.lorrivex.instanceCount);
            // Resets the append counter so this cull's results start at index 0.
            cullResultsBuffer.SetCounterValue(0);
            var instanceMatricesBuffer = World.lorrivex.GetInstanceMatricesBuffer();
            if (instanceMatricesBuffer == null)
            {
                return;
            }

            var cameraChunk = chunkChangeListener.CurrentCameraChunk;
            var chunkRadius = Mathf.Max(0f, chunkChangeListener.chunkRadius);

            chunkCullComputeShader.SetBuffer(cullKernel, "_LORRIVEXInstanceMatrices", instanceMatricesBuffer);
            chunkCullComputeShader.SetBuffer(cullKernel, "_CullResults", cullResultsBuffer);
            chunkCullComputeShader.SetInt("_ChunkSize", ChunkSize);
            chunkCullComputeShader.SetInt("_CameraChunkX", cameraChunk.x);
            chunkCullComputeShader.SetInt("_CameraChunkZ", cameraChunk.y);
            chunkCullComputeShader.SetFloat("_ChunkRadiusSq", chunkRadius * chunkRadius);
            chunkCullComputeShader.SetInt("_MinChunkCoordinate", MinChunkCoordinate);
            chunkCullComputeShader.SetInt("_MaxChunkCoordinate", MaxChunkCoordinate);

            for (var templateIndex = 0; templateIndex < templates.Count; templateIndex++)
            {
                var templateEntry = templates[templateIndex];
                if (templateEntry == null || templateEntry.count <= 0 || templateEntry.template == null || !templateEntry.template.chunkCullable)
                {
                    continue;
                }

                // Template indices above 63 would wrap in the 6-bit metadata field, so those
                // templates are left uncullable and the error is logged once.
                if (templateIndex > PackedTemplateIndexMask)
                {
                    if (!packedTemplateIndexErrorLogged)
                    {
                        Debug.LogError($"[LORRIVEXChunkManager] Culling requires template indices <= {PackedTemplateIndexMask}.", this);
                        packedTemplateIndexErrorLogged = true;
                    }
                    continue;
                }

                chunkCullComputeShader.SetInt("_TemplateStart", templateEntry.startIndex);
                chunkCullComputeShader.SetInt("_TemplateCount", templateEntry.count);
                chunkCullComputeShader.SetInt("_TemplateIndex", templateIndex);
                chunkCullComputeShader.Dispatch(cullKernel, (templateEntry.count + 63) / 64, 1, 1);
            }

            // Buffers are captured in locals so the callbacks read the buffer this dispatch wrote.
            // The in-flight flag blocks further culls until FinishCullReadback.
            var generation = ++cullGeneration;
            cullReadbackInFlight = true;
            var currentResultBuffer = cullResultsBuffer;
            var currentCountBuffer = cullCountBuffer;
            ComputeBuffer.CopyCount(currentResultBuffer, currentCountBuffer, 0);
            AsyncGPUReadback.Request(currentCountBuffer, request => OnCullCountReadback(generation, currentResultBuffer, request));
        }

        /// <summary>
        /// First readback step: reads the append count, clamps it to the buffer's length, then
        /// requests only that many results. FinishCullReadback runs on each path that requests no
        /// data.
        /// </summary>
        private void OnCullCountReadback(uint generation, ComputeBuffer resultBuffer, AsyncGPUReadbackRequest request)
        {
            if (request.hasError || World.isShuttingDown)
            {
                FinishCullReadback();
                return;
            }

            var counts = request.GetData<uint>();
            var resultCount = (int)counts[0];
            if (resultCount <= 0)
            {
                FinishCullReadback();
                return;
            }

            resultCount = Mathf.Min(resultCount, resultBuffer.count);
            AsyncGPUReadback.Request(
                resultBuffer,
                resultCount * CullResultStride,
                0,
                dataRequest => OnCullDataReadback(generation, resultCount, dataRequest));
        }

        /// <summary>
        /// Second readback step: results are applied only if no newer cull, disable or destroy
        /// happened since the dispatch. The in-flight flag is cleared either way.
        /// </summary>
        private void OnCullDataReadback(uint generation, int resultCount, AsyncGPUReadbackRequest request)
        {
            if (!destroyed && generation == cullGeneration && isActiveAndEnabled && !World.isShuttingDown && !request.hasError)
            {
                CacheAndDeleteResults(request.GetData<LORRIVEXChunkCullResult>(), resultCount);
            }
            FinishCullReadback();
        }

        /// <summary>
        /// Decodes each result's metadata and keeps it only if the chunk is on the grid and not
        /// visible now, the template is still cullable, and the stable index still names a live
        /// handle of the same template. Kept results are cached with their ownership, then deleted
        /// together with the CHUNK_CULL reason.
        /// </summary>
        private void CacheAndDeleteResults(NativeArray<LORRIVEXChunkCullResult> data, int resultCount)
        {
            if (World.lorrivex == null)
            {
                return;
            }

            var deleteHandles = new List<Handle>();
            for (var index = 0; index < resultCount; index++)
            {
                var result = data[index];
                var stableIndex = unchecked((ushort)(result.packedMetadata & 0xFFFFu));
                var templateIndex = unchecked((int)((result.packedMetadata >> PackedTemplateIndexShift) & PackedTemplateIndexMask));
                var chunkX = unchecked((int)((result.packedMetadata >> PackedChunkXShift) & PackedChunkCoordinateMask)) + MinChunkCoordinate;
                var chunkZ = unchecked((int)((result.packedMetadata >> PackedChunkZShift) & PackedChunkCoordinateMask)) + MinChunkCoordinate;
                var chunkCoord = new Vector2Int(chunkX, chunkZ);
                // The visibility check is repeated because the chunk may have become visible again
                // while the readback was pending; ushort.MaxValue is treated as no instance.
                if (stableIndex == ushort.MaxValue ||
                    !TryGetChunkIndex(chunkCoord, out _) ||
                    visibleChunks.Contains(chunkCoord) ||
                    templateIndex < 0 ||
                    templateIndex >= World.lorrivex.GetTemplateEntries().Count)
                {
                    continue;
                }

                var template = World.lorrivex.GetTemplate(templateIndex);
                if (template == null || !template.chunkCullable)
                {
                    continue;
                }

                var handle = new Handle { stableIndex = stableIndex };
                // The handle is rebuilt from the stable index alone, so this check rejects slots
                // that were deleted or reused by another template since the cull ran.
                if (!World.lorrivex.IsHandleValid(handle) || World.lorrivex.GetTemplateIndexFromHandle(handle) != templateIndex)
                {
                    continue;
                }

                var packedOwnership = managedOwnershipByStableIndex[stableIndex];
                // Ownership moves into the cache record and the table entry is cleared before
                // deletion, so the chunk's count is neither lowered by the deletion nor attributed
                // to whatever reuses the slot.
                managedOwnershipByStableIndex[stableIndex] = UnmanagedOwnership;
                DrawDebugInstanceLine(result.packedCellPosition, Color.red);
                if (!cachedInstances.TryGetValue(chunkCoord, out var records))
                {
                    records = new List<ChunkCacheRecord>();
                    cachedInstances.Add(chunkCoord, records);
                }
                records.Add(new ChunkCacheRecord
                {
                    packedMetadata = result.packedMetadata,
                    packedCellPosition = result.packedCellPosition,
                    yaw = result.yaw,
                    packedOwnership = packedOwnership
                });
                deleteHandles.Add(handle);
            }

            if (deleteHandles.Count > 0)
            {
                World.lorrivex.DeleteInstances(deleteHandles.ToArray(), DeletionReason.CHUNK_CULL);
            }
        }

        /// <summary>
        /// Clears the in-flight flag and performs a buffer release that OnDestroy deferred while a
        /// readback was running.
        /// </summary>
        private void FinishCullReadback()
        {
            cullReadbackInFlight = false;
            if (releaseCullBuffersAfterReadback)
            {
                releaseCullBuffersAfterReadback = false;
                ReleaseCullBuffers();
            }
        }

        /// <summary>
        /// The results buffer only grows: it is reallocated when the instance count exceeds its
        /// capacity, and a count of 0 still allocates one slot.
        /// </summary>
        private void EnsureCullBuffers(int capacity)
        {
            capacity = Mathf.Max(1, capacity);
            if (cullResultsBuffer == null || cullResultsCapacity < capacity)
            {
                cullResultsBuffer?.Release();
                cullResultsBuffer = new ComputeBuffer(capacity, CullResultStride, ComputeBufferType.Append);
                cullResultsCapacity = capacity;
            }

            if (cullCountBuffer == null)
            {
                cullCountBuffer = _cullCountPool.Rent(1);
            }
        }

        /// <summary>
        /// Also releases the restore command buffer; zeroed capacities make the Ensure methods
        /// allocate again if they are called later.
        /// </summary>
        private void ReleaseCullBuffers()
        {
            cullResultsBuffer?.Release();
            _cullCountPool.Release(cullCountBuffer);
            restoreCommandsBuffer?.Release();
            cullResultsBuffer = null;
            cullCountBuffer = null;
            restoreCommandsBuffer = null;
            cullResultsCapacity = 0;
            restoreCommandsCapacity = 0;
        }

        /// <summary>
        /// Grows to the next power of two, so 100 commands allocate 128 slots and later batches up
        /// to 128 reuse it.
        /// </summary>
        private void EnsureRestoreCommandsBuffer(int count)
        {
            if (restoreCommandsBuffer != null && restoreCommandsCapacity >= count)
            {
                return;
            }

            restoreCommandsBuffer?.Release();
            restoreCommandsCapacity = Mathf.NextPowerOfTwo(Mathf.Max(1, count));
            restoreCommandsBuffer = new ComputeBuffer(
                restoreCommandsCapacity,
                RestoreCommandStride,
                ComputeBufferType.Structured);
        }

        /// <summary>
        /// Fills empty slots and resizes every chunk's counts to the current number of spawn
        /// entries, keeping the overlapping prefix; counts for removed entries are dropped and
        /// added entries start at 0.
        /// </summary>
        private void EnsureChunkRuntimeInfos()
        {
            if (chunkRuntimeInfos == null || chunkRuntimeInfos.Length != ChunkCount)
            {
                chunkRuntimeInfos = new ChunkRuntimeInfo[ChunkCount];
            }

            var requiredInfoCount = templateSpawnInfos != null ? templateSpawnInfos.Count : 0;
            for (var index = 0; index < chunkRuntimeInfos.Length; index++)
            {
                if (chunkRuntimeInfos[index] == null)
                {
                    chunkRuntimeInfos[index] = new ChunkRuntimeInfo(requiredInfoCount);
                }

                var runtimeInfo = chunkRuntimeInfos[index];
                var counts = runtimeInfo.templateCounts;
                if (counts == null || counts.Length != requiredInfoCount)
                {
                    var resized = new int[requiredInfoCount];
                    if (counts != null)
                    {
                        Array.Copy(counts, resized, Mathf.Min(counts.Length, resized.Length));
                    }
                    runtimeInfo.templateCounts = resized;
                }
            }
        }

        /// <summary>
        /// Row-major with Z as the row: (-16, -16) maps to 0, (0, 0) to 16 * 32 + 16 = 528, and
        /// (15, 15) to 1023. Out-of-grid coordinates return false with index -1.
        /// </summary>
        private bool TryGetChunkIndex(Vector2Int chunkCoord, out int index)
        {
            if (chunkCoord.x < MinChunkCoordinate || chunkCoord.x > MaxChunkCoordinate ||
                chunkCoord.y < MinChunkCoordinate || chunkCoord.y > MaxChunkCoordinate)
            {
                index = -1;
                return false;
            }

            index = (chunkCoord.y - MinChunkCoordinate) * ChunksPerAxis + (chunkCoord.x - MinChunkCoordinate);
            return true;
        }

        /// <summary>
        /// A culled instance as stored on the CPU: the cull result plus the ownership it held,
        /// which is reassigned to the restored instance.
        /// </summary>
        [Serializable]
        public struct ChunkCacheRecord
        {
            public uint packedMetadata;
            public uint packedCellPosition;
            public float yaw;
            public ushort packedOwnership;
        }

        /// <summary>
        /// Field order and the 12-byte size match CullResultStride and the elements the cull kernel
        /// appends.
        /// </summary>
        private struct LORRIVEXChunkCullResult
        {
            public uint packedMetadata;
            public uint packedCellPosition;
            public float yaw;
        }

        /// <summary>
        /// Field order and the 16-byte size match RestoreCommandStride; physicalIndex selects the
        /// matrix slot the restore kernel writes.
        /// </summary>
        private struct RestoreCommand
        {
            public uint physicalIndex;
            public uint packedMetadata;
            public uint packedCellPosition;
            public float yaw;
        }

        /// <summary>
        /// Placement chosen by SpawnChunk for one new instance, paired by index with the handles
        /// returned from CreateInstances.
        /// </summary>
        private struct RestoreSeed
        {
            public uint packedCellPosition;
            public float yaw;
        }
    }
}
