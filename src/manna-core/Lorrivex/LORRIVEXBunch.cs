/*
 * Groups pairs of instance handles into bunches and enforces them as distance constraints on the
 * GPU. Callers create bunches through LORRIVEXBuncher and add pairs to them. A new pair, a
 * disposed bunch or an instance layout change marks the shared state dirty. Each ApplyConstraints
 * call packs the resolvable pairs of every active bunch into one constraint buffer, dispatches a
 * constraint kernel and then a correction kernel over the instance matrices, and reads the
 * per-constraint output back asynchronously. The readback is split per bunch in snapshot order to
 * raise average position and direction events and, when a constraint reports broken, a one-time
 * break event.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using UnityEngine;
using UnityEngine.Rendering;

namespace LORRIVEX
{
    public class LORRIVEXBunch : IDisposable
    {
        /// <summary>
        /// Sequential layout fixes field order and packing, so each GPU element is three ints
        /// followed by three floats, 24 bytes as measured by Marshal.SizeOf in
        /// RebuildSharedBuffers.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct ConstraintData
        {
            public int indexA;
            public int indexB;
            public int indexC; // -1 = no winding
            /// <summary>
            /// Already multiplied by the buncher's constraintRadiusScale when built from a pair.
            /// </summary>
            public float radius;
            public float startedAtTime;
            public float easeInDuration;
        }

        /// <summary>
        /// CPU-side form of a constraint that keeps handles rather than instance indices, so it
        /// stays valid across layout changes and is resolved to ConstraintData on each rebuild.
        /// </summary>
        internal struct ConstraintPair
        {
            public Handle handleA;
            public Handle handleB;
            public Handle windingHandle;
            /// <summary>
            /// False when the pair was added without a winding handle; windingHandle then holds
            /// Handle.Null and is never resolved.
            /// </summary>
            public bool hasWinding;
            public float radius;
            public float startedAtTime;
            public float easeInDuration;
        }

        public event Action<Vector3, Vector3> onBunchAveragesReceived;
        public event Action onBreak;
        /// <summary>
        /// Raised from Dispose; the buncher subscribes here to drop the bunch from its active list.
        /// </summary>
        internal event Action<LORRIVEXBunch> OnDisposed;

        /// <summary>
        /// Read by the buncher's rebuild in list order, and that order fixes each constraint's slot
        /// in the GPU output.
        /// </summary>
        internal readonly List<ConstraintPair> Pairs = new();
        internal bool Dirty = true;       // push Pairs to GPU buffer before next dispatch
        private bool _disposed;
        private bool _interrupted;
        internal int pairsToUseForAvgRadianOffset = -1; // -1 == all pairs, otherwise the count of pairs to use for avg radian offset calculation
        /// <summary>
        /// Set at construction and compared with Time.time by FireOnBreak.
        /// </summary>
        private float _startedAtTime = -1f;
        private float _breakStartupIgnoreTime;

        public LORRIVEXBunch(float breakStartupIgnoreTime)
        {
            _startedAtTime = Time.time;
            _breakStartupIgnoreTime = breakStartupIgnoreTime;
        }

        public void AddPair(Handle a, Handle b, float radius)
        {
            AddPairInternal(a, b, radius, Handle.Null, false);
        }

        public void AddPair(Handle a, Handle b, float radius, Handle windingHandle)
        {
            AddPairInternal(a, b, radius, windingHandle, true);
        }

        /// <summary>
        /// Additions after disposal are ignored. Each pair records the time it was added, so pairs
        /// added later start their own ease-in timing. Setting Dirty makes the next
        /// ApplyConstraints rebuild the shared buffers.
        /// </summary>
        private void AddPairInternal(Handle a, Handle b, float radius, Handle windingHandle, bool hasWinding)
        {
            if (_disposed)
            {
                return;
            }

            Pairs.Add(new ConstraintPair
            {
                handleA = a,
                handleB = b,
                windingHandle = windingHandle,
                hasWinding = hasWinding,
                radius = radius,
                startedAtTime = Time.time,
                easeInDuration = _breakStartupIgnoreTime
            });
            Dirty = true;
        }

        /// <summary>
        /// Repeated calls do nothing. OnDisposed runs first so the buncher removes this bunch and
        /// marks its buffers dirty. Clearing the public events afterwards means a readback already
        /// in flight delivers nothing to old subscribers.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }
            _disposed = true;
            OnDisposed?.Invoke(this);
            OnDisposed = null;

            // prevent this class being used after the bunch's been disposed
            onBunchAveragesReceived = null;
            onBreak = null;
        }

        /// <summary>
        /// Called from the readback callback with the bunch's mean constraint output position and
        /// its derived direction.
        /// </summary>
        internal void FireAverages(Vector3 averagePosition, Vector3 averageDirection)
        {
            onBunchAveragesReceived?.Invoke(averagePosition, averageDirection);
        }

        // This should be saved until all constraints have been successfully calculated
        // for this frame (when the matrix data is unceremoniously stored)
        internal void FireOnBreak()
        {
            // Break fires at most once per bunch: _interrupted latches it, and a disposed bunch
            // never fires.
            if (_disposed || _interrupted)
            {
                return;
            }

            // Breaks reported inside the startup window are dropped without latching, so a later
            // break can still fire. Example: window 0.5 s, created at t=10; a break seen at t=10.3
            // is ignored and one seen at t=10.6 fires.
            if (Time.time - _startedAtTime < _breakStartupIgnoreTime)
            {
                return;
            }
            _interrupted = true;
            onBreak?.Invoke();
        }
    }

    /// <summary>
    /// Owns the shared GPU buffers for all bunches and drives one constraint pass per
    /// ApplyConstraints call.
    /// </summary>
    public class LORRIVEXBuncher : MonoBehaviour
    {
        /// <summary>
        /// Readback treats a constraint as broken when every bit of its output w component is one.
        /// </summary>
        private const uint BrokenConstraintFlag = 0xFFFFFFFF;

        /// <summary>
        /// Both fields share offset 0, so writing f and reading u yields the float's raw bit
        /// pattern with no numeric conversion.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        private struct FloatUintUnion
        {
            [FieldOffset(0)] public float f;
            [FieldOffset(0)] public uint u;
        }

        [SerializeField] private ComputeShader bunchComputeShader;

        /// <summary>
        /// Sent to the shader on every dispatch, as is breakDistance.
        /// </summary>
        [SerializeField, Range(0f, 1f)] private float stiffness = 0.2f;
        /// <summary>
        /// Multiplies every pair radius at rebuild time, so a change takes effect only after the
        /// next rebuild.
        /// </summary>
        [SerializeField, Min(0f)] private float constraintRadiusScale = 2f;
        [SerializeField, Min(0f)] private float breakDistance = 2f;

        private ComputeBuffer _constraintBuffer;
        private ComputeBuffer _outputBuffer;
        /// <summary>
        /// Holds instanceCount * 4 uints, zeroed on creation and reallocated only when the instance
        /// count changes.
        /// </summary>
        private ComputeBuffer _correctionBuffer;
        /// <summary>
        /// Zero-filled array the length of the output buffer, uploaded before each dispatch to
        /// clear the previous pass's output.
        /// </summary>
        private Vector4[] _outputClearData;

        private readonly List<LORRIVEXBunch> _activeBunches = new();
        private int _totalConstraints;

        private int _applyKernel = -1;
        /// <summary>
        /// One entry per bunch, in the same order as that bunch's constraints in the buffers: the
        /// bunch, how many of its pairs resolved, and its direction pair limit. Each readback
        /// captures the array, so later rebuilds don't shift the slices it reads.
        /// </summary>
        private (LORRIVEXBunch bunch, int pairCount, int pairsToUseForAvgRadianOffset)[] _bunchesSnapshot;
        private int _applyCorrectionsKernel = -1;
        private bool _globalDirty = true;
        /// <summary>
        /// -1 forces the correction buffer to be created on the first pass.
        /// </summary>
        private int _lastInstanceCount = -1;

        void Awake()
        {
            if (bunchComputeShader != null)
            {
                // Only the first kernel is looked up here; ApplyConstraints looks up both while
                // either index is still -1.
                _applyKernel = bunchComputeShader.FindKernel("ApplyBunchConstraints");
            }
        }

        private void OnEnable()
        {
            if (World.lorrivex != null)
            {
                World.lorrivex.onLORRIVEXInstanceLayoutChanged += OnInstanceHandlesChanged;
            }

            _globalDirty = true;
        }

        private void OnDisable()
        {
            if (World.lorrivex != null)
            {
                World.lorrivex.onLORRIVEXInstanceLayoutChanged -= OnInstanceHandlesChanged;
            }
        }

        /// <summary>
        /// Instance indices resolved from handles may have moved, so the next pass must re-resolve
        /// every pair.
        /// </summary>
        private void OnInstanceHandlesChanged()
        {
            _globalDirty = true;
        }

        /// <summary>
        /// The new bunch goes to the end of the active list, so after the rebuild its constraints
        /// follow those of existing bunches.
        /// </summary>
        public LORRIVEXBunch CreateBunch(int pairsToUseForAvgRadianOffset = -1, float interruptionStartupWindowSeconds = 0f)
        {
            var bunch = new LORRIVEXBunch(interruptionStartupWindowSeconds);
            bunch.pairsToUseForAvgRadianOffset = pairsToUseForAvgRadianOffset;
            bunch.OnDisposed += OnBunchDisposed;
            _activeBunches.Add(bunch);
            _globalDirty = true;
            return bunch;
        }

        /// <summary>
        /// agents must hold at least as many handles as the shape uses (1, 2, 3, 4 or 6), or
        /// indexing throws after the bunch has already been registered. A shape not listed gets no
        /// pairs and the all-pairs direction setting.
        /// </summary>
        public LORRIVEXBunch BuildBunch(
            Handle[] agents,
            LORRIVEXPickupBehavior.CommandShape shape,
            float interruptionStartupWindowSeconds = 0f)
        {
            // Limits the direction readback to the first 2 or 3 pairs, which for these shapes are
            // the pairs added first below.
            var pairsToUseForAvgAngleOffset = shape switch
            {
                LORRIVEXPickupBehavior.CommandShape.THREE => 2,
                LORRIVEXPickupBehavior.CommandShape.TWO_BY_TWO => 2,
                LORRIVEXPickupBehavior.CommandShape.TWO_BY_THREE => 3,
                _ => -1
            };
            var bunch = CreateBunch(pairsToUseForAvgAngleOffset, interruptionStartupWindowSeconds);

            switch (shape)
            {
                case LORRIVEXPickupBehavior.CommandShape.SINGLE:
                    // One agent paired with itself at zero radius, so the bunch still gets one
                    // output slot, which the readback decodes through the single-slot direction
                    // path.
                    bunch.AddPair(agents[0], agents[0], 0f);
                    break;
                case LORRIVEXPickupBehavior.CommandShape.TWO:
                    bunch.AddPair(agents[0], agents[1], 0.45f);
                    break;
                case LORRIVEXPickupBehavior.CommandShape.THREE:
                    bunch.AddPair(agents[0], agents[1], 0.45f);
                    bunch.AddPair(agents[1], agents[2], 0.45f);
                    break;
                case LORRIVEXPickupBehavior.CommandShape.TWO_BY_TWO:
                    bunch.AddPair(agents[0], agents[1], 0.45f);
                    bunch.AddPair(agents[2], agents[3], 0.45f);
                    bunch.AddPair(agents[0], agents[2], 0.45f);
                    bunch.AddPair(agents[1], agents[3], 0.45f);
                    // add 2 additional cross braces to prevent flipping
                    bunch.AddPair(agents[0], agents[3], 0.64f, agents[2]);
                    bunch.AddPair(agents[1], agents[2], 0.64f, agents[0]);
                    break;
                case LORRIVEXPickupBehavior.CommandShape.TWO_BY_THREE:
                    bunch.AddPair(agents[0], agents[1], 0.5f);
                    bunch.AddPair(agents[2], agents[3], 0.5f);
                    bunch.AddPair(agents[4], agents[5], 0.5f);
                    bunch.AddPair(agents[0], agents[2], 0.5f);
                    bunch.AddPair(agents[1], agents[3], 0.5f);
                    bunch.AddPair(agents[2], agents[4], 0.5f);
                    bunch.AddPair(agents[3], agents[5], 0.5f);
                    // add 4 additional cross braces to prevent flipping
                    bunch.AddPair(agents[0], agents[3], 0.71f, agents[2]);
                    bunch.AddPair(agents[1], agents[2], 0.71f, agents[0]);
                    bunch.AddPair(agents[2], agents[5], 0.71f, agents[4]);
                    bunch.AddPair(agents[3], agents[4], 0.71f, agents[2]);
                    break;
            }

            return bunch;
        }

        private void OnBunchDisposed(LORRIVEXBunch bunch)
        {
            _activeBunches.Remove(bunch);
            _globalDirty = true;
        }

        /// <summary>
        /// Runs one constraint pass. It rebuilds the buffers if anything changed, dispatches the
        /// constraint kernel over every constraint and then the correction kernel over every
        /// instance, and finally requests an async readback of the output. It returns early when
        /// there are no instances or no shader, when the component is disabled, or when no
        /// constraint resolved.
        /// </summary>
        public void ApplyConstraints()
        {
            if (World.lorrivex == null || World.lorrivex.instanceCount == 0)
            {
                return;
            }
            if (bunchComputeShader == null || !isActiveAndEnabled)
            {
                return;
            }
            if (_applyKernel == -1 || _applyCorrectionsKernel == -1)
            {
                _applyKernel = bunchComputeShader.FindKernel("ApplyBunchConstraints");
                _applyCorrectionsKernel = bunchComputeShader.FindKernel("ApplyCorrections");
            }

            // Rebuild if any bunch is dirty — individual bunch Dirty flags are
            // redundant with _globalDirty, no need to rebuild per-bunch buffers.
            if (!_globalDirty)
            {
                foreach (var b in _activeBunches)
                {
                    if (b.Dirty) { _globalDirty = true; break; }
                }
            }

            if (_globalDirty)
            {
                RebuildSharedBuffers();
                _globalDirty = false;
            }

            // The rebuild leaves the buffers null when no bunch has a resolvable pair.
            if (_constraintBuffer == null || _totalConstraints == 0)
            {
                return;
            }

            // Reallocated whenever the instance count changes, since it is sized at four uints per
            // instance; the old buffer is released first.
            if (_correctionBuffer == null || World.lorrivex.instanceCount != _lastInstanceCount)
            {
                _correctionBuffer?.Release();
                _lastInstanceCount = World.lorrivex.instanceCount;
                var numUints = World.lorrivex.instanceCount * 4;
                _correctionBuffer = new ComputeBuffer(numUints, sizeof(uint));
                _correctionBuffer.SetData(new uint[numUints]);
            }

            // ---- Apply constraints ----

            _outputBuffer.SetData(_outputClearData);

            bunchComputeShader.SetBuffer(_applyKernel, Constants.lorrivexInstanceMatricesID,
                World.lorrivex.GetInstanceMatricesBuffer());
            bunchComputeShader.SetBuffer(_applyKernel, Constants.constraintsID, _constraintBuffer);
            bunchComputeShader.SetBuffer(_applyKernel, Constants.constraintOutputID, _outputBuffer);
            bunchComputeShader.SetBuffer(_applyKernel, Constants.correctionBufferID, _correctionBuffer);

            bunchComputeShader.SetInt(Constants.constraintCountID, _totalConstraints);
            bunchComputeShader.SetInt(Constants.instanceCountID, World.lorrivex.instanceCount);
            bunchComputeShader.SetFloat(Constants.currentTimeID, Time.time);
            bunchComputeShader.SetFloat(Constants.bunchStiffnessID, stiffness);
            bunchComputeShader.SetFloat(Constants.breakDistanceID, breakDistance);

            // Ceiling division for 64-thread groups: 65 constraints give (65+63)/64 = 2 groups.
            var groups = (_totalConstraints + 63) / 64;
            bunchComputeShader.Dispatch(_applyKernel, groups, 1, 1);

            // ---- Apply corrections ----

            bunchComputeShader.SetBuffer(_applyCorrectionsKernel, Constants.lorrivexInstanceMatricesID,
                World.lorrivex.GetInstanceMatricesBuffer());
            bunchComputeShader.SetBuffer(_applyCorrectionsKernel, Constants.correctionBufferID, _correctionBuffer);
            bunchComputeShader.SetInt(Constants.instanceCountID, World.lorrivex.instanceCount);

            // Same rounding over instances; this kernel is dispatched after the constraint kernel
            // and shares the correction buffer with it.
            var instGroups = (World.lorrivex.instanceCount + 63) / 64;
            bunchComputeShader.Dispatch(_applyCorrectionsKernel, instGroups, 1, 1);

            // ---- Readback ----

            var snapshot = _bunchesSnapshot;

            // The callback runs on a later frame with the captured snapshot, which matches the
            // buffer layout at dispatch time. It skips on error, during shutdown, or when no bunch
            // existed at the last rebuild.
            AsyncGPUReadback.Request(_outputBuffer, request =>
            {
                if (request.hasError || World.isShuttingDown || snapshot == null)
                {
                    return;
                }

                var readback = request.GetData<Vector4>();
                var pairIndex = 0;

                for (var b = 0; b < snapshot.Length; b++)
                {
                    // Each bunch owns the next pairCount slots starting at pairIndex.
                    var (bunch, pairCount, maxPairs) = snapshot[b];
                    var totalBunchConstraints = pairCount;

                    // Example: a TWO_BY_THREE bunch with all 11 pairs resolved and limit 3 gets
                    // pairsToDraw 3; with limit -1 or 0 it would get 11.
                    var pairsToDraw = maxPairs > 0 ? Mathf.Min(maxPairs, pairCount) : pairCount;

                    var anyBroken = false;
                    // A bunch counts as broken if any of its slots carries the broken flag in w;
                    // the scan stops at the first one.
                    for (var i = 0; i < pairCount; i++)
                    {
                        var floatUnion = new FloatUintUnion
                        {
                            f = readback[pairIndex + i].w
                        };
                        if (floatUnion.u == BrokenConstraintFlag)
                        {
                            anyBroken = true;
                            break;
                        }
                    }

                    var avgPos = Vector3.zero;
                    // Mean of xyz over all resolved slots; w is ignored here.
                    for (var i = 0; i < totalBunchConstraints; i++)
                    {
                        var v = readback[pairIndex + i];
                        avgPos += new Vector3(v.x, v.y, v.z);
                    }

                    var avgDir = Vector3.zero;
                    if (pairsToDraw >= 2)
                    {
                        var firstPos = readback[pairIndex];
                        var lastPos = readback[pairIndex + pairsToDraw - 1];
                        // The span across the first pairsToDraw slots, divided by the number of
                        // gaps. The Vector4 result converts to Vector3, dropping w. Example:
                        // pairsToDraw 3 gives (slot 2 - slot 0) / 2.
                        avgDir = (lastPos - firstPos) / (pairsToDraw - 1);
                    }
                    else if (pairsToDraw == 1 && totalBunchConstraints > 0)
                    {
                        // With a single slot, the direction comes instead from angles packed into
                        // the bits of w.
                        var firstPos = readback[pairIndex];
                        var floatUnion = new FloatUintUnion
                        {
                            f = firstPos.w
                        };

                        // bit 31 set -> first axis pair (x,y plane)
                        if ((floatUnion.u & 0x80000000u) != 0)
                        {
                            // Two 15-bit fields: bits 0-14 map 0..32767 to azimuth -π..π, and bits
                            // 15-29 map to elevation -π/2..π/2, forming a unit vector. Example:
                            // xBits 16383 and yBits 32767 give azimuth about 0 and elevation π/2,
                            // so avgDir is about (0,1,0). If bit 31 is clear, avgDir stays zero.
                            var xBits = floatUnion.u & 0x7FFF;
                            var yBits = (floatUnion.u >> 15) & 0x7FFF;

                            var azimuth = xBits / 32767f * Mathf.PI * 2f - Mathf.PI;
                            var elevation = yBits / 32767f * Mathf.PI - Mathf.PI / 2f;

                            var cosEl = Mathf.Cos(elevation);
                            avgDir = new Vector3(
                                cosEl * Mathf.Cos(azimuth),
                                Mathf.Sin(elevation),
                                cosEl * Mathf.Sin(azimuth)
                            );
                        }
                    }

                    // A bunch with no resolved pairs gets no averages and takes no slots.
                    if (totalBunchConstraints > 0)
                    {
                        bunch.FireAverages(avgPos / totalBunchConstraints, avgDir);
                    }

                    if (anyBroken)
                    {
                        // FireOnBreak applies the startup window and the once-only latch itself.
                        bunch.FireOnBreak();
                    }

                    // Advances by the resolved count only, matching how the rebuild packed this
                    // bunch's constraints.
                    pairIndex += totalBunchConstraints;
                }
            });
        }

        /// <summary>
        /// Releases and recreates both per-constraint buffers, resolving each pair's handles to
        /// current instance indices. Pairs whose handles don't resolve are skipped and left out of
        /// the bunch's count, so each bunch's output slots stay contiguous.
        /// </summary>
        private void RebuildSharedBuffers()
        {
            _constraintBuffer?.Release();
            _outputBuffer?.Release();

            _constraintBuffer = null;
            _outputBuffer = null;

            var count = _activeBunches.Count;
            if (count == 0)
            {
                _totalConstraints = 0;
                _bunchesSnapshot = null;
                return;
            }

            var all = new List<LORRIVEXBunch.ConstraintData>();
            _bunchesSnapshot = new (LORRIVEXBunch, int, int)[count];

            for (var b = 0; b < count; b++)
            {
                var bunch = _activeBunches[b];
                // Cleared before packing, so ApplyConstraints won't rebuild again until another
                // pair is added.
                bunch.Dirty = false;

                var pairCount = 0;
                for (var pairIndex = 0; pairIndex < bunch.Pairs.Count; pairIndex++)
                {
                    var pair = bunch.Pairs[pairIndex];

                    var idxA = World.lorrivex.ResolveHandle(pair.handleA);
                    var idxB = World.lorrivex.ResolveHandle(pair.handleB);
                    if (idxA == Handle.INVALID_INDEX || idxB == Handle.INVALID_INDEX)
                    {
                        continue;
                    }

                    int idxC = -1;
                    if (pair.hasWinding)
                    {
                        var resolvedC = World.lorrivex.ResolveHandle(pair.windingHandle);
                        if (resolvedC == Handle.INVALID_INDEX)
                        {
                            // A winding pair whose third handle no longer resolves is dropped
                            // entirely rather than sent without winding.
                            continue;
                        }

                        idxC = resolvedC;
                    }

                    // Example: a 0.45 pair with constraintRadiusScale 2 reaches the GPU with
                    // radius 0.9.
                    all.Add(new LORRIVEXBunch.ConstraintData
                    {
                        indexA = idxA,
                        indexB = idxB,
                        indexC = idxC,
                        radius = pair.radius * constraintRadiusScale,
                        startedAtTime = pair.startedAtTime,
                        easeInDuration = pair.easeInDuration
                    });
                    pairCount++;
                }

                // Every bunch gets a snapshot entry, even one with zero resolved pairs, so
                // readback order matches the active list.
                _bunchesSnapshot[b] = (bunch, pairCount, bunch.pairsToUseForAvgRadianOffset);
            }

            _totalConstraints = all.Count;
            // With no constraints the snapshot is kept but the buffers stay null, so
            // ApplyConstraints returns before dispatching.
            if (_totalConstraints == 0)
            {
                return;
            }

            _constraintBuffer = new ComputeBuffer(_totalConstraints, System.Runtime.InteropServices.Marshal.SizeOf<LORRIVEXBunch.ConstraintData>());
            _constraintBuffer.SetData(all);

            // One float4 per constraint: the readback uses xyz as a position and w as a flag or
            // packed angle bits.
            _outputBuffer = new ComputeBuffer(_totalConstraints, sizeof(float) * 4);
            _outputClearData = new Vector4[_totalConstraints]; // zero-filled, reused each frame
        }
        /// <summary>
        /// Releases all GPU buffers. Bunches are dropped from the list but not disposed, so their
        /// events stay subscribed.
        /// </summary>
        private void OnDestroy()
        {
            _constraintBuffer?.Release();
            _outputBuffer?.Release();
            _correctionBuffer?.Release();
            _activeBunches.Clear();
        }
    }
}
