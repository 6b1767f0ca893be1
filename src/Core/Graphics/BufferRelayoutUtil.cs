/*
 * Reorders per-instance GPU buffer contents after a structural change by dispatching kernels from
 * one assigned compute shader, and defers CPU work until the GPU has finished with the affected
 * buffers. Kernel indices are looked up once, in Awake or lazily on first use. Each relayout or
 * remap call binds an index-offset buffer and counts, then dispatches one thread group per 64
 * elements. Buffer releases and other actions are queued behind a graphics fence and run from
 * Update once that fence passes, or all at once on destroy.
 */
using UnityEngine;
using static LORRIVEX.LORRIVEX;
using UnityEngine.Rendering;
using System;
using System.Collections.Generic;

namespace LORRIVEX
{
    public class BufferRelayoutUtil : MonoBehaviour
    {
        [SerializeField]
        private ComputeShader relayoutComputeShader;

        /// <summary>
        /// Each kernel index stays -1 until FindKernel fills it, and callers treat a negative index
        /// as "skip the dispatch".
        /// </summary>
        private int _kernel4 = -1;
        private int _kernel8 = -1;
        private int _kernel12 = -1;
        private int _kernel16 = -1;
        private int _kernel64 = -1;
        private int _kernel72 = -1;

        private int _remapKernel = -1;
        private int _remapLookInfoKernel = -1;

        /// <summary>
        /// Set only after a successful lookup, so with no shader assigned every later call retries
        /// InitializeKernels and logs the error again.
        /// </summary>
        private bool _kernelsInitialized = false;

        // Deferred actions queued via ScheduleAfterGpu; each runs once its fence has passed.
        private readonly List<(GraphicsFence fence, Action action)> _pendingGpuActions = new List<(GraphicsFence, Action)>();

        /// <summary>
        /// Raised only through RaiseRelayout; the dispatch methods never invoke it themselves.
        /// </summary>
        public event Action<StructuralDelta> onRelayout;

        private void Awake()
        {
            InitializeKernels();
        }

        private void InitializeKernels()
        {
            if (_kernelsInitialized) return;

            if (relayoutComputeShader == null)
            {
                Debug.LogError("[BufferRelayoutUtil] relayoutComputeShader is not assigned; buffer relayout will lose per-instance data. Assign LORRIVEX_RelayoutBuffers.compute in the inspector.", this);
                return;
            }

            _kernel4 = relayoutComputeShader.FindKernel("RelayoutStride4");
            _kernel8 = relayoutComputeShader.FindKernel("RelayoutStride8");
            _kernel12 = relayoutComputeShader.FindKernel("RelayoutStride12");
            _kernel16 = relayoutComputeShader.FindKernel("RelayoutStride16");
            _kernel64 = relayoutComputeShader.FindKernel("RelayoutStride64");
            _kernel72 = relayoutComputeShader.FindKernel("RelayoutStride72");
            _remapKernel = relayoutComputeShader.FindKernel("RemapLODIndices");
            _remapLookInfoKernel = relayoutComputeShader.FindKernel("RemapLookInfoPhysical");

            _kernelsInitialized = true;
        }

        public void RaiseRelayout(StructuralDelta delta)
        {
            // A null delta is dropped without notifying listeners.
            if (delta == null) return;
            onRelayout?.Invoke(delta);
        }

        /// <summary>
        /// Copies oldCount elements of strideBytes each from src into dst, and the kernel uses
        /// indexOffsets to place them. The stride selects one of six fixed-size kernels together
        /// with its matching source and destination property IDs.
        /// </summary>
        public void RelayoutStructuredBuffer(ComputeBuffer src, ComputeBuffer dst, ComputeBuffer indexOffsets, int oldCount, int strideBytes)
        {
            if (!_kernelsInitialized)
            {
                InitializeKernels();
            }

            // A zero or negative oldCount means there is nothing to move, so no dispatch happens.
            if (relayoutComputeShader == null || src == null || dst == null || indexOffsets == null || oldCount <= 0)
                return;

            int kernel;
            int srcId;
            int dstId;

            switch (strideBytes)
            {
                case 4:
                    kernel = _kernel4;
                    srcId = Constants.relayoutSrc4ID;
                    dstId = Constants.relayoutDst4ID;
                    break;
                case 8:
                    kernel = _kernel8;
                    srcId = Constants.relayoutSrc8ID;
                    dstId = Constants.relayoutDst8ID;
                    break;
                case 12:
                    kernel = _kernel12;
                    srcId = Constants.relayoutSrc12ID;
                    dstId = Constants.relayoutDst12ID;
                    break;
                case 16:
                    kernel = _kernel16;
                    srcId = Constants.relayoutSrc16ID;
                    dstId = Constants.relayoutDst16ID;
                    break;
                case 64:
                    kernel = _kernel64;
                    srcId = Constants.relayoutSrc64ID;
                    dstId = Constants.relayoutDst64ID;
                    break;
                case 72:
                    kernel = _kernel72;
                    srcId = Constants.relayoutSrc72ID;
                    dstId = Constants.relayoutDst72ID;
                    break;
                // Any stride other than 4, 8, 12, 16, 64 or 72 logs an error and leaves dst
                // untouched.
                default:
                    Debug.LogError($"[BufferRelayoutUtil] RelayoutStructuredBuffer: unsupported stride {strideBytes}.");
                    return;
            }

            // Guards against a kernel name the shader did not contain.
            if (kernel < 0) return;

            relayoutComputeShader.SetBuffer(kernel, Constants.relayoutIndexOffsetsID, indexOffsets);
            // SetInt applies to the whole shader rather than to a single kernel, so this value
            // stays set for later dispatches until it is overwritten.
            relayoutComputeShader.SetInt(Constants.relayoutOldCountID, oldCount);
            relayoutComputeShader.SetBuffer(kernel, srcId, src);
            relayoutComputeShader.SetBuffer(kernel, dstId, dst);

            // Rounds up to whole groups of 64. For example, oldCount 130 gives (130+63)/64 = 3
            // groups, which is 192 threads, so threads past oldCount exist.
            relayoutComputeShader.Dispatch(kernel, (oldCount + 63) / 64, 1, 1);
        }

        /// <summary>
        /// Rewrites count index entries of buffer in place through the kernel, using indexOffsets
        /// and oldCount. The sentinel value is passed to the kernel alongside them.
        /// </summary>
        public void RemapPhysicalIndices(ComputeBuffer buffer, int count, int oldCount, ComputeBuffer indexOffsets, uint sentinel = 0xFFFFFFFF)
        {
            if (!_kernelsInitialized)
            {
                InitializeKernels();
            }

            if (relayoutComputeShader == null || _remapKernel < 0 || buffer == null || indexOffsets == null || count <= 0)
                return;

            relayoutComputeShader.SetBuffer(_remapKernel, Constants.relayoutIndexOffsetsID, indexOffsets);
            relayoutComputeShader.SetInt(Constants.remapOldCountID, oldCount);
            relayoutComputeShader.SetInt(Constants.remapCountID, count);
            // The unchecked cast keeps the 32-bit pattern, so the default 0xFFFFFFFF becomes -1 on
            // the C# side.
            relayoutComputeShader.SetInt(Constants.remapSentinelID, (int)sentinel);
            relayoutComputeShader.SetBuffer(_remapKernel, Constants.remapIndicesID, buffer);

            relayoutComputeShader.Dispatch(_remapKernel, (count + 63) / 64, 1, 1);
        }

        /// <summary>
        /// Has the same binding and dispatch shape as RemapPhysicalIndices but targets the
        /// look-info buffer and passes no sentinel.
        /// </summary>
        public void RemapLookInfoPhysical(ComputeBuffer subAnimationInfos, int count, int oldCount, ComputeBuffer indexOffsets)
        {
            if (!_kernelsInitialized)
            {
                InitializeKernels();
            }

            if (relayoutComputeShader == null || _remapLookInfoKernel < 0 || subAnimationInfos == null || indexOffsets == null || count <= 0)
                return;

            relayoutComputeShader.SetBuffer(_remapLookInfoKernel, Constants.relayoutIndexOffsetsID, indexOffsets);
            relayoutComputeShader.SetInt(Constants.remapOldCountID, oldCount);
            relayoutComputeShader.SetInt(Constants.remapCountID, count);
            relayoutComputeShader.SetBuffer(_remapLookInfoKernel, Constants.remapLookInfoBufferID, subAnimationInfos);

            relayoutComputeShader.Dispatch(_remapLookInfoKernel, (count + 63) / 64, 1, 1);
        }

        public void ScheduleBufferRelease(ComputeBuffer buffer)
        {
            // Release is deferred rather than done immediately because relayout dispatches issued
            // just before may still be reading this buffer.
            if (buffer != null)
                ScheduleAfterGpu(buffer.Release);
        }

        public void ScheduleAfterGpu(Action action)
        {
            if (action == null) return;

            // Fire after the compute work dispatched up to now — in particular the relayout
            // passes that read the buffer being released — completes.
            GraphicsFence fence = Graphics.CreateGraphicsFence(GraphicsFenceType.CPUSynchronisation, SynchronisationStageFlags.ComputeProcessing);
            _pendingGpuActions.Add((fence, action));
        }

        private void Update()
        {
            // Iterates backwards so that RemoveAt does not shift entries that have not yet been
            // visited. Actions added during this loop land at the end and wait for the next frame.
            for (int i = _pendingGpuActions.Count - 1; i >= 0; i--)
            {
                var pending = _pendingGpuActions[i];
                if (pending.fence.passed)
                {
                    // The entry is removed before its action runs, so an action that throws is not
                    // retried on the next frame.
                    _pendingGpuActions.RemoveAt(i);
                    pending.action();
                }
            }
        }

        private void OnDestroy()
        {
            // On destroy, every pending action runs without waiting for its fence, so queued
            // buffers are still released before the list is cleared.
            for (int i = 0; i < _pendingGpuActions.Count; i++)
            {
                _pendingGpuActions[i].action?.Invoke();
            }
            _pendingGpuActions.Clear();
        }
    }
}
