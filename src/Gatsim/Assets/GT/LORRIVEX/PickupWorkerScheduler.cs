/*
 * Turns rigid bodies chosen by the player, by the queue or by jobs into pickup workers. Each
 * worker claims a set of agents, forms a command group, walks to its rigid, carries it and, when a
 * drop-off point or job exists, delivers it. Requests are gathered as PendingClaim values and
 * handed to CreatePickupWorkers, which claims agents once per batch and splits them in claim
 * order. Group and command callbacks then drive OnPickupWorkerReady, StartPickup, OnCarryStarted,
 * StartDropoff and FinishPickup. A generation number and a per-worker assignment counter make late
 * callbacks from stopped or reassigned workers do nothing, and workers left with nothing to carry
 * are handed to the Follow or Attack controllers.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace LORRIVEX
{
    /// <summary>
    /// Holds every live worker together with the queue and the drop-off target. No public method
    /// here locks, and several of them re-enter one another through PumpQueue and the worker
    /// callbacks, so state must already be consistent before any call that can reach them.
    /// </summary>
    public sealed class PickupWorkerScheduler
    {
        private readonly CommandOwnershipService _ownershipService;
        private readonly LORRIVEXTemplateRanges _agentTemplateRanges;
        private readonly CommandVisuals _visuals;
        private readonly AudioGroup _commandStartAudio;
        private readonly AudioGroup _commandStopAudio;
        private readonly AudioGroup _dropOffStartAudio;
        private readonly AudioGroup _queueAddAudio;
        private readonly AudioGroup _queueRemoveAudio;
        /// <summary>
        /// Live workers. Only StopPickupWorker removes a worker, and it sets stopping at the same
        /// time, so loops that may stop workers iterate over a ToArray copy.
        /// </summary>
        private readonly List<PickupWorker> _workers = new List<PickupWorker>();
        /// <summary>
        /// Order in which queued rigids are served. The hash set below decides membership. A rigid
        /// can be in the set without being in this list, for example an active pickup converted to
        /// queued or a rigid already handed to a worker. TryPeekQueuedRigid drops nodes whose rigid
        /// has left the set.
        /// </summary>
        private readonly LinkedList<RigidTransform> _queuedRigids =
            new LinkedList<RigidTransform>();
        /// <summary>
        /// Membership of the queue. It drives the queued outline and is exposed through
        /// QueuedRigids. A rigid stays in it while a worker is carrying it, until FinishPickup or
        /// RemoveQueuedRigid takes it out.
        /// </summary>
        private readonly HashSet<RigidTransform> _queuedRigidSet =
            new HashSet<RigidTransform>();
        /// <summary>
        /// Rigids already seen during the current continuous selection, so each one is toggled at
        /// most once per drag.
        /// </summary>
        private readonly HashSet<RigidTransform> _continuousProcessed =
            new HashSet<RigidTransform>();
        /// <summary>
        /// Agent counts whose worker stopped before becoming ready. TryPeekQueuedRigid skips queued
        /// rigids that need such a count. The set is cleared by a new queue entry, a new drop-off
        /// target, a ready worker stopping, any finished pickup and DetachAllJobs.
        /// </summary>
        private readonly HashSet<int> _blockedAgentCounts = new HashSet<int>();
        /// <summary>
        /// Reused on every RefreshPrimaryOutline call and cleared at its start.
        /// </summary>
        private readonly List<CommandVisuals.PrimaryOutlineEntry> _outlineScratch =
            new List<CommandVisuals.PrimaryOutlineEntry>();
        /// <summary>
        /// Null means no manual drop-off is in progress. PumpQueueCore serves nothing while it is
        /// null, and it resets this to null once the queue, active pickups and pending queue claims
        /// are all empty.
        /// </summary>
        private Vector3? _activeDropoffPosition;
        private Vector3? _activeDropoffHudPosition;
        /// <summary>
        /// Number of queue claims made by PumpQueueCore whose worker has neither become ready nor
        /// stopped. CompletePendingClaim lowers it and clamps it at zero.
        /// </summary>
        private int _pendingQueueClaimCount;
        /// <summary>
        /// True from TryTogglePrimaryPickup until that worker's claim is completed, skipped or
        /// stopped.
        /// </summary>
        private bool _primaryClaimPending;
        /// <summary>
        /// Re-entrancy guard for PumpQueue. A nested call only sets _pumpRequested, and the outer
        /// loop then runs another pass.
        /// </summary>
        private bool _pumpingQueue;
        private bool _pumpRequested;
        /// <summary>
        /// True between BeginContinuousSelection and StopContinuousSelection.
        /// </summary>
        private bool _continuousActive;
        /// <summary>
        /// Fixed by the first rigid of a drag. True means the drag only adds rigids to the queue;
        /// false means it only removes them.
        /// </summary>
        private bool _continuousAdds;

        /// <summary>
        /// When set and returning true, PumpQueueCore returns before touching the queue.
        /// </summary>
        public Func<bool> PumpPriority { get; set; }
        public AttackCommandController Attack { get; set; }
        public FollowController Follow { get; set; }
        /// <summary>
        /// Raised by FinishPickup after a pickup without a job whose drop-off command completed.
        /// </summary>
        public event Action onManualDropoffCompleted;

        public PickupWorkerScheduler(
            CommandOwnershipService ownershipService,
            LORRIVEXTemplateRanges agentTemplateRanges,
            CommandVisuals visuals,
            AudioGroup commandStartAudio,
            AudioGroup commandStopAudio,
            AudioGroup dropOffStartAudio,
            AudioGroup queueAddAudio,
            AudioGroup queueRemoveAudio)
        {
            _ownershipService = ownershipService;
            _agentTemplateRanges = agentTemplateRanges;
            _visuals = visuals;
            _commandStartAudio = commandStartAudio;
            _commandStopAudio = commandStopAudio;
            _dropOffStartAudio = dropOffStartAudio;
            _queueAddAudio = queueAddAudio;
            _queueRemoveAudio = queueRemoveAudio;
        }

        public bool PrimaryClaimPending => _primaryClaimPending;
        public int QueuedCount => _queuedRigids.Count;
        public Vector3? ActiveDropoffHudPosition => _activeDropoffHudPosition;
        public bool ContinuousSelectionActive => _continuousActive;
        /// <summary>
        /// Returns the live set itself, so callers see later changes. Changes made through it skip
        /// the list and outline updates that the methods here perform.
        /// </summary>
        public ICollection<RigidTransform> QueuedRigids => _queuedRigidSet;
        public bool IsQueued(RigidTransform rigid)
        {
            return _queuedRigidSet.Contains(rigid);
        }

        public bool IsAgentCountBlocked(int agentCount)
        {
            return _blockedAgentCounts.Contains(agentCount);
        }

        /// <summary>
        /// A non-stopping worker counts as active once it has a rigid, or while its primary claim
        /// is still pending. A queue claim whose worker is still forming does not count, which is
        /// why PumpQueueCore also checks _pendingQueueClaimCount.
        /// </summary>
        public bool HasActivePickup()
        {
            for (int i = 0; i < _workers.Count; i++)
            {
                PickupWorker worker = _workers[i];
                if (worker.stopping)
                {
                    continue;
                }

                if (worker.rigid != null ||
                    worker.claim == ClaimKind.Primary)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// True while any non-stopping worker is still waiting for its group to report ready.
        /// </summary>
        public bool HasPendingClaims()
        {
            for (int i = 0; i < _workers.Count; i++)
            {
                if (!_workers[i].stopping && !_workers[i].ready)
                {
                    return true;
                }
            }

            return false;
        }

        public bool HasActiveJobWorker()
        {
            for (int i = 0; i < _workers.Count; i++)
            {
                if (!_workers[i].stopping && _workers[i].job != null)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// A null group returns false. Stopping workers are not skipped.
        /// </summary>
        public bool IsFollowingPickupGroup(CommandAgentGroup group)
        {
            if (group == null)
            {
                return false;
            }

            for (int i = 0; i < _workers.Count; i++)
            {
                if (_workers[i].followingPickup &&
                    _workers[i].group == group)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// hasFollowSession is called with the group of each following worker, in list order, until
        /// one returns false.
        /// </summary>
        public bool AnyFollowingPickupWithoutSession(
            Func<CommandAgentGroup, bool> hasFollowSession)
        {
            for (int i = 0; i < _workers.Count; i++)
            {
                PickupWorker worker = _workers[i];
                if (worker.followingPickup &&
                    !hasFollowSession(worker.group))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Before the flag is cleared, each following worker's agents get the CARRYING icon back.
        /// For other workers only the flag is cleared.
        /// </summary>
        public void ResetFollowingPickupFlags()
        {
            for (int i = 0; i < _workers.Count; i++)
            {
                PickupWorker worker = _workers[i];
                if (worker.followingPickup)
                {
                    World.lorrivexUtilities
                        ?.SetInstancesScreenIconIndex(
                            worker.pickupCommand?.agentHandles,
                            ScreenIcon.CARRYING);
                }

                worker.followingPickup = false;
            }
        }

        /// <summary>
        /// Appends, without clearing results, each rigid that a job-free worker targets with a live
        /// pickup command but is not carrying yet.
        /// </summary>
        public void CollectUnassignedCarryingRigids(
            List<RigidTransform> results)
        {
            for (int i = 0; i < _workers.Count; i++)
            {
                PickupWorker worker = _workers[i];
                if (!worker.stopping &&
                    worker.job == null &&
                    worker.rigid != null &&
                    !worker.rigid.IsCarried &&
                    worker.pickupCommand != null)
                {
                    results.Add(worker.rigid);
                }
            }
        }

        /// <summary>
        /// Returns true only when a new primary worker was requested. The order of checks decides
        /// what a click on a rigid means. A queued rigid is dequeued. A rigid with an existing
        /// pickup command has that command cancelled and plays the stop sound. A rigid already
        /// assigned to a worker, or one with no command shape or no required agents, is left alone.
        /// Only a free, pickable rigid starts a new worker.
        /// </summary>
        public bool TryTogglePrimaryPickup(RigidTransform rigid)
        {
            if (rigid == null || rigid.IsCarried)
            {
                return false;
            }

            LORRIVEXPickupBehavior pickupBehavior =
                World.lorrivexCommandManager
                    ?.GetCommand<LORRIVEXPickupBehavior>();
            if (pickupBehavior == null)
            {
                return false;
            }

            if (_queuedRigidSet.Contains(rigid))
            {
                RemoveQueuedRigid(rigid);
                return false;
            }

            if (pickupBehavior.CancelExistingPickupCommand(rigid))
            {
                CommandAudio.Play(_commandStopAudio);
                return false;
            }

            if (IsRigidAssigned(rigid))
            {
                return false;
            }

            LORRIVEXPickupBehavior.CommandShape shape = rigid.CommandShape;
            int agentCount =
                LORRIVEXPickupBehavior.RequiredAgents(shape);
            if (shape == LORRIVEXPickupBehavior.CommandShape.None ||
                agentCount <= 0)
            {
                return false;
            }

            // Set before the worker is created. CreatePickupWorkers clears it through
            // CompletePendingClaim when it skips the claim, and it is also cleared when the worker
            // becomes ready or stops.
            _primaryClaimPending = true;
            List<PendingClaim> pendingClaims =
                new List<PendingClaim>();
            // A primary claim has no job and is not a queued assignment, so its pickup plays the
            // start sound and ends in a release to follow unless a drop-off is active.
            pendingClaims.Add(new PendingClaim(
                agentCount,
                ClaimKind.Primary,
                rigid,
                null,
                false));
            CreatePickupWorkers(pendingClaims);

            return true;
        }

        /// <summary>
        /// Toggles queue membership. When adding, a worker that already targets the rigid is marked
        /// as queued instead of the rigid being appended to the list, so the rigid is not picked up
        /// twice. Clearing the blocked counts lets agent counts that failed earlier be tried again
        /// on this pump.
        /// </summary>
        public void ToggleQueuedRigid(RigidTransform rigid)
        {
            if (rigid == null)
            {
                return;
            }

            if (_queuedRigidSet.Contains(rigid))
            {
                RemoveQueuedRigid(rigid);
                return;
            }

            _queuedRigidSet.Add(rigid);
            if (!TryConvertActivePickupToQueued(rigid))
            {
                _queuedRigids.AddLast(rigid);
            }

            _blockedAgentCounts.Clear();
            CommandAudio.Play(_queueAddAudio);
            _visuals.RefreshQueuedOutline(_queuedRigidSet);
            PumpQueue();
        }

        /// <summary>
        /// The first non-stopping, not-yet-queued worker whose rigid or primary rigid matches is
        /// flagged as queued. If its pickup command exists, the post-pickup icon becomes
        /// DELIVERING, and agents already carrying are updated at once. It returns true even when
        /// the worker has no pickup command yet, because the flag alone is enough for StartPickup.
        /// </summary>
        private bool TryConvertActivePickupToQueued(
            RigidTransform rigid)
        {
            for (int i = 0; i < _workers.Count; i++)
            {
                PickupWorker worker = _workers[i];
                if (worker.stopping || worker.queuedAssignment)
                {
                    continue;
                }

                if (worker.rigid != rigid &&
                    worker.primaryRigid != rigid)
                {
                    continue;
                }

                worker.queuedAssignment = true;

                if (worker.pickupCommand == null)
                {
                    return true;
                }

                worker.pickupCommand.pickedUpScreenIcon =
                    ScreenIcon.DELIVERING;
                if (worker.pickupCommand.isCarrying)
                {
                    World.lorrivexUtilities
                        ?.SetInstancesScreenIconIndex(
                            worker.pickupCommand.agentHandles,
                            ScreenIcon.DELIVERING);
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// Does nothing when the rigid is not in the set, so repeated calls are harmless no-ops.
        /// Any worker using the rigid is stopped and its group disposed. The queue is pumped only
        /// when such work was interrupted.
        /// </summary>
        public void RemoveQueuedRigid(RigidTransform rigid, bool playAudio = true)
        {
            if (rigid == null ||
                !_queuedRigidSet.Remove(rigid))
            {
                return;
            }

            _queuedRigids.Remove(rigid);
            bool interruptedWork =
                InterruptWorkersUsingQueuedRigid(rigid);
            _visuals.SuppressHover(rigid);
            if (playAudio)
            {
                CommandAudio.Play(_queueRemoveAudio);
            }

            _visuals.RefreshQueuedOutline(_queuedRigidSet);
            if (interruptedWork)
            {
                PumpQueue();
            }
        }

        /// <summary>
        /// Works on a snapshot because StopPickupWorker removes workers from _workers. A match on
        /// either the current rigid or the primary rigid counts, so workers still forming for this
        /// rigid are stopped too.
        /// </summary>
        private bool InterruptWorkersUsingQueuedRigid(
            RigidTransform rigid)
        {
            bool interruptedWork = false;
            PickupWorker[] workers = _workers.ToArray();
            for (int i = 0; i < workers.Length; i++)
            {
                PickupWorker worker = workers[i];
                if (worker == null ||
                    worker.stopping ||
                    (worker.rigid != rigid &&
                     worker.primaryRigid != rigid))
                {
                    continue;
                }

                interruptedWork = true;
                StopPickupWorker(worker, true);
            }

            return interruptedWork;
        }

        /// <summary>
        /// Empties the queue without touching workers that are already carrying queued rigids.
        /// </summary>
        public void ClearQueuedRigids()
        {
            _queuedRigids.Clear();
            _queuedRigidSet.Clear();
            _visuals.RefreshQueuedOutline(_queuedRigidSet);
        }

        /// <summary>
        /// Adds silently: no sound, no pump and no reset of blocked counts, so the caller decides
        /// when to pump. Carried rigids, rigids without a command shape and duplicates are ignored.
        /// </summary>
        public void EnqueueRigid(RigidTransform rigid)
        {
            if (rigid == null ||
                rigid.IsCarried ||
                rigid.CommandShape ==
                    LORRIVEXPickupBehavior.CommandShape.None)
            {
                return;
            }

            if (!_queuedRigidSet.Add(rigid))
            {
                return;
            }

            _queuedRigids.AddLast(rigid);
            _visuals.RefreshQueuedOutline(_queuedRigidSet);
        }

        /// <summary>
        /// Sets or moves the manual drop-off target. When the queue was not empty, only workers
        /// with queued work are redirected, and other manual pickups keep what they are doing.
        /// Workers that already have a drop-off get the new position. Carrying workers without one
        /// start a drop-off. The start sound plays when a target changed, a drop-off started, or no
        /// target existed before.
        /// </summary>
        public void SetOrUpdateDropoffTarget(
            Vector3 dropoffPosition,
            Vector3 dropoffHudPosition)
        {
            bool hadQueuedRigids = _queuedRigidSet.Count > 0;
            bool wasIdle = !_activeDropoffPosition.HasValue;
            _activeDropoffPosition = dropoffPosition;
            _activeDropoffHudPosition = dropoffHudPosition;
            _blockedAgentCounts.Clear();

            bool changed = false;
            PickupWorker[] workers = _workers.ToArray();
            for (int i = 0; i < workers.Length; i++)
            {
                PickupWorker worker = workers[i];
                if (worker.stopping ||
                    worker.rigid == null ||
                    worker.pickupCommand == null)
                {
                    continue;
                }

                if (hadQueuedRigids &&
                    !worker.queuedAssignment &&
                    !_queuedRigidSet.Contains(worker.rigid))
                {
                    continue;
                }

                if (worker.dropoffCommand != null)
                {
                    bool targetChanged =
                        worker.dropoffCommand.dropoffPosition !=
                            dropoffPosition;
                    worker.dropoffCommand.dropoffPosition =
                        dropoffPosition;
                    changed |= targetChanged;
                    continue;
                }

                if (worker.pickupCommand.isCarrying)
                {
                    changed |=
                        StartDropoff(worker, worker.assignment);
                }
            }

            if (changed || wasIdle)
            {
                CommandAudio.Play(_dropOffStartAudio);
            }

            PumpQueue();
        }

        /// <summary>
        /// The first rigid sets the mode. Starting on an unqueued rigid makes the whole drag add;
        /// starting on a queued one makes it only remove.
        /// </summary>
        public void BeginContinuousSelection(RigidTransform firstRigid)
        {
            _continuousActive = true;
            _continuousAdds = !_queuedRigidSet.Contains(firstRigid);
            _continuousProcessed.Clear();
            ApplyContinuousSelection(firstRigid);
        }

        /// <summary>
        /// Each call applies at most one new rigid, the first unprocessed one under the camera's
        /// aim.
        /// </summary>
        public void UpdateContinuousSelection()
        {
            if (!_continuousActive)
            {
                return;
            }

            RigidTransform hit;
            if (TryGetNextContinuousQueueRigid(out hit))
            {
                ApplyContinuousSelection(hit);
            }
        }

        /// <summary>
        /// Casts a ray from the hand's camera along its forward axis, out to FarMaxDistance. Hits
        /// are walked in the order returned. A rigid with a command shape that has not been
        /// processed yet is returned. Hits that carry a cpuCollisionType and no blockId are passed
        /// over. Any other non-matching hit ends the scan.
        /// </summary>
        private bool TryGetNextContinuousQueueRigid(
            out RigidTransform rigid)
        {
            rigid = null;

            HandService hand = PlayerController.hand;
            Camera camera = hand?.Camera;
            if (camera == null ||
                !World.RaycastAll(
                    camera.transform.position,
                    camera.transform.forward,
                    hand.FarMaxDistance,
                    out IReadOnlyList<World.HitInfo> hits))
            {
                return false;
            }

            for (int i = 0; i < hits.Count; i++)
            {
                World.HitInfo hit = hits[i];
                if (hit.rigidId.HasValue &&
                    RigidTransform.TryGetById(
                        hit.rigidId.Value,
                        out RigidTransform hitRigid) &&
                    hitRigid != null &&
                    hitRigid.CommandShape !=
                        LORRIVEXPickupBehavior.CommandShape.None)
                {
                    if (_continuousProcessed.Contains(hitRigid))
                    {
                        continue;
                    }

                    rigid = hitRigid;
                    return true;
                }

                if (hit.blockId.HasValue ||
                    !hit.cpuCollisionType.HasValue)
                {
                    break;
                }
            }

            return false;
        }

        /// <summary>
        /// The rigid is marked processed before the mode check, so it is handled once per drag even
        /// when no toggle happens. An adding drag never removes and a removing drag never adds, so
        /// sweeping back over a rigid does not flip it back.
        /// </summary>
        private void ApplyContinuousSelection(RigidTransform rigid)
        {
            if (rigid == null || !_continuousProcessed.Add(rigid))
            {
                return;
            }

            if (_continuousAdds)
            {
                if (!_queuedRigidSet.Contains(rigid))
                {
                    ToggleQueuedRigid(rigid);
                }

                return;
            }

            if (_queuedRigidSet.Contains(rigid))
            {
                ToggleQueuedRigid(rigid);
            }
        }

        public void StopContinuousSelection()
        {
            _continuousActive = false;
            _continuousProcessed.Clear();
        }

        /// <summary>
        /// Nested calls, for example from FinishPickup or OnPickupWorkerReady during a pass, only
        /// request another pass. The loop repeats until a pass ends without a new request, and
        /// finally resets the guard even if a pass throws.
        /// </summary>
        public void PumpQueue()
        {
            if (_pumpingQueue)
            {
                _pumpRequested = true;
                return;
            }

            _pumpingQueue = true;
            try
            {
                do
                {
                    _pumpRequested = false;
                    PumpQueueCore();
                }
                while (_pumpRequested);
            }
            finally
            {
                _pumpingQueue = false;
            }
        }

        /// <summary>
        /// Serves the queue front to back. A rigid goes to an idle worker of exactly its agent
        /// count if one exists. Otherwise idle workers of other sizes are released, and a queue
        /// claim is added to one batch. Example: the queue holds A (2 agents) and B (4 agents), and
        /// there is one idle 2-agent worker. A goes to that worker, and B becomes a pending 4-agent
        /// claim.
        /// </summary>
        private void PumpQueueCore()
        {
            if (World.lorrivexCommandManager == null)
            {
                return;
            }

            if (PumpPriority != null && PumpPriority())
            {
                return;
            }

            if (!_activeDropoffPosition.HasValue)
            {
                return;
            }

            List<PendingClaim> pendingClaims =
                new List<PendingClaim>();

            while (TryPeekQueuedRigid(out RigidTransform rigid))
            {
                int requiredAgentCount =
                    LORRIVEXPickupBehavior.RequiredAgents(
                        rigid.CommandShape);
                PickupWorker idleWorker =
                    FindIdleWorker(requiredAgentCount);
                if (idleWorker != null)
                {
                    // TryPeekQueuedRigid has moved the chosen node to the front, so RemoveFirst
                    // removes that rigid. The rigid stays in the set until its pickup finishes.
                    _queuedRigids.RemoveFirst();
                    StartPickup(
                        idleWorker,
                        rigid,
                        queuedAssignment: true);
                    continue;
                }

                // The remaining queue is drained in this same loop, so after the first rigid
                // without a matching idle worker, every later rigid becomes a pending claim rather
                // than going to an idle worker.
                ReleaseIncompatibleIdleWorkers(requiredAgentCount);
                _queuedRigids.RemoveFirst();
                _pendingQueueClaimCount++;
                pendingClaims.Add(new PendingClaim(
                    requiredAgentCount,
                    ClaimKind.Queue,
                    rigid,
                    null,
                    true));
            }

            // All claims share one agent request. Any ready worker still without a rigid after
            // this pass is then handed to follow or attack.
            CreatePickupWorkers(pendingClaims);
            ReleaseUnusedIdleWorkers();

            // Clears the drop-off only when nothing queued, active or still claiming remains.
            // Without the pending-claim check, a drop-off would be dropped while workers for it
            // are still forming.
            if (_queuedRigidSet.Count == 0 &&
                !HasActivePickup() &&
                _pendingQueueClaimCount == 0)
            {
                _activeDropoffPosition = null;
                _activeDropoffHudPosition = null;
            }

            Follow?.ResumeFollowingIfIdle();
        }

        /// <summary>
        /// Walks from the front. A node is removed, and its rigid dropped from the set, when the
        /// rigid is null, no longer queued or has no command shape. A node whose agent count is
        /// blocked is skipped but kept. The first usable node is moved to the front. Example: [X
        /// needs 4, blocked; Y needs 2] becomes [Y, X], and Y is returned.
        /// </summary>
        private bool TryPeekQueuedRigid(out RigidTransform rigid)
        {
            LinkedListNode<RigidTransform> node =
                _queuedRigids.First;
            while (node != null)
            {
                // Captured before any removal, because a removed node no longer links to the rest
                // of the list.
                LinkedListNode<RigidTransform> nextNode = node.Next;
                rigid = node.Value;
                if (rigid != null &&
                    _queuedRigidSet.Contains(rigid) &&
                    rigid.CommandShape !=
                        LORRIVEXPickupBehavior.CommandShape.None)
                {
                    int agentCount =
                        LORRIVEXPickupBehavior.RequiredAgents(
                            rigid.CommandShape);
                    if (!_blockedAgentCounts.Contains(agentCount))
                    {
                        if (!ReferenceEquals(
                            node,
                            _queuedRigids.First))
                        {
                            _queuedRigids.Remove(node);
                            _queuedRigids.AddFirst(node);
                        }
                        return true;
                    }
                }
                else
                {
                    _queuedRigids.Remove(node);
                    if (rigid != null)
                    {
                        _queuedRigidSet.Remove(rigid);
                    }
                }

                node = nextNode;
            }

            rigid = null;
            return false;
        }

        /// <summary>
        /// Idle means ready and not stopping, with no rigid, no commands and no primary rigid. The
        /// size must match exactly, so a 4-agent worker never serves a 2-agent rigid.
        /// </summary>
        private PickupWorker FindIdleWorker(int agentCount)
        {
            for (int i = 0; i < _workers.Count; i++)
            {
                PickupWorker worker = _workers[i];
                if (worker.stopping ||
                    !worker.ready ||
                    worker.rigid != null ||
                    worker.pickupCommand != null ||
                    worker.dropoffCommand != null ||
                    worker.primaryRigid != null)
                {
                    continue;
                }

                if (worker.agentCount == agentCount)
                {
                    return worker;
                }
            }

            return null;
        }

        /// <summary>
        /// Stops and disposes ready workers that have no rigid and a different size, so their
        /// agents can be claimed again by the pending claim. StopPickupWorker ignores workers
        /// already stopping.
        /// </summary>
        private void ReleaseIncompatibleIdleWorkers(
            int requiredAgentCount)
        {
            PickupWorker[] workers = _workers.ToArray();
            for (int i = 0; i < workers.Length; i++)
            {
                PickupWorker worker = workers[i];
                if (!worker.ready ||
                    worker.rigid != null ||
                    worker.agentCount == requiredAgentCount)
                {
                    continue;
                }

                StopPickupWorker(worker, true);
            }
        }

        /// <summary>
        /// Every ready worker still without a rigid after the pump goes to follow or attack.
        /// </summary>
        private void ReleaseUnusedIdleWorkers()
        {
            PickupWorker[] workers = _workers.ToArray();
            for (int i = 0; i < workers.Length; i++)
            {
                PickupWorker worker = workers[i];
                if (worker.ready && worker.rigid == null)
                {
                    ReleaseWorkerToFollow(worker);
                }
            }
        }

        /// <summary>
        /// The group is read before stopping, and the worker is stopped without disposing so the
        /// group can be handed on. With active attack targets the group is disposed and Attack
        /// rebalances. Otherwise Follow receives the group before it is disposed.
        /// </summary>
        private void ReleaseWorkerToFollow(
            PickupWorker worker)
        {
            CommandAgentGroup followGroup = worker?.group;
            StopPickupWorker(worker, false);
            if (Attack != null && Attack.HasActiveTargets)
            {
                followGroup?.Dispose();
                Attack.Rebalance();
                return;
            }

            Follow?.StartFollowingAgents(
                null,
                null,
                followGroup);
            followGroup?.Dispose();
        }

        /// <summary>
        /// Creates one worker per valid claim and claims all their agents in one request. Claims
        /// with no agent count, no rigid or an already assigned rigid are dropped and their
        /// counters released. Each new worker joins _workers at once, so a second claim for the
        /// same rigid in the same batch fails IsRigidAssigned. The return value counts created
        /// workers, including any stopped afterwards for lack of agents.
        /// </summary>
        private int CreatePickupWorkers(
            List<PendingClaim> claims)
        {
            if (claims == null || claims.Count == 0)
            {
                return 0;
            }

            Follow?.SuspendFollowing();
            int createdWorkerCount = 0;
            int requestedAgentCount = 0;
            Vector3 centroid = Vector3.zero;
            List<PickupWorker> createdWorkers =
                new List<PickupWorker>(claims.Count);

            for (int i = 0; i < claims.Count; i++)
            {
                PendingClaim pendingClaim = claims[i];
                if (pendingClaim.agentCount <= 0 ||
                    pendingClaim.rigid == null ||
                    IsRigidAssigned(pendingClaim.rigid))
                {
                    CompletePendingClaim(pendingClaim.claim);
                    continue;
                }

                PickupWorker worker = new PickupWorker
                {
                    creationGeneration = _ownershipService.Generation,
                    agentCount = pendingClaim.agentCount,
                    claim = pendingClaim.claim,
                    primaryRigid = pendingClaim.rigid,
                    job = pendingClaim.job,
                    queuedAssignment =
                        pendingClaim.queuedAssignment
                };
                createdWorkerCount++;
                _workers.Add(worker);
                createdWorkers.Add(worker);
                requestedAgentCount +=
                    pendingClaim.agentCount;
                centroid += pendingClaim.rigid.position;
            }

            if (createdWorkerCount == 0)
            {
                return 0;
            }

            // Outlines the new targets before any agents arrive.
            RefreshPrimaryOutline();
            // The request is centred on the mean rigid position. Example: rigids at (0,0,0) and
            // (4,0,2) give (2,0,1).
            centroid /= createdWorkers.Count;
            Handle[] agents =
                _ownershipService.ClaimUnoccupiedAgents(
                    _agentTemplateRanges,
                    requestedAgentCount,
                    centroid);
            if (World.isShuttingDown)
            {
                return createdWorkerCount;
            }

            // Agents are split in claim order. Example: claims for 2 and 4 agents with 5 agents
            // returned. The first worker gets agents 0 and 1. The second needs 4 but only 3
            // remain, so it is stopped before becoming ready, and size 4 is blocked.
            int nextAgent = 0;
            for (int i = 0; i < createdWorkers.Count; i++)
            {
                PickupWorker worker = createdWorkers[i];
                // Skips workers stopped, or made stale by a generation change, while the agents
                // were being claimed.
                if (!IsCurrent(worker))
                {
                    continue;
                }

                if (agents.Length - nextAgent < worker.agentCount)
                {
                    OnPickupWorkerStopped(worker);
                    continue;
                }

                Handle[] workerAgents =
                    new Handle[worker.agentCount];
                Array.Copy(
                    agents,
                    nextAgent,
                    workerAgents,
                    0,
                    workerAgents.Length);
                nextAgent += workerAgents.Length;
                StartPickupWorkerBehavior(worker, workerAgents);
            }

            return createdWorkerCount;
        }

        /// <summary>
        /// The group's ghost target starts at the primary rigid. onReady reads worker.primaryRigid
        /// when it fires, not when the group is created, so a primary rigid cleared in between
        /// leads to a queue pump instead of a pickup. If the worker is already stopping when Create
        /// returns, the new group is disposed at once.
        /// </summary>
        private void StartPickupWorkerBehavior(
            PickupWorker worker,
            Handle[] agents)
        {
            if (!IsCurrent(worker))
            {
                return;
            }

            CommandAgentGroup group =
                CommandAgentGroup.Create(
                    new CommandAgentGroup.Options
                    {
                        ownershipKind =
                            CommandOwnershipKind.PickupWorker,
                        agentHandles = agents,
                        createGhostTarget = true,
                        ghostMatrix =
                            CommandGeometry.CreateTargetMatrix(
                                worker.primaryRigid.position),
                        onReady = _ =>
                            OnPickupWorkerReady(
                                worker,
                                worker.primaryRigid),
                        onStopped = () =>
                            OnPickupWorkerStopped(worker)
                    });
            worker.group = group;
            if (worker.stopping)
            {
                group.Dispose();
            }
        }

        /// <summary>
        /// Stale workers are ignored. The claim is completed here, which lowers the pending queue
        /// count or clears the primary flag, before the pickup starts, so a failing StartPickup
        /// sees the counters already settled. After that, any agents still free are offered to
        /// Follow.
        /// </summary>
        private void OnPickupWorkerReady(
            PickupWorker worker,
            RigidTransform primaryRigid)
        {
            if (!IsCurrent(worker))
            {
                return;
            }

            worker.ready = true;
            CompleteWorkerClaim(worker);

            if (primaryRigid != null)
            {
                StartPickup(
                    worker,
                    primaryRigid,
                    worker.queuedAssignment);
            }
            else
            {
                PumpQueue();
            }

            Follow?.StartFollowingAvailableAgents();
        }

        /// <summary>
        /// Runs when the worker's group stops. Workers already stopping were stopped from here and
        /// are ignored. A following worker only loses its group reference and keeps its rigid.
        /// Otherwise, a queued rigid already being picked is dropped from the queue. A queued
        /// primary rigid not yet started goes back to the front to be retried. An unfinished job
        /// pickup is reported as cancelled without requeue.
        /// </summary>
        private void OnPickupWorkerStopped(
            PickupWorker worker)
        {
            if (worker.stopping)
            {
                return;
            }

            if (worker.followingPickup)
            {
                worker.group = null;
                return;
            }

            bool wasReady = worker.ready;
            bool wasQueued = worker.queuedAssignment;
            var queuedRigid = worker.rigid;
            var queuedPrimaryRigid = worker.primaryRigid;
            PickupJobHandle queuedJob = worker.job;
            int queuedAgentCount = worker.agentCount;
            // Completed before StopPickupWorker, which would otherwise release the same claim, and
            // the None it leaves makes that second release do nothing.
            CompleteWorkerClaim(worker);
            if (queuedJob != null && queuedRigid == null)
            {
                worker.job = null;
            }

            StopPickupWorker(worker, false);

            if (wasQueued && queuedRigid != null)
            {
                RemoveQueuedRigid(queuedRigid);
            }
            else if (wasQueued &&
                     queuedPrimaryRigid != null &&
                     _queuedRigidSet.Contains(queuedPrimaryRigid) &&
                     !_queuedRigids.Contains(queuedPrimaryRigid))
            {
                _queuedRigids.AddFirst(queuedPrimaryRigid);
            }
            else if (queuedJob != null &&
                     queuedPrimaryRigid != null &&
                     !queuedPrimaryRigid.IsCarried)
            {
                queuedJob.OnCancelled?.Invoke(
                    queuedPrimaryRigid,
                    false);
            }

            // A worker that never became ready blocks its size, so the pump does not keep
            // requesting counts that cannot be met. A worker that did become ready frees agents,
            // so every size becomes eligible again.
            if (wasReady)
            {
                _blockedAgentCounts.Clear();
            }
            else
            {
                _blockedAgentCounts.Add(queuedAgentCount);
            }

            PumpQueue();
            Follow?.StartFollowingAvailableAgents();
        }

        /// <summary>
        /// Resets the claim to None so each claim is released only once, whichever of the ready and
        /// stop paths runs first.
        /// </summary>
        private void CompleteWorkerClaim(PickupWorker worker)
        {
            CompletePendingClaim(worker.claim);
            worker.claim = ClaimKind.None;
        }

        /// <summary>
        /// Queue claims lower the counter, never below zero. Primary claims clear the flag. None
        /// does nothing.
        /// </summary>
        private void CompletePendingClaim(ClaimKind claim)
        {
            if (claim == ClaimKind.Queue)
            {
                _pendingQueueClaimCount =
                    Mathf.Max(
                        0,
                        _pendingQueueClaimCount - 1);
                return;
            }

            if (claim == ClaimKind.Primary)
            {
                _primaryClaimPending = false;
            }
        }

        /// <summary>
        /// A worker is stale once it is stopping or the ownership service's generation differs from
        /// the one recorded at its creation.
        /// </summary>
        private bool IsCurrent(PickupWorker worker)
        {
            return worker != null &&
                   !worker.stopping &&
                   worker.creationGeneration ==
                       _ownershipService.Generation;
        }

        /// <summary>
        /// Callbacks capture the assignment number current when they were bound. StartPickup raises
        /// it, and FinishPickup clears rigid, so a callback from an earlier pickup, or a second
        /// finish for the same one, does nothing.
        /// </summary>
        private bool IsAssignmentCurrent(
            PickupWorker worker,
            int assignment)
        {
            return IsCurrent(worker) &&
                   worker.assignment == assignment &&
                   worker.rigid != null;
        }

        /// <summary>
        /// Starts a pickup on a ready worker that holds no rigid and no commands. The rigid is
        /// stored before any failure path so that FinishPickup passes IsAssignmentCurrent and
        /// cleans up. Icon choice: a job uses its CarryIcon. A queued rigid or an active drop-off
        /// shows DELIVERING. Otherwise CARRYING is shown.
        /// </summary>
        private void StartPickup(
            PickupWorker worker,
            RigidTransform rigid,
            bool queuedAssignment)
        {
            if (!IsCurrent(worker) ||
                !worker.ready ||
                rigid == null)
            {
                return;
            }

            if (worker.rigid != null ||
                worker.pickupCommand != null ||
                worker.dropoffCommand != null)
            {
                return;
            }

            worker.assignment++;
            int assignment = worker.assignment;
            worker.rigid = rigid;
            worker.queuedAssignment = queuedAssignment;
            RefreshPrimaryOutline();
            ScreenIcon initialIcon = worker.job != null
                ? worker.job.CarryIcon
                : queuedAssignment || _activeDropoffPosition.HasValue
                    ? ScreenIcon.DELIVERING
                    : ScreenIcon.CARRYING;

            if (!worker.group.ChangeTarget(
                CommandGeometry.CreateTargetMatrix(
                    rigid.position)))
            {
                FinishPickup(
                    worker,
                    assignment,
                    false,
                    LORRIVEXGoToAndAct.FailReason.Interrupted);
                return;
            }

            LORRIVEXPickupBehavior pickupBehavior =
                World.lorrivexCommandManager
                    ?.GetCommand<LORRIVEXPickupBehavior>();
            if (pickupBehavior == null)
            {
                FinishPickup(
                    worker,
                    assignment,
                    false,
                    LORRIVEXGoToAndAct.FailReason.CreationFail);
                return;
            }

            Handle[] agents = worker.group.GetAgentSnapshot();
            LORRIVEXPickupBehavior.PickupCommand pickup =
                pickupBehavior.CommandPickup(
                    agents,
                    rigid.CommandShape,
                    rigid,
                    rigid.CarryOffset,
                    initialIcon);
            // Stored before the active check so that FinishPickup can stop a command that was
            // created but failed to activate.
            worker.pickupCommand = pickup;

            if (!pickupBehavior.IsCommandActive(pickup))
            {
                FinishPickup(
                    worker,
                    assignment,
                    false,
                    LORRIVEXGoToAndAct.FailReason.CreationFail);
                return;
            }

            // The delegates are kept on the worker so DetachWorkerEvents can unsubscribe exactly
            // these instances.
            worker.carryStartedHandler = () =>
                OnCarryStarted(worker, assignment);
            worker.pickupFailedHandler =
                reason => FinishPickup(
                    worker,
                    assignment,
                    false,
                    reason);
            pickup.onCarryStarted += worker.carryStartedHandler;
            pickup.onFail += worker.pickupFailedHandler;

            // Only manual, non-queued pickups play the start sound, so queue and job pickups stay
            // silent.
            if (!queuedAssignment && worker.job == null)
            {
                CommandAudio.Play(_commandStartAudio);
            }
        }

        /// <summary>
        /// Once the rigid is lifted, a job or an active drop-off sends it straight to delivery.
        /// Otherwise, while Follow is following, the carrying agents are handed to it. If neither
        /// applies, the worker keeps carrying until a later SetOrUpdateDropoffTarget or
        /// TryAttachJobToActiveWorker gives it a destination.
        /// </summary>
        private void OnCarryStarted(
            PickupWorker worker,
            int assignment)
        {
            if (!IsAssignmentCurrent(worker, assignment))
            {
                return;
            }

            if (worker.job != null ||
                _activeDropoffPosition.HasValue)
            {
                StartDropoff(worker, assignment);
                return;
            }

            if (Follow != null && Follow.IsFollowing)
            {
                worker.followingPickup = true;
                TransferCarryingPickupToFollow(
                    worker,
                    assignment);
            }
        }

        /// <summary>
        /// Passes the group and the pickup's flood path request to Follow. Also used by
        /// StartFollowSessionsForCarryingWorkers for workers marked in
        /// PrepareCarryingWorkersForFollow.
        /// </summary>
        private void TransferCarryingPickupToFollow(
            PickupWorker worker,
            int assignment)
        {
            FloodPathRequest floodPath =
                worker.pickupCommand?.floodPathRequest;
            if (!IsAssignmentCurrent(worker, assignment) ||
                !worker.followingPickup)
            {
                return;
            }

            Follow?.AdoptCarryingAgents(
                worker.group,
                floodPath);
        }

        /// <summary>
        /// Chooses the destination: a job's drop-off with its goal radius, otherwise the active
        /// drop-off with no radius. It returns false when neither exists. It returns true only when
        /// a drop-off command started, which SetOrUpdateDropoffTarget uses to decide whether to
        /// play its sound.
        /// </summary>
        private bool StartDropoff(PickupWorker worker, int assignment)
        {
            if (!IsAssignmentCurrent(worker, assignment))
            {
                return false;
            }

            Vector3 dropoffPosition;
            int? dropoffGoalRadius = null;
            if (worker.job != null)
            {
                dropoffPosition = worker.job.DropoffPosition;
                dropoffGoalRadius = worker.job.DropoffGoalRadius;
            }
            else if (_activeDropoffPosition.HasValue)
            {
                dropoffPosition =
                    _activeDropoffPosition.Value;
            }
            else
            {
                return false;
            }

            FloodPathRequest transferredFloodFieldRequest =
                worker.pickupCommand?.floodPathRequest;
            if (worker.followingPickup)
            {
                // FollowController already owns a flood-field request for
                // this material; reuse it instead of allocating a second
                // one before releasing the worker's pickup request.
                transferredFloodFieldRequest =
                    Follow?.FollowFlowFieldRequest;
                Follow?.StopFollowingAgents(
                    worker.group,
                    worker.group);
                worker.followingPickup = false;
            }

            LORRIVEXDropoffBehavior dropoffBehavior =
                World.lorrivexCommandManager
                    ?.GetCommand<LORRIVEXDropoffBehavior>();
            if (dropoffBehavior == null)
            {
                FinishPickup(
                    worker,
                    assignment,
                    false,
                    LORRIVEXGoToAndAct.FailReason.CreationFail);
                return false;
            }

            LORRIVEXDropoffBehavior.DropoffCommand dropoff =
                dropoffBehavior.CommandDropoff(
                    worker.pickupCommand,
                    dropoffPosition,
                    dropoffGoalRadius,
                    transferredFloodFieldRequest);
            // Stored before the active check so that FinishPickup stops the inactive command too.
            worker.dropoffCommand = dropoff;
            if (!dropoffBehavior.IsCommandActive(dropoff))
            {
                FinishPickup(
                    worker,
                    assignment,
                    false,
                    LORRIVEXGoToAndAct.FailReason.CreationFail);
                return false;
            }

            worker.dropoffFailedHandler =
                reason => FinishPickup(
                    worker,
                    assignment,
                    false,
                    reason);
            // Job deliveries go through OnJobDelivered so the job is notified after cleanup.
            // Manual ones finish directly as completed.
            worker.dropoffCompletedHandler = worker.job != null
                ? () => OnJobDelivered(worker, assignment)
                : () => FinishPickup(
                    worker,
                    assignment,
                    true,
                    null);
            dropoff.onFail += worker.dropoffFailedHandler;
            dropoff.onComplete += worker.dropoffCompletedHandler;

            ScreenIcon screenIcon = worker.job?.CarryIcon
                ?? ScreenIcon.DELIVERING;
            bool screenIconChanged =
                worker.pickupCommand.pickedUpScreenIcon !=
                    screenIcon;

            if (screenIconChanged)
            {
                worker.pickupCommand.pickedUpScreenIcon =
                    screenIcon;
                World
                    .lorrivexUtilities
                    ?.SetInstancesScreenIconIndex(
                        worker.pickupCommand.agentHandles,
                        screenIcon);
            }

            // Queued workers already get the Dropoff outline through queuedAssignment. This flag
            // gives it to manual pickups that start delivering.
            if (!worker.queuedAssignment)
            {
                worker.dropoffAssignment = true;
            }

            // Refreshes only when the outline kind can have changed.
            if (!worker.queuedAssignment || screenIconChanged)
            {
                RefreshPrimaryOutline();
            }

            return true;
        }

        /// <summary>
        /// The job and rigid are read before FinishPickup clears them, and the job is told of the
        /// delivery only after the worker has been reset.
        /// </summary>
        private void OnJobDelivered(PickupWorker worker, int assignment)
        {
            if (!IsAssignmentCurrent(worker, assignment) ||
                worker.job == null)
            {
                return;
            }

            PickupJobHandle job = worker.job;
            RigidTransform rigid = worker.rigid;
            FinishPickup(worker, assignment, true, null);
            job.OnDelivered?.Invoke(rigid);
        }

        /// <summary>
        /// The single exit for a pickup, successful or not. The guard makes it run once per
        /// assignment. It resets the worker but keeps it in _workers, ready for reuse. Example: a
        /// queued rigid delivered while a drop-off is active is removed from the queue silently,
        /// and PumpQueue then gives the worker the next queued rigid of its size or releases it.
        /// </summary>
        private void FinishPickup(
            PickupWorker worker,
            int assignment,
            bool completed,
            LORRIVEXGoToAndAct.FailReason? reason)
        {
            if (!IsAssignmentCurrent(worker, assignment))
            {
                return;
            }

            RigidTransform rigid = worker.rigid;
            bool queuedAssignment = worker.queuedAssignment;
            PickupJobHandle job = worker.job;
            bool manualDropoffCompleted =
                completed &&
                job == null &&
                worker.dropoffCommand != null;
            // A failed job pickup whose rigid is still carried. It is passed to the job's
            // OnCancelled and suppresses the warning.
            bool requeueCarriedJob =
                !completed &&
                job != null &&
                rigid != null &&
                rigid.IsCarried;

            if (worker.followingPickup)
            {
                // The command-side flood request is about to be stopped.
                // Tell FollowController to stop tracking it too.
                Follow?.StopFollowingAgents(worker.group, null);
            }

            // Events are detached before the commands are stopped, so anything raised while they
            // stop no longer reaches these handlers.
            DetachWorkerEvents(worker);
            StopWorkerCommands(worker);
            worker.dropoffCommand = null;
            worker.pickupCommand = null;
            worker.rigid = null;
            worker.primaryRigid = null;
            worker.queuedAssignment = false;
            worker.dropoffAssignment = false;
            worker.followingPickup = false;
            worker.job = null;
            _blockedAgentCounts.Clear();
            RefreshPrimaryOutline();

            // worker.rigid is already null here, so RemoveQueuedRigid does not find and stop this
            // worker. The remove sound plays only on failure.
            if (queuedAssignment)
            {
                RemoveQueuedRigid(
                    rigid,
                    playAudio: !completed);
            }

            if (!completed && job != null)
            {
                job.OnCancelled?.Invoke(
                    rigid,
                    requeueCarriedJob);
            }
            if (!completed &&
                reason.HasValue &&
                !requeueCarriedJob)
            {
                Debug.LogWarning(
                    $"[CommandTool] Pickup for {rigid?.name ?? "deleted rigid"} failed: {reason.Value}");
            }

            // Without a drop-off or a queue there is no further work, so the worker is released to
            // follow. For a carried job being requeued, the queue is pumped first, and the worker
            // is released only if it is still current and no rigid was given to it.
            if (!_activeDropoffPosition.HasValue &&
                !queuedAssignment)
            {
                if (requeueCarriedJob)
                {
                    PumpQueue();
                    if (IsCurrent(worker) &&
                        worker.rigid == null)
                    {
                        ReleaseWorkerToFollow(worker);
                    }

                    if (manualDropoffCompleted)
                    {
                        onManualDropoffCompleted?.Invoke();
                    }

                    return;
                }

                ReleaseWorkerToFollow(worker);
                if (manualDropoffCompleted)
                {
                    onManualDropoffCompleted?.Invoke();
                }

                return;
            }

            PumpQueue();
            if (manualDropoffCompleted)
            {
                onManualDropoffCompleted?.Invoke();
            }
        }

        /// <summary>
        /// Unsubscribes the stored delegates from whichever commands still exist, then drops the
        /// references.
        /// </summary>
        private void DetachWorkerEvents(PickupWorker worker)
        {
            if (worker.pickupCommand != null)
            {
                if (worker.carryStartedHandler != null)
                {
                    worker.pickupCommand.onCarryStarted -=
                        worker.carryStartedHandler;
                }

                if (worker.pickupFailedHandler != null)
                {
                    worker.pickupCommand.onFail -=
                        worker.pickupFailedHandler;
                }
            }

            DetachDropoffEvents(worker);
            worker.carryStartedHandler = null;
            worker.pickupFailedHandler = null;
        }

        private static void DetachDropoffEvents(PickupWorker worker)
        {
            if (worker.dropoffCommand != null)
            {
                if (worker.dropoffFailedHandler != null)
                {
                    worker.dropoffCommand.onFail -=
                        worker.dropoffFailedHandler;
                }

                if (worker.dropoffCompletedHandler != null)
                {
                    worker.dropoffCommand.onComplete -=
                        worker.dropoffCompletedHandler;
                }
            }

            worker.dropoffFailedHandler = null;
            worker.dropoffCompletedHandler = null;
        }

        /// <summary>
        /// Stops the drop-off before the pickup, and only commands still active. It leaves the
        /// worker's fields for the caller to clear.
        /// </summary>
        private static void StopWorkerCommands(PickupWorker worker)
        {
            LORRIVEXDropoffBehavior dropoffBehavior =
                World
                    .lorrivexCommandManager
                    ?.GetCommand<LORRIVEXDropoffBehavior>();
            LORRIVEXPickupBehavior pickupBehavior =
                World
                    .lorrivexCommandManager
                    ?.GetCommand<LORRIVEXPickupBehavior>();

            if (dropoffBehavior?.IsCommandActive(
                worker.dropoffCommand) == true)
            {
                dropoffBehavior.StopDropoff(worker.dropoffCommand);
            }

            if (pickupBehavior?.IsCommandActive(
                worker.pickupCommand) == true)
            {
                pickupBehavior.StopPickup(worker.pickupCommand);
            }
        }

        /// <summary>
        /// Repeat calls do nothing because of stopping. Pass false when the group has already
        /// stopped or is being handed to another controller. Pass true to dispose it here.
        /// </summary>
        private void StopPickupWorker(
            PickupWorker worker,
            bool disposeBehavior)
        {
            if (worker == null || worker.stopping)
            {
                return;
            }

            worker.stopping = true;
            CompleteWorkerClaim(worker);
            DetachWorkerEvents(worker);
            StopWorkerCommands(worker);
            _workers.Remove(worker);
            RefreshPrimaryOutline();

            if (disposeBehavior)
            {
                worker.group?.Dispose();
            }
        }

        public void StopAllPickupWorkers()
        {
            PickupWorker[] workers = _workers.ToArray();
            for (int i = 0; i < workers.Length; i++)
            {
                StopPickupWorker(workers[i], true);
            }

            _workers.Clear();
        }

        /// <summary>
        /// Workers that are not carrying are stopped. Carrying ones keep their pickup but lose any
        /// drop-off, show CARRYING, stop counting as queued and are marked following, which
        /// StartFollowSessionsForCarryingWorkers then acts on.
        /// </summary>
        public void PrepareCarryingWorkersForFollow()
        {
            PickupWorker[] workers = _workers.ToArray();
            for (int i = 0; i < workers.Length; i++)
            {
                PickupWorker worker = workers[i];
                if (worker.pickupCommand == null ||
                    !worker.pickupCommand.isCarrying)
                {
                    StopPickupWorker(worker, true);
                    continue;
                }

                if (worker.dropoffCommand != null)
                {
                    LORRIVEXDropoffBehavior dropoffBehavior =
                        World
                            .lorrivexCommandManager
                            ?.GetCommand<LORRIVEXDropoffBehavior>();
                    DetachDropoffEvents(worker);
                    dropoffBehavior
                        ?.StopDropoffAndKeepPickup(
                            worker.dropoffCommand);
                    worker.dropoffCommand = null;
                    worker.dropoffAssignment = false;
                }

                worker.pickupCommand.pickedUpScreenIcon =
                    ScreenIcon.CARRYING;
                World.lorrivexUtilities
                    ?.SetInstancesScreenIconIndex(
                        worker.pickupCommand.agentHandles,
                        ScreenIcon.CARRYING);
                worker.queuedAssignment = false;
                worker.followingPickup = true;
            }

            RefreshPrimaryOutline();
        }

        /// <summary>
        /// Hands each marked worker to Follow, skipping groups that already have a follow session.
        /// </summary>
        public void StartFollowSessionsForCarryingWorkers()
        {
            for (int i = 0; i < _workers.Count; i++)
            {
                PickupWorker worker = _workers[i];
                if (!worker.followingPickup)
                {
                    continue;
                }

                if (Follow?.HasFollowSession(worker.group) ?? false)
                {
                    continue;
                }

                TransferCarryingPickupToFollow(
                    worker,
                    worker.assignment);
            }
        }

        public bool IsJobMaterialAssigned(
            PickupJobHandle job,
            RigidTransform material)
        {
            if (job == null)
            {
                return false;
            }

            for (int i = 0; i < _workers.Count; i++)
            {
                PickupWorker worker = _workers[i];
                if (worker.stopping ||
                    worker.job != job)
                {
                    continue;
                }

                if (worker.rigid == material ||
                    worker.primaryRigid == material)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Attaches a job to the first manual worker that is already picking this material and not
        /// yet delivering. The icon switches to the job's carry icon. A worker already carrying
        /// starts the job's drop-off at once; one still walking will see the job in OnCarryStarted.
        /// </summary>
        public bool TryAttachJobToActiveWorker(
            RigidTransform material,
            PickupJobHandle job)
        {
            if (material == null || job == null)
            {
                return false;
            }

            for (int i = 0; i < _workers.Count; i++)
            {
                PickupWorker worker = _workers[i];
                if (worker.stopping ||
                    worker.job != null ||
                    worker.dropoffCommand != null ||
                    worker.rigid != material ||
                    worker.pickupCommand == null)
                {
                    continue;
                }

                worker.job = job;
                worker.pickupCommand.pickedUpScreenIcon =
                    job.CarryIcon;
                if (worker.pickupCommand.isCarrying)
                {
                    World.lorrivexUtilities
                        ?.SetInstancesScreenIconIndex(
                            worker.pickupCommand.agentHandles,
                            job.CarryIcon);
                }

                RefreshPrimaryOutline();
                if (worker.pickupCommand.isCarrying)
                {
                    StartDropoff(worker, worker.assignment);
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// Matches on either the rigid being picked or the primary rigid requested at creation,
        /// ignoring stopping workers.
        /// </summary>
        private bool IsRigidAssigned(RigidTransform rigid)
        {
            for (int i = 0; i < _workers.Count; i++)
            {
                PickupWorker worker = _workers[i];
                if (worker.stopping)
                {
                    continue;
                }

                if (worker.rigid == rigid ||
                    worker.primaryRigid == rigid)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// materials and jobs are parallel lists. A count mismatch or an empty input returns 0, and
        /// pairs with a null entry are skipped. These claims use ClaimKind.None, so they touch
        /// neither pending counter.
        /// </summary>
        public int TryClaimNewWorkersForJobs(
            IReadOnlyList<RigidTransform> materials,
            IReadOnlyList<PickupJobHandle> jobs)
        {
            if (materials == null ||
                jobs == null ||
                materials.Count != jobs.Count ||
                materials.Count == 0)
            {
                return 0;
            }

            List<PendingClaim> pendingClaims =
                new List<PendingClaim>(materials.Count);
            for (int i = 0; i < materials.Count; i++)
            {
                RigidTransform material = materials[i];
                PickupJobHandle job = jobs[i];
                if (material == null || job == null)
                {
                    continue;
                }

                pendingClaims.Add(new PendingClaim(
                    LORRIVEXPickupBehavior.RequiredAgents(
                        material.CommandShape),
                    ClaimKind.None,
                    material,
                    job,
                    false));
            }

            return CreatePickupWorkers(pendingClaims);
        }

        /// <summary>
        /// The job link is cleared before FinishPickup, so the job's OnCancelled is not called from
        /// there, and the worker then finishes like a manual pickup, usually by being released to
        /// follow. Workers that have no rigid yet are stopped and their groups disposed.
        /// </summary>
        public void CancelWorkersForJob(
            PickupJobHandle job,
            LORRIVEXGoToAndAct.FailReason reason)
        {
            if (job == null)
            {
                return;
            }

            PickupWorker[] workers = _workers.ToArray();
            for (int i = 0; i < workers.Length; i++)
            {
                PickupWorker worker = workers[i];
                if (worker.job != job)
                {
                    continue;
                }

                RigidTransform rigid = worker.rigid;
                worker.job = null;
                if (rigid != null)
                {
                    FinishPickup(
                        worker,
                        worker.assignment,
                        false,
                        reason);
                }
                else
                {
                    StopPickupWorker(worker, true);
                }
            }
        }

        /// <summary>
        /// The job link is cleared and each worker is stopped and disposed. onStoppedRigid then
        /// receives the worker's rigid, which is null when no pickup had started.
        /// </summary>
        public void StopWorkersForJob(
            PickupJobHandle job,
            Action<RigidTransform> onStoppedRigid)
        {
            if (job == null)
            {
                return;
            }

            PickupWorker[] workers = _workers.ToArray();
            for (int i = 0; i < workers.Length; i++)
            {
                PickupWorker worker = workers[i];
                if (worker.job != job)
                {
                    continue;
                }

                RigidTransform rigid = worker.rigid;
                worker.job = null;
                StopPickupWorker(worker, true);
                onStoppedRigid?.Invoke(rigid);
            }
        }

        /// <summary>
        /// Clears every job link without stopping any command, and makes all agent counts eligible
        /// again.
        /// </summary>
        public void DetachAllJobs()
        {
            for (int i = 0; i < _workers.Count; i++)
            {
                _workers[i].job = null;
            }
            _blockedAgentCounts.Clear();
        }

        /// <summary>
        /// Rebuilds the outline list from each live worker's primary rigid. A job gives
        /// Construction. A drop-off, a queued assignment or a DELIVERING icon gives Dropoff.
        /// Otherwise Primary is used. Workers without a primary rigid, which FinishPickup clears,
        /// get no outline.
        /// </summary>
        private void RefreshPrimaryOutline()
        {
            _outlineScratch.Clear();
            for (int i = 0; i < _workers.Count; i++)
            {
                PickupWorker worker = _workers[i];
                if (worker.stopping)
                {
                    continue;
                }

                var rigid = worker.primaryRigid;
                if (rigid == null)
                {
                    worker.primaryRigid = null;
                    continue;
                }
                var rigidTransform = rigid.transform;
                if (rigidTransform == null)
                {
                    continue;
                }

                CommandVisuals.PrimaryOutlineKind kind =
                    worker.job != null
                        ? CommandVisuals.PrimaryOutlineKind.Construction
                        : worker.dropoffAssignment ||
                          worker.queuedAssignment ||
                          worker.pickupCommand?.pickedUpScreenIcon ==
                              ScreenIcon.DELIVERING
                            ? CommandVisuals.PrimaryOutlineKind.Dropoff
                            : CommandVisuals.PrimaryOutlineKind.Primary;
                _outlineScratch.Add(
                    new CommandVisuals.PrimaryOutlineEntry(
                        rigidTransform,
                        kind));
            }
            _visuals.RefreshPrimaryOutline(_outlineScratch);
        }

        /// <summary>
        /// Resets the counters first, then stops and disposes every worker, empties the queue, ends
        /// any continuous selection and clears the drop-off so the pump stays idle.
        /// </summary>
        public void ClearForWorldLoad()
        {
            _pendingQueueClaimCount = 0;
            _primaryClaimPending = false;
            _blockedAgentCounts.Clear();
            StopAllPickupWorkers();
            ClearQueuedRigids();
            StopContinuousSelection();
            _activeDropoffPosition = null;
            _activeDropoffHudPosition = null;
        }

        /// <summary>
        /// Per-worker state. All of it is read and written only by the scheduler.
        /// </summary>
        private sealed class PickupWorker
        {
            /// <summary>
            /// Compared with the ownership service's generation in IsCurrent.
            /// </summary>
            public int creationGeneration;
            /// <summary>
            /// Raised by StartPickup and captured by that pickup's callbacks.
            /// </summary>
            public int assignment;
            /// <summary>
            /// Matched exactly by FindIdleWorker and the blocked-count checks.
            /// </summary>
            public int agentCount;
            /// <summary>
            /// Which pending counter to release; reset to None once released.
            /// </summary>
            public ClaimKind claim;
            public bool ready;
            /// <summary>
            /// Set once by StopPickupWorker and never reset.
            /// </summary>
            public bool stopping;
            /// <summary>
            /// The rigid belongs to the queue, so finishing removes it from the queue set.
            /// </summary>
            public bool queuedAssignment;
            public bool dropoffAssignment;
            /// <summary>
            /// The carrying agents have been handed to Follow.
            /// </summary>
            public bool followingPickup;
            public CommandAgentGroup group;
            /// <summary>
            /// The rigid currently being picked or carried, set by StartPickup.
            /// </summary>
            public RigidTransform rigid;
            /// <summary>
            /// The rigid requested at creation. It positions the ghost target and the outline, and
            /// FinishPickup clears it.
            /// </summary>
            public RigidTransform primaryRigid;
            public PickupJobHandle job;
            public LORRIVEXPickupBehavior.PickupCommand pickupCommand;
            public LORRIVEXDropoffBehavior.DropoffCommand dropoffCommand;
            /// <summary>
            /// Kept so DetachWorkerEvents can unsubscribe the same delegates.
            /// </summary>
            public Action carryStartedHandler;
            public Action<LORRIVEXGoToAndAct.FailReason>
                pickupFailedHandler;
            public Action<LORRIVEXGoToAndAct.FailReason>
                dropoffFailedHandler;
            public Action dropoffCompletedHandler;
        }

        /// <summary>
        /// One worker request carried into CreatePickupWorkers.
        /// </summary>
        private readonly struct PendingClaim
        {
            public readonly int agentCount;
            public readonly ClaimKind claim;
            public readonly RigidTransform rigid;
            public readonly PickupJobHandle job;
            public readonly bool queuedAssignment;

            public PendingClaim(
                int agentCount,
                ClaimKind claim,
                RigidTransform rigid,
                PickupJobHandle job,
                bool queuedAssignment)
            {
                this.agentCount = agentCount;
                this.claim = claim;
                this.rigid = rigid;
                this.job = job;
                this.queuedAssignment = queuedAssignment;
            }
        }

        /// <summary>
        /// Which counter a worker's claim releases: the primary flag, the queue count, or nothing
        /// for job workers.
        /// </summary>
        private enum ClaimKind
        {
            None,
            Primary,
            Queue
        }
    }
}
