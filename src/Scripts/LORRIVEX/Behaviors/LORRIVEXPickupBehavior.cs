/*
 * Runs pickup commands. BeginGoTo walks the agents toward the rigid, and TickCommand moves the
 * path end to wherever the rigid is now. When every agent has arrived, the rigid is marked carried
 * and the agents are built into a bunch. After that, each average the bunch reports moves and
 * turns the rigid, and a break of the bunch fails the command. _pickups holds the active commands
 * so that CancelExistingPickupCommand can find them by rigid. Cleanup disposes the bunch and
 * releases the rigid.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace LORRIVEX
{
    /// <summary>
    /// Flow-field behavior that sends a group of agents to a rigid and, once all agents reached it,
    /// has them carry it: the agents are tied into a bunch of the rigid's command shape and the rigid
    /// follows the bunch's average position. The command stays active while carrying; a dropoff
    /// command takes the agents on and stops the pickup when it completes.
    /// </summary>
    public class LORRIVEXPickupBehavior : LORRIVEXGoToAndAct
    {
        public enum CommandShape
        {
            None,
            SINGLE,
            TWO,
            THREE,
            TWO_BY_TWO,
            TWO_BY_THREE
        }

        public class PickupCommand : Command
        {
            public bool isCarrying;
            public ScreenIcon pickedUpScreenIcon;
            public event Action onCarryStarted;

            internal CommandShape shape;
            internal RigidTransform rigid;
            internal float carryOffset;
            internal LORRIVEXBunch bunch;

            internal void InvokeCarryStarted() => onCarryStarted?.Invoke();
        }

        private readonly float _positionLerpSpeed;
        private readonly float _breakIgnoreStartupTime;
        private readonly List<PickupCommand> _pickups = new();

        public LORRIVEXPickupBehavior(float positionLerpSpeed, float breakIgnoreStartupTime)
        {
            _positionLerpSpeed = positionLerpSpeed;
            _breakIgnoreStartupTime = breakIgnoreStartupTime;
        }

        protected override Command CreateCommand() => new PickupCommand();

        /// <summary>
        /// Unknown values and None need 0 agents.
        /// </summary>
        public static int RequiredAgents(CommandShape shape) => shape switch
        {
            CommandShape.SINGLE => 1,
            CommandShape.TWO => 2,
            CommandShape.THREE => 3,
            CommandShape.TWO_BY_TWO => 4,
            CommandShape.TWO_BY_THREE => 6,
            _ => 0
        };

        public PickupCommand CommandPickup(
            Handle[] agents,
            CommandShape shape,
            RigidTransform rigid,
            float carryOffset,
            ScreenIcon pickedUpScreenIcon)
        {
            // A null rigid, a rigid that is already carried, or the None shape fails at once with
            // NullTarget, before any agent is sent.
            if (rigid == null || rigid.IsCarried || shape == CommandShape.None)
                return (PickupCommand)CreateFailedCommand(FailReason.NullTarget);

            var cmd = (PickupCommand)BeginGoTo(
                agents,
                RequiredAgents(shape),
                rigid.position,
                NavManager.GetMinGoalRadius(agents?.Length ?? 1));
            cmd.shape = shape;
            cmd.rigid = rigid;
            cmd.carryOffset = carryOffset;
            cmd.pickedUpScreenIcon = pickedUpScreenIcon;
            // Pruning inactive commands here keeps the list from growing. A command that already
            // failed inside BeginGoTo is never added.
            _pickups.RemoveAll(p => !IsCommandActive(p));
            if (IsCommandActive(cmd))
                _pickups.Add(cmd);
            return cmd;
        }

        /// <summary>Ends the active pickup of <paramref name="rigid"/>, if any; its owner is told by onFail.</summary>
        public bool CancelExistingPickupCommand(RigidTransform rigid)
        {
            bool cancelled = false;
            foreach (PickupCommand cmd in _pickups)
            {
                // terminalQueued skips commands that are already ending. A repeated cancel of the
                // same rigid therefore queues no second fail and returns false unless another
                // command matches.
                if (cmd.rigid == rigid && IsCommandActive(cmd) && !cmd.terminalQueued)
                {
                    QueueFail(cmd, FailReason.Interrupted);
                    cancelled = true;
                }
            }

            return cancelled;
        }

        public void StopPickup(PickupCommand command)
        {
            StopCommand(command);
        }

        protected override void TickCommand(Command cmd)
        {
            var pickup = (PickupCommand)cmd;
            if (pickup.rigid == null)
            {
                QueueFail(cmd, FailReason.NullTarget);
                return;
            }

            // While carrying, the bunch drives the rigid, so the path is not updated and the base
            // tick is skipped.
            if (pickup.isCarrying)
                return;

            // Someone else (the player's hand) took the rigid.
            if (pickup.rigid.IsCarried)
            {
                QueueFail(cmd, FailReason.Interrupted);
                return;
            }

            // The rigid can move while the agents walk, so the path end follows it on every tick
            // before the base tick runs.
            UpdatePathEnd(cmd, pickup.rigid.position);
            base.TickCommand(cmd);
        }

        protected override void OnAllAgentsReachedDestination(Command cmd, FloodPathRequest request)
        {
            var pickup = (PickupCommand)cmd;
            // Ignores a repeated arrival, and a rigid that has been destroyed or taken by someone
            // else.
            if (pickup.isCarrying || pickup.rigid == null || pickup.rigid.IsCarried)
                return;

            pickup.isCarrying = true;
            pickup.rigid.SetCarriedState(true);
            // With no buncher, or a null bunch, the command still counts as carrying, but nothing
            // moves the rigid.
            pickup.bunch = World.lorrivexBuncher?.BuildBunch(pickup.agentHandles, pickup.shape, _breakIgnoreStartupTime);
            if (pickup.bunch != null)
            {
                // Each reported average moves the rigid. A break fails the command with
                // Interrupted, and that failure leads to cleanup.
                pickup.bunch.onBunchAveragesReceived += (position, direction) => MoveCarried(pickup, position, direction);
                pickup.bunch.onBreak += () => QueueFail(pickup, FailReason.Interrupted);
            }

            World.lorrivexUtilities?.SetInstancesScreenIconIndex(pickup.agentHandles, pickup.pickedUpScreenIcon);
            pickup.InvokeCarryStarted();
        }

        private void MoveCarried(PickupCommand pickup, Vector3 averagePosition, Vector3 averageDirection)
        {
            RigidTransform rigid = pickup.rigid;
            if (rigid == null || !IsCommandActive(pickup))
                return;

            // The lerp fraction scales with frame time and is clamped to 1. With a speed of 10 at
            // 60 fps, t is about 0.167, so the rigid closes about a sixth of the gap each frame.
            float t = Mathf.Clamp01(_positionLerpSpeed * Time.deltaTime);
            rigid.SetPosition(Vector3.Lerp(rigid.position, averagePosition + Vector3.up * pickup.carryOffset, t));

            // Only the horizontal heading turns the rigid, so a vertical or zero direction leaves
            // the rotation as it is.
            Vector3 flat = new Vector3(averageDirection.x, 0f, averageDirection.z);
            if (flat.sqrMagnitude > 1e-6f)
            {
                // CarryRotationOffset is applied in the heading's local frame, after the look
                // rotation.
                Quaternion target = Quaternion.LookRotation(flat.normalized) * Quaternion.Euler(rigid.CarryRotationOffset);
                rigid.SetRotation(Quaternion.Slerp(rigid.rotation, target, t));
            }
        }

        protected override void OnCommandCleanup(Command cmd)
        {
            var pickup = (PickupCommand)cmd;
            pickup.bunch?.Dispose();
            pickup.bunch = null;
            // The carried state is cleared only when this command set it, so a rigid taken by the
            // hand is not released here.
            if (pickup.isCarrying && pickup.rigid != null)
                pickup.rigid.SetCarriedState(false);
            pickup.isCarrying = false;

            base.OnCommandCleanup(cmd);
        }
    }
}
