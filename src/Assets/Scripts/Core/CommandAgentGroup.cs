/*
 * Holds one command's claim on a set of creature handles, plus the command's target. Create takes
 * the ownership service from World, acquires a token (empty or with the given agents) and
 * subscribes to the service's deletion event; if asked, it also creates a ghost instance as the
 * target. onReady fires once, after the ghost exists and, when deferred, after the first agents
 * arrive. AddAgents, RemoveAgents and TransferAllAgentsTo pass filtered handles to the service.
 * Dispose releases the token, deletes an owned ghost and fires onStopped; it runs when called, on
 * failed setup, or when deletions empty the group.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace LORRIVEX
{
    /// <summary>
    /// A set of LORRIVEX held by one command through a CommandOwnershipToken, with the command's target
    /// (a given handle or a ghost instance the group creates). Hands deletions of its agents and its stop on.
    /// </summary>
    public sealed class CommandAgentGroup
    {
        public sealed class Options
        {
            public CommandOwnershipKind ownershipKind;
            public Handle[] agentHandles;
            /// <summary>
            /// Ignored when createGhostTarget is set, because the created ghost replaces it as the
            /// target.
            /// </summary>
            public Handle targetHandle = Handle.Null;
            public bool createGhostTarget;
            public Matrix4x4 ghostMatrix = Matrix4x4.identity;
            // Wait with onReady until agents are added or transferred in.
            public bool deferReadyUntilAgents;
            public Action<CommandAgentGroup> onReady;
            public Action onStopped;
        }

        private CommandOwnershipService _service;
        private CommandOwnershipToken _token;
        private Handle _targetHandle = Handle.Null;
        private bool _ownsGhost;
        private bool _ghostPending;
        private bool _deferred;
        private bool _ready;
        private bool _stopped;
        private Action<CommandAgentGroup> _onReady;
        private Action _onStopped;

        public CommandOwnershipToken Ownership => _token;
        public Handle TargetHandle => _targetHandle;
        public int AgentCount => _token != null && _token.IsActive ? _token.AgentCount : 0;

        /// <summary>
        /// Always returns a group, even on failure. A failed one is already stopped and has called
        /// onStopped, so adding, removing, transferring and ChangeTarget give empty results or
        /// false. onReady may run before Create returns.
        /// </summary>
        public static CommandAgentGroup Create(Options options)
        {
            var group = new CommandAgentGroup
            {
                _service = World.commandOwnershipService,
                _onReady = options.onReady,
                _onStopped = options.onStopped,
                _targetHandle = options.targetHandle
            };

            Handle[] agents = options.agentHandles;
            bool acquired = group._service != null && (agents == null || agents.Length == 0
                ? group._service.TryAcquireEmpty(options.ownershipKind, out group._token)
                : group._service.TryAcquire(options.ownershipKind, agents, out group._token));
            if (!acquired)
            {
                group.Dispose();
                return group;
            }

            group._service.onOwnedHandlesDeleted += group.OnOwnedHandlesDeleted;

            group._deferred = options.deferReadyUntilAgents;
            if (options.createGhostTarget)
            {
                // The ghost is inserted later; the group is ready once it exists.
                LORRIVEX lorrivex = World.lorrivex;
                if (lorrivex == null || lorrivex.ghostTemplateIndex < 0)
                {
                    group.Dispose();
                    return group;
                }

                group._ownsGhost = true;
                // Set before CreateInstance so that a callback that runs at once clears it; until
                // the callback runs, TryBecomeReady waits.
                group._ghostPending = true;
                group._targetHandle = lorrivex.CreateInstance(options.ghostMatrix, lorrivex.ghostTemplateIndex, _ =>
                {
                    group._ghostPending = false;
                    group.TryBecomeReady();
                });
            }

            // The group is ready now unless the ghost or deferred agents are still awaited; later
            // calls from the ghost callback, AddAgents or a transfer try again.
            group.TryBecomeReady();
            return group;
        }

        private void TryBecomeReady()
        {
            // _ready makes onReady fire at most once, and a stopped group never becomes ready.
            if (_ready || _stopped || _ghostPending || (_deferred && AgentCount == 0))
            {
                return;
            }

            _ready = true;
            _onReady?.Invoke(this);
        }

        public Handle[] AddAgents(Handle[] handles)
        {
            // Keeps only valid handles this group does not own yet, each once; an empty array
            // means nothing was passed on or TryAdd refused.
            Handle[] added = Filter(handles, false);
            if (added.Length == 0 || !_service.TryAdd(_token, added))
            {
                return Array.Empty<Handle>();
            }

            TryBecomeReady();
            return added;
        }

        public Handle[] RemoveAgents(Handle[] handles)
        {
            // Keeps only handles this group owns, each once; the result is empty when none match
            // or TryRemove refuses.
            Handle[] removed = Filter(handles, true);
            if (removed.Length == 0 || !_service.TryRemove(_token, removed))
            {
                return Array.Empty<Handle>();
            }

            return removed;
        }

        public bool TransferAllAgentsTo(CommandAgentGroup destination)
        {
            if (_stopped || destination == null || destination._stopped ||
                !_service.TryTransferAll(_token, destination._token))
            {
                return false;
            }

            // A destination that waits for agents (deferReadyUntilAgents) can become ready now.
            destination.TryBecomeReady();
            return true;
        }

        public bool ChangeTarget(Matrix4x4 matrix)
        {
            if (_stopped)
            {
                return false;
            }

            // A group with a given target handle moves nothing and reports success; only an owned
            // ghost is moved.
            return !_ownsGhost || (World.lorrivex != null &&
                World.lorrivex.SetInstanceMatrix(_targetHandle, matrix, false, false, false));
        }

        public Handle[] GetAgentSnapshot()
        {
            // Builds a new array on each call from the token's stable indices, so the caller may
            // keep it while the group changes.
            if (AgentCount == 0)
            {
                return Array.Empty<Handle>();
            }

            IReadOnlyList<ushort> indices = _token.StableIndices;
            var agents = new Handle[indices.Count];
            for (int i = 0; i < agents.Length; i++)
            {
                agents[i] = new Handle { stableIndex = indices[i] };
            }

            return agents;
        }

        public void CopyAgentSnapshotTo(List<Handle> destination)
        {
            // destination is cleared and then filled, so it must not be null.
            destination.Clear();
            destination.AddRange(GetAgentSnapshot());
        }

        public void SetScreenIcon(ScreenIcon icon)
        {
            // Skipped silently when World.lorrivexUtilities is null.
            World.lorrivexUtilities?.SetInstancesScreenIconIndex(GetAgentSnapshot(), icon);
        }

        /// <summary>Releases the agents and the ghost target, then reports the stop once.</summary>
        public void Dispose()
        {
            if (_stopped)
            {
                return;
            }

            _stopped = true;
            // Unsubscribing before the release stops the service's event from reaching this group;
            // _service is null when World had no service at creation.
            if (_service != null)
            {
                _service.onOwnedHandlesDeleted -= OnOwnedHandlesDeleted;
                if (_token != null)
                {
                    _service.TryRelease(_token);
                }
            }

            // The ghost is left in place while the world shuts down.
            if (_ownsGhost && !World.isShuttingDown)
            {
                World.lorrivex?.DeleteInstance(_targetHandle);
            }

            _onStopped?.Invoke();
        }

        private void OnOwnedHandlesDeleted(CommandOwnershipToken owner)
        {
            // Every group on the service hears this event, so only this group's own token counts,
            // and only once all its agents are gone.
            if (ReferenceEquals(owner, _token) && AgentCount == 0)
            {
                Dispose();
            }
        }

        // Handles of the input that this group owns (owned = true) or that are valid and not yet in it.
        private Handle[] Filter(Handle[] handles, bool owned)
        {
            // This reads as handles == null || (AgentCount == 0 && owned), since an empty group
            // has nothing to remove. Example: with owned false and this group holding 7, input [5,
            // 5, Null, 7] yields [5] if 5 is valid.
            if (_stopped || handles == null || AgentCount == 0 && owned)
            {
                return Array.Empty<Handle>();
            }

            var result = new List<Handle>(handles.Length);
            for (int i = 0; i < handles.Length; i++)
            {
                Handle handle = handles[i];
                if (handle.isNull || result.Contains(handle) ||
                    _token.StableIndicesInternal.Contains(handle.stableIndex) != owned)
                {
                    continue;
                }

                if (owned || (World.lorrivex != null && World.lorrivex.IsHandleValid(handle)))
                {
                    result.Add(handle);
                }
            }

            return result.ToArray();
        }
    }
}
