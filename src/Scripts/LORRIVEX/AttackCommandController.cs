/*
 * Keeps a list of attack targets picked through the player's hand and splits claimed agents across
 * them, one attack command per target. TryStartAttackCommand or a continuous laser drag toggles
 * targets, then Rebalance stops every running command, drops invalid targets, claims agents
 * through the ownership service and deals them out. When a command stops, its freed agents go to
 * the remaining targets, unless a teardown, a newer ownership generation or shutdown is under way.
 * Follow sessions are stopped while targets exist and resumed when none remain. AttackSession
 * separately pairs a target handle with an optional agent group and a stop event.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace LORRIVEX
{
    public sealed class AttackCommandController
    {
        private readonly CommandOwnershipService _ownershipService;
        private readonly LORRIVEXTemplateRanges _agentTemplateRanges;
        private readonly AudioGroup _commandAttackAudio;
        private readonly AudioGroup _queueAddAudio;
        private readonly AudioGroup _queueRemoveAudio;
        private readonly List<AttackTarget> _targets = new();
        private readonly List<LORRIVEXAttackBehavior.AttackCommand> _sessions = new();
        /// <summary>
        /// Checked in OnAttackCommandStopped; it is true only for the duration of StopAll.
        /// </summary>
        private bool _rebalancing;
        /// <summary>
        /// True once a command has started in the current run. It decides whether adding a target
        /// plays queue-add audio and whether the attack audio plays again. It is reset whenever the
        /// target list empties.
        /// </summary>
        private bool _hasStartedCommand;

        public FollowController Follow { get; set; }
        /// <summary>
        /// Handles already toggled during one continuous drag, so each is toggled at most once per
        /// drag. The set is also handed to the hand so it can skip them.
        /// </summary>
        private readonly HashSet<Handle> _continuousProcessed = new();
        private bool _continuousActive;
        /// <summary>
        /// Fixed when the drag begins: true if the first target was not yet queued, so the whole
        /// drag adds targets; otherwise it only removes them.
        /// </summary>
        private bool _continuousAdds;

        public AttackCommandController(
            CommandOwnershipService ownershipService,
            LORRIVEXTemplateRanges agentTemplateRanges,
            AudioGroup commandAttackAudio,
            AudioGroup queueAddAudio,
            AudioGroup queueRemoveAudio
        )
        {
            _ownershipService = ownershipService;
            _agentTemplateRanges = agentTemplateRanges;
            _commandAttackAudio = commandAttackAudio;
            _queueAddAudio = queueAddAudio;
            _queueRemoveAudio = queueRemoveAudio;
        }

        public bool HasActiveTargets => _targets.Count > 0;
        public bool IsBusy => _targets.Count > 0 || _sessions.Count > 0;
        public bool ContinuousSelectionActive => _continuousActive;

        /// <summary>
        /// Returns false and changes nothing if the hand, the world objects or the attack behavior
        /// are missing, or if no target is found.
        /// </summary>
        public bool TryStartAttackCommand()
        {
            var hand = PlayerController.hand;
            if (hand == null || World.lorrivex == null || World.lorrivexSightBehavior == null)
                return false;

            if (
                !hand.TryGetAttackTarget(
                    out Handle target,
                    out Vector3 lastKnownTargetPos,
                    out float bestScore
                )
            )
                return false;

            if (World.lorrivexCommandManager?.GetCommand<LORRIVEXAttackBehavior>() == null)
                return false;

            // Picking a target that is already queued removes it. Rebalance then restarts with
            // what remains, and resumes following if the list became empty.
            ToggleTarget(target, lastKnownTargetPos);
            Follow?.StopAvailableFollowSessions();
            Rebalance();
            return true;
        }

        private int FindTarget(Handle targetHandle)
        {
            for (int i = 0; i < _targets.Count; i++)
            {
                if (_targets[i].handle == targetHandle)
                    return i;
            }

            return -1;
        }

        private bool RemoveTarget(Handle targetHandle)
        {
            int index = FindTarget(targetHandle);
            if (index < 0)
                return false;

            _targets.RemoveAt(index);
            return true;
        }

        private void ToggleTarget(Handle targetHandle, Vector3 lastKnownTargetPosHint)
        {
            int index = FindTarget(targetHandle);
            if (index >= 0)
            {
                _targets.RemoveAt(index);
                CommandAudio.Play(_queueRemoveAudio);
                return;
            }

            // The first target added from an idle state plays no queue sound here.
            // StartAttackCommands plays the attack audio for it instead.
            bool wasBusy = _targets.Count > 0;
            _targets.Add(
                new AttackTarget
                {
                    handle = targetHandle,
                    lastKnownTargetPosHint = lastKnownTargetPosHint,
                }
            );

            if (wasBusy || _hasStartedCommand)
                CommandAudio.Play(_queueAddAudio);
        }

        public void Rebalance()
        {
            // Read before stopping and claiming. Each started command's stop handler compares this
            // value with the current generation, so stops from an older generation do nothing.
            int generation = _ownershipService.Generation;
            StopAll();
            // Iterates backwards so RemoveAt does not shift unvisited entries.
            for (int i = _targets.Count - 1; i >= 0; i--)
            {
                if (World.lorrivex == null || !World.lorrivex.IsHandleValid(_targets[i].handle))
                    _targets.RemoveAt(i);
            }

            if (_targets.Count == 0)
            {
                _hasStartedCommand = false;
                Follow?.StartFollowingAvailableAgents();
                return;
            }

            Follow?.StopAvailableFollowSessions();

            Handle[] claimed = _ownershipService.ClaimUnoccupiedAgents(
                _agentTemplateRanges,
                World.lorrivex.instanceCount,
                null
            );
            // If shutdown began during claiming, no commands are started.
            if (World.isShuttingDown)
                return;

            StartAttackCommands(claimed, generation);
        }

        private void StartAttackCommands(Handle[] claimedAgents, int generation)
        {
            var behavior = World.lorrivexCommandManager?.GetCommand<LORRIVEXAttackBehavior>();
            if (behavior == null || claimedAgents == null || claimedAgents.Length == 0)
            {
                ReleaseAndResumeFollowing();
                return;
            }

            int targetCount = _targets.Count;
            if (targetCount == 0)
            {
                ReleaseAndResumeFollowing();
                return;
            }

            // Example: 7 agents and 3 targets give baseSize 2 and remainder 1, so sizes 3, 2, 2 at
            // offsets 0, 3, 5. With 2 agents and 3 targets the sizes are 1, 1, 0, and the third
            // target is skipped.
            int baseSize = claimedAgents.Length / targetCount;
            int remainder = claimedAgents.Length % targetCount;
            int offset = 0;
            bool startedAny = false;

            for (int i = 0; i < targetCount; i++)
            {
                int size = baseSize + (i < remainder ? 1 : 0);
                if (size == 0)
                    continue;

                AttackTarget target = _targets[i];
                if (!World.lorrivex.IsHandleValid(target.handle))
                    continue;

                Handle[] groupAgents = new Handle[size];
                Array.Copy(claimedAgents, offset, groupAgents, 0, size);
                offset += size;

                var command = behavior.CommandAttack(
                    groupAgents,
                    target.handle,
                    target.lastKnownTargetPosHint
                );
                // A command that is not active right after creation is neither tracked nor
                // subscribed to.
                if (!behavior.IsCommandActive(command))
                    continue;

                _sessions.Add(command);
                // The closure captures this batch's generation for the staleness check in
                // OnAttackCommandStopped.
                command.onStopped += () => OnAttackCommandStopped(command, generation);
                startedAny = true;
            }

            if (!startedAny)
            {
                Follow?.StartFollowingAvailableAgents();
                return;
            }

            // Attack audio plays only on the first start after _hasStartedCommand was cleared.
            if (!_hasStartedCommand)
            {
                _hasStartedCommand = true;
                CommandAudio.Play(_commandAttackAudio);
            }
        }

        private void ReleaseAndResumeFollowing()
        {
            Follow?.StartFollowingAvailableAgents();
        }

        /// <summary>
        /// The session is always removed from the list. Reassignment is skipped during StopAll,
        /// after a generation change and during shutdown; otherwise a now-invalid target is dropped
        /// and the freed agents are handed on.
        /// </summary>
        private void OnAttackCommandStopped(
            LORRIVEXAttackBehavior.AttackCommand command,
            int generation
        )
        {
            if (command == null)
                return;

            _sessions.Remove(command);
            if (_rebalancing || generation != _ownershipService.Generation || World.isShuttingDown)
                return;

            if (World.lorrivex == null || !World.lorrivex.IsHandleValid(command.targetHandle))
                RemoveTarget(command.targetHandle);

            ReassignFreedAgents(command.FreedAgentHandles, generation);
        }

        /// <summary>
        /// Only the freed agents are split across all remaining targets. Running commands keep
        /// their agents and are not restarted.
        /// </summary>
        private void ReassignFreedAgents(Handle[] freedAgents, int generation)
        {
            for (int i = _targets.Count - 1; i >= 0; i--)
            {
                if (World.lorrivex == null || !World.lorrivex.IsHandleValid(_targets[i].handle))
                    _targets.RemoveAt(i);
            }

            if (_targets.Count == 0)
            {
                _hasStartedCommand = false;
                ReleaseAndResumeFollowing();
                return;
            }

            // With targets left but no freed agents, nothing starts and following is not resumed.
            if (freedAgents == null || freedAgents.Length == 0)
                return;

            StartAttackCommands(freedAgents, generation);
        }

        public void StopAll()
        {
            var behavior = World.lorrivexCommandManager?.GetCommand<LORRIVEXAttackBehavior>();

            // Guard re-entrancy back into reassignment while tearing everything down.
            _rebalancing = true;
            behavior?.StopAllAttacks();
            _sessions.Clear();
            _rebalancing = false;
        }

        /// <summary>
        /// Clears targets without resuming following, unlike Rebalance on an empty list.
        /// </summary>
        public void CancelForExclusiveCommand()
        {
            StopAll();
            _hasStartedCommand = false;
            _targets.Clear();
        }

        public void BeginContinuousSelection(Handle firstTarget, Vector3 lastKnownTargetPosHint)
        {
            _continuousActive = true;
            // The first target's queued state decides add or remove mode for the whole drag.
            _continuousAdds = FindTarget(firstTarget) < 0;
            _continuousProcessed.Clear();
            ApplyContinuousSelection(firstTarget, lastKnownTargetPosHint);
        }

        public void UpdateContinuousSelection()
        {
            if (!_continuousActive)
                return;

            var hand = PlayerController.hand;
            if (hand == null)
                return;

            // The processed set is passed in so the hand can return a target not yet handled in
            // this drag.
            if (
                hand.TryGetNextLaserAttackTarget(
                    _continuousProcessed,
                    out Handle target,
                    out Vector3 lastKnownTargetPos
                )
            )
            {
                ApplyContinuousSelection(target, lastKnownTargetPos);
            }
        }

        private void ApplyContinuousSelection(Handle targetHandle, Vector3 lastKnownTargetPosHint)
        {
            // Null handles and handles already seen in this drag are ignored. HashSet.Add returns
            // false on a duplicate.
            if (targetHandle.isNull || !_continuousProcessed.Add(targetHandle))
                return;

            if (_continuousAdds)
            {
                if (FindTarget(targetHandle) < 0)
                {
                    bool wasBusy = _targets.Count > 0;
                    _targets.Add(
                        new AttackTarget
                        {
                            handle = targetHandle,
                            lastKnownTargetPosHint = lastKnownTargetPosHint,
                        }
                    );

                    if (wasBusy || _hasStartedCommand)
                        CommandAudio.Play(_queueAddAudio);
                    // Each add rebalances immediately, so every command is stopped and restarted
                    // with agents re-split.
                    Rebalance();
                }
                return;
            }

            // Remove mode: only targets actually queued trigger the sound and the rebalance.
            if (RemoveTarget(targetHandle))
            {
                CommandAudio.Play(_queueRemoveAudio);
                Rebalance();
            }
        }

        public void StopContinuousSelection()
        {
            _continuousActive = false;
            _continuousProcessed.Clear();
        }

        /// <summary>
        /// Resets all command state without resuming following. StopAll runs first so active
        /// attacks are stopped through the behavior.
        /// </summary>
        public void ClearForWorldLoad()
        {
            StopAll();
            _hasStartedCommand = false;
            _targets.Clear();
            _sessions.Clear();
        }

        private sealed class AttackTarget
        {
            public Handle handle;
            public Vector3 lastKnownTargetPosHint;
        }
    }

    /// <summary>
    /// Holds a target handle and an optional last-known position until a CommandAgentGroup is
    /// attached. After that, TargetHandle reports the group's target and AgentCount the group's
    /// size.
    /// </summary>
    public sealed class AttackSession
    {
        private readonly Handle _targetHandle;
        private readonly Vector3? _lastKnownTargetPosHint;
        private CommandAgentGroup _group;
        private bool _stopped;

        public AttackSession(Handle targetHandle, Vector3? lastKnownTargetPosHint)
        {
            _targetHandle = targetHandle;
            _lastKnownTargetPosHint = lastKnownTargetPosHint;
        }

        public Vector3? LastKnownTargetPosHint => _lastKnownTargetPosHint;
        public Handle TargetHandle => _group?.TargetHandle ?? _targetHandle;
        public int AgentCount => _group?.AgentCount ?? 0;
        public bool IsStopped => _stopped;
        internal CommandAgentGroup Group => _group;
        public event Action<AttackSession> onStopped;

        /// <summary>
        /// With no group attached, the destination is emptied. Otherwise filling it is left to the
        /// group.
        /// </summary>
        internal void CopyAgentSnapshotTo(List<Handle> destination)
        {
            if (destination == null)
                throw new ArgumentNullException(nameof(destination));

            _group?.CopyAgentSnapshotTo(destination);
            if (_group == null)
                destination.Clear();
        }

        /// <summary>
        /// A group can be attached only once. If the session was already stopped, the group is
        /// disposed at once rather than kept alive.
        /// </summary>
        internal void AttachGroup(CommandAgentGroup group)
        {
            if (_group != null)
                throw new InvalidOperationException("AttackSession already has a command group.");
            _group = group;
            if (_stopped)
                _group.Dispose();
        }

        /// <summary>
        /// Sets the flag without raising onStopped. NotifyStopped sets it and also notifies
        /// subscribers.
        /// </summary>
        internal void MarkStopped()
        {
            _stopped = true;
        }

        /// <summary>
        /// Raises onStopped on every call, even if the session was already stopped.
        /// </summary>
        internal void NotifyStopped()
        {
            _stopped = true;
            onStopped?.Invoke(this);
        }
    }
}
