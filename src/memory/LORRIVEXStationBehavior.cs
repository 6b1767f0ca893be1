using System;
using UnityEngine;
using static LORRIVEX.NavManager;

namespace LORRIVEX
{
    /// <summary>
    /// Navigates a set of units to a <see cref="LORRIVEXStation"/> and assigns each
    /// unit to a free slot when it arrives.
    /// </summary>
    public class LORRIVEXStationBehavior : LORRIVEXGoToAndAct
    {
        public class StationCommand : Command
        {
            public LORRIVEXStation station;
            internal int nextSlotIdx;
        }

        protected override Command CreateCommand() => new StationCommand();

        /// <summary>
        /// Navigate <paramref name="agents"/> to <paramref name="station"/>.
        /// Each agent is assigned to the next slot on arrival and its
        /// collision flag is cleared by the station.
        /// </summary>
        public StationCommand CommandGoToStation(
            Handle[] agents,
            LORRIVEXStation station)
        {
            if (station == null || station.IsDisposed)
                return (StationCommand)CreateFailedCommand(FailReason.NullTarget);

            var cmd = (StationCommand)BeginGoTo(
                agents,
                1,
                station.Position,
                goalRadius: NavManager.GetMinGoalRadius(agents?.Length ?? 1),
                screenIcon: ScreenIcon.DELIVERING);

            cmd.station = station;
            return cmd;
        }

        public void StopGoToStation(StationCommand command)
        {
            StopCommand(command);
        }

        protected override void TickCommand(Command cmd)
        {
            var c = (StationCommand)cmd;
            if (c.station == null || c.station.IsDisposed)
            {
                QueueFail(cmd, FailReason.NullTarget);
                return;
            }

            // Keep the flow-field destination current as agents move
            UpdatePathEnd(cmd, c.station.Position);

            base.TickCommand(cmd);
        }

        protected override void OnAgentReachedDestination(
            Command cmd,
            Handle agentHandle)
        {
            var c = (StationCommand)cmd;
            if (c.station == null || c.station.IsDisposed)
            {
                QueueFail(cmd, FailReason.NullTarget);
                return;
            }

            // Assign to the next free slot
            while (c.nextSlotIdx < c.station.slots.Count)
            {
                if (c.station.AddInstance(agentHandle, c.nextSlotIdx++))
                {
                    World.lorrivexUtilities?.SetInstancesScreenIconIndex(
                        new[] { agentHandle }, ScreenIcon.NONE);
                    return;
                }
            }
            // All slots taken — agent stays wherever it arrived
        }

        protected override void OnAllAgentsReachedDestination(
            Command cmd, FloodPathRequest request)
        {
            QueueComplete(cmd);
        }
    }
}
