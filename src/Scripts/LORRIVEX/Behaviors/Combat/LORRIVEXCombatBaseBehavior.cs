/*
 * Runs GPU-side combat for source agents, each assigned to one target through an AttackSession.
 * Attack puts accepted sources into _activeSlots, wraps them in a CommandAgentGroup and sets
 * _dirty. The group's ready callback hands them to OnSourcesAdded, and its stop callback ends the
 * session. Update rebuilds the GPU buffers when dirty and dispatches the kernel. It then reads
 * back the event count and the events asynchronously, and no further dispatch happens until that
 * chain ends. RemoveTarget events detach sources, Attack events queue animations that the next
 * Update plays, and a relayout remaps the uploaded physical indices.
 */
using System;
using static LORRIVEX.LORRIVEX;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Rendering;

namespace LORRIVEX
{
    /// <summary>
    /// Shared GPU-combat infrastructure for autonomous grounded agents that attack other grounded agents.
    ///
    /// Responsibilities (all shared):
    ///   - one-time kernel lookup
    ///   - generic active-slot management
    ///   - combat state buffer rebuild / CPU cache / relayout remap
    ///   - target-aware attack command API
    ///   - command ownership integration without an attack-only override chain
    ///   - combat event append/readback
    ///   - single remapped physical-index buffer for source rigids
    ///   - attack-animation event buffering (guarded against target switches)
    ///   - attack/eat animation mapping + WANT speech fallback
    ///
    /// Subclasses provide the kernel and state buffer ID and may react to sources being added or
    /// removed and bind extra shader data.
    /// </summary>
    public abstract class LORRIVEXCombatBaseBehavior : MonoBehaviour
    {
        [SerializeField] protected ComputeShader combatShader;
        /// <summary>
        /// The kernel receives this value squared, as combatRadiusSqID.
        /// </summary>
        [SerializeField] protected float combatRadius = 0.5f;
        /// <summary>
        /// Sent to the kernel every dispatch, and also used by RebuildBuffers to seed the cooldown
        /// of newly added sources.
        /// </summary>
        [SerializeField] protected float attackInterval = 1.5f;

        /// <summary>
        /// After each rebuild, entry i of the combat-state and physical-index buffers belongs to
        /// _activeSlots[i]. Removals swap the last entry into the hole, so this order is only
        /// reflected on the GPU after the next rebuild.
        /// </summary>
        protected readonly List<Handle>           _activeSlots      = new();
        /// <summary>
        /// CPU mirror of the combat-state buffer; RebuildBuffers refreshes it from the GPU so
        /// surviving sources keep their cooldowns.
        /// </summary>
        protected          CombatState[]          _combatStatesCPU  = Array.Empty<CombatState>();
        protected          uint[]                 _sourcePhysScratch = Array.Empty<uint>();

        /// <summary>
        /// Set by every change to the slot list or sessions; only RebuildBuffers clears it.
        /// </summary>
        protected bool _dirty;
        /// <summary>
        /// True from dispatch until the async readback chain finishes on every exit path; Update
        /// does nothing else while it is set.
        /// </summary>
        protected bool _readbackPending;
        /// <summary>
        /// Stays -1 when there is no shader or no matching kernel, which blocks every dispatch in
        /// Update.
        /// </summary>
        protected int  _combatKernel = -1;

        // Count buffers are rented from the shared compute-buffer pool on each rebuild; they may still be
        // referenced by in-flight async readbacks, so they are returned to the pool rather than released.
        protected readonly ComputeBufferPool _combatEventCountPool = ComputeBufferPool.GetShared(4);

        /// <summary>
        /// These three are sized to the slot count at the last rebuild and are null when that count
        /// was zero.
        /// </summary>
        protected ComputeBuffer _combatStatesBuffer;
        protected ComputeBuffer _sourcePhysBuffer;
        protected ComputeBuffer _combatEventAppendBuffer;
        private readonly HashSet<AttackSession>             _activeAttackSessions   = new();
        /// <summary>
        /// Each source belongs to at most one session; this map and _activeSlotIndices are updated
        /// together by RegisterAttack and TryDetachSource.
        /// </summary>
        private readonly Dictionary<Handle, AttackSession>  _sourceToAttackSession  = new();
        /// <summary>
        /// Position of each source in _activeSlots, kept in sync by RegisterAttack and
        /// RemoveActiveSlot so removal needs no search.
        /// </summary>
        private readonly Dictionary<Handle, int>            _activeSlotIndices      = new();
        protected ComputeBuffer _combatEventCountBuffer;

        // Attack-animation events that arrive now but must fire one frame later so the transform
        // is already correct before the clip starts.
        // Guarded by the current source→target mapping so a flush can't clobber a newer engagement.
        protected readonly List<PendingAttackAnimation>  _pendingAttackAnimation = new();
        /// <summary>
        /// Target whose animation was last started for each source by the flush; IsAttackEventValid
        /// compares incoming events against it.
        /// </summary>
        private readonly Dictionary<Handle, Handle> _activeAttackAnimationTargets = new();

        // ── Virtuals ──────────────────────────────────────────────────────────
        protected abstract string KernelName { get; }

        /// <summary>
        /// Shader property ID to which the combat-state buffer is bound.
        /// </summary>
        protected abstract int CombatStatesBufferID { get; }

        /// <summary>
        /// Called from the group's onReady with the group's agent snapshot, only while the session
        /// is still live.
        /// </summary>
        protected virtual void OnSourcesAdded(Handle[] sources, Handle target, Vector3? lastKnownTargetPosHint) { }

        /// <summary>
        /// Called once per detach batch with only the sources that were actually detached.
        /// </summary>
        protected virtual void OnSourcesRemovedFromTarget(Handle[] sources, Handle target) { }

        /// <summary>Bind extra SSBOs etc. every dispatch. Default does nothing.</summary>
        protected virtual void BindExtraShaderData() { }

        // ── Lifecycle ─────────────────────────────────────────────────────────
        protected virtual void Awake()
        {
            // The kernel is looked up once; without a shader, _combatKernel stays -1.
            if (combatShader != null)
                _combatKernel = combatShader.FindKernel(KernelName);
        }

        protected virtual void OnEnable()
        {
            // Relayout notifications feed OnRelayout, which remaps the uploaded physical indices.
            if (World.bufferRelayoutUtil != null)
                World.bufferRelayoutUtil.onRelayout += OnRelayout;
        }

        protected virtual void OnDisable()
        {
            if (World.bufferRelayoutUtil != null)
                World.bufferRelayoutUtil.onRelayout -= OnRelayout;

            // Sessions are stopped first, so subclasses and callers get their removal and stop
            // notifications before the slot data is wiped.
            ReleaseAttackSessions();

            _activeSlots.Clear();
            _activeSlotIndices.Clear();

            _pendingAttackAnimation.Clear();
            _activeAttackAnimationTargets.Clear();

            // Forces a rebuild the next time Update gets past its early returns.
            _dirty = true;
        }

        protected virtual void OnDestroy()
        {
            ReleaseAttackSessions();
            // Buffers are released only after the sessions are stopped.
            ReleaseBuffers();
        }

        // ── Update ────────────────────────────────────────────────────────────
        protected virtual void Update()
        {
            // Deferred animation flush happens every frame regardless
            if (_pendingAttackAnimation.Count > 0) { FlushPendingAttackAnimations(); _pendingAttackAnimation.Clear(); }

            // Nothing runs with no sources, no kernel or no world, and nothing runs while a
            // readback is in flight. Returning here also keeps RebuildBuffers, which releases the
            // append buffer, from running while the readback chain may still request it.
            if (_activeSlots.Count == 0) return;
            if (combatShader == null || _combatKernel < 0 || World.lorrivex == null) return;
            if (_readbackPending) return;

            // Sole point that consumes _dirty for all the dirty-gated buffers.
            // Bump _dirty from each OnSourcesAdded / OnSourcesRemovedFromTarget / stop path.
            if (_dirty) RebuildBuffers();

            // Position-only changes don't set _dirty; keep going once buffers are live
            // (e.g. target moves out of range — cached state and _sourcePhysBuffer stay valid).
            if (_combatStatesBuffer == null) return;

            // Reached only with live buffers; each dispatch also starts the readback that sets
            // _readbackPending.
            DispatchCombat();
        }

        // ── Public API ────────────────────────────────────────────────────────
        /// <summary>
        /// Starts an attack against any valid grounded target.
        ///
        /// A source already attacking another target is moved to this attack; a source already
        /// attacking the same target is skipped. Returns null if no source was accepted.
        /// </summary>
        /// <param name="onReady">Invoked after sources are accepted into active GPU combat.</param>
        public virtual AttackSession Attack(
            Handle[] sources,
            Handle target,
            Vector3? lastKnownTargetPosHint = null,
            Action<AttackSession, Handle[]> onReady = null,
            Action<AttackSession> onStopped = null,
            CommandOwnershipKind ownershipKind = CommandOwnershipKind.Attack)
        {
            // An invalid target or an empty source list returns null without creating a session.
            if (World.lorrivex == null || !World.lorrivex.IsHandleValid(target) || sources == null || sources.Length == 0)
                return null;

            AttackSession session = new AttackSession(target, lastKnownTargetPosHint);
            // The session is tracked before the group exists, so the onReady and onStopped
            // callbacks find it in _activeAttackSessions whenever they fire.
            _activeAttackSessions.Add(session);
            if (onStopped != null)
                session.onStopped += onStopped;

            var acceptedSources = new List<Handle>(sources.Length);
            for (int i = 0; i < sources.Length; i++)
            {
                Handle source = sources[i];
                // Invalid source handles are skipped silently.
                if (!World.lorrivex.IsHandleValid(source))
                    continue;

                // RegisterAttack may move the source out of an older session and complete that
                // session if it ends up empty.
                if (RegisterAttack(source, target, session))
                    acceptedSources.Add(source);
            }

            if (acceptedSources.Count == 0)
            {
                // The rejected session was never completed, so its onStopped subscriber is not
                // called.
                _activeAttackSessions.Remove(session);
                return null;
            }

            Handle[] claimedSources = acceptedSources.ToArray();
            // The group gets only the sources this session actually claimed.
            CommandAgentGroup group = CommandAgentGroup.Create(new CommandAgentGroup.Options
            {
                ownershipKind  = ownershipKind,
                agentHandles   = claimedSources,
                targetHandle   = target,
                onReady        = readyGroup =>
                {
                    // Late ready callbacks for a stopped or completed session are ignored.
                    if (session.IsStopped || !_activeAttackSessions.Contains(session))
                        return;

                    Handle[] readyAgents = readyGroup.GetAgentSnapshot();
                    OnSourcesAdded(readyAgents, session.TargetHandle, session.LastKnownTargetPosHint);
                    onReady?.Invoke(session, readyAgents);
                },
                onStopped      = () => OnAttackSessionStopped(session)
            });
            session.AttachGroup(group);
            // If creating or attaching the group already stopped the session, the caller gets
            // null.
            if (session.IsStopped || !_activeAttackSessions.Contains(session))
                return null;
            // Slots were changed in RegisterAttack, so the GPU buffers must be rebuilt.
            _dirty = true;
            return session;
        }

        /// <summary>
        /// Returns true when the source is newly placed in a slot for newSession. A repeat of the
        /// same source in one call is rejected because the session matches, and a source already
        /// attacking this target stays in its old session. Otherwise the source is pulled out of
        /// its old session first. That session's subclass hook gets the old target, the source
        /// leaves the old group, and an emptied old session is completed.
        /// </summary>
        private bool RegisterAttack(Handle source, Handle target, AttackSession newSession)
        {
            if (_sourceToAttackSession.TryGetValue(source, out AttackSession previousSession))
            {
                if (ReferenceEquals(previousSession, newSession))
                    return false;
                if (previousSession.TargetHandle == target)
                    return false;

                InvalidateAttackEvents(source);
                Handle previousTarget = previousSession.TargetHandle;
                if (TryDetachSource(source, previousSession))
                {
                    OnSourcesRemovedFromTarget(new[] { source }, previousTarget);
                    previousSession.Group?.RemoveAgents(new[] { source });
                    if (previousSession.AgentCount == 0)
                        CompleteAttackSession(previousSession);
                }
            }

            // The index is taken before Add, so it equals the position the source is about to
            // occupy.
            _activeSlotIndices[source] = _activeSlots.Count;
            _activeSlots.Add(source);
            _sourceToAttackSession[source] = newSession;
            return true;
        }

        /// <summary>
        /// Stops a physical attack owner's active attacks.
        /// </summary>
        public virtual void StopAttacking(CommandOwnershipToken owner)
        {
            // A null or empty owner does nothing.
            if (owner == null || owner.AgentCount == 0)
                return;

            var groupedSources = new Dictionary<AttackSession, List<Handle>>();
            IReadOnlyList<ushort> indices = owner.StableIndices;
            for (int i = 0; i < indices.Count; i++)
            {
                // Sources are rebuilt from stable indices alone; indices that have no session here
                // are skipped.
                Handle source = new Handle { stableIndex = indices[i] };
                if (!_sourceToAttackSession.TryGetValue(source, out AttackSession session))
                    continue;

                if (!groupedSources.TryGetValue(session, out List<Handle> sources))
                {
                    sources = new List<Handle>();
                    groupedSources.Add(session, sources);
                }
                sources.Add(source);
            }
            // Grouping by session gives each session one subclass callback and one RemoveAgents
            // call.
            StopGroupedSources(groupedSources);
        }

        private void StopGroupedSources(Dictionary<AttackSession, List<Handle>> groupedSources)
        {
            foreach (KeyValuePair<AttackSession, List<Handle>> kvp in groupedSources)
            {
                // removeFromBehavior also removes the sources from the session's group; a session
                // left with no agents is completed.
                DetachSourcesFromSession(kvp.Key, kvp.Value, removeFromBehavior: true);
                if (kvp.Key.AgentCount == 0)
                    CompleteAttackSession(kvp.Key);
            }
        }

        /// <summary>
        /// Detaches every source but leaves them in the group, then completes the session, which
        /// disposes the group.
        /// </summary>
        public void StopAttackSession(AttackSession session)
        {
            if (session == null || !_activeAttackSessions.Contains(session))
                return;
            List<Handle> sources = GetSessionSources(session);
            DetachSourcesFromSession(session, sources, removeFromBehavior: false);
            CompleteAttackSession(session);
        }

        public void StopAttackSessions(CommandOwnershipKind ownershipKind)
        {
            if (_activeAttackSessions.Count == 0) return;
            // The sessions are copied first because StopAttackSession removes entries from the set
            // being enumerated.
            var toStop = new AttackSession[_activeAttackSessions.Count];
            int n = 0;
            foreach (AttackSession session in _activeAttackSessions)
                if (session != null && session.Group?.Ownership?.Kind == ownershipKind)
                    toStop[n++] = session;
            for (int i = 0; i < n; i++)
                StopAttackSession(toStop[i]);
        }

        private List<Handle> GetSessionSources(AttackSession session)
        {
            // A null session yields an empty list.
            var sources = new List<Handle>(session?.AgentCount ?? 0);
            session?.CopyAgentSnapshotTo(sources);
            return sources;
        }

        /// <summary>
        /// Only sources still mapped to this exact session are detached, and the subclass hook is
        /// told about those with a single call. targetOverride lets the group-stop path detach
        /// sources even without a group.
        /// </summary>
        private void DetachSourcesFromSession(AttackSession session,
                                              List<Handle> sources,
                                              bool removeFromBehavior,
                                              Handle? targetOverride = null)
        {
            if (session == null || sources == null || sources.Count == 0)
                return;
            // Without a group and without an explicit target, nothing is detached.
            if (session.Group == null && !targetOverride.HasValue)
                return;

            Handle target = targetOverride ?? session.TargetHandle;
            var detachedSources = new List<Handle>(sources.Count);
            for (int i = 0; i < sources.Count; i++)
            {
                if (TryDetachSource(sources[i], session))
                    detachedSources.Add(sources[i]);
            }

            if (detachedSources.Count == 0)
                return;

            Handle[] detached = detachedSources.ToArray();
            OnSourcesRemovedFromTarget(detached, target);
            if (removeFromBehavior)
                session.Group?.RemoveAgents(detached);
            _dirty = true;
        }

        /// <summary>
        /// True only while the source still attacks target through a session that has a group, and
        /// the last animation flushed for the source was for that same target. Example: after a
        /// source switches from target A to B, RegisterAttack clears its entry, so an event for A
        /// returns false.
        /// </summary>
        public bool IsAttackEventValid(Handle source, Handle target)
        {
            return IsAttackingTarget(source, target) &&
                _activeAttackAnimationTargets.TryGetValue(source, out Handle expectedTarget) &&
                expectedTarget == target;
        }

        private bool IsAttackingTarget(Handle source, Handle target)
        {
            return _sourceToAttackSession.TryGetValue(source, out AttackSession session) &&
                   session.Group != null && session.TargetHandle == target;
        }

        private void OnAttackSessionStopped(AttackSession session)
        {
            if (session == null || !_activeAttackSessions.Contains(session))
                return;
            // Marked stopped first so a later ready callback is ignored; the target is passed
            // explicitly so the detach does not depend on Group.
            session.MarkStopped();
            DetachSourcesFromSession(session, GetSessionSources(session), removeFromBehavior: false, session.TargetHandle);
            CompleteAttackSession(session);
        }

        /// <summary>
        /// With a null expectedSession the source is detached unconditionally; otherwise it must
        /// still belong to that session. Detaching clears its slot, its session mapping and its
        /// pending or active animation state.
        /// </summary>
        private bool TryDetachSource(Handle source, AttackSession expectedSession)
        {
            if (expectedSession != null &&
                (!_sourceToAttackSession.TryGetValue(source, out AttackSession currentSession) ||
                 !ReferenceEquals(currentSession, expectedSession)))
            {
                return false;
            }

            RemoveActiveSlot(source);
            _sourceToAttackSession.Remove(source);
            InvalidateAttackEvents(source);
            return true;
        }

        /// <summary>
        /// Swap-remove. Example: with slots [A, B, C], removing A moves C to index 0, which gives
        /// [C, B], and C's index becomes 0. The order change is why callers set _dirty afterward.
        /// </summary>
        private void RemoveActiveSlot(Handle source)
        {
            if (!_activeSlotIndices.TryGetValue(source, out int index))
                return;

            int lastIndex = _activeSlots.Count - 1;
            Handle moved = _activeSlots[lastIndex];
            if (index != lastIndex)
            {
                _activeSlots[index] = moved;
                _activeSlotIndices[moved] = index;
            }
            _activeSlots.RemoveAt(lastIndex);
            _activeSlotIndices.Remove(source);
        }

        private void CompleteAttackSession(AttackSession session)
        {
            // Repeat calls are harmless because the session leaves the set on the first one.
            if (session == null || !_activeAttackSessions.Contains(session))
                return;

            // Removing the session first means that if disposing the group fires its onStopped
            // callback, OnAttackSessionStopped finds the session gone and returns.
            _activeAttackSessions.Remove(session);
            session.MarkStopped();
            session.Group?.Dispose();
            session.NotifyStopped();
            _dirty = true;
        }

        private void ReleaseAttackSessions()
        {
            var sessions = new AttackSession[_activeAttackSessions.Count];
            // The sessions are copied because StopAttackSession removes entries from the set.
            _activeAttackSessions.CopyTo(sessions, 0);
            for (int i = 0; i < sessions.Length; i++)
                StopAttackSession(sessions[i]);
            _activeAttackSessions.Clear();
            _sourceToAttackSession.Clear();
        }

        // ── Relayout ──────────────────────────────────────────────────────────
        protected virtual void OnRelayout(StructuralDelta delta)
        {
            // Only a reallocation with offsets affects the uploaded indices.
            if (delta == null || !delta.reallocated || delta.indexOffsets == null) return;
            if (_sourcePhysBuffer == null || _activeSlots.Count == 0) return;

            // Source handles are stable — only physical indices shift
            int n = Mathf.Min(_activeSlots.Count, _sourcePhysBuffer.count);
            World.bufferRelayoutUtil?.RemapPhysicalIndices(
                _sourcePhysBuffer, n, delta.oldInstanceCount, delta.indexOffsets);
        }

        // ── Buffer rebuild ────────────────────────────────────────────────────
        protected void RebuildBuffers()
        {
            // Cleared first; this is the only place _dirty is consumed.
            _dirty = false;
            int count = _activeSlots.Count;

            // Snapshot existing cooldown state — keyed by source stableIndex
            if (_combatStatesBuffer != null && _combatStatesCPU.Length > 0)
            {
                // Synchronous read of the kernel's updated cooldowns. It runs only when the CPU
                // array is non-empty, whose length matches the current buffer.
                _combatStatesBuffer.GetData(_combatStatesCPU);
            }
            // Keyed by stable index, so a source keeps its cooldown even when swap-removal moves
            // it to another slot.
            var oldCooldowns = new Dictionary<uint, float>(_combatStatesCPU.Length);
            foreach (CombatState s in _combatStatesCPU)
                oldCooldowns[s.srcStableIndex] = s.lastAttackTime;

            var newStates = new CombatState[count];
            var newPhys   = new uint[count];

            for (int i = 0; i < count; i++)
            {
                Handle h = _activeSlots[i];
                // Masked to 16 bits to match the key stored in CombatState.
                uint stableIdx = h.stableIndex & 0xFFFFu;

                float lastAttack = oldCooldowns.TryGetValue(stableIdx, out float prev)
                    ? prev
                    : Time.time - attackInterval; // fresh entries can attack immediately

                newStates[i] = new CombatState { srcStableIndex = stableIdx, lastAttackTime = lastAttack };
                // Resolved now; later physical shifts are patched on the GPU by OnRelayout.
                newPhys[i]   = World.lorrivex.ResolveHandle(h);
            }

            _combatStatesCPU    = newStates;
            _sourcePhysScratch  = newPhys;

            // Old buffers are released before new ones are made. With a count of zero everything
            // stays null, and Update then stops at its null check.
            ReleaseBuffers();

            if (count > 0)
            {
                // Stride 8 is CombatState's uint plus float.
                _combatStatesBuffer = new ComputeBuffer(count, 8);
                _combatStatesBuffer.SetData(_combatStatesCPU);

                _sourcePhysBuffer = new ComputeBuffer(count, 4);
                _sourcePhysBuffer.SetData(_sourcePhysScratch);

                // The append buffer's capacity equals the slot count.
                _combatEventAppendBuffer = new ComputeBuffer(
                    count,
                    Marshal.SizeOf<CombatEventGPU>(),
                    ComputeBufferType.Append);
                // One-element count buffer taken from the pool; ReleaseBuffers returns it to the
                // pool.
                _combatEventCountBuffer = _combatEventCountPool.Rent(1);
            }
        }

        protected void ReleaseBuffers()
        {
            _combatStatesBuffer?.Release();
            _sourcePhysBuffer?.Release();
            _combatEventAppendBuffer?.Release();
            // Pool buffer — may have outstanding readback requests; never Release() directly.
            _combatEventCountPool.Release(_combatEventCountBuffer);

            _combatStatesBuffer      = null;
            _sourcePhysBuffer        = null;
            _combatEventAppendBuffer = null;
            _combatEventCountBuffer  = null;
        }

        // ── Attack animations ─────────────────────────────────────────────────
        private void FlushPendingAttackAnimations()
        {
            if (World.lorrivex == null || World.lorrivexAnimationManager == null || _pendingAttackAnimation.Count == 0) return;

            var wantsToFight = new List<Handle>();
            var wantsToEat   = new List<Handle>();

            for (int i = 0; i < _pendingAttackAnimation.Count; i++)
            {
                PendingAttackAnimation pending = _pendingAttackAnimation[i];
                if (!IsAttackingTarget(pending.source, pending.target))
                    continue;

                _activeAttackAnimationTargets[pending.source] = pending.target;
                if (pending.animationType == AnimationEnum.ATTACK)
                    wantsToFight.Add(pending.source);
                else if (pending.animationType == AnimationEnum.EAT)
                    wantsToEat.Add(pending.source);
            }

            if (wantsToFight.Count > 0)
                World.lorrivexAnimationManager.PlayAnimations(wantsToFight.ToArray(), AnimationEnum.ATTACK, loops: true);
            if (wantsToEat.Count > 0)
                World.lorrivexAnimationManager.PlayAnimations(wantsToEat.ToArray(), AnimationEnum.EAT, loops: true);
        }

        /// <summary>
        /// Drops every queued animation for the source and its recorded target, so stale events can
        /// no longer pass IsAttackEventValid.
        /// </summary>
        private void InvalidateAttackEvents(Handle source)
        {
            _pendingAttackAnimation.RemoveAll(a => a.source == source);
            _activeAttackAnimationTargets.Remove(source);
        }

        // ── Combat dispatch ───────────────────────────────────────────────────
        private void DispatchCombat()
        {
            ComputeBuffer instanceMatricesBuf = World.lorrivex.GetInstanceMatricesBuffer();
            ComputeBuffer instanceInfosBuf    = World.lorrivex.GetInstanceInfoBuffer();
            ComputeBuffer subAnimBuf          = World.lorrivexAnimationManager?.GetSubAnimationInfosBuffer();

            // The dispatch is skipped for a frame in which any shared world buffer is unavailable.
            if (instanceMatricesBuf == null || instanceInfosBuf == null || subAnimBuf == null) return;

            // The append counter is reset so each dispatch reports only its own events.
            _combatEventAppendBuffer.SetCounterValue(0);

            combatShader.SetBuffer(_combatKernel, CombatStatesBufferID,  _combatStatesBuffer);
            combatShader.SetBuffer(_combatKernel, Constants.lorrivexInstanceMatricesID,    instanceMatricesBuf);
            combatShader.SetBuffer(_combatKernel, Constants.lorrivexInstanceInfoID,        instanceInfosBuf);
            combatShader.SetBuffer(_combatKernel, Constants.lorrivexSubAnimationInfosID,   subAnimBuf);
            combatShader.SetBuffer(_combatKernel, Constants.sourcePhysicalIndicesID,  _sourcePhysBuffer);
            combatShader.SetBuffer(_combatKernel, Constants.combatEventAppendID,       _combatEventAppendBuffer);

            combatShader.SetInt("_AgentCount", _activeSlots.Count);
            combatShader.SetFloat(Constants.combatRadiusSqID, combatRadius * combatRadius);
            combatShader.SetFloat(Constants.attackIntervalID,  attackInterval);
            combatShader.SetFloat(Constants.currentTimeID,     Time.time);
            BindExtraShaderData();

            // Rounds up to 64-thread groups. Example: 65 sources gives (65 + 63) / 64 = 2 groups.
            int threadGroups = (_activeSlots.Count + 63) / 64;
            combatShader.Dispatch(_combatKernel, threadGroups, 1, 1);

            // Copies the append counter into element 0 of the count buffer so it can be read back.
            ComputeBuffer.CopyCount(_combatEventAppendBuffer, _combatEventCountBuffer, 0);

            // Every exit from the callbacks below clears this flag.
            _readbackPending = true;
            AsyncGPUReadback.Request(_combatEventCountBuffer, countReq =>
            {
                if (countReq.hasError || World.isShuttingDown)
                {
                    _readbackPending = false;
                    return;
                }

                int eventCount = (int)countReq.GetData<uint>()[0];
                if (eventCount <= 0)
                {
                    _readbackPending = false;
                    return;
                }

                // Reads the event buffer; only the first eventCount entries are used.
                AsyncGPUReadback.Request(_combatEventAppendBuffer, dataReq =>
                {
                    if (!dataReq.hasError && !World.isShuttingDown && World.lorrivex)
                    {
                        NativeArray<CombatEventGPU> events = dataReq.GetData<CombatEventGPU>();

                        // Remove attackers whose targets are gone before starting attack animations.
                        Dictionary<AttackSession, List<Handle>> stoppedSources = null;
                        for (int i = 0; i < eventCount; i++)
                        {
                            CombatEventGPU evt = events[i];
                            if (evt.eventType != CombatEventType.RemoveTarget)
                                continue;
                            if (!_sourceToAttackSession.TryGetValue(evt.sourceHandle, out AttackSession session))
                                continue;

                            stoppedSources ??= new Dictionary<AttackSession, List<Handle>>();
                            if (!stoppedSources.TryGetValue(session, out List<Handle> sources))
                            {
                                sources = new List<Handle>();
                                stoppedSources.Add(session, sources);
                            }
                            sources.Add(evt.sourceHandle);
                        }
                        if (stoppedSources != null)
                        {
                            foreach (KeyValuePair<AttackSession, List<Handle>> kvp in stoppedSources)
                            {
                                // Same per-session detach-and-complete logic as
                                // StopGroupedSources.
                                DetachSourcesFromSession(kvp.Key, kvp.Value, removeFromBehavior: true);
                                if (kvp.Key.AgentCount == 0)
                                    CompleteAttackSession(kvp.Key);
                            }
                        }

                        for (int i = 0; i < eventCount; i++)
                        {
                            CombatEventGPU evt = events[i];
                            Handle sourceHandle = evt.sourceHandle;
                            Handle targetHandle = evt.targetHandle;
                            CombatEventType type = evt.eventType;
                            if (type == CombatEventType.Attack)
                            {
                                // Events from before a retarget or detach are ignored.
                                if (!IsAttackingTarget(sourceHandle, targetHandle))
                                    continue;

                                // Skip sources without a valid template
                                int sourceTemplateIndex = World.lorrivex.GetTemplateIndexFromHandle(sourceHandle);
                                if (sourceTemplateIndex < 0) continue;

                                // Targets whose faction is at or below ITEM get EAT; all others
                                // get ATTACK.
                                AnimationEnum animEnum = evt.targetFaction <= Faction.ITEM
                                    ? AnimationEnum.EAT
                                    : AnimationEnum.ATTACK;
                                // Queued rather than played; the next Update flushes it.
                                _pendingAttackAnimation.Add(new PendingAttackAnimation
                                {
                                    source        = sourceHandle,
                                    target        = targetHandle,
                                    animationType = animEnum,
                                });
                            }
                            else if (type == CombatEventType.CantReachAbove && UnityEngine.Random.value > 0.5f)
                            {
                                World.lorrivexAnimationManager.PlayAnimations(new[] { sourceHandle }, AnimationEnum.WANT, loops: true);
                                int sourcePhys = World.lorrivex.ResolveHandle(sourceHandle);
                                World.speechManager.PlaySpeech(evt.srcHeadPos, AudioGroupEnum.IDLE, sourcePhys);
                            }
                        }
                    }
                    _readbackPending = false;
                });
            });
        }

        /// <summary>
        /// 8 bytes; the field order must match the stride used in RebuildBuffers.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        protected struct CombatState
        {
            public uint  srcStableIndex; // source 16-bit stable
            public float lastAttackTime;
        }

        /// <summary>
        /// packed holds the source stable index in its low 16 bits and the event type in its high
        /// 16 bits. targetHandleIdx holds the target stable index in its low 16 bits, with 0xFFFF
        /// meaning no target, and the faction in bits 16 to 18. Example: packed 0x00010005 decodes
        /// to source 5 and an Attack event.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        protected struct CombatEventGPU
        {
            public int     packed;          // uint bits through int C# layout
            public uint    targetHandleIdx; // uint
            public UnityEngine.Vector3 srcHeadPos;
            public Handle sourceHandle => new Handle { stableIndex = (ushort)(packed & 0xFFFF) };
            public CombatEventType eventType => (CombatEventType)((packed >> 16) & 0xFFFF);
            public Handle targetHandle
            {
                get
                {
                    ushort target = (ushort)(targetHandleIdx & 0xFFFF);
                    return target == ushort.MaxValue ? Handle.Null : new Handle { stableIndex = target };
                }
            }
            public Faction targetFaction => (Faction)((targetHandleIdx >> 16) & 7);
        }

        /// <summary>
        /// The numeric values are what the high half of packed is cast to.
        /// </summary>
        protected enum CombatEventType
        {
            RemoveTarget = 0,
            Attack       = 1,
            CantReachAbove = 2
        }

        protected struct PendingAttackAnimation
        {
            public Handle source;
            public Handle target;
            public AnimationEnum animationType;
        }
    }
}
