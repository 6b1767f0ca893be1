/*
 * Moves the agents of an active pickup command to a requested position and ends the pickup when
 * they arrive. CommandDropoff checks the pickup and starts a go-to for the same agents, reusing
 * the pickup's flood path request when none is given. Each tick fails the command if the pickup is
 * no longer active and refreshes the path end. When every agent arrives the command completes, and
 * cleanup stops the pickup unless StopDropoffAndKeepPickup set keepPickupOnCleanup.
 */
using Unity.Collections;
using Unity.Mathematics;
using UnityEngine;

namespace LORRIVEX
{
    /// <summary>
    /// Flow-field behavior that sends a pickup bunch to a requested dropoff position.
    ///
    /// This behavior does not generate random collect points. Each dropoff command must be
    /// explicitly requested with a target position. The command fails if the pickup command stops.
    /// Once all agents reach the dropoff position the command completes, and the pickup command is
    /// stopped unless the dropoff was stopped with the pickup kept.
    /// </summary>
    public class LORRIVEXDropoffBehavior : LORRIVEXGoToAndAct
    {
        public class DropoffCommand : LORRIVEXGoToAndAct.Command
        {
            public LORRIVEXPickupBehavior.PickupCommand pickupCommand;
            public Vector3 dropoffPosition;

            /// <summary>
            /// Set only by StopDropoffAndKeepPickup; it makes cleanup leave the pickup running.
            /// </summary>
            internal bool keepPickupOnCleanup;
        }

        private readonly LORRIVEXPickupBehavior _pickupBehavior;

        public LORRIVEXDropoffBehavior(LORRIVEXPickupBehavior pickupBehavior)
        {
            _pickupBehavior = pickupBehavior;
        }

        /// <summary>
        /// BeginGoTo builds its command through this override, which is why casting its result to
        /// DropoffCommand holds.
        /// </summary>
        protected override LORRIVEXGoToAndAct.Command CreateCommand()
        {
            return new DropoffCommand();
        }

        public DropoffCommand CommandDropoff(
            LORRIVEXPickupBehavior.PickupCommand pickupCommand,
            Vector3 dropoffPosition,
            int? goalRadius = null,
            FloodPathRequest previousRequest = null)
        {
            // A missing pickup behavior or pickup command, pickup agents or active pickup each
            // returns a command that has already failed.
            if (_pickupBehavior == null || pickupCommand == null)
                return (DropoffCommand)CreateFailedCommand(LORRIVEXGoToAndAct.FailReason.NullTarget);

            if (pickupCommand.agentHandles == null || pickupCommand.agentHandles.Length == 0)
                return (DropoffCommand)CreateFailedCommand(LORRIVEXGoToAndAct.FailReason.NullAgents);

            if (!_pickupBehavior.IsCommandActive(pickupCommand))
                return (DropoffCommand)CreateFailedCommand(LORRIVEXGoToAndAct.FailReason.Interrupted);

            // The goal radius is never below 2; without an explicit request the pickup's flood
            // path request is reused.
            DropoffCommand command = (DropoffCommand)BeginGoTo(
                pickupCommand.agentHandles,
                pickupCommand.agentHandles.Length,
                dropoffPosition,
                Mathf.Max(2, goalRadius ?? NavManager.GetMinGoalRadius(pickupCommand.agentHandles.Length)),
                null,
                previousRequest ?? pickupCommand.floodPathRequest);

            // A command that failed to start is returned without its pickup link, so its cleanup
            // cannot stop the pickup.
            if (!IsCommandActive(command))
                return command;

            command.pickupCommand = pickupCommand;
            command.dropoffPosition = dropoffPosition;
            return command;
        }

        public void StopDropoff(DropoffCommand command)
        {
            StopCommand(command);
        }

        public void StopDropoffAndKeepPickup(DropoffCommand command)
        {
            // Inactive commands are ignored, so the flag is never set on a finished command.
            if (!IsCommandActive(command))
                return;

            command.keepPickupOnCleanup = true;
            StopCommand(command);
        }

        protected override void TickCommand(Command cmd)
        {
            DropoffCommand dropoff = (DropoffCommand)cmd;
            // A pickup that has stopped fails the dropoff before any movement update.
            if (dropoff.pickupCommand == null || !_pickupBehavior.IsCommandActive(dropoff.pickupCommand))
            {
                QueueFail(cmd, LORRIVEXGoToAndAct.FailReason.Interrupted);
                return;
            }

            // Refreshes the path end before the base tick moves agents.
            UpdatePathEnd(cmd, dropoff.dropoffPosition);

            base.TickCommand(cmd);
        }

        protected override void OnAllAgentsReachedDestination(Command cmd, FloodPathRequest request)
        {
            QueueComplete(cmd);
        }

        protected override void OnCommandCleanup(Command cmd)
        {
            base.OnCommandCleanup(cmd);

            DropoffCommand dropoff = (DropoffCommand)cmd;
            // The pickup is stopped only if the flag is unset and the pickup is still active.
            if (!dropoff.keepPickupOnCleanup &&
                dropoff.pickupCommand != null &&
                _pickupBehavior.IsCommandActive(dropoff.pickupCommand))
            {
                _pickupBehavior.StopPickup(dropoff.pickupCommand);
            }
        }
    }
}
