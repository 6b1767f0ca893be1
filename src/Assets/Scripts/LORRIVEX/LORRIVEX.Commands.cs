/*
 * Runs group move-to-target commands and lets subclasses act when agents arrive. BeginGoTo builds
 * a Command, asks the nav manager for a flood-path request, hooks its arrival event and turns off
 * rigid push on the agents. Tick then hands queued arrivals to subclasses, settles queued
 * completions and failures, and ticks every command still active. Terminal outcomes are never
 * delivered at once: QueueFail and QueueComplete only record them, and the next Tick runs cleanup,
 * drops the command from the active list and raises its event. Arrivals pass through a
 * ConcurrentQueue and are checked again on the tick before subclasses see them.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Unity.Collections;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Rendering;

namespace LORRIVEX
{
    public abstract class LORRIVEXGoToAndAct : LORRIVEXCommand
    {
        /// <summary>
        /// Per-command state; the internal fields are owned by the base class and reset by
        /// OnCommandCleanup.
        /// </summary>
        public class Command
        {
            public Handle[] agentHandles;
            public int minAgents;

            internal FloodPathRequest floodPathRequest;
            internal bool allAgentsReachedNotified;
            internal Action<Handle> onAgentReachedEndHandler;
            internal bool rigidPushDisabled;
            /// <summary>
            /// Set by the first QueueFail or QueueComplete so that each command gets at most one
            /// terminal outcome.
            /// </summary>
            internal bool terminalQueued;

            public event Action<FailReason> onFail;
            public event Action onComplete;

            internal void InvokeFail(FailReason r) => onFail?.Invoke(r);
            internal void InvokeComplete() => onComplete?.Invoke();
        }

        public enum FailReason
        {
            NotEnoughAgents,
            PathfindingFailed,
            NullTarget,
            NullAgents,
            Interrupted,
            CreationFail,
            PathfindingStateFailed
        }

        private readonly List<Command> _activeCommands = new();
        private readonly List<(Command, FailReason)> _pendingFails = new();
        private readonly List<Command> _pendingCompletions = new();
        /// <summary>
        /// Filled by the request's arrival handler and drained only in Tick, where each entry is
        /// checked again.
        /// </summary>
        private readonly ConcurrentQueue<(Command, Handle)> _pendingArrivals = new();

        /// <summary>
        /// Always returns a command, even on early failure; the failure is raised on the next Tick,
        /// so the caller can still subscribe to onFail after this returns.
        /// </summary>
        protected Command BeginGoTo(
            Handle[] agents,
            int minAgents,
            Vector3 targetPos,
            int goalRadius,
            ScreenIcon? screenIcon = ScreenIcon.NAVIGATING,
            FloodPathRequest previousRequest = null)
        {
            var cmd = CreateCommand();
            cmd.agentHandles = agents;
            cmd.minAgents = minAgents;

            // The failed command is never added to _activeCommands, but Tick still cleans it up
            // and raises onFail; e.g. 2 agents with minAgents 3 fails here.
            if (agents == null || agents.Length < minAgents)
            {
                QueueFail(cmd, FailReason.NotEnoughAgents);
                return cmd;
            }

            _activeCommands.Add(cmd);
            // FloorToInt rounds toward negative infinity, so (3.7, 0, -1.2) becomes (3, 0, -2).
            var targetPosInt = Vector3Int.FloorToInt(targetPos);
            cmd.floodPathRequest = World.navManager?.CreateFloodPathRequest(
                targetPosInt,
                goalRadius,
                3,
                flowField =>
                {
                    // Ignores a result that arrives after the command was stopped or settled.
                    if (!_activeCommands.Contains(cmd)) return;
                    if (flowField == null) QueueFail(cmd, FailReason.PathfindingFailed);
                });

            // Covers both a missing nav manager and a null request returned by it.
            if (cmd.floodPathRequest == null)
            {
                QueueFail(cmd, FailReason.CreationFail);
                return cmd;
            }

            TryBindFloodPathRequest(cmd);

            // The icon is set only once the field is applied, and only if the command is still
            // active by then.
            Action onFieldApplied = () =>
            {
                if (screenIcon != null && _activeCommands.Contains(cmd))
                    World.lorrivexUtilities?.SetInstancesScreenIconIndex(agents, screenIcon.Value);
            };

            cmd.floodPathRequest.AssignAgents(agents, previousRequest, onFieldApplied);
            return cmd;
        }

        public bool IsCommandActive(Command cmd)
        {
            return cmd != null && _activeCommands.Contains(cmd);
        }

        /// <summary>
        /// Safe to call repeatedly: the handler is attached only while none is stored, and rigid
        /// push is turned off only once per command.
        /// </summary>
        private void TryBindFloodPathRequest(Command cmd)
        {
            if (cmd == null) return;
            var request = cmd.floodPathRequest;
            if (request == null) return;

            if (cmd.onAgentReachedEndHandler == null)
            {
                cmd.onAgentReachedEndHandler = handle =>
                {
                    if (!_activeCommands.Contains(cmd)) return;
                    _pendingArrivals.Enqueue((cmd, handle));
                };
                request.OnAgentReachedEnd += cmd.onAgentReachedEndHandler;
            }

            // Cleanup turns rigid push back on and clears the flag, keeping the two calls paired.
            if (!cmd.rigidPushDisabled && cmd.agentHandles != null)
            {
                for (int i = 0; i < cmd.agentHandles.Length; i++)
                {
                    if (World.lorrivex != null && World.lorrivex.IsHandleValid(cmd.agentHandles[i]))
                        World.lorrivex.SetInstanceFlag(cmd.agentHandles[i], LORRIVEX.InstanceFlags.RigidPush, false);
                }
                cmd.rigidPushDisabled = true;
            }
        }

        /// <summary>
        /// The returned command is never active; its onFail is raised on the next Tick.
        /// </summary>
        protected Command CreateFailedCommand(FailReason reason)
        {
            var cmd = CreateCommand();
            QueueFail(cmd, reason);
            return cmd;
        }

        /// <summary>
        /// Subclasses can override this to return a derived Command with more state.
        /// </summary>
        protected virtual Command CreateCommand() => new Command();

        protected void QueueFail(Command cmd, FailReason reason)
        {
            // The first terminal call wins; a QueueComplete after a QueueFail on the same command
            // is ignored.
            if (cmd == null || cmd.terminalQueued) return;
            cmd.terminalQueued = true;
            _pendingFails.Add((cmd, reason));
        }

        protected void QueueComplete(Command cmd)
        {
            if (cmd == null || cmd.terminalQueued) return;
            cmd.terminalQueued = true;
            _pendingCompletions.Add(cmd);
        }

        /// <summary>
        /// Calls SetEnd only when the floored cell changes or an end is already pending; moving
        /// from (5.2, 0, 5.9) to (5.8, 0, 5.1) stays in cell (5, 0, 5) and is skipped when nothing
        /// is pending.
        /// </summary>
        protected void UpdatePathEnd(Command cmd, Vector3 worldPos)
        {
            if (cmd.floodPathRequest == null) return;
            Vector3Int targetInt = Vector3Int.FloorToInt(worldPos);
            if (targetInt == cmd.floodPathRequest.end && !cmd.floodPathRequest.HasPendingEnd) return;
            cmd.floodPathRequest.SetEnd(targetInt);
        }

        protected virtual void OnAllAgentsReachedDestination(Command cmd, FloodPathRequest request) { }
        protected virtual void OnAgentReachedDestination(Command cmd, Handle agentHandle) { }

        /// <summary>
        /// Binds a request that was missing, turns a FAILURE request state into a queued failure,
        /// and reports arrival of all agents.
        /// </summary>
        protected virtual void TickCommand(Command cmd)
        {
            if (cmd.floodPathRequest == null)
            {
                TryBindFloodPathRequest(cmd);
                if (cmd.floodPathRequest == null)
                    return;
            }

            if (cmd.floodPathRequest.state == FloodPathRequest.State.FAILURE)
            {
                QueueFail(cmd, FailReason.PathfindingStateFailed);
                return;
            }

            // Fires once per rising edge: the flag clears whenever not all agents are finished, so
            // the callback can fire again if that changes.
            if (cmd.floodPathRequest.allAgentsFinished)
            {
                if (cmd.allAgentsReachedNotified) return;
                cmd.allAgentsReachedNotified = true;
                OnAllAgentsReachedDestination(cmd, cmd.floodPathRequest);
            }
            else
            {
                cmd.allAgentsReachedNotified = false;
            }
        }

        /// <summary>
        /// During shutdown only the fields are reset; world state is left alone and the request is
        /// not disposed.
        /// </summary>
        protected virtual void OnCommandCleanup(Command cmd)
        {
            if (World.isShuttingDown)
            {
                cmd.floodPathRequest = null;
                cmd.allAgentsReachedNotified = false;
                cmd.rigidPushDisabled = false;
                cmd.onAgentReachedEndHandler = null;
                return;
            }

            if (cmd.agentHandles != null)
            {
                World.lorrivexUtilities?.SetInstancesScreenIconIndex(cmd.agentHandles, ScreenIcon.NONE);
                for (int i = 0; i < cmd.agentHandles.Length; i++)
                {
                    if (World.lorrivex != null && World.lorrivex.IsHandleValid(cmd.agentHandles[i]))
                        World.lorrivex.SetInstanceFlag(cmd.agentHandles[i], LORRIVEX.InstanceFlags.RigidPush, true);
                }
            }

            if (cmd.onAgentReachedEndHandler != null && cmd.floodPathRequest != null)
            {
                cmd.floodPathRequest.OnAgentReachedEnd -= cmd.onAgentReachedEndHandler;
                cmd.onAgentReachedEndHandler = null;
            }

            // The handler is removed before Dispose so the disposed request keeps no reference to
            // this command.
            cmd.floodPathRequest?.Dispose();
            cmd.floodPathRequest = null;
            cmd.allAgentsReachedNotified = false;
            cmd.rigidPushDisabled = false;
        }

        /// <summary>
        /// Ends an active command without raising onComplete or onFail, and drops any outcome
        /// already queued for it so none fires later.
        /// </summary>
        public void StopCommand(Command command)
        {
            if (command == null)
                return;

            int index = _activeCommands.IndexOf(command);
            if (index < 0)
                return;

            RemovePendingTerminal(command);
            OnCommandCleanup(command);
            _activeCommands.RemoveAt(index);
        }

        private void RemovePendingTerminal(Command cmd)
        {
            for (int i = _pendingCompletions.Count - 1; i >= 0; i--)
            {
                if (ReferenceEquals(_pendingCompletions[i], cmd))
                    _pendingCompletions.RemoveAt(i);
            }

            for (int i = _pendingFails.Count - 1; i >= 0; i--)
            {
                if (ReferenceEquals(_pendingFails[i].Item1, cmd))
                    _pendingFails.RemoveAt(i);
            }
        }

        /// <summary>
        /// Subscribes to handle deletion so that removed agents can be taken out of active
        /// commands.
        /// </summary>
        public override void OnEnable()
        {
            if (World.lorrivex != null)
                World.lorrivex.onHandleDeleted += OnHandleDeleted;
        }

        public override void OnDisable()
        {
            if (World.lorrivex != null)
                World.lorrivex.onHandleDeleted -= OnHandleDeleted;
        }

        /// <summary>
        /// Order per tick: arrivals, then completions, then failures, then ticking of the commands
        /// still active.
        /// </summary>
        public override void Tick()
        {
            // An arrival is skipped if its command has ended, the handle has already been removed
            // from the command, or the handle is no longer valid.
            while (_pendingArrivals.TryDequeue(out var arrival))
            {
                if (!_activeCommands.Contains(arrival.Item1)) continue;
                if (!CommandContainsAgent(arrival.Item1, arrival.Item2)) continue;
                if (World.lorrivex == null || !World.lorrivex.IsHandleValid(arrival.Item2)) continue;
                OnAgentReachedDestination(arrival.Item1, arrival.Item2);
            }

            if (_pendingCompletions.Count > 0)
            {
                // Works on a copy after clearing, so outcomes queued from inside the event
                // handlers wait for the next Tick.
                var completions = _pendingCompletions.ToArray();
                _pendingCompletions.Clear();
                foreach (var cmd in completions)
                {
                    OnCommandCleanup(cmd);
                    _activeCommands.Remove(cmd);
                    cmd.InvokeComplete();
                }
            }

            if (_pendingFails.Count > 0)
            {
                var fails = _pendingFails.ToArray();
                _pendingFails.Clear();
                foreach (var (command, reason) in fails)
                {
                    OnCommandCleanup(command);
                    _activeCommands.Remove(command);
                    command.InvokeFail(reason);
                }
            }

            for (int i = 0; i < _activeCommands.Count; i++)
                TickCommand(_activeCommands[i]);
        }

        /// <summary>
        /// Rebuilds the agent list of each command holding the deleted handle, dropping any other
        /// invalid handles along the way.
        /// </summary>
        private void OnHandleDeleted(Handle handle, DeletionReason reason)
        {
            // Walks backwards over the active list.
            for (int i = _activeCommands.Count - 1; i >= 0; i--)
            {
                Command cmd = _activeCommands[i];
                if (cmd.agentHandles == null) continue;
                if (!CommandContainsAgent(cmd, handle)) continue;

                var remaining = new List<Handle>(cmd.agentHandles.Length - 1);
                for (int j = 0; j < cmd.agentHandles.Length; j++)
                {
                    Handle candidate = cmd.agentHandles[j];
                    if (candidate == handle) continue;
                    if (World.lorrivex != null && !World.lorrivex.IsHandleValid(candidate)) continue;
                    remaining.Add(candidate);
                }
                cmd.agentHandles = remaining.ToArray();

                // E.g. agents [A, B, C] with minAgents 3: deleting B leaves [A, C], 2 < 3, so
                // NotEnoughAgents is queued.
                if (cmd.agentHandles.Length < cmd.minAgents)
                    QueueFail(cmd, FailReason.NotEnoughAgents);
            }
        }

        /// <summary>
        /// Compares by handle equality; a null command or a null agent array counts as not
        /// containing the handle.
        /// </summary>
        private static bool CommandContainsAgent(Command cmd, Handle handle)
        {
            if (cmd?.agentHandles == null)
                return false;

            for (int i = 0; i < cmd.agentHandles.Length; i++)
            {
                if (cmd.agentHandles[i] == handle)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Cleans up every active command without raising any event, then empties all queues, the
        /// ConcurrentQueue included.
        /// </summary>
        public override void OnDestroy()
        {
            for (int i = 0; i < _activeCommands.Count; i++)
                OnCommandCleanup(_activeCommands[i]);

            _activeCommands.Clear();
            _pendingFails.Clear();
            _pendingCompletions.Clear();
            while (_pendingArrivals.TryDequeue(out _)) { }
        }
    }
}
