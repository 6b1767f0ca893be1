/*
 * Runs as a scene component that wraps one CommandOwnershipLedger for game code and keeps it in
 * step with the LORRIVEX handle table. Initialize marks the service usable, starts generation 1
 * and subscribes to handle deletion. Until then, every claim and acquire call fails or returns an
 * empty result. A handle deletion clears its ownership in the ledger at once, while the owning
 * token is queued and reported once through onOwnedHandlesDeleted in LateUpdate.
 * ClaimUnoccupiedAgents picks handles no command owns, either nearest to a position or in
 * template-range order, but does not acquire them; the caller passes the result to TryAcquire.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace LORRIVEX
{
    /// <summary>
    /// Governor-owned integration point for CommandOwnershipLedger.
    /// </summary>
    [DisallowMultipleComponent]
    [DefaultExecutionOrder(-9000)]
    public sealed class CommandOwnershipService : MonoBehaviour
    {
        private CommandOwnershipLedger _ledger;
        /// <summary>
        /// Double-buffered queues: deletions add to the pending set while LateUpdate walks the
        /// processing set, and the two swap each frame.
        /// </summary>
        private HashSet<CommandOwnershipToken> _pendingDeletedOwners = new();
        private HashSet<CommandOwnershipToken> _processingDeletedOwners = new();
        /// <summary>
        /// Reusable sorted buffers for nearest-agent selection, grown as needed and never shrunk.
        /// </summary>
        private Handle[] _closestHandlesScratch = Array.Empty<Handle>();
        private float[] _closestDistancesScratch = Array.Empty<float>();
        /// <summary>
        /// Stays 0 until the first Initialize. ResetForWorldLoad increments it, and a wrap skips 0.
        /// </summary>
        private int _generation;
        private bool _initialized;
        private bool _subscribedToLORRIVEX;
        /// <summary>
        /// Set while onOwnedHandlesDeleted handlers run, so ClearPendingDeleted does not modify the
        /// set being enumerated.
        /// </summary>
        private bool _dispatchingDeletedOwners;

        public event Action<CommandOwnershipToken> onOwnedHandlesDeleted;
        public int Generation => _generation;

        private void Awake()
        {
            EnsureLedger();
        }

        private void OnEnable()
        {
            // Re-enabling subscribes again only after Initialize has run.
            if (_initialized)
            {
                SubscribeToLORRIVEX();
            }
        }

        private void OnDisable()
        {
            UnsubscribeFromLORRIVEX();
        }

        private void OnDestroy()
        {
            Shutdown();
        }

        /// <summary>
        /// Initializes ownership for a new LORRIVEX slot-table lifetime and subscribes to deletion signals.
        /// Call before claiming commands; subsequent ResetForWorldLoad calls start a fresh ledger generation.
        /// </summary>
        public void Initialize()
        {
            EnsureLedger();
            // Repeated calls keep the current generation and only retry the subscription, which
            // does nothing if World.lorrivex is still null.
            if (!_initialized)
            {
                _initialized = true;
                if (_generation == 0)
                {
                    _generation = 1;
                }
            }

            SubscribeToLORRIVEX();
        }

        public Handle[] ClaimUnoccupiedAgents(
            LORRIVEXTemplateRanges templateRanges,
            int agentCount,
            Vector3? closestToWorldPosition = null)
        {
            // Returns an empty array rather than null for every invalid input, including an
            // uninitialized service.
            if (!_initialized || agentCount <= 0 || World.lorrivex == null || templateRanges.entries == null ||
                templateRanges.entries.Length == 0)
            {
                return Array.Empty<Handle>();
            }

            int totalCandidates = 0;
            for (int i = 0; i < templateRanges.entries.Length; i++)
            {
                LORRIVEXTemplateEntry entry = templateRanges.entries[i];
                if (entry == null || entry.count <= 0)
                {
                    continue;
                }

                // Sums the declared counts before clipping to instanceCount, so this only caps the
                // result size. The actual number returned can be smaller.
                totalCandidates += entry.count;
            }

            int selectionLimit = Mathf.Min(agentCount, totalCandidates);
            if (selectionLimit <= 0)
            {
                return Array.Empty<Handle>();
            }

            // A nearest-first pick that cannot complete falls through to range order, not to an
            // empty result.
            if (closestToWorldPosition.HasValue &&
                TryClaimClosestAgents(templateRanges, selectionLimit, closestToWorldPosition.Value, out Handle[] closestResult))
            {
                return closestResult;
            }

            return ClaimInRangeOrder(templateRanges, selectionLimit);
        }

        private Handle[] ClaimInRangeOrder(LORRIVEXTemplateRanges templateRanges, int selectionLimit)
        {
            var claimed = new Handle[selectionLimit];
            int claimedCount = 0;

            for (int entryIndex = 0; entryIndex < templateRanges.entries.Length; entryIndex++)
            {
                LORRIVEXTemplateEntry entry = templateRanges.entries[entryIndex];
                if (entry == null || entry.count <= 0)
                {
                    continue;
                }

                // Clips each entry to [0, instanceCount). An entry starting beyond instanceCount
                // contributes nothing.
                int rangeStart = Mathf.Max(0, entry.startIndex);
                int rangeEnd = Mathf.Min(World.lorrivex.instanceCount, entry.startIndex + entry.count);
                for (int i = rangeStart; i < rangeEnd; i++)
                {
                    Handle handle = World.lorrivex.GetHandle((ushort)i);
                    if (handle.isNull || _ledger.IsOwned(handle))
                    {
                        continue;
                    }

                    claimed[claimedCount++] = handle;
                    if (claimedCount == claimed.Length)
                    {
                        return claimed;
                    }
                }
            }

            if (claimedCount == 0)
            {
                return Array.Empty<Handle>();
            }

            // Trims to the number actually found. Example: a limit of 3 with only 2 unowned agents
            // in range returns a 2-element array.
            if (claimedCount != claimed.Length)
            {
                Array.Resize(ref claimed, claimedCount);
            }

            return claimed;
        }

        private bool TryClaimClosestAgents(
            LORRIVEXTemplateRanges templateRanges,
            int selectionLimit,
            Vector3 closestToWorldPosition,
            out Handle[] result)
        {
            result = null;
            MapManager mapManager = World.mapManager;
            if (mapManager == null)
            {
                // Keep this ownership service usable before World.mapManager is wired.
                return false;
            }

            EnsureClosestScratch(selectionLimit);
            // Compares integer cell coordinates only; the target is floored to its cell, and
            // height is ignored.
            int targetX = Mathf.FloorToInt(closestToWorldPosition.x);
            int targetZ = Mathf.FloorToInt(closestToWorldPosition.z);
            int selectedCount = 0;

            for (int entryIndex = 0; entryIndex < templateRanges.entries.Length; entryIndex++)
            {
                LORRIVEXTemplateEntry entry = templateRanges.entries[entryIndex];
                if (entry == null || entry.count <= 0)
                {
                    continue;
                }

                int rangeStart = Mathf.Max(0, entry.startIndex);
                int rangeEnd = Mathf.Min(World.lorrivex.instanceCount, entry.startIndex + entry.count);
                for (int i = rangeStart; i < rangeEnd; i++)
                {
                    Handle handle = World.lorrivex.GetHandle((ushort)i);
                    if (handle.isNull || _ledger.IsOwned(handle))
                    {
                        continue;
                    }

                    // If any candidate lacks a cached cell, the whole nearest pick is abandoned
                    // instead of returning a partial ranking.
                    if (!mapManager.TryGetCachedPackedCell(handle.stableIndex, out uint packedCell))
                    {
                        // We intentionally avoid live movement reads here; the caller
                        // falls back to the deterministic template-range selection.
                        return false;
                    }

                    Vector3Int agentCell = Cell.Unpack(packedCell);
                    float distanceSq = GetHorizontalDistanceSq(agentCell.x, agentCell.z, targetX, targetZ);
                    // Keeps the scratch buffers sorted nearest first, holding at most
                    // selectionLimit candidates.
                    InsertClosestCandidate(ref selectedCount, selectionLimit, handle, distanceSq);
                }
            }

            // Reached only when every candidate in range is owned or null. The empty result still
            // counts as success, so no range-order fallback runs.
            if (selectedCount == 0)
            {
                result = Array.Empty<Handle>();
                return true;
            }

            var closest = new Handle[selectedCount];
            Array.Copy(_closestHandlesScratch, closest, selectedCount);
            result = closest;
            return true;
        }

        private void EnsureClosestScratch(int count)
        {
            if (_closestHandlesScratch.Length < count)
            {
                Array.Resize(ref _closestHandlesScratch, count);
            }

            if (_closestDistancesScratch.Length < count)
            {
                Array.Resize(ref _closestDistancesScratch, count);
            }
        }

        /// <summary>
        /// Sorted insertion into a fixed-size top-k. Example: capacity 2 holding [(1, idx3), (4,
        /// idx7)] and new (2, idx5): the list is full and 2 &lt; 4, so the insertion point starts
        /// at 1, does not pass (1, idx3), and overwrites the worst, giving [(1, idx3), (2, idx5)].
        /// </summary>
        private void InsertClosestCandidate(ref int currentCount, int capacity, Handle handle, float distanceSq)
        {
            ushort stableIndex = handle.stableIndex;
            if (currentCount == capacity)
            {
                float worstDistance = _closestDistancesScratch[currentCount - 1];
                ushort worstStableIndex = _closestHandlesScratch[currentCount - 1].stableIndex;
                // When full, a candidate no closer than the current worst is dropped with no
                // writes.
                if (!IsCloser(distanceSq, stableIndex, worstDistance, worstStableIndex))
                {
                    return;
                }
            }

            // When full, starting at the last index means the worst entry is overwritten instead
            // of shifted out of range.
            int insertIndex = Mathf.Min(currentCount, capacity - 1);
            while (insertIndex > 0 &&
                   IsCloser(distanceSq, stableIndex, _closestDistancesScratch[insertIndex - 1], _closestHandlesScratch[insertIndex - 1].stableIndex))
            {
                if (insertIndex < capacity)
                {
                    _closestDistancesScratch[insertIndex] = _closestDistancesScratch[insertIndex - 1];
                    _closestHandlesScratch[insertIndex] = _closestHandlesScratch[insertIndex - 1];
                }

                insertIndex--;
            }

            _closestDistancesScratch[insertIndex] = distanceSq;
            _closestHandlesScratch[insertIndex] = handle;
            if (currentCount < capacity)
            {
                currentCount++;
            }
        }

        /// <summary>
        /// Equal distances fall back to the lower stable index, so the selection does not depend on
        /// iteration order.
        /// </summary>
        private static bool IsCloser(float candidateDistance, ushort candidateStableIndex, float existingDistance, ushort existingStableIndex)
            => candidateDistance < existingDistance ||
               (candidateDistance == existingDistance && candidateStableIndex < existingStableIndex);

        /// <summary>
        /// Squared distance keeps the same ordering without a square root.
        /// </summary>
        private static float GetHorizontalDistanceSq(int x, int z, int targetX, int targetZ)
        {
            float dx = x - targetX;
            float dz = z - targetZ;
            return dx * dx + dz * dz;
        }

        public static void ReleaseAgentsFromStations(Handle[] agents)
        {
            if (agents == null || agents.Length == 0)
            {
                return;
            }

            LORRIVEXStation.RemoveInstancesFromAllStations(agents);
        }

        public bool TryAcquire(CommandOwnershipKind kind, Handle[] handles, out CommandOwnershipToken token)
        {
            token = null;
            // The token stays null whenever the service is not initialized.
            return _initialized && _ledger.TryAcquire(kind, handles, out token);
        }

        internal bool TryAcquireEmpty(CommandOwnershipKind kind, out CommandOwnershipToken token)
        {
            token = null;
            return _initialized && _ledger.TryAcquireEmpty(kind, out token);
        }

        public bool TryAdd(CommandOwnershipToken token, Handle[] handles)
            => _initialized && _ledger != null && _ledger.TryAdd(token, handles);

        public bool TryRemove(CommandOwnershipToken token, Handle[] handles)
            => _initialized && _ledger != null && _ledger.TryRemove(token, handles);

        public bool TryTransfer(CommandOwnershipToken source, CommandOwnershipToken destination, Handle[] handles)
            => _initialized && _ledger != null && _ledger.TryTransfer(source, destination, handles);

        public bool TryTransferAll(CommandOwnershipToken source, CommandOwnershipToken destination)
            => _initialized && _ledger != null && _ledger.TryTransferAll(source, destination);

        public bool TryRelease(CommandOwnershipToken token)
        {
            if (!_initialized || _ledger == null || !_ledger.TryRelease(token))
            {
                return false;
            }

            // Drops the token from the pending queue, so a released command is not reported as
            // having lost handles.
            RemovePendingDeleted(token);
            return true;
        }

        public void ResetForWorldLoad()
        {
            EnsureLedger();
            // Wraps from int.MaxValue to 1, so 0 keeps meaning never initialized. The initialized
            // flag and the subscription are left as they are.
            _generation = _generation == int.MaxValue ? 1 : _generation + 1;
            // Makes every token issued before this point fail later ledger calls.
            _ledger.Reset();
            ClearPendingDeleted();
        }

        public void Shutdown()
        {
            if (!_initialized && _ledger == null)
            {
                return;
            }

            // Keeps the ledger and the generation, so a later Initialize reuses them.
            UnsubscribeFromLORRIVEX();
            ClearPendingDeleted();
            _ledger?.Reset();
            _initialized = false;
        }

        private void LateUpdate()
        {
            if (!_initialized || _pendingDeletedOwners.Count == 0)
            {
                return;
            }

            // Swaps before dispatching, so deletions raised by handlers land in the fresh pending
            // set and are reported next frame.
            HashSet<CommandOwnershipToken> pending = _pendingDeletedOwners;
            _pendingDeletedOwners = _processingDeletedOwners;
            _processingDeletedOwners = pending;
            _pendingDeletedOwners.Clear();

            _dispatchingDeletedOwners = true;
            try
            {
                foreach (CommandOwnershipToken owner in _processingDeletedOwners)
                {
                    // Skips owners released or reset after they were queued.
                    if (owner.IsActive)
                    {
                        onOwnedHandlesDeleted?.Invoke(owner);
                    }
                }
            }
            finally
            {
                _dispatchingDeletedOwners = false;
                // Runs even if a handler throws, so the flag and the processed set never carry
                // into the next frame.
                _processingDeletedOwners.Clear();
            }
        }

        private void OnHandleDeleted(Handle handle, DeletionReason reason)
        {
            // The handle loses its owner right away, whether or not the owner is still active;
            // only active owners are queued.
            if (!_initialized || !_ledger.TryRemoveHandle(handle, out CommandOwnershipToken owner) ||
                owner == null || !owner.IsActive)
            {
                return;
            }

            // A set, so several deletions under one owner in a frame produce a single
            // notification.
            _pendingDeletedOwners.Add(owner);
        }

        private void EnsureLedger()
        {
            _ledger ??= new CommandOwnershipLedger();
        }

        private void SubscribeToLORRIVEX()
        {
            // The flag prevents a double subscription. A null World.lorrivex leaves the service
            // unsubscribed until a later Initialize or OnEnable tries again.
            if (_subscribedToLORRIVEX || World.lorrivex == null)
            {
                return;
            }

            World.lorrivex.onHandleDeleted += OnHandleDeleted;
            _subscribedToLORRIVEX = true;
        }

        private void UnsubscribeFromLORRIVEX()
        {
            if (!_subscribedToLORRIVEX || World.lorrivex == null)
            {
                return;
            }

            World.lorrivex.onHandleDeleted -= OnHandleDeleted;
            _subscribedToLORRIVEX = false;
        }

        private void RemovePendingDeleted(CommandOwnershipToken owner)
        {
            _pendingDeletedOwners.Remove(owner);
        }

        private void ClearPendingDeleted()
        {
            _pendingDeletedOwners.Clear();
            // During dispatch, the processing set is left for LateUpdate's finally block to clear,
            // because it is being enumerated.
            if (!_dispatchingDeletedOwners)
            {
                _processingDeletedOwners.Clear();
            }
        }
    }
}
