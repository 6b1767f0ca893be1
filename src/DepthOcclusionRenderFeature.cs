/*
 * Each camera frame, this shrinks the camera depth into a single-channel float texture with a
 * compute kernel and publishes that texture through static properties for other code to read. The
 * feature builds one pass in Create and enqueues it only when a compute shader is assigned. While
 * the render graph is recorded, the pass sizes and creates the texture, publishes it with
 * SetCurrent, and records an unsafe pass. That pass dispatches the kernel and, when debugging,
 * blits the result onto the color target. The static Current values are overwritten for every
 * camera recorded, so readers see the most recent one.
 */
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.RenderGraphModule;
using UnityEngine.Rendering.Universal;

namespace LORRIVEX
{
    internal class DepthOcclusionPass : ScriptableRenderPass
    {
        private const string PASS_NAME = "LORRIVEX Depth Occlusion";
        private const string DEPTH_KERNEL = "DownsampleDilateDepth";

        /// <summary>
        /// Shared by reference with the feature, so changes to compute, percent and debug flag are
        /// picked up at the next recording.
        /// </summary>
        private readonly DepthOcclusionRenderFeature.Settings settings;
        private readonly Material debugDepthMaterial;

        public DepthOcclusionPass(
            DepthOcclusionRenderFeature.Settings settings,
            Material debugDepthMaterial)
        {
            this.settings = settings;
            this.debugDepthMaterial = debugDepthMaterial;
            // Read only here, so a later change to the event takes effect only when Create builds
            // a new pass.
            renderPassEvent = settings.renderPassEvent;
        }

        public override void RecordRenderGraph(RenderGraph renderGraph, ContextContainer frameData)
        {
            if (World.isShuttingDown || settings.depthOcclusionCompute == null)
                return;

            var resourceData = frameData.Get<UniversalResourceData>();
            var cameraData = frameData.Get<UniversalCameraData>();
            var camera = cameraData.camera;
            if (camera == null)
                return;

            var cameraDescriptor = cameraData.cameraTargetDescriptor;
            var colorTarget = resourceData.activeColorTexture;
            var depthAttachment = resourceData.activeDepthTexture;

            // Returning here skips SetCurrent, so the Current properties keep the values of the
            // last camera that did record.
            if (!depthAttachment.IsValid())
            {
                return;
            }

            // For example, 25 gives 0.25, and a 1921x1080 target becomes 481x270 because of
            // CeilToInt. Clamping turns 0 into 1 percent, and Max keeps each side at least one
            // pixel.
            float downscale = Mathf.Clamp(settings.depthDownscalePercent, 1f, 100f) * 0.01f;
            int depthWidth = Mathf.Max(1, Mathf.CeilToInt(cameraDescriptor.width * downscale));
            int depthHeight = Mathf.Max(1, Mathf.CeilToInt(cameraDescriptor.height * downscale));

            bool isProjectionMatrixFlipped = DepthOcclusionRenderFeature.IsProjectionFlipped(camera, resourceData);
            // Random write is required because a compute kernel writes this texture. Point
            // filtering keeps individual depth values from being blended when sampled.
            var depthTexture = renderGraph.CreateTexture(new TextureDesc(depthWidth, depthHeight, false, false)
            {
                name = "_LORRIVEX_DepthOcclusionTexture",
                colorFormat = UnityEngine.Experimental.Rendering.GraphicsFormat.R32_SFloat,
                enableRandomWrite = true,
                filterMode = FilterMode.Point,
                wrapMode = TextureWrapMode.Clamp,
                clearBuffer = false,
            });

            // Publishing happens at record time, before execution, so passes recorded later in the
            // same graph can take this handle.
            DepthOcclusionRenderFeature.SetCurrent(camera, depthTexture, depthWidth, depthHeight, isProjectionMatrixFlipped);

            using var builder = renderGraph.AddUnsafePass<PassData>(PASS_NAME, out var data);

            data.camera = camera;
            data.colorTarget = colorTarget;
            data.depthAttachment = depthAttachment;
            data.depthTexture = depthTexture;
            data.depthWidth = depthWidth;
            data.depthHeight = depthHeight;
            data.depthOcclusionCompute = settings.depthOcclusionCompute;
            data.depthKernel = settings.depthOcclusionCompute.FindKernel(DEPTH_KERNEL);
            // Passed to the kernel as _EmptyDepthValue, in the camera's far-plane units.
            data.emptyDepthValue = camera.farClipPlane;
            data.debugDepthMaterial = settings.debugDepth ? debugDepthMaterial : null;
            // Max keeps the debug scale positive even for a zero far clip plane.
            data.debugDepthMax = Mathf.Max(camera.farClipPlane, 0.0001f);

            builder.UseTexture(depthAttachment, AccessFlags.ReadWrite);
            builder.UseTexture(depthTexture, AccessFlags.ReadWrite);
            if (settings.debugDepth && colorTarget.IsValid())
                builder.UseTexture(colorTarget, AccessFlags.ReadWrite);

            // The kernel and debug blit bind textures and globals directly, so the graph must
            // allow global access and state changes.
            builder.UseAllGlobalTextures(true);
            builder.AllowGlobalStateModification(true);
            // Keeps the pass even when no later pass declares a read of depthTexture, since
            // readers reach it through the static properties.
            builder.AllowPassCulling(false);
            // ExecutePass is static and reads only PassData, so nothing from record time is
            // captured besides these values.
            builder.SetRenderFunc((PassData passData, UnsafeGraphContext context) => ExecutePass(passData, context));
        }

        private static void ExecutePass(PassData data, UnsafeGraphContext context)
        {
            BuildOcclusionDepth(data, context.cmd);

            // Only for debugging
            if (data.debugDepthMaterial != null && data.colorTarget.IsValid())
            {
                // The debug blit draws over the camera color while keeping the camera depth bound.
                context.cmd.SetRenderTarget(data.colorTarget, data.depthAttachment);
                DrawDebugDepth(data, context.cmd);
            }
        }

        private static void BuildOcclusionDepth(PassData data, UnsafeCommandBuffer cmd)
        {
            var compute = data.depthOcclusionCompute;
            var kernel = data.depthKernel;

            RenderTargetIdentifier sourceDepth = data.depthAttachment;
            RenderTargetIdentifier occlusionDepth = data.depthTexture;

            cmd.SetComputeTextureParam(compute, kernel, s_SourceDepthTexture, sourceDepth);
            cmd.SetComputeTextureParam(compute, kernel, s_DilatedDepthTexture, occlusionDepth);
            // Packs (width, height, 1/width, 1/height); the guards avoid dividing by zero although
            // RecordRenderGraph already keeps both sizes at least 1.
            cmd.SetComputeVectorParam(
                compute,
                s_DilatedDepthSize,
                new Vector4(
                    data.depthWidth,
                    data.depthHeight,
                    data.depthWidth > 0 ? 1.0f / data.depthWidth : 0f,
                    data.depthHeight > 0 ? 1.0f / data.depthHeight : 0f));
            cmd.SetComputeFloatParam(compute, s_EmptyDepthValue, data.emptyDepthValue);

            // Eight is the thread size in each X and Y axis, as defined in the Shader
            cmd.DispatchCompute(
                compute,
                kernel,
                Mathf.CeilToInt(data.depthWidth / 8f),
                Mathf.CeilToInt(data.depthHeight / 8f),
                1);
        }

        private static void DrawDebugDepth(PassData data, UnsafeCommandBuffer cmd)
        {
            data.debugDepthMaterial.SetFloat(s_DebugDepthMax, data.debugDepthMax);

            // Only Blit supports RenderTargetIdentifier passed as a RTHandle, use cast to avoid .scale
            RTHandle dummyRTHandle = data.depthTexture;
            // A scale-bias of (1,1,0,0) samples the whole source texture, drawn with shader pass 0
            // of the debug material. For 481x270, the dispatch above runs ceil(60.125)=61 by
            // ceil(33.75)=34 groups.
            Blitter.BlitTexture(
                cmd,
                dummyRTHandle,
                new Vector4(1, 1, 0, 0),
                data.debugDepthMaterial,
                0);
        }

        /// <summary>
        /// Values captured while recording; the render function reads only these when the graph
        /// executes.
        /// </summary>
        private class PassData
        {
            public Camera camera;
            public TextureHandle colorTarget;
            public TextureHandle depthAttachment;
            public TextureHandle depthTexture;
            public int depthWidth;
            public int depthHeight;
            public ComputeShader depthOcclusionCompute;
            public int depthKernel;
            public float emptyDepthValue;
            public Material debugDepthMaterial;
            public float debugDepthMax;
        }

        /// <summary>
        /// Property IDs are resolved once per type, not on every frame.
        /// </summary>
        static readonly int s_SourceDepthTexture = Shader.PropertyToID("_SourceDepthTexture");
        static readonly int s_DilatedDepthTexture = Shader.PropertyToID("_DilatedDepthTexture");
        static readonly int s_DilatedDepthSize = Shader.PropertyToID("_DilatedDepthSize");
        static readonly int s_EmptyDepthValue = Shader.PropertyToID("_EmptyDepthValue");
        static readonly int s_DebugDepthMax = Shader.PropertyToID("_HFM_DebugDepthMax");
    }
}

namespace LORRIVEX
{
    /// <summary>
    /// Renderer feature that builds a downscaled, dilated copy of the camera depth each frame
    /// (<see cref="DepthOcclusionPass"/>) for the GPU occlusion culling of instanced meshes, and publishes
    /// the texture of the camera being rendered through <see cref="SetCurrent"/>.
    /// </summary>
    public class DepthOcclusionRenderFeature : ScriptableRendererFeature
    {
        /// <summary>
        /// Shared with the pass by reference; see the pass constructor for which fields are read
        /// once and which every frame.
        /// </summary>
        [System.Serializable]
        public class Settings
        {
            public RenderPassEvent renderPassEvent = RenderPassEvent.AfterRenderingOpaques;
            public ComputeShader depthOcclusionCompute;
            [Range(1f, 100f)] public float depthDownscalePercent = 25f;
            public bool debugDepth;
        }

        [SerializeField] private Settings settings = new Settings();
        [SerializeField] private Material debugDepthMaterial;

        private DepthOcclusionPass pass;

        /// <summary>
        /// Static, so every feature instance and camera write the same slots; the handle is only
        /// meaningful within the render graph in which it was created.
        /// </summary>
        public static Camera CurrentCamera { get; private set; }
        public static TextureHandle CurrentDepthTexture { get; private set; }
        public static int CurrentWidth { get; private set; }
        public static int CurrentHeight { get; private set; }
        public static bool CurrentProjectionFlipped { get; private set; }

        public override void Create()
        {
            // The pass keeps this settings object and material, so assigning a different debug
            // material needs Create to run again.
            pass = new DepthOcclusionPass(settings, debugDepthMaterial);
        }

        public override void AddRenderPasses(ScriptableRenderer renderer, ref RenderingData renderingData)
        {
            // Mirrors the null check in RecordRenderGraph, so no pass is enqueued without a kernel
            // to dispatch.
            if (pass != null && settings.depthOcclusionCompute != null)
                renderer.EnqueuePass(pass);
        }

        /// <summary>True when the camera renders into a texture whose y axis the graphics API flips.</summary>
        public static bool IsProjectionFlipped(Camera camera, UniversalResourceData resourceData)
        {
            // With graphicsUVStartsAtTop true, a camera drawing to the back buffer with no target
            // texture is not flipped, while one drawing into a texture is. With it false, nothing
            // is ever flipped.
            bool toBackBuffer = resourceData.isActiveTargetBackBuffer && camera.targetTexture == null;
            return SystemInfo.graphicsUVStartsAtTop && !toBackBuffer;
        }

        /// <summary>
        /// Called from RecordRenderGraph for each camera that records the pass; every call replaces
        /// all five values together.
        /// </summary>
        public static void SetCurrent(Camera camera, TextureHandle depthTexture, int width, int height, bool projectionFlipped)
        {
            CurrentCamera = camera;
            CurrentDepthTexture = depthTexture;
            CurrentWidth = width;
            CurrentHeight = height;
            CurrentProjectionFlipped = projectionFlipped;
        }
    }
}
