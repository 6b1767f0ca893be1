/*
 * Drives navigation for LORRIVEX instances on the GPU. Each ApplyNavigation call uploads steering
 * settings and the instance buffers to one compute shader, then dispatches the ApplyNavigation
 * kernel. On throttled frames it dispatches the SampleFlowField kernel first, at most
 * sampleFlowFieldFrequency times per second. Both kernel indices are resolved once in Awake. If
 * the shader or either kernel is missing, every call returns without doing any work.
 */
using UnityEngine;

namespace LORRIVEX
{
    public class LORRIVEXApplyNavigationBehavior : MonoBehaviour
    {
        [SerializeField] private ComputeShader navigationComputeShader;

        [Header("Flow Field")]
        [SerializeField] private float flowFieldSpeed = 16f;
        [SerializeField, Range(0f, 1f)] private float flowFieldLerping = 0.03f;
        [SerializeField, Range(0f, 1f)] private float flowFieldAlignment = 0.05f;
        [SerializeField] private float randomLookStraggleInterval = 0.5f;

        /// <summary>
        /// Caps how often flow sampling runs. For example, 20 gives a minimum gap of 1/20 = 0.05 s
        /// between sampling frames.
        /// </summary>
        [SerializeField, Range(1f, 60f)] private float sampleFlowFieldFrequency = 20f;

        /// <summary>
        /// -1 means the kernel was never resolved, and ApplyNavigation uses this value to bail out
        /// early.
        /// </summary>
        private int applyNavigationKernel = -1;
        private int sampleFlowFieldKernel = -1;
        /// <summary>
        /// Starts at 0, so the first call with Time.time &gt;= 0 always runs flow sampling.
        /// </summary>
        private float nextSampleFlowFieldTime;

        void Awake()
        {
            if (navigationComputeShader != null)
            {
                applyNavigationKernel = navigationComputeShader.FindKernel("ApplyNavigation");
                sampleFlowFieldKernel = navigationComputeShader.FindKernel("SampleFlowField");
            }
        }

        public void ApplyNavigation(LORRIVEX lorrivex)
        {
            if (lorrivex.instanceCount == 0) { return; }
            if (!isActiveAndEnabled) { return; }
            if (navigationComputeShader == null || applyNavigationKernel < 0 || sampleFlowFieldKernel < 0) { return; }

            // The inspector lerp factors are passed through ToolUtil.GetFrameLerp before upload,
            // so the shader receives the converted values rather than the raw slider values.
            float flowLerping = ToolUtil.GetFrameLerp(flowFieldLerping);
            float flowAlignment = ToolUtil.GetFrameLerp(flowFieldAlignment);

            navigationComputeShader.SetFloat(Constants.flowSpeedID, flowFieldSpeed);
            navigationComputeShader.SetFloat(Constants.flowLerpingID, flowLerping);
            navigationComputeShader.SetFloat(Constants.flowAlignmentID, flowAlignment);

            navigationComputeShader.SetInt(Constants.instanceCountID, lorrivex.instanceCount);
            navigationComputeShader.SetFloat(Constants.currentTimeID, Time.time);
            navigationComputeShader.SetVector(Constants.sampleJitterID, World.lorrivex.sampleJitter);
            navigationComputeShader.SetFloat(Constants.maxAirNavTimeID, LORRIVEX.maxAirNavTime);
            navigationComputeShader.SetFloat(Constants.maxGraceSteepTimeID, LORRIVEX.maxGraceSteepTime);

            // Sends a whole-number time bucket that changes once per interval. For example,
            // Time.time 3.7 with interval 0.5 gives 7.4, which truncates to 7. It stays 7 until
            // 4.0.
            navigationComputeShader.SetInt(Constants.randomLookStraggleIntervalID,
                (int)(Time.time / randomLookStraggleInterval));

            ComputeBuffer instanceMatricesBuffer = lorrivex.GetInstanceMatricesBuffer();
            ComputeBuffer instanceVelocityBuffer = lorrivex.GetInstanceVelocityBuffer();
            ComputeBuffer instanceInfoBuffer = lorrivex.GetInstanceInfoBuffer();
            // The animation manager is optional. When it is absent, the sub-animation buffer is
            // simply not bound below.
            ComputeBuffer subAnimationInfosBuffer = World.lorrivexAnimationManager != null
                ? World.lorrivexAnimationManager.GetSubAnimationInfosBuffer()
                : null;

            // Throttle check for flow sampling. The sampling kernel and its buffer bindings are
            // skipped entirely on frames that fail it.
            bool runFlowSamplingThisFrame = Time.time >= nextSampleFlowFieldTime;
            if (runFlowSamplingThisFrame)
            {
                // The next time is measured from the current time, not from the previous target.
                // At 20 Hz, a sample at 1.02 schedules the next for 1.07 or later.
                nextSampleFlowFieldTime = Time.time + 1f / sampleFlowFieldFrequency;
            }

            // The flow hash buffers come from the nav manager. Without it, the sampling kernel is
            // still dispatched with whatever buffers it had from earlier binds.
            if (runFlowSamplingThisFrame && World.navManager != null)
            {
                ComputeBuffer bucketCountsBuffer = World.navManager.GetFlowBucketCountsBuffer();
                ComputeBuffer flowKeysBuffer = World.navManager.GetFlowKeysBuffer();
                ComputeBuffer flowValuesBuffer = World.navManager.GetFlowValuesBuffer();
                ComputeBuffer gridCellCountsBuffer = lorrivex.GetGridCellCountsBuffer();

                // The key and value buffers are bound only when the bucket counts buffer exists,
                // so the three flow buffers are set together or not at all.
                if (bucketCountsBuffer != null)
                {
                    navigationComputeShader.SetBuffer(sampleFlowFieldKernel, Constants.flowBucketCountsID, bucketCountsBuffer);
                    navigationComputeShader.SetBuffer(sampleFlowFieldKernel, Constants.flowKeysID, flowKeysBuffer);
                    navigationComputeShader.SetBuffer(sampleFlowFieldKernel, Constants.flowValuesID, flowValuesBuffer);
                }
                if (gridCellCountsBuffer != null)
                {
                    navigationComputeShader.SetBuffer(sampleFlowFieldKernel, Constants.gridCellCountsID, gridCellCountsBuffer);
                }
            }

            // Buffers needed by SampleFlowField (velocity/position/info) only used on sampling frames.
            if (runFlowSamplingThisFrame)
            {
                navigationComputeShader.SetBuffer(sampleFlowFieldKernel, Constants.lorrivexInstanceMatricesID, instanceMatricesBuffer);
                navigationComputeShader.SetBuffer(sampleFlowFieldKernel, Constants.lorrivexInstanceVelocitiesID, instanceVelocityBuffer);
                navigationComputeShader.SetBuffer(sampleFlowFieldKernel, Constants.lorrivexInstanceInfoID, instanceInfoBuffer);
            }

            // ApplyNavigation runs every frame, needs everything.
            navigationComputeShader.SetBuffer(applyNavigationKernel, Constants.lorrivexInstanceMatricesID, instanceMatricesBuffer);
            navigationComputeShader.SetBuffer(applyNavigationKernel, Constants.lorrivexInstanceVelocitiesID, instanceVelocityBuffer);
            navigationComputeShader.SetBuffer(applyNavigationKernel, Constants.lorrivexInstanceInfoID, instanceInfoBuffer);
            navigationComputeShader.SetBuffer(applyNavigationKernel, Constants.lorrivexLastTimeOnGroundID, lorrivex.GetLastTimeOnGroundBuffer());
            if (subAnimationInfosBuffer != null)
            {
                navigationComputeShader.SetBuffer(applyNavigationKernel, Constants.lorrivexSubAnimationInfosID, subAnimationInfosBuffer);
            }

            // One thread group per 256 instances, rounded up. For example, 1000 instances gives
            // 3.9, which rounds to 4 groups (1024 threads). instanceCount was uploaded above so
            // the shader has the real count.
            int dispatchCount = Mathf.CeilToInt(lorrivex.instanceCount / 256f);

            if (runFlowSamplingThisFrame)
            {
                // Sampling is dispatched before ApplyNavigation in the same call, so on sampling
                // frames the apply kernel runs after the new flow samples are written.
                navigationComputeShader.Dispatch(sampleFlowFieldKernel, dispatchCount, 1, 1);
            }
            navigationComputeShader.Dispatch(applyNavigationKernel, dispatchCount, 1, 1);
        }
    }
}
