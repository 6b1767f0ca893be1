using System;
using System.Collections.Generic;
using Unity.Collections;
using Unity.Mathematics;
using System.Collections;
using UnityEngine;
using System.Linq;
using UnityEngine.Rendering;

namespace LORRIVEX {
    public class NavManager : MonoBehaviour {
        [SerializeField] private ComputeShader flowFieldShader;
        [SerializeField] private LORRIVEX lorrivex;

        [Header("Debug")]
        [Range(-1, 7)]
        [SerializeField] private int gizmoIndex = -1;
        [SerializeField] private bool showPrevents = false;
        [SerializeField] private bool showSearchCells = false;
        [SerializeField] private bool showSearchChunks = false;
        [SerializeField] private bool showChunks = false;
        [SerializeField] private bool printSearchTime = false;

        [SerializeField] private float encapsulateCheckInterval = 1f;

        [SerializeField] private float flowFieldRefreshInterval = 0.5f;
        // Constants
        public const int MAX_FLOW_FIELDS = 255; // leave this fixed for now
        private const int INITIAL_FLOW_FIELD_CAPACITY = 10;
        // Shared pool of 12-byte staging buffers for flow uploads. Avoids a fresh
        // ComputeBuffer allocate + release per FloodPathRequest.
        private readonly ComputeBufferPool _flowUploadBufferPool = ComputeBufferPool.GetShared(12, ComputeBufferType.Default);

        /// <summary>
        /// Released ids are reused last-in first-out before any new id is taken from
        /// nextNewFlowFieldSlot.
        /// </summary>
        private readonly Stack<byte> freeFlowFieldSlots = new Stack<byte>();
        private readonly bool[] reservedFlowFieldSlots = new bool[MAX_FLOW_FIELDS];
        // Nav prevent heights per chunk, derived from cellInfos.
        private readonly Dictionary<uint, NavPreventHeightTracker> navPreventHeightsByChunk
            = new Dictionary<uint, NavPreventHeightTracker>();

        // Flow field iteration
        private readonly List<FloodPathRequest> floodPathRequests = new List<FloodPathRequest>();
        // These are cells that have recently changed so we need to update our flow fields
        private readonly HashSet<uint> pendingRecalculateCells = new HashSet<uint>();
        private readonly Dictionary<byte, FlowField> activeFlowFields =
            new Dictionary<byte, FlowField>();

        private readonly Dictionary<uint, Chunk> chunks = new Dictionary<uint, Chunk>();
        private readonly HashSet<uint> chunkCoordsNeedingConnectionUpdate = new HashSet<uint>();
        private readonly object navStateLock = new object();
        private readonly List<FloodPathRequest> pendingDisposals = new List<FloodPathRequest>();
        private readonly Dictionary<int, double> floodPathRequestSearchStartTimes = new Dictionary<int, double>();
        private const float dropDownTolerance = 1f;
        // Raise for a stricter walkable triangle (min unit-normal Y; same as max squared planar normal scale).
        private const float minAllowedWalkableDot = 0.707f;
        /// <summary>
        /// Squared length of the unnormalised normal (nx, 1, nz) that still keeps unit-normal Y at
        /// or above minAllowedWalkableDot: 1 / 0.707² ≈ 2.0006042. Keep both constants in step when
        /// changing the slope limit.
        /// </summary>
        private const float maxWalkableNormalLengthSq = 2.0006042f;
        // Tolerance for edge heights being flush with the top/bottom of the reference cell.
        private const float platformEdgeFlushTolerance = 0.01f;

        // buffers
        private ComputeBuffer debugBuffer;
        private ComputeBuffer flowBucketCountsBuffer;
        private ComputeBuffer flowKeysBuffer;
        private ComputeBuffer flowValuesBuffer;
        private int flowFieldCapacity;
        private byte nextNewFlowFieldSlot = 0;

        // cell -> packed Prevent side bits (one bit per side)
        private NativeHashMap<uint, byte> cellInfos;

        /// <summary>
        /// Bumped on every prevent change under navStateLock. UpdateFloodPathRequests snapshots it
        /// to tell whether new changes arrived while it ran.
        /// </summary>
        private uint pendingRecalculateToken;

        #region Lifecycle

        private void Awake() {
            cellInfos = new NativeHashMap<uint, byte>(512, Allocator.Persistent);
            fastCellTransitionCache = new NativeHashMap<uint, bool>(512, Allocator.Persistent);

            if (World.blockManager != null) {
                World.blockManager.onBlockAdded += OnBlockAdded;
            }

            if (World.heightfield != null) {
                World.heightfield.OnHeightfieldPointModified += OnHeightfieldPointModified;
            }

            debugBuffer = new ComputeBuffer(1, sizeof(int) * 4);
            EnsureFlowFieldCapacity(INITIAL_FLOW_FIELD_CAPACITY);
        }

        private void OnDestroy() {
            if (World.blockManager != null) {
                World.blockManager.onBlockAdded -= OnBlockAdded;
            }

            if (World.heightfield != null) {
                World.heightfield.OnHeightfieldPointModified -= OnHeightfieldPointModified;
            }

            // Reverse order because BeginFloodPathRequestDisposal removes entries from
            // floodPathRequests.
            for (int i = floodPathRequests.Count - 1; i >= 0; i--) {
                BeginFloodPathRequestDisposal(floodPathRequests[i]);
            }
            floodPathRequests.Clear();

            // Blocks until each in-flight task ends before its request memory and slot are
            // released.
            foreach (FloodPathRequest req in pendingDisposals) {
                req.WaitForTaskCompletion();
                req.FinalizeDisposal();
                ReleaseFlowFieldStorage(req.flowFieldId);
            }
            pendingDisposals.Clear();

            // Iterates a copy because disposing a field raises OnFlowFieldDisposed, which removes
            // it from activeFlowFields.
            foreach (FlowField ff in new List<FlowField>(activeFlowFields.Values)) {
                ff.Dispose();
            }
            activeFlowFields.Clear();
            freeFlowFieldSlots.Clear();
            nextNewFlowFieldSlot = 0;
            floodPathRequestSearchStartTimes.Clear();

            // Released only after the request and flow-field teardown above, because
            // ReleaseFlowFieldStorage clears slots through flowBucketCountsBuffer.
            debugBuffer?.Release();
            flowBucketCountsBuffer?.Release();
            flowKeysBuffer?.Release();
            flowValuesBuffer?.Release();

            cellInfos.Dispose();
            fastCellTransitionCache.Dispose();
            navPreventHeightsByChunk.Clear();

            // Release pooled NativeArrays at world teardown so the allocator
            // doesn't report undisposed allocations.
            CellsPool.DisposeAll();
            FlowsPool.DisposeAll();
        }

        private byte AllocateFlowField() {
            // Don't reserve a slot during shutdown or if we're in the expensive part of loading in.
            if (World.isShuttingDown || World.worldSerializer?.isLoadingInProgress == true) {
                // MAX_FLOW_FIELDS is the "no slot" sentinel. CreateFloodPathRequest turns it into
                // a null request.
                return MAX_FLOW_FIELDS;
            }

            byte id;
            if (freeFlowFieldSlots.Count > 0) {
                id = freeFlowFieldSlots.Pop();
            } else {
                // ids are handed out once each from 0 upward. Afterwards only ids returned to
                // freeFlowFieldSlots are reused.
                if (nextNewFlowFieldSlot >= MAX_FLOW_FIELDS) {
                    throw new InvalidOperationException(
                        $"[NavManager] Reached MAX_FLOW_FIELDS ({MAX_FLOW_FIELDS}); cannot allocate another flow field.");
                }

                id = nextNewFlowFieldSlot++;
            }

            reservedFlowFieldSlots[id] = true;
            Debug.Log($"Allocated flow field slot {id}");
            EnsureFlowFieldCapacity(id + 1);
            return id;
        }

        public FloodPathRequest CreateFloodPathRequest(
            Vector3Int end,
            int? goalRadius,
            int maxEndDropDownHeight,
            Action<FlowField> onFlowFieldReady = null,
            IReadOnlyList<InstanceDataExtraction> initialTargets = null
        ) {
            if (World.isShuttingDown || World.worldSerializer?.isLoadingInProgress == true) {
                return null;
            }

            byte flowFieldIndex = AllocateFlowField();
            if (flowFieldIndex == MAX_FLOW_FIELDS) {
                return null;
            }

            // If goal radius not set, derive a min radius from the number of agents - each
            // one needs its own disk-cell. If initial targets are provided the formula
            // uses that count (rounds up to a disk that can hold them all); otherwise
            // it's a conservative 1.
            int endRadius = goalRadius ??
                GetMinGoalRadius(initialTargets != null ? initialTargets.Count : 1);

            FloodPathRequest req = new FloodPathRequest(this, flowFieldIndex, endRadius, maxEndDropDownHeight, onFlowFieldReady);

            // Added before SetEnd/SetTargets so IsActiveRequest already holds for any callback
            // those trigger.
            floodPathRequests.Add(req);
            // Clears buckets a previous owner of this slot may have left, before anything reads
            // the new request's field.
            ClearFlowFieldSlotOnGPU(flowFieldIndex);
            MarkFloodPathRequestSearchStart(flowFieldIndex);


            req.SetEnd(end);
            if (initialTargets != null && initialTargets.Count > 0) {
                req.SetTargets(initialTargets);
            }

            return req;
        }

        internal void SetAgentsFlowFieldIndex(
            FloodPathRequest request,
            Handle[] handles,
            byte flowFieldIndex,
            Action onComplete
        ) {
            // onComplete always runs, including when the request is no longer active.
            if (!IsActiveRequest(request) || World.lorrivexUtilities == null) {
                onComplete?.Invoke();
                return;
            }

            World.lorrivexUtilities.SetInstancesFlowFieldIndex(handles, flowFieldIndex, () => {
                // The batch consumer has applied this slot to agent-driven instances.
                // Extract from that same flow-index surface to populate target data.
                if (IsActiveRequest(request)) {
                    request.RefreshTargets();
                }
                onComplete?.Invoke();
            });
        }

        internal void RefreshFlowFieldTargets(FloodPathRequest request) {
            if (!IsActiveRequest(request) || !request.HasAssignedAgents || World.lorrivexUtilities == null) {
                return;
            }

            World.lorrivexUtilities.GetInstancesByFlowFieldIndex(request.flowFieldId, extraction => {
                if (!IsActiveRequest(request)) {
                    return;
                }

                if (extraction == null) {
                    request.NotifyFlowFieldReady(null);
                    return;
                }

                // An empty extraction is retried on the next refresh while allowed. Setting
                // lastTargetRefreshTime delays that retry by one interval.
                if (extraction.Count == 0) {
                    if (request.ShouldRetryEmptyTargetExtraction()) {
                        request.lastTargetRefreshTime = Time.time;
                        return;
                    }

                    request.NotifyFlowFieldReady(null);
                    return;
                }

                request.SetTargets(extraction);
            });
        }

        private bool IsActiveRequest(FloodPathRequest request) {
            // Membership in floodPathRequests is what makes a request active. Disposal removes it,
            // so callbacks from earlier calls become no-ops.
            return request != null &&
                   !request.isDisposed &&
                   floodPathRequests.Contains(request);
        }

        private void OnFlowFieldDisposed(FlowField flowField) {
            if (flowField == null) {
                return;
            }

            byte ffId = flowField.id;
            // ReferenceEquals keeps a stale FlowField, whose slot has since been reattached to a
            // newer field, from freeing the slot the newer field now holds.
            if (activeFlowFields.TryGetValue(ffId, out FlowField active) && ReferenceEquals(active, flowField)) {
                activeFlowFields.Remove(ffId);
                ReturnFlowFieldSlot(ffId);
            }
        }

        private void ReturnFlowFieldSlot(byte flowFieldId) {
            // Ids at or above nextNewFlowFieldSlot were never allocated; this includes the
            // MAX_FLOW_FIELDS sentinel.
            if (flowFieldId >= nextNewFlowFieldSlot) {
                return;
            }

            // Guards against a slot being pushed twice, which would later hand the same id to two
            // requests.
            if (freeFlowFieldSlots.Contains(flowFieldId)) {
                return;
            }

            reservedFlowFieldSlots[flowFieldId] = false;
            Debug.Log($"Returned flow field slot {flowFieldId}");
            freeFlowFieldSlots.Push(flowFieldId);
        }

        private void EnsureFlowFieldCapacity(int requiredCapacity) {
            if (flowFieldCapacity >= requiredCapacity) {
                return;
            }

            if (requiredCapacity > MAX_FLOW_FIELDS) {
                requiredCapacity = MAX_FLOW_FIELDS;
            }

            int newCapacity;
            if (flowFieldCapacity == 0) {
                newCapacity = Math.Max(requiredCapacity, INITIAL_FLOW_FIELD_CAPACITY);
            } else {
                // Grows by doubling from the current capacity and is clamped to MAX_FLOW_FIELDS.
                // Example: capacity 10 needing 11 becomes 20.
                newCapacity = flowFieldCapacity;
                while (newCapacity < requiredCapacity) {
                    newCapacity *= 2;
                }
            }

            if (newCapacity > MAX_FLOW_FIELDS) {
                newCapacity = MAX_FLOW_FIELDS;
            }

            // Per slot: 8192 buckets, bucketCount / 8 count entries and 4 key/value entries per
            // bucket. Example: capacity 10 gives 81920 buckets, 10240 count uints and 327680 key
            // and value uints each.
            int bucketCount = newCapacity * 8192;
            int valueElements = bucketCount * 4;

            ComputeBuffer newBucketCounts = new ComputeBuffer(bucketCount / 8, sizeof(uint));
            ComputeBuffer newKeys = new ComputeBuffer(valueElements, sizeof(uint));
            ComputeBuffer newValues = new ComputeBuffer(valueElements, sizeof(uint));

            // Existing slots are copied through a synchronous GetData readback, which stalls on
            // the GPU. It is skipped when no flow field is active because there is nothing to
            // keep.
            if (flowFieldCapacity > 0 && activeFlowFields.Count > 0) {
                int oldBucketCount = flowFieldCapacity * 8192;
                int oldValueElements = oldBucketCount * 4;

                uint[] oldBucketCounts = new uint[oldBucketCount / 8];
                uint[] oldKeys = new uint[oldValueElements];
                uint[] oldValues = new uint[oldValueElements];

                flowBucketCountsBuffer.GetData(oldBucketCounts);
                flowKeysBuffer.GetData(oldKeys);
                flowValuesBuffer.GetData(oldValues);

                newBucketCounts.SetData(oldBucketCounts, 0, 0, oldBucketCount / 8);
                newKeys.SetData(oldKeys, 0, 0, oldValueElements);
                newValues.SetData(oldValues, 0, 0, oldValueElements);
            }

            // The old buffers are released here, so any caller that cached GetFlow*Buffer() must
            // fetch them again after an allocation or upload that may grow capacity.
            flowBucketCountsBuffer?.Release();
            flowKeysBuffer?.Release();
            flowValuesBuffer?.Release();

            flowBucketCountsBuffer = newBucketCounts;
            flowKeysBuffer = newKeys;
            flowValuesBuffer = newValues;
            flowFieldCapacity = newCapacity;

            // Shaders that index the flow buffers read the slot count from this global. It has to
            // match the buffers bound at the same time.
            Shader.SetGlobalInt("_FlowFieldCapacity", flowFieldCapacity);
        }
        #endregion


        #region Updates
        private uint GetChunkSideCenter(uint chunkCoordPacked, Side side) {
            Vector3Int chunkCorner = Cell.ToCellCoord(Cell.Unpack(chunkCoordPacked));
            int c = 4;

            // c = 4 is the middle of an 8-wide chunk. Lateral sides keep y at the chunk floor.
            // Example: corner (16,0,8) with FRONT gives (20,0,15).
            Vector3Int targetCell = chunkCorner + new Vector3Int(c, 0, c); // Default to floor center.

            switch (side) {
                case Side.FRONT: targetCell.z = chunkCorner.z + Cell.chunkSize - 1; break;
                case Side.BACK: targetCell.z = chunkCorner.z; break;
                case Side.RIGHT: targetCell.x = chunkCorner.x + Cell.chunkSize - 1; break;
                case Side.LEFT: targetCell.x = chunkCorner.x; break;
                case Side.UP: targetCell.y = chunkCorner.y + Cell.chunkSize - 1; break;
                case Side.DOWN: targetCell.y = chunkCorner.y; break;
            }
            return Cell.Pack(targetCell);
        }

        // Per-thread cached scratch for the match step. Each call clears it before
        // filling, and the returned List is built fresh from this scratch in the same
        // call so there's no cross-call aliasing.
        [ThreadStatic] private static List<MatchEntry> threadMatchScratch;

        private static List<MatchEntry> GetThreadMatchScratch() {
            return threadMatchScratch ??= new List<MatchEntry>(16);
        }

        public List<FlowFieldSearchResult> _ASYNC_ONLY_GetChunkTransitions(uint chunkCoordPacked, uint allowedSrcGroup, Side side) {
            if (World.isShuttingDown) {
                return emptyTransitionList;
            }

            int4 neighborDelta = Cell.cellNeighbors[(int)side];
            // The w component of cellNeighbors is added straight to the packed chunk coordinate.
            // Widening to long lets a negative delta subtract before the result is truncated back
            // to uint.
            uint neighborChunkCoordPacked = (uint)((long)chunkCoordPacked + neighborDelta.w);
            Vector3Int neighborChunkCoordUnpacked = Cell.Unpack(neighborChunkCoordPacked);

            if (!Cell.IsChunkCoordInBounds(neighborChunkCoordUnpacked))
                return emptyTransitionList;

            Vector3Int neighborChunkCorner = Cell.ToCellCoord(neighborChunkCoordUnpacked);
            if (World.heightfield != null) {
                // The top plane of the neighbor chunk is passed as the base Y. An underground
                // neighbor yields no transitions, and no lock or resolve is needed for it.
                int neighborChunkBaseY = neighborChunkCorner.y + Cell.chunkSize;
                if (World.heightfield.IsChunkUnderground(
                    neighborChunkBaseY,
                    neighborChunkCorner.x,
                    neighborChunkCorner.z,
                    neighborChunkCorner.x + Cell.chunkSize - 1,
                    neighborChunkCorner.z + Cell.chunkSize - 1)) {
                    return emptyTransitionList;
                }
            }

            // This runs off the main thread. Every read and resolve of chunk state below happens
            // under navStateLock.
            lock (navStateLock) {
                EnsureChunkFloodGroupsResolved(chunkCoordPacked);
                EnsureChunkFloodGroupsResolved(neighborChunkCoordPacked);

                Side neighborSide = BuildPart.InvertSide(side);
                int neighborSideIdx = (int)neighborSide;
                int autoSideIdx = (int)side;

                chunks.TryGetValue(chunkCoordPacked, out Chunk currentChunk);
                chunks.TryGetValue(neighborChunkCoordPacked, out Chunk neighborChunk);

                uint[] currentFace = currentChunk?.cellFaceSides;
                // cellFaceSides stays null when the resolve found no border group, so a null face
                // produces no transitions.
                uint[] neighborFace = neighborChunk?.cellFaceSides;

                // Cached lists are shared between callers and kept until this chunk or its
                // neighbor on this side re-resolves. Callers must not modify the returned list.
                // The same rule applies to the shared emptyTransitionList.
                if (currentChunk != null && currentChunk.TryGetCachedTransition(autoSideIdx, allowedSrcGroup, out List<FlowFieldSearchResult> cached)) {
                    return cached;
                }

                List<FlowFieldSearchResult> dstGroups = new List<FlowFieldSearchResult>();
                // Bit N set => group N has already been appended.
                uint addedDstGroups = 0;
                int autoFaceBase = autoSideIdx * Chunk.FaceArea;
                int neighborFaceBase = neighborSideIdx * Chunk.FaceArea;

                if (currentChunk == null) {
                    if (neighborChunk == null) {
                        // With no layout for either chunk, the neighbor is treated as a single
                        // group 0 represented by its face-center cell. This matches
                        // GetNumberofFloodGroupsInChunk returning 1 for unknown chunks.
                        dstGroups.Add(new FlowFieldSearchResult(0, GetChunkSideCenter(neighborChunkCoordPacked, neighborSide)));
                    } else if (neighborFace != null) {
                        for (int k = 0; k < Chunk.FaceArea; k++) {
                            uint group = neighborFace[neighborFaceBase + k];
                            if (group == uint.MaxValue) continue;
                            if (!TryMarkAdded(ref addedDstGroups, group, dstGroups)) continue;
                            dstGroups.Add(new FlowFieldSearchResult(
                                group,
                                ComputeFaceGroupRepresentative(
                                    neighborFace, neighborFaceBase, neighborSideIdx,
                                    neighborChunkCorner, group)));
                        }
                    }
                } else if (currentFace != null) {
                    if (neighborChunk == null) {
                        // Synthetic fallback for the unresolved neighbor: if the
                        // current chunk's allowedSrcGroup touches this side,
                        // model the opposite side as one connected region
                        // with the face-center cell as the representative.
                        if ((currentChunk.floodGroupSideBitmasks[(int)allowedSrcGroup] & (1u << autoSideIdx)) != 0u) {
                            dstGroups.Add(new FlowFieldSearchResult(0, GetChunkSideCenter(neighborChunkCoordPacked, neighborSide)));
                        }
                    } else if (neighborFace != null) {
                        // Pass 1: snapshot every (dstGroup, faceIdx) pair where
                        // both sides allow this transition, so the representative
                        // pass below only iterates the matches.
                        List<MatchEntry> matches = GetThreadMatchScratch();
                        matches.Clear();
                        for (int k = 0; k < Chunk.FaceArea; k++) {
                            // Face index k means the same cell position on this side and on the
                            // opposite side. FaceLocalIndex uses the same axes for FRONT/BACK,
                            // RIGHT/LEFT and UP/DOWN, so currentFace[autoFaceBase + k] and
                            // neighborFace[neighborFaceBase + k] are the two cells that face each
                            // other across the chunk boundary.
                            if (currentFace[autoFaceBase + k] != allowedSrcGroup) continue;
                            uint group = neighborFace[neighborFaceBase + k];
                            if (group == uint.MaxValue) continue;
                            matches.Add(new MatchEntry(group, (uint)k));
                        }

                        // Pass 2: per dstGroup, average matching faces and pick
                        // the nearest match as a Cell.Pack-ready representative.
                        int count = matches.Count;
                        for (int i = 0; i < count; i++) {
                            uint group = matches[i].group;
                            // The mask or scan is updated only for a group's first match, so `i`
                            // passed below is always that group's first index and the
                            // representative loop starts there with count ≥ 1.
                            if (!TryMarkAdded(ref addedDstGroups, group, dstGroups)) continue;
                            dstGroups.Add(new FlowFieldSearchResult(
                                group,
                                ComputeMatchGroupRepresentative(
                                    matches, i, count,
                                    group, neighborSideIdx, neighborChunkCorner)));
                        }
                    }
                }

                if (currentChunk != null) {
                    currentChunk.SetCachedTransition(autoSideIdx, allowedSrcGroup, dstGroups);
                }

                return dstGroups;
            }
        }

        // Mean-of-matches centroid -> nearest match -> convert via FaceIndexToCellPacked.
        private static uint ComputeMatchGroupRepresentative(
            List<MatchEntry> matches,
            int startIdx,
            int matchCount,
            uint group,
            int dstSideIdx,
            Vector3Int chunkCorner) {
            int sumChunkX = 0, sumChunkY = 0, count = 0;
            // Example: matches at faces 0 (0,0), 2 (2,0) and 16 (0,2) average to (0.67, 0.67).
            // Face 0 is nearest at 0.89 against 2.22. Ties keep the earlier face because the
            // comparison is strict.
            for (int i = startIdx; i < matchCount; i++) {
                if (matches[i].group != group) continue;
                int f = (int)matches[i].faceIdx;
                sumChunkX += f & 7;
                sumChunkY += (f >> 3) & 7;
                count++;
            }
            float avgChunkX = (float)sumChunkX / count;
            float avgChunkY = (float)sumChunkY / count;

            int bestFaceIdx = (int)matches[startIdx].faceIdx;
            float bestDist = float.PositiveInfinity;
            for (int i = startIdx; i < matchCount; i++) {
                if (matches[i].group != group) continue;
                int f = (int)matches[i].faceIdx;
                int cx = f & 7;
                int cy = (f >> 3) & 7;
                float dx = cx - avgChunkX;
                float dy = cy - avgChunkY;
                float d = dx * dx + dy * dy;
                if (d < bestDist) {
                    bestDist = d;
                    bestFaceIdx = f;
                }
            }

            return FaceIndexToCellPacked(bestFaceIdx, dstSideIdx, chunkCorner);
        }

        // Scan a face's 64 entries for those tagged with `group`, average their
        // chunk-local coords, and return the single in-chunk cell nearest that
        // centroid as a Cell.Pack-ready packed value. Returns the packed origin
        // when group is absent so the caller doesn't have to special-case "no match".
        private static uint ComputeFaceGroupRepresentative(
            uint[] face,
            int baseIdx,
            int sideIdx,
            Vector3Int chunkCorner,
            uint group) {
            int sumChunkX = 0, sumChunkY = 0, count = 0;
            for (int k = 0; k < Chunk.FaceArea; k++) {
                if (face[baseIdx + k] != group) continue;
                sumChunkX += k & 7;
                sumChunkY += (k >> 3) & 7;
                count++;
            }
            if (count == 0) return Cell.Pack(Vector3Int.zero);

            float avgChunkX = (float)sumChunkX / count;
            float avgChunkY = (float)sumChunkY / count;

            int bestFaceIdx = 0;
            float bestDist = float.PositiveInfinity;
            for (int k = 0; k < Chunk.FaceArea; k++) {
                if (face[baseIdx + k] != group) continue;
                int cx = k & 7, cy = (k >> 3) & 7;
                float dx = cx - avgChunkX;
                float dy = cy - avgChunkY;
                float d = dx * dx + dy * dy;
                if (d < bestDist) {
                    bestDist = d;
                    bestFaceIdx = k;
                }
            }

            return FaceIndexToCellPacked(bestFaceIdx, sideIdx, chunkCorner);
        }

        // Tracks which destination group indices have already been appended to the
        // result (with their representative cell), so the per-face loop doesn't
        // re-emit a (group, rep) pair.
        //
        // Layout: bit N set => group index N has been appended. The 32-bit mask is
        // the fast path; groups at 32 and above fall back to a linear scan of dstGroups.
        private static bool TryMarkAdded(ref uint addedMask, uint group, List<FlowFieldSearchResult> dstGroups) {
            // Groups 0..31 use the bitmask. Higher groups rely on the caller appending to
            // dstGroups right after a true result, so the linear scan sees them on later calls.
            if (group < 32u) {
                uint bit = 1u << (int)group;
                if ((addedMask & bit) != 0u) return false;
                addedMask |= bit;
                return true;
            }
            for (int i = 0; i < dstGroups.Count; i++) {
                if (dstGroups[i].flowFieldIndex == group) return false;
            }
            return true;
        }

        public bool IsWalkableNavPrevent(Vector3Int cell) {
            // would be below 0
            if (cell.y <= 0) return false;
            uint below = Cell.Pack(new Vector3Int(cell.x, cell.y - 1, cell.z));
            // Bit 4 (value 16) on the cell directly below marks it as a standable platform. Cells
            // with y ≤ 0 have no cell below.
            return cellInfos.TryGetValue(below, out byte belowPacked) && (belowPacked & 16) != 0;
        }

        // In-chunk orthogonal slide tiers (source cell + axis neighbor; no lateral re-check from dest)
        public bool IsLateralSlideAllowed(Vector3Int cell, Side side) {
            int s = (int)side;
            // Only side indices 0..3 are lateral. Vertical sides never slide.
            if (s >= 4) return false;
            uint packedSrc = Cell.Pack(cell);
            if (cellInfos.TryGetValue(packedSrc, out byte srcStack) && (srcStack & (1 << s)) != 0)
                return false;
            Vector3Int dstCell = cell + Cell.allSides[s];
            if (!Cell.IsCellCoordInBounds(dstCell)) return false;
            int opp = (int)Cell.oppositeSides[s];
            uint packedDst = Cell.Pack(dstCell);
            // A destination with no entry in cellInfos has no prevent bits, so the move is
            // allowed.
            return !cellInfos.TryGetValue(packedDst, out byte dstPacked) || (dstPacked & (1 << opp)) == 0;
        }

        /// <summary>
        /// True when stepping could be onto support (Prevent platform or heightfield quad).
        /// Not used alone for wall-only exits - pair with <see cref="IsLateralSlideAllowed"/> instead.
        /// </summary>
        public bool IsWalkableSurface(Vector3Int cell) {
            return IsWalkableNavPrevent(cell) || IsWalkableHeightfield(cell);
        }

        /// <summary>
        /// Steps down from a target cell to the highest surface-walkable cell - either a Prevent from
        /// above it or the current heightfield surface - up to <paramref name="maxFallHeight"/> cells.
        /// The heightfield is the fallback: it guarantees convergence at the topmost ground cell even
        /// when no Prevent has been placed there. Cost: O(1) when target is already walkable; otherwise
        /// O(maxFallHeight) Prevent lookups plus one heightfield sample to bound the drop.
        /// </summary>
        public Vector3Int DropDownToWalkable(Vector3Int cell, int maxFallHeight) {
            if (World.heightfield == null || IsWalkableNavPrevent(cell)) return cell;

            int terrainFloor = Mathf.FloorToInt(World.heightfield.GetWorldHeightAtQuadCenter(cell.x, cell.z));
            // Already at or below the terrain height, so there is nothing to drop to.
            if (cell.y <= terrainFloor) return cell;

            // Example: cell y 10, terrain floor 4 and maxFallHeight 3 give floor 7. Levels 9, 8
            // and 7 are checked, and y 7 is returned if none is a platform, whether or not it is
            // walkable.
            int floor = Mathf.Max(terrainFloor, cell.y - maxFallHeight);
            for (int y = cell.y - 1; y >= floor; y--) {
                Vector3Int candidate = new Vector3Int(cell.x, y, cell.z);
                if (IsWalkableNavPrevent(candidate)) return candidate;
            }
            return new Vector3Int(cell.x, floor, cell.z);
        }

        // Only concerns the floor if you are ON the cell
        public bool IsWalkableHeightfield(Vector3Int cell) {
            // Without a heightfield the ground is a flat floor at y = 0.
            if (World.heightfield == null) return cell.y == 0;

            World.heightfield.GetCellCornerHeights(cell.x, cell.z,
                out float hA, out float hB, out float hC, out float hD);

            return IsCellRestingOnTriangleABC(cell.y, hA, hB, hC) ||
                IsCellRestingOnTriangleACD(cell.y, hA, hC, hD);
        }

        private static bool IsCellRestingOnTriangleABC(int cellY, float hA, float hB, float hC) {
            return IsCellRestingOnTriangle(cellY, hA, hB, hC, hA - hB, hB - hC);
        }

        private static bool IsCellRestingOnTriangleACD(int cellY, float hA, float hC, float hD) {
            return IsCellRestingOnTriangle(cellY, hA, hC, hD, hD - hC, hA - hD);
        }

        private static bool IsCellRestingOnTriangle(int cellY, float h1, float h2, float h3, float normalX, float normalZ) {
            // Example: corner deltas of 1 and 0 give 1 + 1 + 0 = 2, under the limit, so a 45°
            // slope passes. A delta of 1.1 gives 2.21 and is rejected.
            if (normalX * normalX + 1 + normalZ * normalZ > maxWalkableNormalLengthSq) return false;

            float min = Mathf.Min(Mathf.Min(h1, h2), h3);
            float max = Mathf.Max(Mathf.Max(h1, h2), h3);

            // Checks that we intersect the triangle.
            return cellY >= min - 0.51f && cellY <= max;
        }

        /// <summary>True when both shared corner heights are within tolerance of platformY, meaning the edge is flush with the platform surface.</summary>
        private static bool IsEdgeFlushWithPlatform(float edgeHeight0, float edgeHeight1, int platformY) {
            return Mathf.Abs(edgeHeight0 - platformY) <= platformEdgeFlushTolerance &&
                   Mathf.Abs(edgeHeight1 - platformY) <= platformEdgeFlushTolerance;
        }

        private static bool IsNullHeightfieldLateralTransitionWalkable(
                Vector3Int cell,
                Vector3Int dstCell,
                bool srcWalkableNavPrevent,
                bool dstWalkableNavPrevent) {
            // NOTE: test below act as a sanity check.
            if (!srcWalkableNavPrevent && cell.y != 0) return false;
            if (!dstWalkableNavPrevent && dstCell.y != 0) return false;
            if (srcWalkableNavPrevent == dstWalkableNavPrevent) return true;
            // Mixed Prevent + no-Prevent: only allowed on the same Y plane.
            return cell.y == dstCell.y;
        }

        private bool IsLateralTransitionWalkable(Vector3Int cell, Side side, Vector3Int dstCell,
                bool srcWalkableNavPrevent, bool dstWalkableNavPrevent, Accomodation accomodation) {
            int s = (int)side;

            uint packedSrc = Cell.Pack(cell);
            if (cellInfos.TryGetValue(packedSrc, out byte srcStack) && (srcStack & (1 << s)) != 0)
                return false;

            // Two platforms connect directly, with no heightfield or headroom check.
            if (srcWalkableNavPrevent && dstWalkableNavPrevent) return true;

            if (World.heightfield == null) {
                return IsNullHeightfieldLateralTransitionWalkable(cell, dstCell,
                    srcWalkableNavPrevent, dstWalkableNavPrevent);
            }

            int cx = cell.x;
            int cz = cell.z;
            // Edges perpendicular to `side`: heights always live on the same (z+1) and (x+1) lines
            // regardless of who owns the cell.
            int cy = cell.y;
            int dstCy = dstCell.y;
            float h0, h1;
            bool srcErp;
            bool dstErp;

            // Each case samples the shared edge's corners (h0, h1) plus one far corner on each
            // side, and tests the triangle of each quad that touches that edge.
            switch (side) {
                case Side.FRONT:
                    float heightAT = World.heightfield.GetScaledHeight(cx, cz);
                    h0 = World.heightfield.GetScaledHeight(cx, cz + 1);
                    h1 = World.heightfield.GetScaledHeight(cx + 1, cz + 1);
                    float heightBT = World.heightfield.GetScaledHeight(cx + 1, cz + 2);

                    srcErp = IsCellRestingOnTriangleACD(cy, heightAT, h1, h0);
                    dstErp = IsCellRestingOnTriangleABC(dstCy, h0, h1, heightBT);
                    break;
                case Side.BACK:
                    float heightA1 = World.heightfield.GetScaledHeight(cx, cz - 1);
                    h0 = World.heightfield.GetScaledHeight(cx, cz);
                    h1 = World.heightfield.GetScaledHeight(cx + 1, cz);
                    float heightB1 = World.heightfield.GetScaledHeight(cx + 1, cz + 1);

                    srcErp = IsCellRestingOnTriangleABC(cy, h0, h1, heightB1);
                    // src to dst is points away from the center of heightA1
                    dstErp = IsCellRestingOnTriangleACD(dstCy, heightA1, h1, h0);
                    break;
                case Side.RIGHT:
                    float heightAR = World.heightfield.GetScaledHeight(cx, cz);
                    h0 = World.heightfield.GetScaledHeight(cx + 1, cz);
                    h1 = World.heightfield.GetScaledHeight(cx + 1, cz + 1);
                    float heightBR = World.heightfield.GetScaledHeight(cx + 2, cz + 1);

                    srcErp = IsCellRestingOnTriangleABC(cy, heightAR, h0, h1);
                    dstErp = IsCellRestingOnTriangleACD(dstCy, h0, heightBR, h1);
                    break;
                case Side.LEFT:
                default:
                    float heightA2 = World.heightfield.GetScaledHeight(cx - 1, cz);
                    h0 = World.heightfield.GetScaledHeight(cx, cz);
                    h1 = World.heightfield.GetScaledHeight(cx, cz + 1);
                    float heightB2 = World.heightfield.GetScaledHeight(cx + 1, cz + 1);

                    srcErp = IsCellRestingOnTriangleACD(cy, h0, heightB2, h1);
                    dstErp = IsCellRestingOnTriangleABC(dstCy, heightA2, h0, h1);
                    break;
            }

            // Headroom: from the higher of the two shared corners up to dstCell plus the
            // accommodation height, every cell must be free of a surface prevent and the
            // cell above it must not block entry from this direction.
            int headClearanceCellsTall = Mathf.Max(0,
                Mathf.CeilToInt(Mathf.Max(h0, h1)) - dstCy + (int)accomodation);
            int opp = (int)Cell.oppositeSides[s];

            for (int i = 0; i < headClearanceCellsTall; i++) {
                Vector3Int check = dstCell + Vector3Int.up * i;
                Vector3Int checkAbove = check + Vector3Int.up;
                // Headroom that reaches outside the world bounds blocks the move.
                if (!Cell.IsCellCoordInBounds(checkAbove)) return false;

                uint packed = Cell.Pack(check);
                if (cellInfos.TryGetValue(packed, out byte currentPacked) &&
                    (currentPacked & 16) != 0) return false;

                // Check if the top plane at checkAbove is blocked from this direction
                if (cellInfos.TryGetValue(Cell.Pack(checkAbove), out byte upperCell) &&
                    (upperCell & (1 << opp)) != 0) return false;
            }

            // Each endpoint needs either its nav prevent surface or heightfield support.
            if (!srcWalkableNavPrevent && !srcErp) return false;
            if (!dstWalkableNavPrevent && !dstErp) return false;

            // When a Prevent edge meets a heightfield edge, require the edge to be
            // flush with the platform surface.
            if (srcWalkableNavPrevent && !IsEdgeFlushWithPlatform(h0, h1, cy)) return false;
            if (dstWalkableNavPrevent && !IsEdgeFlushWithPlatform(h0, h1, dstCy)) return false;

            return true;
        }

        public bool IsTransitionAllowedAndBothWalkable(
            Vector3Int cell,
            Side side,
            Accomodation accomodation = Accomodation.ONE_UNIT_TALL
        ) {
            int s = (int)side;
            int4 d = Cell.cellNeighbors[s];
            Vector3Int dstCell = cell + new Vector3Int(d.x, d.y, d.z);

            if (!Cell.IsCellCoordInBounds(dstCell)) return false;

            // Vertical moves check only the source's blocking bit and the destination surface,
            // with no headroom test.
            if (side == Side.UP || side == Side.DOWN) {
                // Wall block on the up/down side same as posts above for lateral
                if (cellInfos.TryGetValue(Cell.Pack(cell), out byte currentCell) &&
                    (currentCell & (1 << s)) != 0)
                    return false;

                // Vertical: the destination needs Prevent or heightfield surface.
                return IsWalkableSurface(dstCell);
            }

            // Lateral (L/R/F/B): Prevent and/or heightfield-surface cells.
            bool srcWalkableNavPrevent = IsWalkableNavPrevent(cell);
            bool dstWalkableNavPrevent = IsWalkableNavPrevent(dstCell);
            return IsLateralTransitionWalkable(cell, side, dstCell,
                srcWalkableNavPrevent, dstWalkableNavPrevent, accomodation);
        }
        #endregion


        #region Prevents
        public void AddPrevent(BuildPart.NavEdge edge) { ModifyPrevent(edge, true); }
        public void RemovePrevent(BuildPart.NavEdge edge) { ModifyPrevent(edge, false); }
        private void ModifyPrevent(BuildPart.NavEdge edge, bool prevent) {
            Vector3Int cell1 = edge.cell;
            Side side1 = edge.side;
            // A prevent blocks both directions: the edge's own side on this cell and the opposite
            // side on the adjacent cell. The two cells can lie in different chunks, and each marks
            // its own chunk dirty.
            int idx = (int)side1;
            Vector3Int cell2 = cell1 + Cell.allSides[idx];
            Side side2 = Cell.oppositeSides[idx];
            ModifySingleDirection(cell1, side1, prevent);
            ModifySingleDirection(cell2, side2, prevent);
        }

        private void ModifySingleDirection(Vector3Int cell, Side side, bool prevent) {
            int s = (int)side;
            byte bit = (byte)(1 << s);

            lock (navStateLock) {
                byte packed;
                uint packedCell = Cell.Pack(cell);
                bool existed = cellInfos.TryGetValue(packedCell, out packed);
                byte oldPacked = existed ? packed : (byte)0;
                if (!existed) packed = 0;

                // Stored back only while bits remain, and removed once the last bit clears,
                // keeping the map sparse.
                if (prevent) packed |= bit;
                else packed = (byte)(packed & ~bit);

                // Write back only if we have a value to save
                if (packed != 0) cellInfos[packedCell] = packed;
                else if (existed) cellInfos.Remove(packedCell);

                // Track nav prevent heights per chunk when a cell gains or loses all its prevents
                if (oldPacked == 0 && packed != 0) AddNavPreventHeight(cell);
                else if (oldPacked != 0 && packed == 0) RemoveNavPreventHeight(cell);

                MarkCellInChunkForConnectionUpdate(cell);
                pendingRecalculateCells.Add(packedCell);
                pendingRecalculateToken++;
            }
        }

        private void AddNavPreventHeight(Vector3Int cell) {
            uint chunkCoordPacked = Cell.Pack(Cell.GetChunkCoord(cell));
            if (!navPreventHeightsByChunk.TryGetValue(chunkCoordPacked, out NavPreventHeightTracker tracker)) {
                tracker = new NavPreventHeightTracker();
                navPreventHeightsByChunk.Add(chunkCoordPacked, tracker);
            }

            // & 7 gives the chunk-local level for negative Y as well, because chunks are 8 tall.
            int localYIndex = cell.y & 7;
            tracker.countsByLocalY[localYIndex]++;
            if (localYIndex > tracker.maxLocalY) tracker.maxLocalY = localYIndex;
        }

        private void RemoveNavPreventHeight(Vector3Int cell) {
            uint chunkCoordPacked = Cell.Pack(Cell.GetChunkCoord(cell));
            if (!navPreventHeightsByChunk.TryGetValue(chunkCoordPacked, out NavPreventHeightTracker tracker)) return;

            int localYIndex = cell.y & 7;
            // A removal with no matching add is ignored rather than driving the count negative.
            if (tracker.countsByLocalY[localYIndex] <= 0) return;

            tracker.countsByLocalY[localYIndex]--;
            // Rescans downward only when the last cell at the current maximum level is removed.
            // The tracker is dropped once no level remains, so TryGetMaxNavPreventY reports
            // nothing for that chunk.
            if (tracker.countsByLocalY[localYIndex] > 0 || tracker.maxLocalY != localYIndex) return;

            tracker.maxLocalY = -1;
            for (int i = localYIndex - 1; i >= 0; i--) {
                if (tracker.countsByLocalY[i] <= 0) continue;
                tracker.maxLocalY = i;
                break;
            }

            if (tracker.maxLocalY < 0) navPreventHeightsByChunk.Remove(chunkCoordPacked);
        }

        private bool TryGetMaxNavPreventY(uint chunkCoordPacked, Vector3Int chunkCorner, out int maxNavPreventY) {
            if (navPreventHeightsByChunk.TryGetValue(chunkCoordPacked, out NavPreventHeightTracker tracker) &&
                tracker.maxLocalY >= 0) {
                maxNavPreventY = chunkCorner.y + tracker.maxLocalY;
                return true;
            }

            maxNavPreventY = 0;
            return false;
        }

        private void MarkCellInChunkForConnectionUpdate(Vector3Int cell) {
            uint chunkCoordPacked = Cell.Pack(Cell.GetChunkCoord(cell));
            lock (navStateLock) {
                // navStateLock is reentrant, so this also works when called from
                // ModifySingleDirection, which already holds it.
                chunkCoordsNeedingConnectionUpdate.Add(chunkCoordPacked);
            }
        }

        private void OnHeightfieldPointModified(int2 worldXZ, byte height) {
            // A height point is the shared corner of the four quads at x-1..x and z-1..z. Each of
            // their chunks is marked dirty at that point's world height.
            int lowestQuadCenterYHeight = (int)Heightfield.RawHeightToWorldHeight(height);
            for (int offsetZ = -1; offsetZ <= 0; offsetZ++) {
                for (int offsetX = -1; offsetX <= 0; offsetX++) {
                    MarkCellInChunkForConnectionUpdate(new Vector3Int(
                        worldXZ.x + offsetX,
                        lowestQuadCenterYHeight,
                        worldXZ.y + offsetZ));
                }
            }
        }

        private void OnBlockAdded(Block block) {
            Matrix4x4 rotMat = Matrix4x4.Rotate(block.rotation);
            Vector3 right = (Vector3)rotMat.GetColumn(0) * block.halfExtents.x;
            Vector3 up = (Vector3)rotMat.GetColumn(1) * block.halfExtents.y;
            Vector3 forward = (Vector3)rotMat.GetColumn(2) * block.halfExtents.z;

            // The axis-aligned half-extents of the rotated box are the sum of the absolute rotated
            // axes on each world axis.
            Vector3 worldExtents = new Vector3(
                Mathf.Abs(right.x) + Mathf.Abs(up.x) + Mathf.Abs(forward.x),
                Mathf.Abs(right.y) + Mathf.Abs(up.y) + Mathf.Abs(forward.y),
                Mathf.Abs(right.z) + Mathf.Abs(up.z) + Mathf.Abs(forward.z)
            );

            // Calculate chunk size (assuming chunk is standard size)
            const int chunkSize = 8;

            // Calculate chunk coordinates in float first for precision
            int minChunkX = (int)Mathf.Floor((block.center.x - worldExtents.x) / chunkSize);
            int minChunkY = (int)Mathf.Floor((block.center.y - worldExtents.y) / chunkSize);
            int minChunkZ = (int)Mathf.Floor((block.center.z - worldExtents.z) / chunkSize);
            int maxChunkX = (int)Mathf.Floor((block.center.x + worldExtents.x) / chunkSize);
            int maxChunkY = (int)Mathf.Floor((block.center.y + worldExtents.y) / chunkSize);
            int maxChunkZ = (int)Mathf.Floor((block.center.z + worldExtents.z) / chunkSize);

            for (int chunkX = minChunkX; chunkX <= maxChunkX; chunkX++) {
                for (int chunkY = minChunkY; chunkY <= maxChunkY; chunkY++) {
                    for (int chunkZ = minChunkZ; chunkZ <= maxChunkZ; chunkZ++) {
                        Vector3Int cell = new Vector3Int(chunkX * chunkSize, chunkY * chunkSize, chunkZ * chunkSize);
                        MarkCellInChunkForConnectionUpdate(cell);
                    }
                }
            }
        }
        #endregion

        #region Loop

        private void Update() {
            // Chunk groups are resolved before requests run so new searches see the current
            // layout. Disposals drain last, so requests released during this frame are finalized
            // in the same frame when their task is idle.
            UpdateChunkFloodGroups();
            UpdateFloodPathRequests();
            DrainPendingDisposals();
        }

        public int GetNumberofFloodGroupsInChunk(uint chunkCoordPacked) {
            if (chunks.TryGetValue(chunkCoordPacked, out Chunk chunk)) {
                return chunk.floodGroupSideBitmasks.Count;
            }
            return 1;
        }

        // Includes Prevent platform cells as well
        // Used in the LORRIVEX singleton in lorrivexTester to visualize the flood group for testing
        public uint? GetFloodGroup(Vector3Int startCell) {
            Vector3Int startChunkCoord = Cell.GetChunkCoord(startCell);
            uint packedStartChunkCoord = Cell.Pack(startChunkCoord);
            EnsureChunkFloodGroupsResolved(packedStartChunkCoord);

            if (!chunks.TryGetValue(packedStartChunkCoord, out Chunk layout)) {
                return null;
            }

            if (!IsWalkableSurface(startCell)) {
                return null;
            }

            // Used as a stack, so this is depth-first. The first border cell that carries a face
            // group decides the result. Null means the start is not walkable or no border group is
            // reachable inside the chunk.
            List<uint> bfsQueue = new List<uint>();
            HashSet<uint> visited = new HashSet<uint>();
            
            bfsQueue.Add(Cell.Pack(startCell));

            while (bfsQueue.Count > 0) {
                uint currentCellPacked = bfsQueue[bfsQueue.Count - 1];
                bfsQueue.RemoveAt(bfsQueue.Count - 1);
                
                if (visited.Contains(currentCellPacked)) continue;
                
                visited.Add(currentCellPacked);
                Vector3Int currentCell = Cell.Unpack(currentCellPacked);

                // early exit once our stack rep lies on a chunk boundary face
                if (layout.cellFaceSides != null) {
                    Vector3Int chunkLocal = currentCell - Cell.ToCellCoord(startChunkCoord);
                    foreach (Side interiorBorderSide in Cell.GetChunkInteriorBorderSides(startChunkCoord, currentCell)) {
                        int sideIdx = (int)interiorBorderSide;
                        int faceLocalIdx = FaceLocalIndex(chunkLocal, sideIdx);
                        uint group = layout.cellFaceSides[sideIdx * Chunk.FaceArea + faceLocalIdx];
                        if (group != uint.MaxValue) {
                            return group;
                        }
                    }
                }

                for (int i = 0; i < 6; i++) {
                    Vector3Int neighbor = currentCell + Cell.allSides[i];
                    Side side = (Side)i;

                    if (startChunkCoord == Cell.GetChunkCoord(neighbor)
                        && IsTransitionAllowedAndBothWalkable(currentCell, side)) {
                        uint neighborPacked = Cell.Pack(neighbor);
                        if (!visited.Contains(neighborPacked)) {
                            bfsQueue.Add(neighborPacked);
                        }
                    }
                }
            }

            return null;
        }

        // Translate from cell/cell flood groups to a higher level chunk group topology.
        private void UpdateChunkFloodGroups() {
            // Resolving does not touch chunkCoordsNeedingConnectionUpdate, so iterating the set
            // while resolving is fine.
            lock (navStateLock) {
                foreach (uint coord in chunkCoordsNeedingConnectionUpdate) {
                    ResolveChunkFloodGroups(coord);
                }
                chunkCoordsNeedingConnectionUpdate.Clear();
            }
        }

        // Lazy resolution:
        // 1) if dirty, resolve right now (do not wait for the next Update tick), or
        // 2) if never resolved before, resolve right now too.
        private void EnsureChunkFloodGroupsResolved(uint chunkCoordPacked) {
            // Removing the chunk here keeps the next Update from resolving it a second time.
            bool wasDirty = chunkCoordsNeedingConnectionUpdate.Remove(chunkCoordPacked);
            if (wasDirty) {
                ResolveChunkFloodGroups(chunkCoordPacked);
                return;
            }

            // If the chunk was never materialized into flood-group cache, do it now.
            if (!chunks.ContainsKey(chunkCoordPacked)) {
                ResolveChunkFloodGroups(chunkCoordPacked);
            }
        }

        // Flood fills start from walkable border cells and cascade through neighbors with the same checks
        private void ResolveChunkFloodGroups(uint chunkCoordPacked) {
            lock (navStateLock) {
                if (!chunks.TryGetValue(chunkCoordPacked, out Chunk computedChunk)) {
                    computedChunk = new Chunk();
                    chunks.Add(chunkCoordPacked, computedChunk);
                }

                computedChunk.floodGroupSideBitmasks.Clear();
                computedChunk.ClearFaceCells();
                computedChunk.InvalidateAllTransitions();

                // Neighbors' transition caches that consulted our `cellFaceSides` during
                // _ASYNC_ONLY_GetChunkTransitions are now stale: our side changed shape. Targeted
                // per-side invalidation drops only the entries keyed on our opposite-side transitions.
                for (int i = 0; i < 6; i++) {
                    int4 d = Cell.cellNeighbors[i];
                    uint neighborPacked = (uint)((long)chunkCoordPacked + d.w);
                    if (chunks.TryGetValue(neighborPacked, out Chunk neighbor)) {
                        neighbor.InvalidateTransitionsOnSide((int)BuildPart.InvertSide((Side)i));
                    }
                }

                // Walkable border cells not yet claimed by a flood group.
                HashSet<uint> stack = new HashSet<uint>();

                Vector3Int chunkCoord = Cell.Unpack(chunkCoordPacked);
                Vector3Int chunkCorner = Cell.ToCellCoord(chunkCoord);

                // Cache chunk height range + nav-prevent max Y once per resolve to prune cells that
                // cannot possibly be platform-exits.
                float chunkMaxTerrain = 0f;
                float chunkMinTerrain = 0f;
                float chunkMaxFootprint = 0f;
                bool hasNavPreventY = TryGetMaxNavPreventY(chunkCoordPacked, chunkCorner, out int maxNavPreventY);
                if (World.heightfield != null) {
                    Heightfield.ChunkHeightRange heightRange = World.heightfield.GetChunkHeightRange(
                        chunkCorner.x, chunkCorner.z,
                        chunkCorner.x + Cell.chunkSize - 1, chunkCorner.z + Cell.chunkSize - 1);
                    chunkMaxTerrain = heightRange.maxHeight;
                    chunkMinTerrain = heightRange.minHeight;
                    chunkMaxFootprint = chunkMaxTerrain;

                    // No on-ground cell exists if every terrain point is below the chunk floor AND no nav prevent is present.
                    if (!hasNavPreventY && chunkCorner.y > chunkMaxTerrain + 1f) return;
                }
                if (hasNavPreventY && maxNavPreventY > chunkMaxFootprint) chunkMaxFootprint = maxNavPreventY;

                int sideYWindowMax = Mathf.FloorToInt(chunkMaxFootprint + 1f);
                // Same windows as the heightfield resting test: cells below minTerrain - 0.51 or
                // above the highest footprint + 1 cannot be walkable. Example: minTerrain 3.2 and
                // footprint 6.4 give Y window 3..7.
                int sideYWindowMin = Mathf.CeilToInt(chunkMinTerrain - 0.51f);

                // Keys only encode chunk-local coordinates, so entries left over from the previous
                // chunk would answer for the wrong cells.
                ClearFastTransitionCache();

                CubeFace.LoopFaces(
                    (Vector3Int cell, Side side) => {
                        if (cell.y > sideYWindowMax || cell.y < sideYWindowMin) return true;
                        if (IsWalkableSurface(cell) && CheckFastTransitionCache(cell, side)) {
                            stack.Add(Cell.Pack(cell));
                        }
                        return true;
                    },
                    chunkCorner,
                    chunkCorner + (Vector3Int.one * 7),
                    Mathf.CeilToInt(chunkMaxFootprint)
                );

                // Flood group indices start at 0
                uint floodFillIteration = 0;
                // Each pass takes an arbitrary remaining seed and flood-fills everything reachable
                // inside the chunk. Every border cell it touches leaves the seed set, so it cannot
                // start another group. The group index is the position in floodGroupSideBitmasks,
                // which has to stay aligned with the values written into cellFaceSides.
                while (stack.Count > 0) {
                    using (var enumerator = stack.GetEnumerator()) {
                        enumerator.MoveNext();
                        uint wakingUpHere = enumerator.Current;
                        stack.Remove(wakingUpHere);

                        List<uint> floodFillStack = new List<uint>() { wakingUpHere };
                        HashSet<uint> visited = new HashSet<uint>();

                        uint newBitSide = 0;

                        while (floodFillStack.Count > 0) {
                            uint coordPacked = floodFillStack[floodFillStack.Count - 1];
                            floodFillStack.RemoveAt(floodFillStack.Count - 1);

                            if (visited.Contains(coordPacked)) continue;
                            visited.Add(coordPacked);

                            Vector3Int cell = Cell.Unpack(coordPacked);

                            foreach (Side borderSide in Cell.GetChunkInteriorBorderSides(chunkCoord, cell)) {
                                // Any border cell reached here belongs to this group even if it
                                // was seeded separately.
                                stack.Remove(coordPacked);
                                if (!CheckFastTransitionCache(cell, borderSide)) continue;
                                int faceIdx = (int)borderSide;
                                newBitSide |= Cell.NeighborSideToBitmask(borderSide);
                                computedChunk.EnsureFaceCellsAllocated();
                                int local = FaceLocalIndex(cell - chunkCorner, faceIdx);
                                computedChunk.cellFaceSides[faceIdx * Chunk.FaceArea + local] = floodFillIteration;
                            }

                            // Continue the flood fill to in-chunk neighbors
                            for (int i = 0; i < 6; i++) {
                                Vector3Int neighbor = cell + Cell.allSides[i];
                                Side side = (Side)i;

                                if (chunkCoord == Cell.GetChunkCoord(neighbor) &&
                                    CheckFastTransitionCache(cell, side)) {
                                    uint neighborPacked = Cell.Pack(neighbor);
                                    if (!visited.Contains(neighborPacked)) {
                                        floodFillStack.Add(neighborPacked);
                                    }
                                }
                            }
                        }


                        computedChunk.floodGroupSideBitmasks.Add(newBitSide);
                        floodFillIteration++;
                    }
                }
            }
        }

        // Process the outputs of the FloodPathRequests pool and upload the flow fields to the GPU.
        // Retest that all targets are on valid cells
        private void UpdateFloodPathRequests() {
            // 0 stands for "nothing pending". The token itself increases on every prevent change.
            uint recalculateToken = pendingRecalculateCells.Count > 0 ? pendingRecalculateToken : 0u;

            for (int i = 0; i < floodPathRequests.Count; i++) {
                FloodPathRequest req = floodPathRequests[i];

                // While a task runs, only its intermediate uploads are drained. Restarts, results
                // and target refreshes wait until it finishes.
                if (req.IsTaskRunning) {
                    DrainIntermediateFlowFields(req);
                    continue;
                }

                if (req.QueueForceRestartIfAffected(pendingRecalculateCells, recalculateToken)) {
                    // Forced restart recomputes with the current nav state - reset the
                    // timing start.
                    MarkFloodPathRequestSearchStart(req.flowFieldId);
                }

                // Apply successful search via shader
                if (req.TaskHandle != null) {
                    // Only the prefix filled in both output arrays is uploaded.
                    int flattenedLength = Mathf.Min(req.outputCellsCount, req.outputFlowsCount);
                    UploadFlowFieldToGPU(req,
                        req.outputCells.GetSubArray(0, flattenedLength),
                        req.outputFlows.GetSubArray(0, flattenedLength));

                    if (req.finalState == FloodPathRequest.State.SUCCESS) {
                        TryLogFloodPathRequestCompletionTime(req.flowFieldId, req.finalState, req.HasPendingChanges);
                    } else {
                        if (req.finalState == FloodPathRequest.State.FAILURE) {
                            Debug.LogWarning($"[FloodPathRequest] Failed for flowFieldId {req.flowFieldId}");
                            TryLogFloodPathRequestCompletionTime(req.flowFieldId, req.finalState, req.HasPendingChanges);
                        }
                    }

                    // Outputs are released only after UploadFlowFieldToGPU has copied them into
                    // compute buffers.
                    req.ReleaseOutputs();
                    req.ClearTask();
                    req.DispatchAgentReachedEndEvents();
                }

                // Refresh targets on an interval - happens even on pending changes!
                if (req.HasAssignedAgents) {
                    // We want to reduce the validity checks if we have a long path. But we want to search close to the end early in case something goes wrong.
                    float currInterval = req.lowestUsedValidPathCost > -10
                        ? encapsulateCheckInterval / 4f
                        : encapsulateCheckInterval;
                    if (Time.time - req.lastTargetRefreshTime > currInterval) {
                        req.lastTargetRefreshTime = Time.time;

                        if (req.HasPendingChanges) {
                            req.ApplyPendingChanges();
                        }

                        if (req.state != FloodPathRequest.State.FAILURE) {
                            req.RefreshTargets();
                        }
                    }
                }

                // Search goes off only while we have targets and are still searching.
                if (req.HasTargets && (req.state == FloodPathRequest.State.COARSE_SEARCH
                    || req.state == FloodPathRequest.State.FINE_SEARCH)) {
                    req.StartTask(this, flowFieldRefreshInterval);
                }
            }

            // Pending cells are cleared only if no prevent change arrived since the snapshot and
            // every request has consumed this token. A change made during the loop stays pending
            // for the next frame.
            if (recalculateToken != 0u && pendingRecalculateToken == recalculateToken) {
                bool allOverlapped = true;
                for (int i = 0; i < floodPathRequests.Count; i++) {
                    if (!floodPathRequests[i].HasConsumedRecalculateToken(recalculateToken)) {
                        allOverlapped = false;
                        break;
                    }
                }

                if (allOverlapped) pendingRecalculateCells.Clear();
            }
        }

        private void DrainIntermediateFlowFields(FloodPathRequest req) {
            while (req.pendingUploads.TryDequeue(out var pending)) {
                UploadFlowFieldToGPU(req,
                    pending.Item1.GetSubArray(0, pending.Item2),
                    pending.Item3.GetSubArray(0, pending.Item2));
                // SetData has already copied the data, so the pooled arrays can go back right
                // away. Item2 is the filled length.
                CellsPool.Return(pending.Item1);
                FlowsPool.Return(pending.Item3);
            }
        }

        // Take the given searched results from the FloodPathRequest and place it on the GPU. Sets up flow and bucket data
        private void UploadFlowFieldToGPU(
            FloodPathRequest request,
            NativeArray<int3> cells,
            NativeArray<float3> flowsWithPackedEndings) {

            // An empty result still clears the slot and attaches a zero-length field, so the
            // request is always notified.
            if (cells.Length == 0) {
                ClearFlowFieldSlotOnGPU(request.flowFieldId);
                if (activeFlowFields.TryGetValue(request.flowFieldId, out FlowField existing)) {
                    activeFlowFields.Remove(request.flowFieldId);
                }

                // Give an empty flow field
                FlowField flow = AttachFlowField(request.flowFieldId, 0);
                request.NotifyFlowFieldReady(flow);
                return;
            }

            // Growth swaps the buffers, so it has to happen before they are bound to the kernels
            // below.
            EnsureFlowFieldCapacity(request.flowFieldId + 1);

            FlowField flowField = AttachFlowField(
                request.flowFieldId,
                cells.Length);

            // Compute-buffer layouts for the kernel: int3 + float3, 12 bytes each.
            ComputeBuffer uploadCellsBuffer = _flowUploadBufferPool.Rent(cells.Length);
            ComputeBuffer uploadFlowsBuffer = _flowUploadBufferPool.Rent(flowsWithPackedEndings.Length);
            uploadCellsBuffer.SetData(cells);
            uploadFlowsBuffer.SetData(flowsWithPackedEndings);

            int clear = flowFieldShader.FindKernel("ClearBuckets");
            int insert = flowFieldShader.FindKernel("InsertFlows");

            flowFieldShader.SetBuffer(clear, Constants.flowBucketCountsID, flowBucketCountsBuffer);

            flowFieldShader.SetBuffer(insert, Constants.flowBucketCountsID, flowBucketCountsBuffer);
            flowFieldShader.SetBuffer(insert, Constants.flowKeysID, flowKeysBuffer);
            flowFieldShader.SetBuffer(insert, Constants.flowValuesID, flowValuesBuffer);
            flowFieldShader.SetBuffer(insert, Constants.flowInputCellsID, uploadCellsBuffer);
            flowFieldShader.SetBuffer(insert, Constants.flowInputFlowsWithPackedEndingsID, uploadFlowsBuffer);
            flowFieldShader.SetInt("_FlowEntryCount", cells.Length);
            flowFieldShader.SetInt("_FlowFieldId", flowField.id);

            int clearGroups = 4;
            flowFieldShader.Dispatch(clear, clearGroups, 1, 1);

            // 256 entries per group. Example: 1000 entries give 4 groups.
            int groups = Mathf.CeilToInt(cells.Length / 256f);
            flowFieldShader.Dispatch(insert, groups, 1, 1);

            // Release the per-call staging buffers only after the kernels finish,
            // which the relayout-util callback fires. Without it, fall back to an
            // async readback to return the buffers once the GPU is done.
            BufferRelayoutUtil relayoutUtil = World.bufferRelayoutUtil;
            // The staging buffers go back to the pool only after the GPU has consumed them.
            // Otherwise a later upload could overwrite data the insert kernel has not read yet.
            if (relayoutUtil != null) {
                relayoutUtil.ScheduleAfterGpu(() => _flowUploadBufferPool.Return(uploadCellsBuffer));
                relayoutUtil.ScheduleAfterGpu(() => _flowUploadBufferPool.Return(uploadFlowsBuffer));
            } else {
                RetireUploadBuffer(uploadCellsBuffer);
                RetireUploadBuffer(uploadFlowsBuffer);
            }

            request.NotifyFlowFieldReady(flowField);
        }

        private void RetireUploadBuffer(ComputeBuffer buffer) {
            if (buffer == null) return;
            // The readback completes after the earlier commands that use this buffer, so the
            // callback is a point at which reuse is possible.
            AsyncGPUReadback.Request(buffer, _ => _flowUploadBufferPool.Return(buffer));
        }

        private void ClearFlowFieldSlotOnGPU(int flowFieldId) {
            if (flowFieldShader == null) return;

            EnsureFlowFieldCapacity(flowFieldId + 1);
            int clear = flowFieldShader.FindKernel("ClearBuckets");
            flowFieldShader.SetBuffer(clear, Constants.flowBucketCountsID, flowBucketCountsBuffer);
            flowFieldShader.SetInt("_FlowFieldId", flowFieldId);
            int clearGroups = 4;
            flowFieldShader.Dispatch(clear, clearGroups, 1, 1);
        }

        private FlowField AttachFlowField(byte flowFieldId, int cellCount) {
            FlowField flow = new FlowField(flowFieldId, cellCount);
            flow.OnDisposed += OnFlowFieldDisposed;

            activeFlowFields[flowFieldId] = flow;
            return flow;
        }

        // Disposes every flood path request; callers request new flow fields afterwards.
        public void InvalidateAllFlowFields() {
            // Reverse order because disposal removes entries from floodPathRequests.
            for (int i = floodPathRequests.Count - 1; i >= 0; i--) {
                BeginFloodPathRequestDisposal(floodPathRequests[i]);
            }

            floodPathRequests.Clear();
            floodPathRequestSearchStartTimes.Clear();
        }

        // Yields once per frame until pendingDisposals is empty, finalizing
        // FloodPathRequests whose in-flight tasks have completed, so the world
        // tear-down doesn't run while a task still holds disposed request memory.
        public System.Collections.IEnumerator WaitForWorldLoadClear() {
            while (pendingDisposals.Count > 0) {
                DrainPendingDisposals();
                if (pendingDisposals.Count > 0) yield return null;
            }
        }

        private void DrainPendingDisposals() {
            // Reverse order so RemoveAt does not skip entries.
            for (int i = pendingDisposals.Count - 1; i >= 0; i--) {
                FloodPathRequest req = pendingDisposals[i];
                if (!req.IsTaskRunning) {
                    req.FinalizeDisposal();
                    ReleaseFlowFieldStorage(req.flowFieldId);
                    pendingDisposals.RemoveAt(i);
                }
            }
        }

        private void MarkFloodPathRequestSearchStart(int flowFieldId) {
            floodPathRequestSearchStartTimes[flowFieldId] = Time.realtimeSinceStartupAsDouble;
        }

        private void TryLogFloodPathRequestCompletionTime(
                int flowFieldId,
                FloodPathRequest.State finalState,
                bool hasPendingChanges) {

            // With pending changes the start time is kept, so the logged time covers the search
            // that finally settles.
            if (hasPendingChanges) return;
            if (!floodPathRequestSearchStartTimes.TryGetValue(flowFieldId, out double searchStartTime)) return;

            // Removed even when printing is off, so the dictionary does not grow.
            floodPathRequestSearchStartTimes.Remove(flowFieldId);
            if (!printSearchTime) return;

            double elapsedMilliseconds = (Time.realtimeSinceStartupAsDouble - searchStartTime) * 1000d;
            Debug.Log($"[FloodPathRequest] flowFieldId {flowFieldId} {finalState} in {elapsedMilliseconds:F2} ms");
        }

        internal void ReleaseFlowField(FloodPathRequest request) {
            if (!IsActiveRequest(request)) {
                return;
            }

            BeginFloodPathRequestDisposal(request);
        }

        public ComputeBuffer GetFlowBucketCountsBuffer() { return flowBucketCountsBuffer; }
        public ComputeBuffer GetFlowKeysBuffer() { return flowKeysBuffer; }
        public ComputeBuffer GetFlowValuesBuffer() { return flowValuesBuffer; }
        public int GetFlowFieldCapacity() { return flowFieldCapacity; }
        public int ActiveFlowFieldCount => activeFlowFields.Count;

        private void ReleaseFlowFieldStorage(byte flowFieldId) {
            ClearFlowFieldSlotOnGPU(flowFieldId);

            // An active field gives its slot back through the OnDisposed handler subscribed in
            // AttachFlowField. Otherwise the slot is returned directly.
            if (activeFlowFields.TryGetValue(flowFieldId, out FlowField activeFlowField)) {
                activeFlowField.Dispose();
            } else {
                ReturnFlowFieldSlot(flowFieldId);
            }
        }

        // Three states while disposing a request:
        // - in floodPathRequests, task idle: remove + finalize synchronously.
        // - in floodPathRequests, task running: move to pendingDisposals for the drain loop.
        // - already in pendingDisposals: leave it; the drain will finalize when idle.
        private void BeginFloodPathRequestDisposal(FloodPathRequest request) {
            if (request == null) {
                return;
            }

            // Invalidate runs first, so callbacks already in flight see the request as inactive
            // through IsActiveRequest.
            request.Invalidate();

            for (int i = floodPathRequests.Count - 1; i >= 0; i--) {
                if (ReferenceEquals(floodPathRequests[i], request)) {
                    floodPathRequests.RemoveAt(i);
                    break;
                }
            }
            floodPathRequestSearchStartTimes.Remove(request.flowFieldId);

            // A running task may still write into the request, so finalizing and freeing its slot
            // wait for DrainPendingDisposals. This keeps the id from being reused in the meantime.
            if (request.IsTaskRunning) {
                if (!pendingDisposals.Contains(request)) {
                    pendingDisposals.Add(request);
                }
                return;
            }

            request.FinalizeDisposal();
            ReleaseFlowFieldStorage(request.flowFieldId);
        }
        #endregion


        #region Goal Radius

        // n*pi*r^2 = number of goals for blocks of radius r
        public static int GetMinGoalRadius(int agentCount) {
            // Example: 10 agents: sqrt(10/π) floors to 1 and a disk of radius 1 holds 5 cells, so
            // r grows to 2, which holds 13 ≥ 10.
            if (agentCount <= 1) return 1;
            int r = Mathf.Max(1, Mathf.FloorToInt(Mathf.Sqrt(agentCount / Mathf.PI)));
            for (; CountDiskCells(r) < agentCount; r++) { }
            return r;
        }

        // Per-row clip to the disk - counts what the search will actually produce.
        private static int CountDiskCells(int r) {
            int n = 0, rSq = r * r;
            for (int dj = -r; dj <= r; dj++) {
                // Example: r = 2 gives rows of 1, 3, 5, 3 and 1 cells, 13 in total.
                int half = Mathf.FloorToInt(Mathf.Sqrt(rSq - dj * dj));
                n += 2 * half + 1;
            }
            return n;
        }

        // Chunk-local 3-bit packed face index from a chunk-local cell (faces are 8×8: x|y<<3, etc.).
        private static int FaceLocalIndex(Vector3Int chunkLocal, int sideIdx) {
            switch ((Side)sideIdx) {
                case Side.FRONT:
                case Side.BACK:
                    // Needs chunk-local coordinates 0..7. Example: local x 3, y 5 on FRONT gives 3
                    // | 40 = 43. FaceIndexToCellPacked(43, FRONT, corner) returns corner + (3, 5,
                    // 7).
                    return chunkLocal.x | (chunkLocal.y << 3);
                case Side.RIGHT:
                case Side.LEFT:
                    return chunkLocal.z | (chunkLocal.y << 3);
                case Side.UP:
                case Side.DOWN:
                    return chunkLocal.x | (chunkLocal.z << 3);
                default:
                    return 0;
            }
        }

        /// <summary>Converts a chunk-local 3-bit packed face index back to a packed cell at the face's plane.</summary>
        private static uint FaceIndexToCellPacked(int faceIdx, int sideIdx, Vector3Int chunkCorner) {
            int u = faceIdx & 7;
            int v = (faceIdx >> 3) & 7;
            switch ((Side)sideIdx) {
                case Side.FRONT:
                    return Cell.Pack(new Vector3Int(chunkCorner.x + u, chunkCorner.y + v, chunkCorner.z + 7));
                case Side.BACK:
                    return Cell.Pack(new Vector3Int(chunkCorner.x + u, chunkCorner.y + v, chunkCorner.z));
                case Side.RIGHT:
                    return Cell.Pack(new Vector3Int(chunkCorner.x + 7, chunkCorner.y + v, chunkCorner.z + u));
                case Side.LEFT:
                    return Cell.Pack(new Vector3Int(chunkCorner.x, chunkCorner.y + v, chunkCorner.z + u));
                case Side.UP:
                    return Cell.Pack(new Vector3Int(chunkCorner.x + u, chunkCorner.y + 7, chunkCorner.z + v));
                case Side.DOWN:
                default:
                    return Cell.Pack(new Vector3Int(chunkCorner.x + u, chunkCorner.y, chunkCorner.z + v));
            }
        }

        #endregion

        private uint HashCellTransition(Vector3Int cell, Side side) {
            // 12-bit key from the low 3 bits of x, y and z (chunk-local, since chunks are 8 wide)
            // plus the side from bit 9 up. Example: cell (9,2,17) with side index 2 gives 1 | 2<<3
            // | 1<<6 = 81, then 81 | 2<<9 = 1105. Cells in different chunks collide, so the cache
            // may hold one chunk at a time and has to be cleared before each resolve.
            return (uint)(cell.x & 0x7 | (cell.y & 0x7) << 3 | (cell.z & 0x7) << 6) | (uint)((int)side << 9);
        }

        #region Fast Cell Transition Cache   

        private NativeHashMap<uint, bool> fastCellTransitionCache;

        public void ClearFastTransitionCache() {
            fastCellTransitionCache.Clear();
        }

        public bool CheckFastTransitionCache(Vector3Int cell, Side side) {
            uint key = HashCellTransition(cell, side);
            if (fastCellTransitionCache.TryGetValue(key, out bool allowed)) {
                return allowed;
            }

            bool isAllowed = IsTransitionAllowedAndBothWalkable(cell, side);
            fastCellTransitionCache[key] = isAllowed;

            return isAllowed;
        }
        #endregion

        #region Chunk

        // Nav Prevent heights for chunks. Tracks all heights per level for a chunk. Derived from cellInfos with duplication
        private sealed class NavPreventHeightTracker {
            /// <summary>
            /// One count per local level 0..7. maxLocalY is -1 when the chunk has no prevent cells.
            /// </summary>
            public readonly int[] countsByLocalY = new int[8];
            public int maxLocalY = -1;
        }

        private readonly struct MatchEntry {
            public readonly uint group;
            public readonly uint faceIdx;
            public MatchEntry(uint _group, uint _faceIdx) {
                group = _group;
                faceIdx = _faceIdx;
            }
        }
        public class Chunk {
            // no overflow - we at most have 8*8 cells on the side
            public const int FaceArea = 64;

            // Face entries use NoFaceEntry when a face cell is not part of any flood group.
            public const uint NoFaceEntry = uint.MaxValue;

            // 64 groups per side (8*8) (chunk-local, sparse) * 6 sides
            public uint[] cellFaceSides;

            public void EnsureFaceCellsAllocated() {
                if (cellFaceSides != null) return;
                // 6 sides × 64 cells, indexed by side * FaceArea + FaceLocalIndex. Every entry
                // starts at NoFaceEntry.
                cellFaceSides = new uint[Chunk.FaceArea * 6];
                ClearFaceCells();
            }

            public void ClearFaceCells() {
                if (cellFaceSides == null) return;
                for (int i = 0; i < cellFaceSides.Length; i++) cellFaceSides[i] = NoFaceEntry;
            }

            // Transition cache, keyed by allowedSrcGroup per side. 6 inline slots, one per
            // side of this chunk.
            public bool TryGetCachedTransition(int sideIdx, uint key, out List<FlowFieldSearchResult> value) {
                ref TransitionCacheSlot slot = ref transitionCache[sideIdx];
                // inlineKey is stale after invalidation, so a non-null inlineVal is the only sign
                // the inline slot holds a value.
                if (slot.inlineVal != null && slot.inlineKey == key) {
                    value = slot.inlineVal;
                    return true;
                }
                if (slot.overflow != null) {
                    return slot.overflow.TryGetValue(key, out value);
                }
                value = null;
                return false;
            }

            public void SetCachedTransition(int sideIdx, uint key, List<FlowFieldSearchResult> value) {
                ref TransitionCacheSlot slot = ref transitionCache[sideIdx];
                // The first key on a side takes the inline slot. Later distinct keys go into the
                // overflow map, which is allocated on first need.
                if (slot.inlineVal == null) {
                    slot.inlineKey = key;
                    slot.inlineVal = value;
                    return;
                }
                if (slot.inlineKey == key) {
                    slot.inlineVal = value;
                    return;
                }
                slot.overflow ??= new Dictionary<uint, List<FlowFieldSearchResult>>();
                slot.overflow[key] = value;
            }

            // Invalidate All. Only used for if we dont know which side invalidated.
            public void InvalidateAllTransitions() {
                for (int i = 0; i < 6; i++) InvalidateTransitionsOnSide(i);
            }

            // Invalidate only transitions on the given chunk side. Used when an adjacent
            // chunk's cellFaceSides shifts: only transitions that read that face are stale.
            public void InvalidateTransitionsOnSide(int sideIdx) {
                ref TransitionCacheSlot slot = ref transitionCache[sideIdx];
                slot.inlineVal = null;
                if (slot.overflow != null) slot.overflow.Clear();
            }

            // Side bitmask per flood group in this chunk.
            public readonly List<uint> floodGroupSideBitmasks = new List<uint>();

            // Inline transition cache: most chunks only see a few (allowedSrcGroup, side) combos over their lifetime,
            // so one inline slot plus a lazily-allocated overflow map per side.
            public TransitionCacheSlot[] transitionCache = new TransitionCacheSlot[6];

            public struct TransitionCacheSlot {
                public uint inlineKey;
                public List<FlowFieldSearchResult> inlineVal;
                public Dictionary<uint, List<FlowFieldSearchResult>> overflow;
            }
        }

        #endregion Chunk

        private static readonly List<FlowFieldSearchResult> emptyTransitionList = new List<FlowFieldSearchResult>(0);

        // Pooled NativeArrays for the per-request flattened upload buffers (int3 cells,
        // float3 flows).
        internal static readonly NativeArrayPool<int3> CellsPool = new NativeArrayPool<int3>();
        internal static readonly NativeArrayPool<float3> FlowsPool = new NativeArrayPool<float3>();

        public readonly struct FlowFieldSearchResult {
            /// <summary>
            /// _ASYNC_ONLY_GetChunkTransitions fills this with the destination chunk's flood group
            /// index. avgSideCoordPacked is a packed cell on that chunk's face.
            /// </summary>
            public readonly uint flowFieldIndex;
            public readonly uint avgSideCoordPacked;
            public FlowFieldSearchResult(uint _flowFieldIndex, uint _avgSideCoordPacked) {
                flowFieldIndex = _flowFieldIndex;
                avgSideCoordPacked = _avgSideCoordPacked;
            }
        }
    }
}
