/*
 * Distributes agents claimed from the ownership service across the free slots of the commanded
 * station and of the stations within a radius of the given position, with one session for each
 * station that receives agents. Each session wraps a CommandAgentGroup. When the group is ready,
 * its agents are released from stations, the combat behavior's StopAttacking is called with the
 * group's ownership, and a go-to-station command is issued. A session ends when its group stops or
 * its command fails. EndSession removes a session from the shared list before it stops the command
 * and disposes the group, so a second end of the same session is ignored. Follow is stopped before
 * agents are claimed, and it is restarted when no session starts or when sessions are torn down by
 * a re-command or a failure.
 */
using System.Collections.Generic;
using UnityEngine;

namespace LORRIVEX
{
    /// <summary>
    /// Sends claimed LORRIVEX to the free slots of the stations near a commanded station. Each station
    /// gets one session that holds its agents until StopAll, so that follow does not take them back.
    /// Commanding a station that has a session again stops the sessions.
    /// </summary>
    public sealed class StationCommandController
    {
        private readonly LORRIVEXSmartCombatBehavior _combatBehavior;
        private readonly CommandOwnershipService _ownershipService;
        private readonly LORRIVEXTemplateRanges _agentTemplateRanges;
        private readonly AudioGroup _commandStationAudio;
        private readonly AudioGroup _commandStopAudio;
        private readonly float _maxDistanceFromSource;
        /// <summary>
        /// Active sessions in start order; EndSession is the only place that removes from this
        /// list.
        /// </summary>
        private readonly List<StationSession> _sessions = new();
        /// <summary>
        /// Reused buffer that GetStationsInSphere refills on each command; IsSeatedAtAny reads it
        /// too, so it must still hold this command's stations while candidates are filtered.
        /// </summary>
        private readonly List<LORRIVEXStation> _stationsScratch = new();

        public FollowController Follow { get; set; }
        public int SessionCount => _sessions.Count;

        /// <summary>
        /// command is assigned only in onReady, so it can still be unset when EndSession runs for a
        /// group that stopped before it became ready.
        /// </summary>
        private sealed class StationSession
        {
            public LORRIVEXStation station;
            public CommandAgentGroup group;
            public LORRIVEXStationBehavior.StationCommand command;
        }

        public StationCommandController(
            LORRIVEXSmartCombatBehavior combatBehavior,
            CommandOwnershipService ownershipService,
            LORRIVEXTemplateRanges agentTemplateRanges,
            AudioGroup commandStationAudio,
            AudioGroup commandStopAudio,
            float maxDistanceFromSource)
        {
            _combatBehavior = combatBehavior;
            _ownershipService = ownershipService;
            _agentTemplateRanges = agentTemplateRanges;
            _commandStationAudio = commandStationAudio;
            _commandStopAudio = commandStopAudio;
            _maxDistanceFromSource = maxDistanceFromSource;
        }

        public void StartNearbyStationCommands(LORRIVEXStation station, Vector3 position)
        {
            // The station behavior is looked up on every call; a missing command manager,
            // behavior, ownership service or world, or a null or disposed station, makes the call
            // do nothing.
            var behavior = World.lorrivexCommandManager?.GetCommand<LORRIVEXStationBehavior>();
            if (station == null || station.IsDisposed || behavior == null || _ownershipService == null ||
                World.lorrivex == null)
                return;

            // Commanding a station that already has a session acts as a toggle: every session
            // ends, not only that station's, the stop sound plays and follow resumes for the
            // available agents.
            for (int i = 0; i < _sessions.Count; i++)
            {
                if (_sessions[i].station == station)
                {
                    StopAll();
                    CommandAudio.Play(_commandStopAudio);
                    Follow?.StartFollowingAvailableAgents();
                    return;
                }
            }

            // The commanded station is inserted first when the sphere query missed it, so it is
            // the first station to receive agents.
            LORRIVEXStation.GetStationsInSphere(position, _maxDistanceFromSource, _stationsScratch);
            if (!_stationsScratch.Contains(station))
                _stationsScratch.Insert(0, station);

            // Example: two stations with 3 and 1 free slots and 2 agents already seated give
            // freeSlots 4 and seated 2, so 6 candidates are requested.
            int freeSlots = 0;
            int seated = 0;
            for (int i = 0; i < _stationsScratch.Count; i++)
            {
                freeSlots += _stationsScratch[i].AvailableSlotCount;
                seated += _stationsScratch[i].instanceTargets.Count;
            }

            // With no free slot anywhere, the call returns before follow is stopped or any agent
            // is claimed.
            if (freeSlots == 0)
                return;

            // From here on, each path either starts at least one session or restarts follow.
            Follow?.StopAvailableFollowSessions();

            // Ask for extra candidates so that agents already seated here can be skipped.
            Handle[] candidates = _ownershipService.ClaimUnoccupiedAgents(_agentTemplateRanges, freeSlots + seated, position);
            // Candidates already sitting in a slot of one of these stations are dropped, so this
            // list may be shorter than freeSlots.
            var available = new List<Handle>(candidates.Length);
            for (int i = 0; i < candidates.Length; i++)
            {
                if (!IsSeatedAtAny(candidates[i]))
                    available.Add(candidates[i]);
            }

            bool started = false;
            int next = 0;
            // Agents are dealt out in station order, and each station takes up to its free slot
            // count from the next unused candidates. Example: with slots 3 and 1 and 2 available
            // agents, the first station takes both and the loop ends before reaching the second.
            for (int i = 0; i < _stationsScratch.Count && next < available.Count; i++)
            {
                LORRIVEXStation target = _stationsScratch[i];
                int count = Mathf.Min(target.AvailableSlotCount, available.Count - next);
                // A full station gives a count of 0, and a disposed station is skipped without
                // using up any agents.
                if (count <= 0 || target.IsDisposed)
                    continue;

                Handle[] agents = available.GetRange(next, count).ToArray();
                next += count;
                started |= StartSession(behavior, target, agents);
            }

            if (started)
                CommandAudio.Play(_commandStationAudio);
            else
                Follow?.StartFollowingAvailableAgents();
        }

        /// <summary>
        /// Only the stations of the current command, held in _stationsScratch, are checked.
        /// </summary>
        private bool IsSeatedAtAny(Handle handle)
        {
            for (int i = 0; i < _stationsScratch.Count; i++)
            {
                if (_stationsScratch[i].TryGetSlotIndex(handle, out _))
                    return true;
            }

            return false;
        }

        private bool StartSession(LORRIVEXStationBehavior behavior, LORRIVEXStation station, Handle[] agents)
        {
            // The session is registered before its group is created. If onStopped runs during
            // Create, EndSession finds and removes the session, and the Contains check below then
            // reports false.
            var session = new StationSession { station = station };
            _sessions.Add(session);
            session.group = CommandAgentGroup.Create(new CommandAgentGroup.Options
            {
                ownershipKind = CommandOwnershipKind.Station,
                agentHandles = agents,
                onReady = readyGroup =>
                {
                    // The agents are taken from the group's snapshot at ready time, not from the
                    // handles passed in.
                    Handle[] readyAgents = readyGroup.GetAgentSnapshot();
                    CommandOwnershipService.ReleaseAgentsFromStations(readyAgents);
                    _combatBehavior?.StopAttacking(readyGroup.Ownership);
                    session.command = behavior.CommandGoToStation(readyAgents, station);
                    session.command.onFail += _ => OnSessionFailed(session);
                },
                onStopped = () => EndSession(session)
            });

            return _sessions.Contains(session);
        }

        /// <summary>
        /// A failure that arrives after the session has already ended is ignored; otherwise the
        /// session ends and follow resumes.
        /// </summary>
        private void OnSessionFailed(StationSession session)
        {
            if (!_sessions.Contains(session))
                return;

            EndSession(session);
            Follow?.StartFollowingAvailableAgents();
        }

        private void EndSession(StationSession session)
        {
            // Removing first makes later calls for the same session, whether from onStopped or
            // onFail, return here.
            if (!_sessions.Remove(session))
                return;

            World.lorrivexCommandManager?.GetCommand<LORRIVEXStationBehavior>()?.StopGoToStation(session.command);
            session.group?.Dispose();
        }

        public void StopAll()
        {
            // The list is copied because EndSession removes entries from _sessions during the
            // loop.
            StationSession[] sessions = _sessions.ToArray();
            for (int i = 0; i < sessions.Length; i++)
                EndSession(sessions[i]);
        }

        /// <summary>
        /// A world load ends every session without playing a sound or restarting follow.
        /// </summary>
        public void ClearForWorldLoad() => StopAll();
    }
}
