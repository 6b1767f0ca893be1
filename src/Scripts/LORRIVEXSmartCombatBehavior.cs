/*
 * Steers the agents attacking each enemy target along a shared flow field that follows the
 * target's position as read back from the GPU. Sources attached to a target are collected per
 * target, together with one flood path request whose agents are those sources. Every
 * targetFlowFieldRefresh seconds, a compute kernel copies each tracked target's position out of
 * the instance matrices buffer. An async GPU readback then creates the target's request if it has
 * none, or moves the request's end cell and refreshes it when the target has moved. Only one
 * extraction is in flight at a time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace LORRIVEX
{
    public class LORRIVEXSmartCombatBehavior : LORRIVEXCombatBaseBehavior
    {
        /// <summary>
        /// Per-target state: the agents sent after the target, its flow field request, whether any
        /// flow field has come back, and the last position read for it.
        /// </summary>
        private class EnemyTargetInfo : IDisposable
        {
            public readonly HashSet<Handle> sources = new HashSet<Handle>();
            public FloodPathRequest flowFieldRequest;
            /// <summary>
            /// Set by the request's ready callback. Until it is true, every readback re-issues
            /// SetEnd and RefreshTargets even if the target has not moved.
            /// </summary>
            public bool hasSuccessfulRefresh;
            /// <summary>
            /// Compared with the next readback's position to decide whether the flow field must be
            /// retargeted.
            /// </summary>
            public Vector3? lastTargetPos;

            /// <summary>
            /// Releases only the request. The sources set is left as is, and callers drop the whole
            /// info after disposing it.
            /// </summary>
            public void Dispose()
            {
                flowFieldRequest?.Dispose();
                flowFieldRequest = null;
            }
        }

        private readonly Dictionary<Handle, EnemyTargetInfo> _enemyTargets = new();
        /// <summary>
        /// Stays -1 when Awake finds no shader, and TickPositionExtraction then does nothing.
        /// </summary>
        private int _extractPositionsKernel = -1;
        private ComputeBuffer _targetPhysIndicesBuffer;
        private ComputeBuffer _lastEnemyPositionsBuffer;
        /// <summary>
        /// Set at dispatch and cleared in the readback callback. While it is set, no new dispatch
        /// runs, so the two buffers are neither overwritten nor reallocated under a pending
        /// readback.
        /// </summary>
        private bool _positionReadbackPending;
        /// <summary>
        /// Starts at 0, so the first tick after a target appears dispatches at once.
        /// </summary>
        private float _positionExtractTimer;

        [SerializeField]
        private float targetFlowFieldRefresh = 2f;

        protected override string KernelName => "SmartCombat";
        protected override int CombatStatesBufferID => Constants.smartCombatStatesID;

        protected override void BindExtraShaderData()
        {
            // Binds the last-time-on-ground buffer and the air navigation time limit to the combat
            // kernel, and skips binding entirely while either the shader or the buffer is missing.
            if (combatShader == null || World.lorrivex == null) return;
            var lastTimeOnGround = World.lorrivex.GetLastTimeOnGroundBuffer();
            if (lastTimeOnGround == null) return;
            combatShader.SetBuffer(_combatKernel, Constants.lorrivexLastTimeOnGroundID, lastTimeOnGround);
            combatShader.SetFloat(Constants.maxAirNavTimeID, LORRIVEX.maxAirNavTime);
        }

        protected override void Awake()
        {
            base.Awake();
            if (combatShader != null)
                _extractPositionsKernel = combatShader.FindKernel("ExtractEnemyPositions");
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            foreach (var info in _enemyTargets.Values)
                info.Dispose();
            _enemyTargets.Clear();
            _targetPhysIndicesBuffer?.Release();
            _lastEnemyPositionsBuffer?.Release();
            _targetPhysIndicesBuffer = null;
            _lastEnemyPositionsBuffer = null;
        }

        protected override void Update()
        {
            base.Update();
            TickPositionExtraction();
        }

        protected override void OnSourcesAdded(Handle[] sources, Handle target, Vector3? lastKnownTargetPosHint)
        {
            AddSourcesToTarget(sources, target, lastKnownTargetPosHint);
        }

        private void AddSourcesToTarget(Handle[] sources, Handle target, Vector3? lastKnownTargetPosHint)
        {
            if (sources == null || sources.Length == 0) return;

            // A new target gets an info only when a nav manager exists; otherwise these sources
            // are dropped. Without a position hint, the request is created later by the first
            // readback.
            if (!_enemyTargets.TryGetValue(target, out var info))
            {
                if (World.navManager == null) return;

                info = new EnemyTargetInfo();
                _enemyTargets[target] = info;

                if (lastKnownTargetPosHint != null)
                    CreateFlowFieldRequest(info, lastKnownTargetPosHint.Value);
            }

            for (int i = 0; i < sources.Length; i++)
                info.sources.Add(sources[i]);

            // Assigns just the sources passed in, since earlier ones were assigned when they were
            // added or when the request was created.
            info.flowFieldRequest?.AssignAgents(sources);
        }

        private FloodPathRequest CreateFlowFieldRequest(EnemyTargetInfo info, Vector3 targetPosition)
        {
            // A request disposed elsewhere is cleared so that a fresh one can be created below.
            if (info?.flowFieldRequest != null && info.flowFieldRequest.isDisposed)
                info.flowFieldRequest = null;
            // Returns the still-live request unchanged. Returns null when there is no info or no
            // nav manager.
            if (info == null || info.flowFieldRequest != null || World.navManager == null)
                return info?.flowFieldRequest;

            var targetCell = Vector3Int.FloorToInt(targetPosition);
            info.flowFieldRequest = World.navManager.CreateFloodPathRequest(
                targetCell,
                1,
                3,
                onFlowFieldReady: flowField =>
                {
                    if (flowField != null)
                        info.hasSuccessfulRefresh = true;
                }
            );
            return info.flowFieldRequest;
        }

        protected override void OnSourcesRemovedFromTarget(Handle[] sources, Handle target)
        {
            if (sources == null || sources.Length == 0) return;
            if (!_enemyTargets.TryGetValue(target, out var info)) return;

            for (int i = 0; i < sources.Length; i++)
                info.sources.Remove(sources[i]);

            // Once the last source is gone, the target's request is disposed and its entry is
            // removed, which also stops extraction when no targets remain.
            info.flowFieldRequest?.RemoveFromFlowField(sources);

            if (info.sources.Count == 0)
            {
                info.Dispose();
                _enemyTargets.Remove(target);
            }
        }

        private void TickPositionExtraction()
        {
            if (_enemyTargets.Count == 0 || _positionReadbackPending) return;
            if (combatShader == null || _extractPositionsKernel < 0) return;
            if (World.lorrivex == null) return;

            _positionExtractTimer -= Time.deltaTime;
            // The timer only runs down while targets exist and no readback is pending, then
            // restarts at the full refresh interval.
            if (_positionExtractTimer > 0f) return;
            _positionExtractTimer = targetFlowFieldRefresh;

            DispatchPositionExtraction();
        }

        private void DispatchPositionExtraction()
        {
            var instanceMatricesBuffer = World.lorrivex.GetInstanceMatricesBuffer();
            if (instanceMatricesBuffer == null) return;

            int n = _enemyTargets.Count;
            // Snapshots handles, infos and physical indices, because the readback completes frames
            // later and the dictionary may change in between.
            var targetHandles = new Handle[n];
            var targetInfos = new EnemyTargetInfo[n];
            var physIndices = new uint[n];
            {
                int i = 0;
                foreach (var kv in _enemyTargets)
                {
                    targetHandles[i] = kv.Key;
                    targetInfos[i] = kv.Value;
                    physIndices[i] = World.lorrivex.ResolveHandle(kv.Key);
                    i++;
                }
            }

            // Buffers are reallocated only when the target count changes.
            if (_targetPhysIndicesBuffer == null || _targetPhysIndicesBuffer.count != n)
            {
                _targetPhysIndicesBuffer?.Release();
                _targetPhysIndicesBuffer = new ComputeBuffer(n, sizeof(uint));
            }

            if (_lastEnemyPositionsBuffer == null || _lastEnemyPositionsBuffer.count != n)
            {
                _lastEnemyPositionsBuffer?.Release();
                _lastEnemyPositionsBuffer = new ComputeBuffer(n, sizeof(float) * 3);
            }

            _targetPhysIndicesBuffer.SetData(physIndices);

            combatShader.SetBuffer(_extractPositionsKernel, Constants.lorrivexInstanceMatricesID, instanceMatricesBuffer);
            combatShader.SetBuffer(_extractPositionsKernel, Constants.targetPhysicalIndicesID, _targetPhysIndicesBuffer);
            combatShader.SetBuffer(_extractPositionsKernel, Constants.lastEnemyPositionsID, _lastEnemyPositionsBuffer);
            combatShader.SetInt("_TargetCount", n);

            // Rounds up to whole groups of 64, e.g. 65 targets need 2 groups.
            int dispatchCount = (n + 63) / 64;
            combatShader.Dispatch(_extractPositionsKernel, dispatchCount, 1, 1);

            _positionReadbackPending = true;

            UnityEngine.Rendering.AsyncGPUReadback.Request(_lastEnemyPositionsBuffer, req =>
            {
                if (req.hasError || World.isShuttingDown)
                {
                    _positionReadbackPending = false;
                    return;
                }

                var positions = req.GetData<Vector3>();
                for (int i = 0; i < n; i++)
                {
                    // Skips targets whose handle did not resolve, and targets removed before the
                    // callback ran. The identity check also skips a target that was removed and
                    // re-added, because its new info differs from the snapshot.
                    if (physIndices[i] == Handle.INVALID_INDEX) continue;
                    if (!_enemyTargets.TryGetValue(targetHandles[i], out var info)) continue;
                    if (info != targetInfos[i]) continue;

                    var pos = positions[i];
                    // With no live request, one is created at the read position and all current
                    // sources are assigned to it. The movement check waits for the next readback.
                    if (info.flowFieldRequest == null || info.flowFieldRequest.isDisposed)
                    {
                        var flowFieldRequest = CreateFlowFieldRequest(info, pos);
                        if (flowFieldRequest != null)
                        {
                            info.lastTargetPos = pos;
                            flowFieldRequest.AssignAgents(info.sources.ToArray());
                        }
                        continue;
                    }

                    var previousTargetPos = info.lastTargetPos;
                    info.lastTargetPos = pos;

                    bool needsInitialRefresh = !info.hasSuccessfulRefresh;
                    // Uses the nullable lifted comparison, so a null previous position counts as
                    // moved.
                    bool targetMoved = previousTargetPos != info.lastTargetPos;
                    bool canRefresh = info.flowFieldRequest != null && !info.flowFieldRequest.isDisposed;
                    if ((needsInitialRefresh || targetMoved) && canRefresh)
                    {
                        var targetCell = Vector3Int.FloorToInt(pos);
                        info.flowFieldRequest.SetEnd(targetCell);
                        info.flowFieldRequest.RefreshTargets();
                    }
                }
                _positionReadbackPending = false;
            });
        }
    }
}
