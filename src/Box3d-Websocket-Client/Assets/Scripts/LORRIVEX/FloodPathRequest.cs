/*
 * Computes, on a thread-pool task, a flow field that leads a group of agents (the targets) to one
 * end cell, and returns per-cell directions through pooled native arrays. Main-thread calls store
 * an end, targets or a forced restart in pending fields. ApplyPendingChanges moves them to queued
 * fields between runs, and Execute consumes them on the worker before it searches. Each pass takes
 * the remaining target nearest the end, runs a chunk-level search from the end's chunk to that
 * target's chunk, then a cell search back along that chunk chain, and stamps the path into
 * cellsVisited as 0 at the end and one lower per step away. ComputeFlowField turns these costs
 * into directions, throttled snapshots go to pendingUploads, and FinalizeDisposal frees native
 * memory only after the task has finished.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Unity.Collections;
using Unity.Mathematics;
using UnityEngine;

namespace LORRIVEX
{
    /// <summary>Ref-counted async flood path request (coarse A* + fine BFS). Returned to callers, not <see cref="FlowField"/>.</summary>
    public class FloodPathRequest : IDisposable
    {
        /// <summary>
        /// COARSE_SEARCH and FINE_SEARCH keep the Execute loop running; SUCCESS and FAILURE end it.
        /// </summary>
        public enum State { COARSE_SEARCH, FINE_SEARCH, SUCCESS, FAILURE }

        // --- Identity & search goals ---
        internal readonly byte flowFieldId;
        private Action<FlowField> _onFlowFieldReady;
        /// <summary>
        /// Drop height passed to DropDownToWalkable on each slide step of
        /// FindNearestSlideableWalkable; the constructor clamps it to at least 0.
        /// </summary>
        private int _maxEndDropDownHeight;
        /// <summary>
        /// False until the first end is applied, so the first queued end always resets the search,
        /// even if it equals the default end and flood group.
        /// </summary>
        private bool hasAppliedEnd = false;

        /// <summary>
        /// Agents that currently point at this request; a transfer succeeds only when every
        /// non-null handle is in this set, and a transfer that empties it disposes the request.
        /// </summary>
        private readonly HashSet<Handle> _assignedAgents = new HashSet<Handle>();
        public UnityEngine.Vector3Int end { get; private set; }
        /// <summary>
        /// Flood group of the snapped end cell, or null when snapping found no walkable surface;
        /// InitializeCoarseSearch fails the whole run while it is null.
        /// </summary>
        public uint? endFloodGroup { get; private set; }
        public int endRadius { get; private set; }
        /// <summary>
        /// Most negative confirmed cost among the targets, which is the farthest agent's distance
        /// from the end; int.MinValue while any target still lacks a confirmed path.
        /// </summary>
        public int lowestUsedValidPathCost { get; private set; } = int.MinValue;
        /// <summary>
        /// For each chunk, one slot per flood group that holds the chunk step count at which it was
        /// queued, or -1 if the current coarse search has not queued it.
        /// </summary>
        internal readonly Dictionary<uint, int[]> chunksVisited = new Dictionary<uint, int[]>();
        /// <summary>
        /// Per-cell cost. Values of zero or less are confirmed distances (0 at the end, -n at n
        /// steps away); positive values are provisional costs from fine searches. Persistent
        /// allocation, disposed in FinalizeDisposal.
        /// </summary>
        internal NativeHashMap<uint, int> cellsVisited;
        /// <summary>
        /// Target cells that still need a path in this run. A pass removes its goal cell whether it
        /// solved it or gave it up, and the run succeeds when the set is empty.
        /// </summary>
        internal readonly HashSet<uint> targetsPacked = new HashSet<uint>();
        internal UnityEngine.Vector3Int goalCellCoord;
        /// <summary>
        /// Base cost for the next fine search. Each completed fine search raises it to its end
        /// cost, so provisional values from the current search (greater than it) can be told apart
        /// from older ones. A reset sets it back to 1.
        /// </summary>
        internal int lastEndCost = 1;
        /// <summary>
        /// Stable indices already reported as reaching the end, so each agent raises
        /// OnAgentReachedEnd once until the search state is reset.
        /// </summary>
        private readonly HashSet<uint> agentsThatReachedEnd = new HashSet<uint>();

        // --- Pending changes ---
        public struct FlowFieldChanges
        {
            public Vector3Int? newEnd;
            public IReadOnlyList<InstanceDataExtraction> newTargets;
            public bool forceRestart;
            /// <summary>
            /// A target list that is non-null but empty does not count as a change.
            /// </summary>
            public bool HasAny =>
                newEnd.HasValue ||
                (newTargets != null && newTargets.Count > 0) ||
                forceRestart;
        }
        /// <summary>
        /// Changes recorded by the public setters at any time; ApplyPendingChanges moves them into
        /// the _queued fields below.
        /// </summary>
        private FlowFieldChanges _pendingChanges;
        /// <summary>
        /// Queued changes wait for the next run; ApplyQueuedChangesForSearch consumes them on the
        /// worker thread.
        /// </summary>
        private Vector3Int? _queuedEnd;
        private bool _queuedForceRestart;
        private IReadOnlyList<InstanceDataExtraction> _queuedTargets;
        /// <summary>
        /// Most recent non-empty target list from SetTargets. A forced restart queues it again so
        /// the targets are reclassified against the cleared costs.
        /// </summary>
        private IReadOnlyList<InstanceDataExtraction> _lastTargets;
        /// <summary>
        /// Lets ShouldRetryEmptyTargetExtraction answer true once per SetTargets call.
        /// </summary>
        private bool _retriedEmptyTargetExtraction;

        /// <summary>
        /// Last recalculation token seen, so the same recalculation is not applied twice.
        /// </summary>
        private uint _lastRecalculateToken;

        // --- Task ---
        private NavManager _navManager;
        private Task _task;
        private CancellationTokenSource _cts;
        /// <summary>
        /// Minimum number of seconds between intermediate flow-field snapshots, measured on
        /// _asyncStopwatch.
        /// </summary>
        private float _refreshInterval;
        /// <summary>
        /// Coarse queue size above which the current coarse search fails; InitializeCoarseSearch
        /// sets it for each goal.
        /// </summary>
        private int _failAfterChunkQueueCount;
        /// <summary>
        /// Packed chunk, flood group and cell of the current goal target; CoarseSearch and
        /// InitializeFineSearch compare against these.
        /// </summary>
        private uint _goalChunkCoordPacked;
        private uint _goalFloodGroup;
        private uint _goalCellCoordPacked;
        /// <summary>
        /// A node of the coarse search: one flood group in one chunk, the number of chunk steps
        /// from the end's chunk, its entry cell, and the node it was reached from. Parent links
        /// lead back to the root node in the end's chunk, and FineSearch walks that chain one chunk
        /// at a time. Queue order uses only sortValue, the squared distance from the entry cell to
        /// the goal cell.
        /// </summary>
        internal class ChunkSearch : ISortComparison
        {
            public readonly uint chunkCoordPacked;
            public readonly uint cost;
            public readonly uint floodGroup;
            /// <summary>
            /// Cell where the search entered this flood group: the end cell for the root node, the
            /// transition's side cell for every other node.
            /// </summary>
            public readonly uint floodGroupCellPacked;
            public readonly ChunkSearch parent;
            public readonly int heuristic;
            public ChunkSearch(uint c, uint cs, uint fg, ChunkSearch p, int h, uint fgc)
            {
                chunkCoordPacked = c;
                cost = cs;
                floodGroup = fg;
                parent = p;
                heuristic = h;
                floodGroupCellPacked = fgc;
            }
            public int sortValue => heuristic;
        }
        /// <summary>
        /// Chunk node whose entry cell the fine search is heading for; it moves to the node's
        /// parent each time that cell is reached.
        /// </summary>
        private ChunkSearch _currentCoarseChunkSearch;
        /// <summary>
        /// Smallest squared distance to the current entry cell seen so far in the fine search;
        /// reset to int.MaxValue whenever a new goal, fine search or chunk starts.
        /// </summary>
        private int _goalHeuristic;
        /// <summary>
        /// Coarse open list, kept sorted by heuristic through binary insertion; index 0 is taken
        /// next.
        /// </summary>
        private readonly List<ChunkSearch> _chunkQueue = new List<ChunkSearch>();
        /// <summary>
        /// Fine open list used as a deque: cells that improve _goalHeuristic go to the front, all
        /// others to the back.
        /// </summary>
        private readonly FastCellQueue _cellQueue = new FastCellQueue();
        /// <summary>
        /// Pooled output buffers that ComputeFlowField fills; only the first outputCellsCount
        /// entries are valid. A flow's y is 100 for cells inside the end radius and 0 otherwise.
        /// </summary>
        public NativeArray<int3> outputCells;
        public NativeArray<float3> outputFlows;
        public int outputCellsCount;
        public int outputFlowsCount;
        /// <summary>
        /// Result of the last Execute; it is also FAILURE when the run threw or was cancelled.
        /// </summary>
        public State finalState;
        /// <summary>
        /// Stopwatch time of the last intermediate snapshot. StartTask sets it to double.MinValue,
        /// so the first check always emits.
        /// </summary>
        private double _lastIntermediateComputeElapsed;
        /// <summary>
        /// Intermediate snapshots produced on the worker. Each entry owns its rented arrays until
        /// the consumer or ReleaseOutputs returns them to the pools.
        /// </summary>
        public readonly ConcurrentQueue<(NativeArray<int3> cells, int count, NativeArray<float3> flows)> pendingUploads
            = new ConcurrentQueue<(NativeArray<int3> cells, int count, NativeArray<float3> flows)>();
        /// <summary>
        /// Reached-end handles collected on the worker; DispatchAgentReachedEndEvents raises them
        /// on the calling thread.
        /// </summary>
        private readonly ConcurrentQueue<Handle> pendingReachedEndEvents = new ConcurrentQueue<Handle>();
        public event Action<Handle> OnAgentReachedEnd;

        // --- State & completion ---
        public State state { get; private set; }
        public bool isDisposed { get; private set; }
        /// <summary>
        /// Target count from the last ApplyTargets; null from StartTask until the worker applies a
        /// target list.
        /// </summary>
        public int? lastTargetCount { get; private set; }
        /// <summary>
        /// True once a fine search has raised lastEndCost above its reset value of 1.
        /// </summary>
        public bool atLeastOneBranchFinished => lastEndCost > 1;
        /// <summary>
        /// True only when every target had a confirmed cost inside the end radius at the last
        /// target update. For example, with endRadius 3 all costs must be -2 or higher, and any
        /// target without a confirmed path keeps lowestUsedValidPathCost at int.MinValue.
        /// </summary>
        public bool allAgentsFinished => lowestUsedValidPathCost > -endRadius && state == State.SUCCESS;
        public float lastTargetRefreshTime = float.NegativeInfinity;
        /// <summary>
        /// Measures run time to throttle snapshots; StartTask restarts it.
        /// </summary>
        private readonly Stopwatch _asyncStopwatch = new Stopwatch();

        // --- Public API ---
        public bool HasPendingEnd => _pendingChanges.newEnd.HasValue;
        /// <summary>
        /// Counts both stages, so changes that ApplyPendingChanges has already moved, but no run
        /// has consumed yet, still report as pending.
        /// </summary>
        public bool HasPendingChanges =>
            _pendingChanges.HasAny || _queuedEnd.HasValue || _queuedForceRestart || (_queuedTargets != null && _queuedTargets.Count > 0);
        public bool IsTaskRunning => _task != null && !_task.IsCompleted;
        internal Task TaskHandle => _task;

        /// <summary>
        /// Radius is clamped to at least 1 and drop height to at least 0; onReady is only invoked
        /// through NotifyFlowFieldReady.
        /// </summary>
        internal FloodPathRequest(NavManager navManager, byte flowFieldId, int endRadius, int maxEndDropDownHeight, Action<FlowField> onReady)
        {
            this._navManager = navManager;
            this.flowFieldId = flowFieldId;
            this.endRadius = Mathf.Max(1, endRadius);
            this._maxEndDropDownHeight = Mathf.Max(0, maxEndDropDownHeight);
            this._onFlowFieldReady = onReady;
        }

        /// <summary>
        /// Takes effect at the next ApplyTargets and ComputeFlowField; values below 1 become 1.
        /// </summary>
        public void SetEndRadius(int radius) => endRadius = Mathf.Max(1, radius);

        /// <summary>
        /// Moves handles from previousRequest when that request holds every one of them. Otherwise
        /// adds the non-null handles here and asks NavManager to point them at flowFieldId.
        /// onComplete runs directly when nothing is assigned; otherwise it is passed to NavManager.
        /// </summary>
        public void AssignAgents(Handle[] handles, FloodPathRequest previousRequest = null, Action onComplete = null)
        {
            // A successful transfer has already set the agents' index and passed onComplete on, so
            // nothing more is done here.
            if (previousRequest != null && previousRequest.TransferAgentsTo(this, handles, onComplete))
            {
                return;
            }

            if (isDisposed || handles == null || handles.Length == 0)
            {
                onComplete?.Invoke();
                return;
            }
            for (int i = 0; i < handles.Length; i++)
            {
                if (!handles[i].isNull) _assignedAgents.Add(handles[i]);
            }
            _navManager?.SetAgentsFlowFieldIndex(this, handles, flowFieldId, onComplete);
        }

        /// <summary>
        /// Moves handles between two live requests that share one NavManager, all or nothing.
        /// Returns false without any change when a condition or any single handle fails.
        /// </summary>
        private bool TransferAgentsTo(FloodPathRequest destination, Handle[] handles, Action onComplete)
        {
            if (isDisposed ||
                destination == null ||
                destination.isDisposed ||
                ReferenceEquals(this, destination) ||
                _navManager != destination._navManager ||
                handles == null ||
                handles.Length == 0)
            {
                return false;
            }

            // Every handle is checked before any is moved, so a partial transfer cannot happen.
            for (int i = 0; i < handles.Length; i++)
            {
                if (!handles[i].isNull && !_assignedAgents.Contains(handles[i]))
                {
                    return false;
                }
            }

            for (int i = 0; i < handles.Length; i++)
            {
                Handle handle = handles[i];
                _assignedAgents.Remove(handle);
                if (!handle.isNull) destination._assignedAgents.Add(handle);
            }

            destination._navManager?.SetAgentsFlowFieldIndex(destination, handles, destination.flowFieldId, onComplete);
            // The source request releases itself once its last agent has left.
            if (_assignedAgents.Count == 0) Dispose();
            return true;
        }

        /// <summary>
        /// Drops the handles from this request and clears each agent's index only where it still
        /// equals flowFieldId, so agents already moved elsewhere keep their new index.
        /// </summary>
        public void RemoveFromFlowField(Handle[] handles)
        {
            if (isDisposed || handles == null || handles.Length == 0) return;
            for (int i = 0; i < handles.Length; i++)
                _assignedAgents.Remove(handles[i]);
            World.lorrivexUtilities?.SetInstancesFlowFieldIndexIfMatches(handles, flowFieldId, LORRIVEX.nullFlowFieldIndex, null);
        }

        public void RefreshTargets()
        {
            if (isDisposed) return;
            _navManager?.RefreshFlowFieldTargets(this);
        }

        internal bool HasAssignedAgents => _assignedAgents.Count > 0;
        internal bool HasTargets => _lastTargets != null && _lastTargets.Count > 0;

        /// <summary>
        /// Release goes through NavManager; this method frees nothing itself.
        /// </summary>
        public void Dispose()
        {
            _navManager?.ReleaseFlowField(this);
        }

        /// <summary>
        /// Marks the request disposed, cancels a running task, and clears the index of every
        /// assigned agent that still points here. Later calls do nothing.
        /// </summary>
        internal void Invalidate()
        {
            if (isDisposed) return;
            isDisposed = true;
            _cts?.Cancel();
            // Without a utilities instance the assigned-agent set is left untouched.
            if (_assignedAgents.Count == 0 || World.lorrivexUtilities == null) return;
            var agents = new Handle[_assignedAgents.Count];
            _assignedAgents.CopyTo(agents);
            _assignedAgents.Clear();
            World.lorrivexUtilities.SetInstancesFlowFieldIndexIfMatches(agents, flowFieldId, LORRIVEX.nullFlowFieldIndex, null);
        }

        internal void NotifyFlowFieldReady(FlowField flowField) => _onFlowFieldReady?.Invoke(flowField);

        // Cleanup happens only after async task confirmed complete, due to use of native memory.
        bool _isDisposalFinalized = false;

        /// <summary>
        /// Cleanup 
        /// </summary>
        internal void FinalizeDisposal()
        {
            // Guards against returning pooled arrays or disposing the native map a second time.
            if (_isDisposalFinalized) return;
            _isDisposalFinalized = true;

            // Release flow field results back to pools
            ReleaseOutputs();

            // Release native memory
            if (cellsVisited.IsCreated) cellsVisited.Dispose();

            // Free async
            _cts?.Dispose();
            _cts = null;

            _task = null;
        }

        /// <summary>Return pooled flow-field NativeArrays to NavManager pools.</summary>
        internal void ReleaseOutputs()
        {
            // Each field is set to default after its return, so a later call cannot return the
            // same array twice.
            if (outputCells.IsCreated)
            {
                NavManager.CellsPool.Return(outputCells);
                outputCells = default;
            }
            if (outputFlows.IsCreated)
            {
                NavManager.FlowsPool.Return(outputFlows);
                outputFlows = default;
            }
            // Snapshots that no consumer took are returned as well.
            while (pendingUploads.TryDequeue(out var p))
            {
                if (p.cells.IsCreated) NavManager.CellsPool.Return(p.cells);
                if (p.flows.IsCreated) NavManager.FlowsPool.Return(p.flows);
            }
        }
        /// <summary>
        /// Runs the reached-end callbacks on the caller's thread from the queue the worker filled;
        /// null handles are skipped.
        /// </summary>
        internal void DispatchAgentReachedEndEvents()
        {
            while (pendingReachedEndEvents.TryDequeue(out var handle))
            {
                if (handle.isNull) continue;
                OnAgentReachedEnd?.Invoke(handle);
            }
        }

        /// <summary> Sets the end position of the pathfinding destination based on the provided cell coordinate. Marks request dirty for recalculation on next update.</summary>
        public void SetEnd(Vector3Int newEnd)
        {
            if (isDisposed) return;
            // Only recorded here; the next run snaps and applies the end in
            // ApplyQueuedChangesForSearch.
            _pendingChanges.newEnd = newEnd;
        }

        /// <summary> Sets the flood search targets given a list of cell coordinates and indices to ignore.</summary>
        public void SetTargets(IReadOnlyList<InstanceDataExtraction> targets)
        {
            // Null or empty lists are ignored, so the previous targets stay in effect.
            if (isDisposed || targets == null || targets.Count == 0) return;
            // A new list re-arms the single retry for an empty extraction.
            _retriedEmptyTargetExtraction = false;
            _lastTargets = targets;
            _pendingChanges.newTargets = targets;
        }

        /// <summary>
        /// Returns true the first time after each SetTargets call, and false after that.
        /// </summary>
        internal bool ShouldRetryEmptyTargetExtraction()
        {
            if (_retriedEmptyTargetExtraction) return false;
            _retriedEmptyTargetExtraction = true;
            return true;
        }

        /// <summary>
        /// Flags a forced restart when any recalculated cell has an entry in cellsVisited. While
        /// the task runs it returns false without consuming the token, so the same token can be
        /// offered again later; token 0 is ignored.
        /// </summary>
        internal bool QueueForceRestartIfAffected(IReadOnlyCollection<uint> recalculateCells, uint recalculateToken)
        {
            if (IsTaskRunning || recalculateCells == null || recalculateCells.Count == 0 || recalculateToken == 0u || _lastRecalculateToken == recalculateToken)
            {
                return false;
            }
            // From here the token counts as consumed, even when nothing is restarted.
            _lastRecalculateToken = recalculateToken;
            // Without a cost map or a target list there is no search to invalidate.
            if (!cellsVisited.IsCreated || _lastTargets == null)
            {
                return false;
            }
            foreach (uint cell in recalculateCells)
            {
                if (!cellsVisited.ContainsKey(cell))
                {
                    continue;
                }
                _pendingChanges.forceRestart = true;
                return true;
            }
            return false;
        }

        internal bool HasConsumedRecalculateToken(uint recalculateToken) => _lastRecalculateToken == recalculateToken;

        /// <summary>Queue mutable goal changes for the next background search pass. Do not call while <see cref="IsTaskRunning"/>.</summary>
        internal void ApplyPendingChanges()
        {
            // A forced restart queues the last target list again, so it is reapplied after
            // ResetSearchState clears the costs.
            if (_pendingChanges.forceRestart)
            {
                _queuedForceRestart = true;
                _pendingChanges.forceRestart = false;
                _queuedTargets = _lastTargets;
                state = State.COARSE_SEARCH;
            }
            if (_pendingChanges.newEnd.HasValue)
            {
                _queuedEnd = _pendingChanges.newEnd.Value;
                _pendingChanges.newEnd = null;
                state = State.COARSE_SEARCH;
            }
            if (_pendingChanges.newTargets != null)
            {
                _queuedTargets = _pendingChanges.newTargets;
                _pendingChanges.newTargets = null;
                // New targets alone do not leave FAILURE; only a new end or a forced restart does.
                if (state != State.FAILURE) state = State.COARSE_SEARCH;
            }
        }

        /// <summary>
        /// Runs on the worker at the start of Execute. Order matters: the reset and the new end
        /// clear cellsVisited before ApplyTargets classifies the targets against it.
        /// </summary>
        private void ApplyQueuedChangesForSearch()
        {
            if (_queuedForceRestart)
            {
                _queuedForceRestart = false;
                ResetSearchState();
            }

            if (_queuedEnd.HasValue)
            {
                Vector3Int rawEnd = _queuedEnd.Value;
                _queuedEnd = null;
                Vector3Int newEnd = FindNearestSlideableWalkable(ToInt3(rawEnd), out uint? newEndFloodGroup);
                // The search resets only when the snapped cell or its flood group changed, so an
                // end that snaps to the same cell keeps all confirmed costs.
                if (!hasAppliedEnd || newEnd != end || !Nullable<uint>.Equals(newEndFloodGroup, endFloodGroup))
                {
                    end = newEnd;
                    endFloodGroup = newEndFloodGroup;
                    hasAppliedEnd = true;
                    ResetSearchState();
                    state = State.COARSE_SEARCH;
                }
            }

            if (_queuedTargets != null)
            {
                IReadOnlyList<InstanceDataExtraction> queuedTargets = _queuedTargets;
                _queuedTargets = null;
                ApplyTargets(queuedTargets);
            }
        }

        /// <summary>
        /// Forgets all costs, visited chunks, remaining targets and reported agents; cellsVisited
        /// keeps its allocation.
        /// </summary>
        private void ResetSearchState()
        {
            if (cellsVisited.IsCreated) cellsVisited.Clear();
            chunksVisited.Clear();
            targetsPacked.Clear();
            agentsThatReachedEnd.Clear();
            lowestUsedValidPathCost = int.MinValue;
            lastEndCost = 1;
        }

        /// <summary>Applies target cells during the search pass (between passes only).</summary>
        private void ApplyTargets(IReadOnlyList<InstanceDataExtraction> targetPairs)
        {
            // The list is counted even when the request has failed and nothing else is applied.
            lastTargetCount = targetPairs.Count;
            if (state == State.FAILURE) return;
            var startingCount = targetsPacked.Count;
            // Starts at 1 and each confirmed target lowers it; below it becomes int.MinValue if
            // any target lacks a confirmed path.
            lowestUsedValidPathCost = 1;
            bool encounteredUnvisited = false;
            foreach (var target in targetPairs)
            {
                uint stableIndex = target.stableIndex;
                // Each target is snapped the same way as the end, so it lands on the cell the
                // search uses.
                uint cellPacked = Cell.Pack(FindNearestSlideableWalkable(ToInt3(Cell.Unpack(target.cellPacked)), out _));
                // A positive (provisional) cost and a missing cost both mean there is no confirmed
                // path yet, so the cell must be searched. A cost of zero or less already lies on a
                // path to the end.
                if (cellsVisited.IsCreated && cellsVisited.TryGetValue(cellPacked, out var visitCost))
                {
                    if (visitCost > 0)
                    {
                        targetsPacked.Add(cellPacked);
                        encounteredUnvisited = true;
                    }
                    else
                    {
                        lowestUsedValidPathCost = Math.Min(lowestUsedValidPathCost, visitCost);
                        // Inside the end radius when the cost is above -endRadius; for example,
                        // with radius 2, costs 0 and -1 count. Each stable index is reported once.
                        if (visitCost > -endRadius && agentsThatReachedEnd.Add(stableIndex))
                        {
                            var handle = new Handle() { stableIndex = (ushort)stableIndex };
                            if (!handle.isNull)
                            {
                                pendingReachedEndEvents.Enqueue(handle);
                            }
                        }
                    }
                }
                else
                {
                    targetsPacked.Add(cellPacked);
                    encounteredUnvisited = true;
                }
            }
            lowestUsedValidPathCost = encounteredUnvisited ? int.MinValue : lowestUsedValidPathCost;
            // The search restarts only when new target cells were added; cells already in the set
            // do not count.
            if (targetsPacked.Count - startingCount > 0) state = State.COARSE_SEARCH;

            // Cull cells with lower cost than minimum (lowestUsedValidPathCost)
            if (lowestUsedValidPathCost != int.MinValue && lowestUsedValidPathCost != 0 && cellsVisited.IsCreated)
            {
                // Removes cells farther from the end than the farthest target. For example, with
                // targets at -4 and -2, every cell below -4 goes, so those cells drop out of the
                // flow field. This is skipped when every target sits on the end (0).
                var toRemove = new List<uint>();
                foreach (var pair in cellsVisited)
                {
                    if (pair.Value < lowestUsedValidPathCost)
                    {
                        toRemove.Add(pair.Key);
                    }
                }
                foreach (var key in toRemove)
                {
                    cellsVisited.Remove(key);
                }
            }
        }

        /// <summary>
        /// Expects no task to be running. Applies pending changes, rents fresh output arrays, and
        /// launches Execute on the thread pool with a new cancellation token.
        /// </summary>
        internal void StartTask(NavManager navManager, float refreshInterval)
        {
            _navManager = navManager;
            _refreshInterval = refreshInterval;
            if (HasPendingChanges) ApplyPendingChanges();

            if (!cellsVisited.IsCreated)
            {
                // Allocated once and reused across runs; 256 is only the initial capacity.
                cellsVisited = new NativeHashMap<uint, int>(256, Allocator.Persistent);
            }

            // Sized to the current cost map, at least 256, so the first ComputeFlowField rarely
            // needs to rent again.
            int outputCapacity = Mathf.Max(cellsVisited.Count, 256);
            outputCells = NavManager.CellsPool.Rent(outputCapacity);
            outputFlows = NavManager.FlowsPool.Rent(outputCapacity);
            outputCellsCount = 0;
            outputFlowsCount = 0;
            lastTargetCount = null;
            _asyncStopwatch.Restart();
            _lastIntermediateComputeElapsed = double.MinValue;

            _cts?.Dispose();
            _cts = new CancellationTokenSource();
            var token = _cts.Token;
            // Compute is heavy CPU work — use the thread pool, not the main thread.
            // Completion is polled in NavManager.Update via IsCompleted.
            _task = Task.Run(() => Execute(token));
        }

        /// <summary>
        /// Drops the finished task and its token source without touching the outputs.
        /// </summary>
        internal void ClearTask()
        {
            _task = null;
            _cts?.Dispose();
            _cts = null;
        }

        internal void WaitForTaskCompletion()
        {
            try { _task?.Wait(); } catch { /* scene teardown — task may be cancelled or finished */ }
        }

        /// <summary>
        /// Worker entry point. Applies queued changes, then alternates coarse and fine steps until
        /// SUCCESS or FAILURE, checking for cancellation between steps. With no targets it succeeds
        /// at once. The final field is computed even after FAILURE, so cells confirmed before the
        /// failure still get directions. An exception or cancellation only sets finalState to
        /// FAILURE.
        /// </summary>
        private void Execute(CancellationToken cancellationToken)
        {
            try
            {
                ApplyQueuedChangesForSearch();

                if (targetsPacked.Count > 0)
                {
                    // The first pass starts at the target nearest the end.
                    InitializeCoarseSearch(GetClosestTarget());
                    while (state == State.COARSE_SEARCH || state == State.FINE_SEARCH)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        if (state == State.COARSE_SEARCH)
                        {
                            CoarseSearch();
                        }
                        else
                        {
                            FineSearch();
                        }
                    }
                }
                else
                {
                    state = State.SUCCESS;
                }

                finalState = state;
                // Emit last flow field even if targets were culled during search.
                outputCellsCount = 0;
                outputFlowsCount = 0;
                ComputeFlowField();
            }
            catch (OperationCanceledException)
            {
                finalState = State.FAILURE;
            }
            catch (Exception)
            {
                finalState = State.FAILURE;
            }
        }

        /// <summary>
        /// Squared Euclidean distance, used to order and compare candidates; for example, (0,0,0)
        /// to (3,4,0) gives 25. InitializeCoarseSearch takes its square root to get a chunk
        /// distance.
        /// </summary>
        private static int Heuristic(Vector3Int a, Vector3Int b)
        {
            int dx = a.x - b.x;
            int dy = a.y - b.y;
            int dz = a.z - b.z;
            return dx * dx + dy * dy + dz * dz;
        }

        /// <summary>
        /// Snaps a cell to where an agent would come to rest. The cell is first dropped with
        /// DropDownToWalkable using 3; if that cell is a walkable surface, it is returned with its
        /// flood group. Otherwise, on heightfield terrain, the cell repeatedly steps to the side of
        /// steepest decline and drops again until it reaches a walkable surface. Any failure
        /// returns the dropped cell with a null flood group, and the visited set stops loops
        /// between cells.
        /// </summary>
        private Vector3Int FindNearestSlideableWalkable(int3 cell, out uint? resultFloodGroup)
        {
            Vector3Int dropped = ToVector3Int(cell);
            dropped = _navManager.DropDownToWalkable(dropped, 3);
            Vector3Int result = dropped;
            resultFloodGroup = null;
            if (_navManager == null || !Cell.IsCellCoordInBounds(result))
            {
                return dropped;
            }
            if (_navManager.IsWalkableSurface(result))
            {
                resultFloodGroup = _navManager.GetFloodGroup(result);
                return result;
            }
            if (World.heightfield == null || _navManager.IsWalkableNavPrevent(result) || !IsOnHeightfieldQuad(result))
            {
                return dropped;
            }
            // Packed cells already tried on this slide; a repeat ends the loop.
            var visited = new HashSet<uint>();
            while (Cell.IsCellCoordInBounds(result) && visited.Add(Cell.Pack(result)))
            {
                if (_navManager.IsWalkableSurface(result))
                {
                    resultFloodGroup = _navManager.GetFloodGroup(result);
                    return result;
                }
                if (_navManager.IsWalkableNavPrevent(result) ||
                    !IsOnHeightfieldQuad(result) ||
                    !TryGetGreatestDeclineSide(result, out Side side) ||
                    !_navManager.IsLateralSlideAllowed(result, side))
                {
                    break;
                }
                Vector3Int candidate = result + Cell.allSides[(int)side];
                if (!Cell.IsCellCoordInBounds(candidate))
                {
                    break;
                }
                // Each slide step may fall up to _maxEndDropDownHeight.
                candidate = _navManager.DropDownToWalkable(candidate, _maxEndDropDownHeight);
                // Draws each slide step in the editor for two seconds.
                UnityEngine.Debug.DrawLine(result + new Vector3(0.5f, 0.65f, 0.5f), candidate + new Vector3(0.5f, 0.5f, 0.5f), Color.cyan, 2f);
                result = candidate;

            }
            return dropped;
        }

        private static int3 ToInt3(Vector3Int cell) => new int3(cell.x, cell.y, cell.z);

        private static Vector3Int ToVector3Int(int3 cell) => new Vector3Int(cell.x, cell.y, cell.z);

        /// <summary>
        /// True when the cell's y lies between the lowest corner height minus 0.51 and the highest
        /// corner height; for example, corners 2, 3, 3 and 4 accept y from 2 to 4.
        /// </summary>
        private static bool IsOnHeightfieldQuad(Vector3Int cell)
        {
            World.heightfield.GetCellCornerHeights(cell.x, cell.z, out float h0, out float h1, out float h2, out float h3);
            float minH = Mathf.Min(Mathf.Min(h0, h1), Mathf.Min(h2, h3));
            float maxH = Mathf.Max(Mathf.Max(h0, h1), Mathf.Max(h2, h3));
            return cell.y >= minH - 0.51f && cell.y <= maxH;
        }

        /// <summary>
        /// Estimates slope from the four corner heights. The centre is the mean of h0 and h2, and
        /// each side's decline is the centre minus the mean of that edge's two corners. The largest
        /// decline wins, FRONT on ties, and false means no side descends. For example, h0=4, h1=2,
        /// h2=2, h3=4 gives centre 3 and declines front 0, right 1, back 0, left -1, so RIGHT.
        /// </summary>
        private static bool TryGetGreatestDeclineSide(Vector3Int cell, out Side side)
        {
            World.heightfield.GetCellCornerHeights(cell.x, cell.z, out float h0, out float h1, out float h2, out float h3);
            float center = (h0 + h2) * 0.5f;
            float front = center - (h3 + h2) * 0.5f;
            float right = center - (h1 + h2) * 0.5f;
            float back = center - (h0 + h1) * 0.5f;
            float left = center - (h0 + h3) * 0.5f;

            side = Side.FRONT;
            float greatestDecline = front;
            if (right > greatestDecline)
            {
                greatestDecline = right;
                side = Side.RIGHT;
            }
            if (back > greatestDecline)
            {
                greatestDecline = back;
                side = Side.BACK;
            }
            if (left > greatestDecline)
            {
                greatestDecline = left;
                side = Side.LEFT;
            }
            return greatestDecline > 0f;
        }

        /// <summary>Selects next goal from this pass’s target cells (durable cells only between passes).</summary>
        private Vector3Int GetClosestTarget()
        {
            // On a tie the first target in set order wins. An empty set would yield
            // Vector3Int.zero, but both callers check for targets first.
            Vector3Int closest = Vector3Int.zero;
            int minDist = int.MaxValue;
            foreach (uint packed in targetsPacked)
            {
                Vector3Int targetCell = Cell.Unpack(packed);
                int dist = Heuristic(targetCell, end);
                if (dist < minDist)
                {
                    minDist = dist;
                    closest = targetCell;
                }
            }
            return closest;
        }

        /// <summary>
        /// Sets up one pass toward nextGoalCell: records the goal cell, chunk and flood group, then
        /// seeds the coarse queue with the end's chunk node. A goal without a flood group is
        /// skipped through NextCoarseSearch, which removes it from targetsPacked; a missing end
        /// flood group fails the run.
        /// </summary>
        private void InitializeCoarseSearch(Vector3Int nextGoalCell)
        {
            state = State.COARSE_SEARCH;
            goalCellCoord = nextGoalCell;
            _goalCellCoordPacked = Cell.Pack(goalCellCoord);
            Vector3Int goalChunkCoord = Cell.GetChunkCoord(goalCellCoord);
            _goalChunkCoordPacked = Cell.Pack(goalChunkCoord);
            uint? goalFloodGroup = _navManager.GetFloodGroup(goalCellCoord);
            if (!goalFloodGroup.HasValue)
            {
                NextCoarseSearch();
                return;
            }
            _goalFloodGroup = goalFloodGroup.Value;

            if (!endFloodGroup.HasValue)
            {
                UnityEngine.Debug.LogWarning($"[FloodPathRequest] Start cell {end} has no flood group - failing.");
                state = State.FAILURE;
                return;
            }
            uint startChunkCoordPacked = Cell.Pack(Cell.GetChunkCoord(end));
            _chunkQueue.Clear();
            chunksVisited.Clear();
            _goalHeuristic = int.MaxValue;
            // The root node's entry cell is the end itself, which is how FineSearch knows it has
            // walked back to the start.
            _chunkQueue.Add(new ChunkSearch(startChunkCoordPacked, 0, endFloodGroup.Value, null, _goalHeuristic, Cell.Pack(end)));

            // The queue limit grows with distance. For example, chunk coordinates 3 apart on x and
            // 1 on y give sqrt(10), rounded up to 4, so the limit is 50 + 12 = 62.
            var chunkDistance = Mathf.CeilToInt(Mathf.Sqrt(Heuristic(Cell.Unpack(startChunkCoordPacked), goalChunkCoord)));
            _failAfterChunkQueueCount = 50 + (chunkDistance * 3);
        }

        /// <summary>
        /// Starts the cell search once the coarse search has reached the goal chunk. If the goal
        /// cell is already confirmed, or it can step to a confirmed neighbour at offset index 4 or
        /// 5 of Cell.cellNeighbors, the goal is resolved without any search. Otherwise the goal
        /// cell is placed at the front of the cell queue with cost lastEndCost.
        /// </summary>
        private void InitializeFineSearch(ChunkSearch startCoarseChunkSearch)
        {
            if (cellsVisited.TryGetValue(_goalCellCoordPacked, out int existingGoalCellCost) && existingGoalCellCost <= 0)
            {
                NextCoarseSearch();
                return;
            }

            // Check best cost of one step outside the goal cell's chunk
            int lowestCost = int.MinValue;
            for (int i = 4; i < 6; i++)
            {
                int4 sideDirection = Cell.cellNeighbors[i];
                uint neighborCellPacked = Cell.Pack(goalCellCoord + new Vector3Int(sideDirection.x, sideDirection.y, sideDirection.z));
                // Keeps the neighbour cost nearest zero, which is the shortest confirmed distance.
                if (cellsVisited.TryGetValue(neighborCellPacked, out int neighborCellCost) &&
                    neighborCellCost <= 0 &&
                    _navManager.IsTransitionAllowedAndBothWalkable(goalCellCoord, (Side)i, Accomodation.ONE_UNIT_TALL) &&
                    neighborCellCost > lowestCost)
                {
                    lowestCost = neighborCellCost;
                }
            }
            if (lowestCost != int.MinValue)
            {
                // With endCost equal to lastEndCost no walk-back happens, and the goal cell gets
                // lowestCost - 1; for example, a neighbour at -5 gives the goal -6.
                OnCompleteFineSearch(_goalCellCoordPacked, lastEndCost, lowestCost - 2);
                return;
            }

            // No answer in chunk queue, begin next fine search.
            state = State.FINE_SEARCH;
            InitializeNewCurrentCoarseChunkSearch(startCoarseChunkSearch);
            _cellQueue.Clear();
            _goalHeuristic = int.MaxValue;
            _cellQueue.AddToFront(new uint2(_goalCellCoordPacked, (uint)lastEndCost));
            // Marked provisional so it is not queued again; FineSearch overwrites it with
            // lastEndCost + 1 when it is popped.
            cellsVisited[_goalCellCoordPacked] = lastEndCost;
        }

        /// <summary>
        /// Switches the target chunk node and deletes any provisional cost on its entry cell.
        /// FineSearch skips candidates whose cost exceeds lastEndCost, so without this it could
        /// never reach that entry.
        /// </summary>
        private void InitializeNewCurrentCoarseChunkSearch(ChunkSearch newCurrent)
        {
            _currentCoarseChunkSearch = newCurrent;
            if (_currentCoarseChunkSearch != null &&
                cellsVisited.TryGetValue(_currentCoarseChunkSearch.floodGroupCellPacked, out int cost) &&
                cost > 0)
            {
                cellsVisited.Remove(_currentCoarseChunkSearch.floodGroupCellPacked);
            }
        }

        /// <summary>
        /// One expansion of the coarse search. Pops the front node; if it is the goal chunk's goal
        /// flood group, hands it to InitializeFineSearch. Otherwise queues every not-yet-queued
        /// flood group reachable through the six chunk faces. Nodes are ordered by heuristic alone;
        /// cost is only stored, not used for ordering.
        /// </summary>
        private void CoarseSearch()
        {
            // An empty queue means there is no flood-group route from the end to this goal, and
            // the whole run fails instead of skipping the target.
            if (_chunkQueue.Count == 0)
            {
                UnityEngine.Debug.LogError($"[FloodPathRequest] CoarseSearch exhausted queue for goal chunk {Cell.Unpack(_goalChunkCoordPacked)} group {_goalFloodGroup}");
                state = State.FAILURE;
                return;
            }
            ChunkSearch current = _chunkQueue[0];
            _chunkQueue.RemoveAt(0);

            if (current.chunkCoordPacked == _goalChunkCoordPacked &&
                current.floodGroup == _goalFloodGroup)
            {
                InitializeFineSearch(current);
                return;
            }
            Vector3Int chunkCoord = Cell.Unpack(current.chunkCoordPacked);
            uint neighborCost = current.cost + 1;
            for (int side = 0; side < 6; side++)
            {
                var neighbors = _navManager._ASYNC_ONLY_GetChunkTransitions(current.chunkCoordPacked, current.floodGroup, (Side)side);
                Vector3Int nextChunkCoord = chunkCoord + BuildPart.neighborDirections[side];
                if (!Cell.IsChunkCoordInBounds(nextChunkCoord))
                {
                    continue;
                }
                uint nextChunkHash = Cell.Pack(nextChunkCoord);
                // Creates the chunk's slot array on first use, one entry per flood group, all set
                // to -1.
                if (!chunksVisited.TryGetValue(nextChunkHash, out int[] visitedFloodGroups))
                {
                    visitedFloodGroups = new int[_navManager.GetNumberofFloodGroupsInChunk(nextChunkHash)];
                    for (int i = 0; i < visitedFloodGroups.Length; i++)
                    {
                        visitedFloodGroups[i] = -1;
                    }
                    chunksVisited[nextChunkHash] = visitedFloodGroups;
                }
                foreach (var res in neighbors)
                {
                    int floodGroupIndex = (int)res.flowFieldIndex;
                    // Grows the array when a transition reports a larger flood group index; for
                    // example, length 2 and index 5 give max(6, 4) = 6 slots.
                    if (floodGroupIndex >= visitedFloodGroups.Length)
                    {
                        int oldCount = visitedFloodGroups.Length;
                        int newCount = Math.Max(floodGroupIndex + 1, oldCount == 0 ? 1 : oldCount * 2);
                        Array.Resize(ref visitedFloodGroups, newCount);
                        for (int i = oldCount; i < newCount; i++)
                        {
                            visitedFloodGroups[i] = -1;
                        }
                        chunksVisited[nextChunkHash] = visitedFloodGroups;
                    }
                    // Flood groups are marked when queued, so each is queued at most once per
                    // coarse search.
                    if (visitedFloodGroups[floodGroupIndex] == -1)
                    {
                        visitedFloodGroups[floodGroupIndex] = (int)neighborCost;
                        // The heuristic is the squared distance from the goal cell to the
                        // transition's side cell.
                        int h = Heuristic(goalCellCoord, Cell.Unpack(res.avgSideCoordPacked));
                        int insertIndex = ISortComparison.GetBinaryInsertionIndex(_chunkQueue, h);
                        _chunkQueue.Insert(insertIndex, new ChunkSearch(nextChunkHash, neighborCost, res.flowFieldIndex, current, h, res.avgSideCoordPacked));
                        // A queue past the threshold fails the whole run; targets are not retried
                        // one by one.
                        if (_chunkQueue.Count > _failAfterChunkQueueCount)
                        {
                            UnityEngine.Debug.LogWarning($"[FloodPathRequest] CoarseSearch queue exceeded fail threshold of {_failAfterChunkQueueCount}");
                            state = State.FAILURE;
                            return;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// One step of the cell search, which runs from the goal cell back along the coarse node
        /// chain to the end. Each popped cell gets cost parent + 1, and only cells in the current
        /// node's chunk are expanded, with moves toward its entry cell pushed to the front.
        /// Reaching a confirmed cell or the end finishes the goal through OnCompleteFineSearch; an
        /// exhausted queue gives the goal up.
        /// </summary>
        private void FineSearch()
        {
            if (_cellQueue.Count == 0)
            {
                NextCoarseSearch();
                return;
            }

            uint2 fineCell = _cellQueue.RemoveFromFront();
            uint currentPacked = fineCell.x;
            Vector3Int currentCoord = Cell.Unpack(currentPacked);
            int currentCost = (int)fineCell.y + 1;

            // If we've already visited this cell with a valid cost, stop the search.
            if (cellsVisited.TryGetValue(currentPacked, out int currentCellValue) && currentCellValue <= 0)
            {
                // Joins an existing path: the walk-back continues outward from that cell's cost,
                // and the popped cell keeps its own value.
                OnCompleteFineSearch(currentPacked, currentCost, currentCellValue);
                return;
            }

            cellsVisited[currentPacked] = currentCost;

            // Reaching the entry cell hands the search to the parent chunk node and restarts the
            // queue from a single seed cell.
            if (currentPacked == _currentCoarseChunkSearch.floodGroupCellPacked)
            {
                var prevCoarseChunkSearch = _currentCoarseChunkSearch;
                InitializeNewCurrentCoarseChunkSearch(prevCoarseChunkSearch.parent);
                if (_currentCoarseChunkSearch != null)
                {
                    Vector3Int prevFloodGroupCell = Cell.Unpack(prevCoarseChunkSearch.floodGroupCellPacked);
                    Side? sideDirection = Cell.GetSideDirection(Cell.Unpack(_currentCoarseChunkSearch.chunkCoordPacked), Cell.Unpack(prevCoarseChunkSearch.chunkCoordPacked));
                    Side side = BuildPart.InvertSide(sideDirection.Value);
                    // The side found between the two chunk coordinates is inverted and added to
                    // the previous entry cell to get the next seed cell.
                    uint nextAvgCell = Cell.Pack(prevFloodGroupCell + Cell.allSides[(int)side]);
                    _cellQueue.Clear();
                    _cellQueue.AddToFront(new uint2(nextAvgCell, (uint)currentCost));
                    _goalHeuristic = int.MaxValue;
                    return;
                }
                // With no parent left, the entry cell was the end itself, so the path is stamped
                // with 0 at the end.
                OnCompleteFineSearch(Cell.Pack(end), currentCost, 0);
                return;
            }

            Vector3Int currentCoarseCoord = Cell.Unpack(_currentCoarseChunkSearch.floodGroupCellPacked);
            int neighborCount = 6;
            while (neighborCount-- > 0)
            {
                Vector3Int candidateCoord = currentCoord + BuildPart.neighborDirections[neighborCount];
                // Expansion is limited to the current node's chunk.
                if (Cell.Pack(Cell.GetChunkCoord(candidateCoord)) != _currentCoarseChunkSearch.chunkCoordPacked)
                {
                    continue;
                }
                uint candidatePacked = Cell.Pack(candidateCoord);
                if (_cellQueue.Contains(candidatePacked))
                {
                    continue;
                }
                // Cells made provisional by this search (cost above lastEndCost) are skipped;
                // lower provisional costs from earlier searches may be overwritten.
                if (cellsVisited.TryGetValue(candidatePacked, out int candidateCost) && candidateCost > lastEndCost)
                {
                    continue;
                }
                if (!_navManager.IsTransitionAllowedAndBothWalkable(currentCoord, (Side)neighborCount, Accomodation.ONE_UNIT_TALL))
                {
                    continue;
                }
                // Greedy ordering: a candidate closer to the entry cell than any seen so far jumps
                // to the front, and the rest wait at the back.
                int candidateHeuristic = Heuristic(candidateCoord, currentCoarseCoord);
                if (candidateHeuristic < _goalHeuristic)
                {
                    _goalHeuristic = candidateHeuristic;
                    _cellQueue.AddToFront(new uint2(candidatePacked, (uint)currentCost));
                }
                else
                {
                    _cellQueue.AddToBack(new uint2(candidatePacked, (uint)currentCost));
                }
            }
        }

        /// <summary>
        /// Turns the provisional chain ending at lastCellPacked into confirmed costs. It steps to a
        /// neighbour with a cost one lower, endCost - lastEndCost times, writing costOffset,
        /// costOffset - 1 and so on, then raises lastEndCost to endCost. For example, with
        /// lastEndCost 1 and a chain goal 2, a 3, end 4 reaching the end with offset 0: the end
        /// becomes 0, a becomes -1, and the final write gives the goal 0 - 3 + 1 = -2.
        /// </summary>
        private void OnCompleteFineSearch(uint lastCellPacked, int endCost, int costOffset)
        {
            int costDiff = endCost - lastEndCost;
            uint currentPacked = lastCellPacked;
            int lastCost = endCost;
            for (int i = 0; i < costDiff; i++)
            {
                for (int side = 0; side < 6; side++)
                {
                    int4 dir = Cell.cellNeighbors[side];
                    // Neighbours are found by adding the packed offset stored in w to the packed
                    // cell.
                    uint candidatePacked = currentPacked + (uint)dir.w;
                    if (cellsVisited.TryGetValue(candidatePacked, out int candidateCost) && candidateCost == lastCost - 1)
                    {
                        cellsVisited[currentPacked] = costOffset - i;
                        lastCost = candidateCost;
                        currentPacked = candidatePacked;
                        break;
                    }
                }
            }
            lastEndCost = endCost;
            // Writes the last cell reached, normally the goal cell, one step beyond the previous
            // write.
            cellsVisited[currentPacked] = costOffset - costDiff + 1;
            NextCoarseSearch();
        }

        /// <summary>
        /// Ends the current pass. The goal leaves targetsPacked whether it was solved or given up.
        /// The run succeeds when no targets remain; otherwise a snapshot may be emitted and the
        /// next nearest target starts.
        /// </summary>
        private void NextCoarseSearch()
        {
            targetsPacked.Remove(_goalCellCoordPacked);
            if (targetsPacked.Count == 0)
            {
                state = State.SUCCESS;
                return;
            }
            TryEmitIntermediateFlowField();
            InitializeCoarseSearch(GetClosestTarget());
        }

        /// <summary>
        /// Emits at most one snapshot per _refreshInterval seconds. The filled arrays go to
        /// pendingUploads and fresh ones are rented, so the worker never writes into arrays that a
        /// consumer holds.
        /// </summary>
        private void TryEmitIntermediateFlowField()
        {
            double now = _asyncStopwatch.Elapsed.TotalSeconds;
            if (now - _lastIntermediateComputeElapsed < _refreshInterval)
                return;

            _lastIntermediateComputeElapsed = now;
            outputCellsCount = 0;
            outputFlowsCount = 0;
            ComputeFlowField();
            if (outputCellsCount == 0)
                return;

            var uploadCells = outputCells;
            var uploadFlows = outputFlows;
            int uploadCount = outputCellsCount;

            // Rented at the snapshot size; ComputeFlowField rents again if the cost map grows past
            // it.
            outputCells = NavManager.CellsPool.Rent(outputCellsCount);
            outputFlows = NavManager.FlowsPool.Rent(outputFlowsCount);
            outputCellsCount = 0;
            outputFlowsCount = 0;

            pendingUploads.Enqueue((uploadCells, uploadCount, uploadFlows));
        }

        /// <summary>
        /// Builds the output directions from cellsVisited. Each cell with a negative cost points to
        /// its next step toward the end; the end (0) and provisional cells get no entry. A purely
        /// vertical step is replaced by the first lateral step found further along the path, and y
        /// is then cleared, so only x and z remain, plus the end-radius marker.
        /// </summary>
        private void ComputeFlowField()
        {
            // Capacity must cover every map entry, because any of them may become an output.
            int ensureSize = cellsVisited.Count;
            if (outputCells.Length < ensureSize)
            {
                NavManager.CellsPool.Return(outputCells);
                NavManager.FlowsPool.Return(outputFlows);
                outputCells = NavManager.CellsPool.Rent(ensureSize);
                outputFlows = NavManager.FlowsPool.Rent(ensureSize);
            }

            var sameCostSteps = new List<NextStep>(Cell.cellNeighbors.Length);
            Vector3Int lastNonZeroFlow = Vector3Int.zero;
            // Marker added to y for cells inside the end radius; any value above 50 is read back
            // as marked.
            const int VERTICAL_FLOW_SCALE = 100;
            const int VERTICAL_FLOW_DETECT_THRESHOLD = VERTICAL_FLOW_SCALE / 2;

            foreach (var cellValue in cellsVisited)
            {
                int cost = cellValue.Value;
                if (cost >= 0)
                    continue;

                uint packedCell = cellValue.Key;
                Vector3Int currentCoord = Cell.Unpack(packedCell);

                if (!TryGetNextStep(packedCell, cost, sameCostSteps, out uint nextPacked, out Vector3Int flow))
                    continue;

                // If stepping vertically, first check if there is a lateral step.
                if (flow.x == 0 && flow.z == 0 && flow.y != 0)
                {
                    // Follows the path on from the vertical step, one cost at a time, until a step
                    // with x or z appears; that lateral direction is then combined with the
                    // original vertical one.
                    var lateralPacked = nextPacked;
                    var cost2 = cost + 1;
                    while (TryGetNextStep(lateralPacked, cost2, sameCostSteps, out uint nextLateralPacked, out Vector3Int flow2))
                    {
                        if (flow2.x != 0 || flow2.z != 0)
                        {
                            flow = new Vector3Int(flow2.x, flow.y, flow2.z);
                            break;
                        }
                        lateralPacked = nextLateralPacked;
                        cost2++;
                    }
                }

                if (flow == Vector3Int.zero)
                    continue;

                // A purely vertical result becomes zero here and takes the last non-zero flow
                // written instead, which depends on the map's iteration order.
                flow.y = 0;
                if (flow != Vector3Int.zero)
                    lastNonZeroFlow = flow;
                else
                    flow = lastNonZeroFlow;

                // End-radius indicator: cells within the end radius get a vertical offset
                if (cost > -endRadius) flow.y += VERTICAL_FLOW_SCALE;

                // For example, with endRadius 3, a cell at cost -2 gets y = 100 and a cell at -3
                // gets y = 0.
                outputCells[outputCellsCount++] = new int3(currentCoord.x, currentCoord.y, currentCoord.z);
                outputFlows[outputFlowsCount++] = new float3(flow.x, flow.y, flow.z);
            }
            int cellCount = outputCellsCount;
            if (cellCount == 0) return;

            // Dictionary for quick cell lookups to smooth transitions between outputCells and their flows.
            // This is O(n) and allows us to handle the special case where: cell A points right at cell B, but cell B points away from cell A.
            var cellToFlow = new Dictionary<uint, float3>(cellCount);
            // Lookup of each output cell's flow with the marker removed.
            for (int i = 0; i < cellCount; i++)
            {
                float3 flow = outputFlows[i];
                if (flow.y > VERTICAL_FLOW_DETECT_THRESHOLD) flow.y -= VERTICAL_FLOW_SCALE;
                cellToFlow[Cell.Pack(new Vector3Int(outputCells[i].x, outputCells[i].y, outputCells[i].z))] = flow;
            }

            // Special case where if: cell A points right at cell B, but cell B points away from cell A -> Aim cell A's flow at cell B's flow direction. This eliminates agent "backtracking" between the transition from cell A to cell B.
            bool inLateralCorridor = false;
            // A horizontal flow whose target cell flows at a right angle or backwards (dot product
            // 0 or less) takes the neighbour's direction as a correction, if this cell can step
            // that way. The correction is added only when the previous output entry was also
            // corrected and the sum is non-zero; for example, (1,0,0) next to (0,0,1) becomes
            // (1,0,1).
            for (int i = 0; i < cellCount; i++)
            {
                float3 flow = outputFlows[i];
                if (flow.y > VERTICAL_FLOW_DETECT_THRESHOLD) flow.y -= VERTICAL_FLOW_SCALE;
                int3 fromInt = outputCells[i];
                Vector3Int fromCell = new Vector3Int(fromInt.x, fromInt.y, fromInt.z);
                int3 npInt = fromInt + new int3(
                    (int)math.round(flow.x),
                    (int)math.round(flow.y),
                    (int)math.round(flow.z));
                uint neighborPacked = Cell.Pack(new Vector3Int(npInt.x, npInt.y, npInt.z));

                float3? correction = null;
                if (flow.y == 0 &&
                    cellToFlow.TryGetValue(neighborPacked, out var neighborFlow) &&
                    neighborFlow.y == 0 &&
                    math.dot(flow, neighborFlow) <= 0)
                {
                    // Compute the actual direction from the current cell to its neighbor, not just the neighbor's flow direction.
                    Vector3Int neighborCell = fromCell + new Vector3Int(
                        (int)math.round(neighborFlow.x),
                        (int)math.round(neighborFlow.y),
                        (int)math.round(neighborFlow.z));

                    // Check that the direction from current cell to neighbor is a valid side transition
                    Side? side = Cell.GetSideDirection(fromCell, neighborCell);
                    if (side.HasValue && _navManager.IsTransitionAllowedAndBothWalkable(fromCell, side.Value, Accomodation.ONE_UNIT_TALL))
                    {
                        correction = neighborFlow;
                    }
                }

                if (correction.HasValue)
                {
                    if (inLateralCorridor && math.any((outputFlows[i] + correction.Value) != float3.zero))
                    {
                        // The sum keeps this cell's marker in y, because a correction always has y
                        // of 0.
                        outputFlows[i] = (outputFlows[i] + correction.Value);
                    }
                    inLateralCorridor = true;
                }
                else
                {
                    inLateralCorridor = false;
                }
            }

            // Draw flows as debug lines
            for (int i = 0; i < cellCount; i++)
            {
                Vector3 flow = outputFlows[i];
                if (flow.y > VERTICAL_FLOW_DETECT_THRESHOLD) flow.y -= VERTICAL_FLOW_SCALE;
                if (flow.x == 0 && flow.z == 0)
                    continue;

                int3 pos = outputCells[i];
                Vector3 worldPos = new Vector3(pos.x + 0.5f, pos.y + 0.5f, pos.z + 0.5f);
                Vector3 offsetEnd = worldPos + flow * 0.5f;
                UnityEngine.Debug.DrawLine(worldPos + Vector3.up * 0.1f, offsetEnd, Color.cyan, 2f);
            }
        }

        /// <summary>
        /// A candidate step: the neighbour cell, the offset, and the side index.
        /// </summary>
        private readonly struct NextStep
        {
            public readonly uint nextPacked;
            public readonly Vector3Int stepDir;
            public readonly Side side;
            public NextStep(uint n, Vector3Int d, Side s)
            {
                nextPacked = n;
                stepDir = d;
                side = s;
            }
        }

        /// <summary>
        /// Finds the neighbour that a cell with the given cost should step to: a confirmed
        /// neighbour with a higher cost, meaning closer to the end. A neighbour exactly one step
        /// closer is collected without a movement check; a larger jump must pass the transition
        /// check and then replaces every earlier choice. For example, at cost -3, neighbours at -2
        /// and a passable -1 choose the -1 cell. A packed value of 0 counts as no step.
        /// </summary>
        private bool TryGetNextStep(uint packedCell, int cost, List<NextStep> sameCostSteps, out uint nextPacked, out Vector3Int stepDir)
        {
            sameCostSteps.Clear();
            int bestCost = cost;
            nextPacked = 0;
            stepDir = Vector3Int.zero;
            for (int i = 0; i < Cell.cellNeighbors.Length; i++)
            {
                int4 offset = Cell.cellNeighbors[i];
                uint candidatePacked = (uint)((long)packedCell + offset.w);
                if (!cellsVisited.TryGetValue(candidatePacked, out int candidateCost))
                    continue;
                // Skips provisional cells and cells no closer than the best found so far.
                if (candidateCost > 0 || candidateCost <= bestCost)
                    continue;

                // Best-case flow directions defer to the first encounter, unless more saved for later if there are multiple candidates with the same cost.
                if (candidateCost == cost + 1)
                {
                    sameCostSteps.Add(new NextStep(candidatePacked, new Vector3Int(offset.x, offset.y, offset.z), (Side)i));
                    continue;
                }
                if (!_navManager.IsTransitionAllowedAndBothWalkable(Cell.Unpack(packedCell), (Side)i, Accomodation.ONE_UNIT_TALL))
                    continue;
                sameCostSteps.Clear();
                bestCost = candidateCost;
                nextPacked = candidatePacked;
                stepDir = new Vector3Int(offset.x, offset.y, offset.z);
            }

            // Prevent multiple candidates with the same cost, or when there's only one candidate with the same cost but the wrong side direction.
            if (sameCostSteps.Count == 1)
            {
                // A single collected step is used without a transition check.
                nextPacked = sameCostSteps[0].nextPacked;
                stepDir = sameCostSteps[0].stepDir;
            }
            else if (sameCostSteps.Count > 1)
            {
                // With several collected steps, the first one the cell can pass to wins.
                foreach (var step in sameCostSteps)
                {
                    if (_navManager.IsTransitionAllowedAndBothWalkable(Cell.Unpack(packedCell), step.side, Accomodation.ONE_UNIT_TALL))
                    {
                        nextPacked = step.nextPacked;
                        stepDir = step.stepDir;
                        break;
                    }
                }
            }
            return nextPacked != 0;
        }
    }
}
