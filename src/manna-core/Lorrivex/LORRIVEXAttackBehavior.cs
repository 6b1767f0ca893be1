/*
 * Turns attack orders for groups of agents into AttackCommand handles backed by sessions from the
 * smart combat behavior. CommandAttack registers a command and starts a session whose ready
 * callback marks combat as started and sets screen icons. The session's stopped callback tears the
 * command down. Target icons are reference-counted per target handle, so a target keeps its
 * attacking icon until the last command on it stops. StopCommand runs at most once per command and
 * raises onStopped. Disabling or destroying the behaviour stops every active command.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace LORRIVEX
{
    public sealed class LORRIVEXAttackBehavior : LORRIVEXCommand
    {
        /// <summary>
        /// A caller-facing handle. It is returned even when the attack is rejected, in which case
        /// it is never active and onStopped never fires.
        /// </summary>
        public sealed class AttackCommand
        {
            public event Action onStopped;
            internal AttackSession session;
            internal bool combatStarted;
            /// <summary>
            /// Set on the first StopCommand so that repeated stops, from callbacks or
            /// StopAllCommands, do nothing.
            /// </summary>
            internal bool cleaned;
            /// <summary>
            /// Stays empty until the ready callback supplies the agents. It is used to clear their
            /// icons when the command stops.
            /// </summary>
            internal Handle[] freedAgentHandles = Array.Empty<Handle>();

            /// <summary>
            /// Reads through the session, so it is Handle.Null until a session is assigned.
            /// </summary>
            public Handle targetHandle => session == null ? Handle.Null : session.TargetHandle;
            public Vector3? lastKnownTargetPosHint => session?.LastKnownTargetPosHint;
            internal Handle[] FreedAgentHandles => freedAgentHandles;

            internal void InvokeStopped()
            {
                onStopped?.Invoke();
            }
        }

        private readonly LORRIVEXSmartCombatBehavior _combatBehavior;
        private readonly List<AttackCommand> _activeCommands = new();
        private readonly Dictionary<Handle, int> _targetAttackCounts = new();

        public LORRIVEXAttackBehavior(LORRIVEXSmartCombatBehavior combatBehavior)
        {
            _combatBehavior = combatBehavior;
        }

        public bool IsCommandActive(AttackCommand command)
        {
            return command != null && _activeCommands.Contains(command);
        }

        public AttackCommand CommandAttack(
            Handle[] agents,
            Handle targetHandle,
            Vector3? lastKnownTargetPosHint = default)
        {
            // Rejected input returns an unregistered command without contacting the combat
            // behaviour.
            var command = new AttackCommand();
            if (_combatBehavior == null || World.lorrivex == null || !World.lorrivex.IsHandleValid(targetHandle) ||
                agents == null || agents.Length == 0)
            {
                return command;
            }

            // The command is added before calling Attack because OnReady ignores inactive
            // commands. A ready callback fired during Attack must find the command already
            // registered.
            _activeCommands.Add(command);

            var session = _combatBehavior.Attack(
                agents,
                targetHandle,
                lastKnownTargetPosHint,
                (createdSession, readyAgents) =>
                {
                    command.session = createdSession;
                    OnReady(command, createdSession, readyAgents);
                },
                stoppedSession =>
                {
                    // stopCombat is false because the combat side has already stopped this
                    // session.
                    command.session = stoppedSession;
                    StopCommand(command, false);
                },
                CommandOwnershipKind.Attack);

            if (session == null)
            {
                // No session means combat never started, so this only unregisters the command and
                // raises onStopped.
                StopCommand(command, false);
                return command;
            }

            command.session = session;
            return command;
        }

        public void StopAllAttacks()
        {
            StopAllCommands();
        }

        public override void OnDisable()
        {
            StopAllCommands();
        }

        public override void OnDestroy()
        {
            StopAllCommands();
        }

        private void OnReady(AttackCommand command, AttackSession session, Handle[] readyAgents)
        {
            // Drops stale or empty ready callbacks, for example one that arrives after the command
            // was stopped or for a session other than the command's current one.
            if (!IsCommandActive(command) || command.session != session || readyAgents == null ||
                readyAgents.Length == 0)
            {
                return;
            }

            command.combatStarted = true;
            // The ready agents, not the originally requested agents, are the ones later reset to
            // ScreenIcon.NONE.
            command.freedAgentHandles = readyAgents;
            World.lorrivexUtilities?.SetInstancesScreenIconIndex(readyAgents, ScreenIcon.ATTACKING);
            AddTargetAttackIcon(command.targetHandle);
        }

        /// <summary>
        /// External stops default to also ending the combat session. Callbacks coming from the
        /// session pass false.
        /// </summary>
        private void StopCommand(AttackCommand command, bool stopCombat = true)
        {
            if (command == null || command.cleaned)
            {
                return;
            }

            command.cleaned = true;
            _activeCommands.Remove(command);

            // Icons and the target count were only added once combat started, so undoing them is
            // skipped otherwise to keep the counts balanced.
            if (command.combatStarted)
            {
                if (stopCombat && _combatBehavior != null && command.session != null)
                {
                    _combatBehavior.StopAttackSession(command.session);
                }

                World.lorrivexUtilities?.SetInstancesScreenIconIndex(command.freedAgentHandles, ScreenIcon.NONE);
                RemoveTargetAttackIcon(command.targetHandle);
            }

            command.InvokeStopped();
        }

        private void StopAllCommands()
        {
            // Iterates a snapshot because StopCommand removes entries from _activeCommands and
            // raises onStopped during the loop.
            var commands = _activeCommands.ToArray();
            for (var i = 0; i < commands.Length; i++)
            {
                StopCommand(commands[i]);
            }

            _activeCommands.Clear();
            // The stops above already decrement the counts. Clearing here guarantees a fresh start
            // regardless.
            _targetAttackCounts.Clear();
        }

        /// <summary>
        /// For example, a second command on the same target raises its count to 2 without touching
        /// the icon. Only the first command sets ATTACKING.
        /// </summary>
        private void AddTargetAttackIcon(Handle targetHandle)
        {
            if (_targetAttackCounts.TryGetValue(targetHandle, out var count))
            {
                _targetAttackCounts[targetHandle] = count + 1;
                return;
            }

            _targetAttackCounts[targetHandle] = 1;
            World.lorrivexUtilities?.SetInstancesScreenIconIndex(new[] { targetHandle }, ScreenIcon.ATTACKING);
        }

        private void RemoveTargetAttackIcon(Handle targetHandle)
        {
            if (!_targetAttackCounts.TryGetValue(targetHandle, out var count))
            {
                return;
            }

            // With count 2, one stop leaves 1 and keeps the icon. The stop that would reach 0
            // removes the entry and clears the icon.
            if (count > 1)
            {
                _targetAttackCounts[targetHandle] = count - 1;
                return;
            }

            _targetAttackCounts.Remove(targetHandle);
            World.lorrivexUtilities?.SetInstancesScreenIconIndex(new[] { targetHandle }, ScreenIcon.NONE);
        }
    }
}
