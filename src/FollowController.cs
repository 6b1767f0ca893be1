/*
 * Runs a follow mode in which claimed agents path toward the possessed player, or toward a
 * walkable cell under the cursor, through one shared flood path request. A short press of the
 * follow input toggles following; a long press starts it when no pickup is queued and then
 * retargets from the cursor each frame, with release raising onGoToCommand. Each FollowSession
 * wraps a CommandAgentGroup, and a session with a transferSource adopts that group's agents
 * instead of claiming its own. The onReady and onStopped callbacks, grab and release handlers and
 * StopFollowingAgents keep _followAgentCount in step with session counts. UpdateFollow must be
 * called every frame to drive long-press timing and periodic path refreshes.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

namespace LORRIVEX
{
    public sealed class FollowController
    {
        private readonly AttackCommandController _attack;
        private readonly StationCommandController _station;
        private readonly PickupWorkerScheduler _pickup;
        private readonly ConstructionScheduler _construction;
        private readonly CommandOwnershipService _ownershipService;
        private readonly LORRIVEXTemplateRanges _agentTemplateRanges;
        private readonly AutonomyManager _autonomyManager;
        private readonly float _followPathRefreshTime;
        private readonly float _followCursorMaxDistance;
        private readonly float _followLongPressDuration;
        private readonly AudioGroup _followStartAudioGroup;
        private readonly AudioGroup _followEndAudioGroup;
        private readonly Camera _camera;

        /// <summary>
        /// One request serves every session; StartFollowing reuses it unless it is disposed, and
        /// StopFollowing disposes it and sets it to null.
        /// </summary>
        private FloodPathRequest _followFlowFieldRequest;
        private bool _isFollowing;
        private float _nextFollowPathRefreshTime;
        /// <summary>
        /// Sum of the sessions' agentCount values; RequestFollowFlowField and the cursor retarget
        /// skip work while it is zero or below.
        /// </summary>
        private int _followAgentCount;
        private bool _followPressed;
        private bool _followLongPressTriggered;
        private float _followPressedTime;
        /// <summary>
        /// Set when a long press enables cursor retargeting; the cursor cell is used only when a
        /// walkable hit has also been recorded in _hasFollowCursorTarget.
        /// </summary>
        private bool _followCursorTargetActive;
        private bool _hasFollowCursorTarget;
        private Vector3Int _followCursorTargetCell;
        private Vector3 _followCursorTargetPosition;

        public event Action onFollowingStarted;
        public event Action onQuickFollowingStarted;
        public event Action onFollowingStopped;
        public event Action onGoToCommand;

        private readonly List<FollowSession> _followSessions = new List<FollowSession>();

        /// <summary>
        /// A non-null transferSource marks a session that received its agents from that group;
        /// agentCount is filled in when the group becomes ready.
        /// </summary>
        private sealed class FollowSession
        {
            public CommandAgentGroup group;
            public CommandAgentGroup transferSource;
            public int agentCount;
        }

        public FollowController(
            AttackCommandController attack,
            StationCommandController station,
            PickupWorkerScheduler pickup,
            ConstructionScheduler construction,
            CommandOwnershipService ownershipService,
            LORRIVEXTemplateRanges agentTemplateRanges,
            AutonomyManager autonomyManager,
            float followPathRefreshTime,
            float followCursorMaxDistance,
            float followLongPressDuration,
            AudioGroup followStartAudioGroup,
            AudioGroup followEndAudioGroup,
            Camera camera)
        {
            _attack = attack;
            _station = station;
            _pickup = pickup;
            _construction = construction;
            _ownershipService = ownershipService;
            _agentTemplateRanges = agentTemplateRanges;
            _autonomyManager = autonomyManager;
            _followPathRefreshTime = followPathRefreshTime;
            _followCursorMaxDistance = followCursorMaxDistance;
            _followLongPressDuration = followLongPressDuration;
            _followStartAudioGroup = followStartAudioGroup;
            _followEndAudioGroup = followEndAudioGroup;
            _camera = camera;
        }

        public bool IsFollowing => _isFollowing;
        public FloodPathRequest FollowFlowFieldRequest => _followFlowFieldRequest;
        public bool ShowFollowCursorHud => _followCursorTargetActive && _hasFollowCursorTarget;
        public Vector3 FollowCursorTargetPosition => _followCursorTargetPosition;

        public void OnFollowInputStarted()
        {
            // Unscaled time keeps the long-press timer running while the time scale is zero.
            _followPressed = true;
            _followLongPressTriggered = false;
            _followPressedTime = Time.unscaledTime;
            _followCursorTargetActive = false;
            _hasFollowCursorTarget = false;
        }

        public void OnFollowInputCanceled()
        {
            // A release before the long-press threshold counts as a tap; onQuickFollowingStarted
            // fires only when this tap switched following on, not when it switched it off.
            if (!_followLongPressTriggered)
            {
                var wasFollowing = _isFollowing;
                ToggleFollowing();
                if (!wasFollowing && _isFollowing) onQuickFollowingStarted?.Invoke();
            }
            else if (_followCursorTargetActive && _hasFollowCursorTarget)
            {
                // A long press that found a walkable cursor cell ends in a go-to command instead
                // of a toggle.
                onGoToCommand?.Invoke();
            }

            _followPressed = false;
            _followLongPressTriggered = false;
        }

        public void UpdateFollow()
        {
            // The long press is checked before the refresh so a follow started by it can refresh
            // on the same frame.
            UpdateFollowLongPress();
            if (_isFollowing) RefreshFollowPathIfNeeded();
        }

        private void UpdateFollowLongPress()
        {
            if (!_followPressed) return;

            if (!_followLongPressTriggered)
            {
                // Negative durations are clamped to zero, so with a duration of 0 the long press
                // triggers on the first update after the press.
                if (Time.unscaledTime - _followPressedTime < Mathf.Max(0f, _followLongPressDuration)) return;

                _followLongPressTriggered = true;
                // While pickups are queued, a long press does not start following; the cursor then
                // sets the drop-off target instead.
                if (!_isFollowing && _pickup.QueuedCount == 0)
                    StartFollowing();

                // Allow retargeting only if we are now following or if there's a queued item
                _followCursorTargetActive = _isFollowing || _pickup.QueuedCount > 0;
            }

            if (_followCursorTargetActive)
                UpdateFollowCursorTarget();
        }

        public void ToggleFollowing()
        {
            if (_isFollowing)
                StopFollowing(true);
            else
                StartFollowing();
        }

        public void StartFollowing()
        {
            // Without a possessed player or any of these world services, the call returns with no
            // state changed.
            if (World.playerController == null
                || !World.playerController.IsPossessing
                || World.navManager == null
                || World.lorrivexUtilities == null
                || World.lorrivexSightBehavior == null)
                return;

            // Competing commands are cancelled and carrying workers are prepared before anything
            // is claimed. SuspendFollowing only acts if following was already on, disposing its
            // non-carrying sessions.
            _attack.CancelForExclusiveCommand();
            _autonomyManager?.SetEnableAutonomousSightBehaviors(false);
            _construction.CancelForFollow();
            _pickup.PrepareCarryingWorkersForFollow();
            _station.StopAll();
            LORRIVEXStation.RemoveInstancesFromAllStations();
            SuspendFollowing();
            _pickup.ClearQueuedRigids();

            _isFollowing = true;
            _followCursorTargetActive = false;
            _hasFollowCursorTarget = false;

            if (_followFlowFieldRequest == null || _followFlowFieldRequest.isDisposed)
                _followFlowFieldRequest = World.navManager.CreateFloodPathRequest(Vector3Int.zero, 4, 2);

            // When no request can be created, following and autonomy are restored; the commands
            // cancelled above stay cancelled.
            if (_followFlowFieldRequest == null)
            {
                _isFollowing = false;
                _autonomyManager?.SetEnableAutonomousSightBehaviors(true);
                return;
            }

            onFollowingStarted?.Invoke();

            // Carrying workers get their sessions first, then the remaining unoccupied agents are
            // claimed.
            _pickup.StartFollowSessionsForCarryingWorkers();
            StartFollowingAvailableAgents();

            CommandAudio.Play(_followStartAudioGroup);
        }

        private void AddAgentsToFollowFlowField(Handle[] agents, FloodPathRequest previousRequest = null)
        {
            var request = _followFlowFieldRequest;
            if (request == null || request.isDisposed) return;
            // The captured request is compared with the current one so a completion from a request
            // that was later replaced or cleared does not trigger a path request.
            Action onComplete = () =>
            {
                if (_isFollowing && !World.isShuttingDown && request == _followFlowFieldRequest)
                    RequestFollowFlowField(_followAgentCount);
            };

            request.AssignAgents(agents, previousRequest, onComplete);
        }

        public void SuspendFollowing()
        {
            if (!_isFollowing) return;
            // Carrying sessions survive the suspend; the count is rebuilt from whatever sessions
            // remain listed.
            StopAvailableFollowSessions();
            _followAgentCount = 0;
            for (int i = 0; i < _followSessions.Count; i++) _followAgentCount += _followSessions[i].agentCount;
        }

        public void ResumeFollowingIfIdle()
        {
            // Resumes only when no session exists and no pickup, station session or queued pickup
            // holds agents.
            if (_isFollowing
                && _followSessions.Count == 0
                && !_pickup.HasActivePickup()
                && _station.SessionCount == 0
                && _pickup.QueuedCount == 0)
                StartFollowingAvailableAgents();
        }

        public void StopFollowing(bool playSound)
        {
            // All flags are cleared even when not following, so calling this while idle resets
            // state without sound or event.
            var wasFollowing = _isFollowing;
            _isFollowing = false;
            _followPressed = false;
            _followCursorTargetActive = false;
            _hasFollowCursorTarget = false;
            var snapshot = _followSessions.ToArray();
            for (int i = 0; i < snapshot.Length; i++)
            {
                var group = snapshot[i].group;
                if (group != null)
                {
                    // Sessions whose source still has a pending carry show the CARRYING icon and
                    // hand their agents back to that source before disposal; the rest clear their
                    // icon.
                    bool hasPendingCarry = _pickup.IsFollowingPickupGroup(snapshot[i].transferSource);
                    ScreenIcon icon = hasPendingCarry ? ScreenIcon.CARRYING : ScreenIcon.NONE;
                    group.SetScreenIcon(icon);
                    if (hasPendingCarry && snapshot[i].transferSource != null && group.AgentCount > 0)
                        group.TransferAllAgentsTo(snapshot[i].transferSource);
                }
            }
            StopFollowSessions();
            _followAgentCount = 0;

            _followFlowFieldRequest?.Dispose();
            _followFlowFieldRequest = null;
            _pickup.ResetFollowingPickupFlags();

            _autonomyManager?.SetEnableAutonomousSightBehaviors(true);

            if (wasFollowing && playSound)
                CommandAudio.Play(_followEndAudioGroup);
            if (wasFollowing) onFollowingStopped?.Invoke();
        }

        public void OnLORRIVEXInstanceGrabbed(Handle handle)
        {
            if (handle.isNull) return;

            // Searches sessions from the newest; only the first group that actually held the
            // handle is changed, then the method returns.
            for (int sessionIndex = _followSessions.Count - 1; sessionIndex >= 0; sessionIndex--)
            {
                var session = _followSessions[sessionIndex];
                var group = session.group;
                if (group == null) continue;

                var removedAgents = group.RemoveAgents(new[] { handle });
                if (removedAgents.Length == 0) continue;

                session.agentCount = Mathf.Max(0, session.agentCount - removedAgents.Length);
                _followAgentCount = Mathf.Max(0, _followAgentCount - removedAgents.Length);
                _followFlowFieldRequest?.RemoveFromFlowField(removedAgents);

                // A session emptied by the grab has its group disposed; the path is re-requested
                // only if followers remain elsewhere.
                if (session.agentCount == 0)
                    group.Dispose();

                if (_followAgentCount > 0)
                    RequestFollowFlowField(_followAgentCount);

                return;
            }
        }

        public void OnLORRIVEXInstanceReleased(Handle handle)
        {
            // Only handles for which IsWolfTemplate is true can rejoin on release.
            if (handle.isNull || _autonomyManager == null || !_autonomyManager.IsWolfTemplate(handle)) return;

            if (!_isFollowing || World.isShuttingDown || World.lorrivex == null || _attack.IsBusy || !World.lorrivex.IsHandleValid(handle))
                return;

            // A session whose group is not yet assigned means group creation is still in progress;
            // the released agent is not added then.
            for (int i = 0; i < _followSessions.Count; i++)
                if (_followSessions[i].group == null) return;

            // Prefers adding to an existing session that is not carrying a pickup; if none accepts
            // the handle, a new session is made for it alone.
            for (int sessionIndex = 0; sessionIndex < _followSessions.Count; sessionIndex++)
            {
                var session = _followSessions[sessionIndex];
                if (session.group == null || _pickup.IsFollowingPickupGroup(session.transferSource)) continue;

                var addedAgents = session.group.AddAgents(new[] { handle });
                if (addedAgents.Length == 0) continue;
                session.agentCount += addedAgents.Length;
                _followAgentCount += addedAgents.Length;
                AddAgentsToFollowFlowField(addedAgents);
                RequestFollowFlowField(_followAgentCount);
                return;
            }

            StartFollowingAgents(new[] { handle });
        }

        public void StartFollowingAgents(Handle[] agents, FloodPathRequest previousRequest = null, CommandAgentGroup transferSource = null)
        {
            // A session with a transferSource may be started without agents, since they arrive by
            // transfer.
            if (!_isFollowing || World.playerController == null
                || (transferSource == null && (agents == null || agents.Length == 0)))
                return;

            var session = new FollowSession { transferSource = transferSource };
            _followSessions.Add(session);
            CreateFollowBehavior(session, agents, previousRequest);
        }

        public void AdoptCarryingAgents(CommandAgentGroup transferSource, FloodPathRequest previousRequest)
        {
            if (!_isFollowing || transferSource == null) return;
            StartFollowingAgents(null, previousRequest, transferSource);
            StartFollowingAvailableAgents();
        }

        private void CreateFollowBehavior(FollowSession session, Handle[] agents, FloodPathRequest previousRequest = null)
        {
            var transferSource = session.transferSource;
            // Evaluated once at creation, so the icon choice in onReady uses the carry state at
            // that moment.
            bool carryingPickup = _pickup.IsFollowingPickupGroup(transferSource);
            // When adopting, the group starts empty and defers readiness until the transferred
            // agents arrive.
            session.group = CommandAgentGroup.Create(new CommandAgentGroup.Options
            {
                ownershipKind = CommandOwnershipKind.Follow,
                agentHandles = transferSource != null ? Array.Empty<Handle>() : agents,
                targetHandle = World.playerController.PossessedHandle,
                createGhostTarget = false,
                deferReadyUntilAgents = transferSource != null,
                onReady = readyGroup =>
                {
                    // The callback can run after following stopped or during shutdown; it then
                    // leaves the group untouched.
                    if (!_isFollowing || World.isShuttingDown) return;
                    var readyAgents = readyGroup.GetAgentSnapshot();
                    session.agentCount = readyAgents.Length;
                    _followAgentCount += session.agentCount;
                    CommandOwnershipService.ReleaseAgentsFromStations(readyAgents);
                    // Carrying agents keep their existing icon instead of switching to FOLLOWING.
                    if (!carryingPickup)
                        World.lorrivexUtilities?.SetInstancesScreenIconIndex(readyAgents, ScreenIcon.FOLLOWING);
                    // The previous request is passed on so adopted agents move from their old flow
                    // field into this one.
                    AddAgentsToFollowFlowField(readyAgents, previousRequest);
                },
                onStopped = () =>
                {
                    _followAgentCount -= session.agentCount;
                    _followSessions.Remove(session);
                }
            });
            // If the source cannot hand over its agents, the empty session is discarded at once.
            if (transferSource != null && !transferSource.TransferAllAgentsTo(session.group))
            {
                session.group.Dispose();
                _followSessions.Remove(session);
            }
        }
        private void StopFollowSessions()
        {
            // The list is emptied before disposal, so the loop works only from the copy; callers
            // reset _followAgentCount afterwards.
            var sessions = _followSessions.ToArray();
            _followSessions.Clear();
            for (int i = 0; i < sessions.Length; i++) sessions[i].group?.Dispose();
        }

        public void StopAvailableFollowSessions()
        {
            // Iterates backwards so sessions removed during disposal do not shift the unvisited
            // indices.
            for (int i = _followSessions.Count - 1; i >= 0; i--)
            {
                var session = _followSessions[i];
                if (!_pickup.IsFollowingPickupGroup(session.transferSource)) session.group?.Dispose();
            }
        }

        public void StartFollowingAvailableAgents()
        {
            // At most one non-carrying session is built, and not while pickups hold pending
            // claims, a following pickup lacks a session, or an attack is busy.
            if (!_isFollowing || World.lorrivex == null || _pickup.HasPendingClaims()
                || _pickup.AnyFollowingPickupWithoutSession(HasFollowSession) || _attack.IsBusy
                || HasAvailableFollowSession()) return;

            // The session is listed before claiming; the checks after the claim cover following
            // being stopped or this placeholder session being removed during it.
            var session = new FollowSession();
            _followSessions.Add(session);
            var agents = _ownershipService.ClaimUnoccupiedAgents(_agentTemplateRanges, World.lorrivex.instanceCount);
            if (!_isFollowing || World.isShuttingDown || !_followSessions.Contains(session)) return;
            CreateFollowBehavior(session, agents);
        }

        private bool HasAvailableFollowSession()
        {
            for (int i = 0; i < _followSessions.Count; i++)
                if (!_pickup.IsFollowingPickupGroup(_followSessions[i].transferSource)) return true;
            return false;
        }

        public void StopFollowingAgents(CommandAgentGroup sourceGroup, CommandAgentGroup transferDestination = null)
        {
            if (sourceGroup == null) return;

            for (int i = _followSessions.Count - 1; i >= 0; i--)
            {
                var session = _followSessions[i];
                if (session.transferSource != sourceGroup) continue;
                // A failed transfer returns immediately, leaving this session and any at lower
                // indices unchanged.
                if (transferDestination != null && !session.group.TransferAllAgentsTo(transferDestination)) return;
                _followAgentCount -= session.agentCount;
                session.agentCount = 0;
                session.group.Dispose();
            }
        }

        public bool HasFollowSession(CommandAgentGroup sourceGroup)
        {
            if (sourceGroup == null) return false;
            for (int i = 0; i < _followSessions.Count; i++)
                if (_followSessions[i].transferSource == sourceGroup) return true;
            return false;
        }

        private void RefreshFollowPathIfNeeded()
        {
            if (Time.time < _nextFollowPathRefreshTime || _followFlowFieldRequest == null) return;

            // Scaled Time.time pauses refreshes when the game is paused; an interval of 0 is
            // raised to 0.01 seconds.
            _nextFollowPathRefreshTime = Time.time + Mathf.Max(0.01f, _followPathRefreshTime);
            RequestFollowFlowField(_followAgentCount);
        }

        public void UpdateFollowCursorTarget()
        {
            if (_camera == null || World.navManager == null) return;

            var mouse = Mouse.current;
            // Without a mouse the ray is cast from the screen centre.
            var screenPosition = mouse != null ? mouse.position.ReadValue() : new Vector2(Screen.width * 0.5f, Screen.height * 0.5f);
            var ray = _camera.ScreenPointToRay(screenPosition);
            if (!World.Raycast(ray.origin, ray.direction, _followCursorMaxDistance, out var hit, CPUCollisionMask.DEFAULT)) return;

            // Flooring maps a hit at (3.7, 1.2, -0.4) to cell (3, 1, -1); hits off a walkable
            // surface keep the previous target.
            var cell = Vector3Int.FloorToInt(hit.point);
            if (!World.navManager.IsWalkableSurface(cell)) return;

            var changedTarget = !_hasFollowCursorTarget || cell != _followCursorTargetCell;
            _followCursorTargetCell = cell;
            _followCursorTargetPosition = hit.point;
            _hasFollowCursorTarget = true;

            // With pickups queued, the cursor moves the drop-off target rather than the followers,
            // and only when the cell changes.
            if (_pickup.QueuedCount > 0)
            {
                if (changedTarget)
                    _pickup.SetOrUpdateDropoffTarget(cell, hit.point);
                return;
            }

            if (changedTarget && _followAgentCount > 0) RequestFollowFlowField(_followAgentCount);
        }

        public void RequestFollowFlowField(int followerCount)
        {
            if (_followFlowFieldRequest == null || _followFlowFieldRequest.isDisposed || followerCount <= 0) return;

            // The target is the cursor cell when active, otherwise the translation column of the
            // possessed instance's matrix, falling back to the camera's position when no matrix is
            // returned.
            var playerMatrix = World.lorrivex?.GetInstanceMatrixImmediate(World.playerController.PossessedHandle);
            var target = _followCursorTargetActive && _hasFollowCursorTarget
                ? _followCursorTargetCell
                : Vector3Int.FloorToInt((playerMatrix ?? _camera.transform.localToWorldMatrix).GetColumn(3));

            _followFlowFieldRequest.SetEndRadius(4);
            _followFlowFieldRequest.SetEnd(target);
            _followFlowFieldRequest.RefreshTargets();
        }

        /// <summary>
        /// Tears down following without the end sound before a world load.
        /// </summary>
        public void ClearForWorldLoad() => StopFollowing(false);
    }
}
