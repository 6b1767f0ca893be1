// Stand-in for the Unity render pipeline API (UnityEngine.Rendering CommandBuffer/RTHandle/GraphicsSettings,
// URP's ScriptableRenderPass and frame data, the RenderGraph module, Blitter, GraphicsFormat): after each frame every
// active camera is rendered as URP would (renderer features of the current pipeline asset add passes, passes record
// into a render graph, the graph runs their render functions). Command buffers run their compute commands on the GPU
// stand-in at once (values kept, kernels not run, readbacks complete next frame); draws, blits and targets do nothing.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Unity.Collections;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering.RenderGraphModule;

namespace UnityEngine.Experimental.Rendering
{
    public enum GraphicsFormat
    {
        None, R8_SRGB, R8G8_SRGB, R8G8B8A8_SRGB, R8_UNorm, R8G8_UNorm, R8G8B8A8_UNorm, R16_SFloat, R16G16_SFloat,
        R16G16B16A16_SFloat, R32_SFloat, R32G32_SFloat, R32G32B32A32_SFloat, R32_UInt, R32_SInt, D32_SFloat, D24_UNorm_S8_UInt
    }
}

namespace UnityEngine.Rendering
{
    public struct RenderTargetIdentifier : IEquatable<RenderTargetIdentifier>
    {
        private readonly object target;
        private readonly int nameID;

        public RenderTargetIdentifier(int nameID) { target = null; this.nameID = nameID; }
        public RenderTargetIdentifier(string name) : this(Shader.PropertyToID(name)) { }
        public RenderTargetIdentifier(Texture tex) { target = tex; nameID = 0; }
        internal RenderTargetIdentifier(object handle) { target = handle; nameID = 0; }

        // What a compute shader binds for it: the texture or render graph handle, else the name.
        internal object Binding => target ?? nameID;

        public static implicit operator RenderTargetIdentifier(int nameID) => new RenderTargetIdentifier(nameID);
        public static implicit operator RenderTargetIdentifier(string name) => new RenderTargetIdentifier(name);
        public static implicit operator RenderTargetIdentifier(Texture tex) => new RenderTargetIdentifier(tex);

        public bool Equals(RenderTargetIdentifier other) => Equals(target, other.target) && nameID == other.nameID;
        public override bool Equals(object obj) => obj is RenderTargetIdentifier other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(target, nameID);
        public static bool operator ==(RenderTargetIdentifier a, RenderTargetIdentifier b) => a.Equals(b);
        public static bool operator !=(RenderTargetIdentifier a, RenderTargetIdentifier b) => !a.Equals(b);
    }

    public class RTHandle
    {
        internal RTHandle(RenderTexture rt, RenderTargetIdentifier id) { this.rt = rt; nameID = id; }

        public RenderTexture rt { get; }
        public RenderTargetIdentifier nameID { get; }
        public string name => rt != null ? rt.name : "";

        public static implicit operator RenderTargetIdentifier(RTHandle handle) => handle?.nameID ?? default;
        public void Release() => rt?.Release();
    }

    public class RenderPipelineAsset : ScriptableObject { }

    public static class GraphicsSettings
    {
        public static RenderPipelineAsset currentRenderPipeline { get; set; }
    }

    // Compute commands act on the GPU stand-in as they are issued (the buffer is executed at once); draws do nothing.
    public class CommandBuffer : IDisposable
    {
        public string name { get; set; }
        /// <summary>
        /// Disposing releases nothing in this stub; in Unity it frees the native command buffer
        /// behind this object.
        /// </summary>
        public void Dispose() { }

        public void SetComputeBufferParam(ComputeShader computeShader, int kernelIndex, int nameID, ComputeBuffer buffer) => computeShader.SetBuffer(kernelIndex, nameID, buffer);
        public void SetComputeBufferParam(ComputeShader computeShader, int kernelIndex, string name, ComputeBuffer buffer) => computeShader.SetBuffer(kernelIndex, name, buffer);
        public void SetComputeBufferParam(ComputeShader computeShader, int kernelIndex, int nameID, GraphicsBuffer buffer) => computeShader.SetBuffer(kernelIndex, nameID, buffer);
        public void SetComputeBufferParam(ComputeShader computeShader, int kernelIndex, string name, GraphicsBuffer buffer) => computeShader.SetBuffer(kernelIndex, name, buffer);
        public void SetComputeTextureParam(ComputeShader computeShader, int kernelIndex, int nameID, RenderTargetIdentifier rt) => computeShader.SetBinding(kernelIndex, nameID, rt.Binding);
        public void SetComputeTextureParam(ComputeShader computeShader, int kernelIndex, string name, RenderTargetIdentifier rt) => SetComputeTextureParam(computeShader, kernelIndex, Shader.PropertyToID(name), rt);
        public void SetComputeIntParam(ComputeShader computeShader, int nameID, int val) => computeShader.SetInt(nameID, val);
        public void SetComputeIntParam(ComputeShader computeShader, string name, int val) => computeShader.SetInt(name, val);
        public void SetComputeFloatParam(ComputeShader computeShader, int nameID, float val) => computeShader.SetFloat(nameID, val);
        public void SetComputeFloatParam(ComputeShader computeShader, string name, float val) => computeShader.SetFloat(name, val);
        public void SetComputeVectorParam(ComputeShader computeShader, int nameID, Vector4 val) => computeShader.SetVector(nameID, val);
        public void SetComputeVectorParam(ComputeShader computeShader, string name, Vector4 val) => computeShader.SetVector(name, val);
        public void SetComputeMatrixParam(ComputeShader computeShader, int nameID, Matrix4x4 val) => computeShader.SetMatrix(nameID, val);
        public void SetComputeMatrixParam(ComputeShader computeShader, string name, Matrix4x4 val) => computeShader.SetMatrix(name, val);
        public void DispatchCompute(ComputeShader computeShader, int kernelIndex, int threadGroupsX, int threadGroupsY, int threadGroupsZ)
            => computeShader.Dispatch(kernelIndex, threadGroupsX, threadGroupsY, threadGroupsZ);

        public void SetBufferCounterValue(ComputeBuffer buffer, uint counterValue) => buffer.SetCounterValue(counterValue);
        public void SetBufferCounterValue(GraphicsBuffer buffer, uint counterValue) => buffer.SetCounterValue(counterValue);
        public void CopyCounterValue(ComputeBuffer src, ComputeBuffer dst, uint dstOffsetBytes) => ComputeBuffer.CopyCount(src, dst, (int)dstOffsetBytes);
        public void CopyCounterValue(GraphicsBuffer src, GraphicsBuffer dst, uint dstOffsetBytes) => GraphicsBuffer.CopyCount(src, dst, (int)dstOffsetBytes);

        // Completes next frame like AsyncGPUReadback: the buffer's contents are copied into output, then callback runs.
        public void RequestAsyncReadbackIntoNativeArray<T>(ref NativeArray<T> output, ComputeBuffer src, Action<AsyncGPUReadbackRequest> callback) where T : struct
            => ReadbackInto(output, () => src.Snapshot(-1, 0), callback);
        public void RequestAsyncReadbackIntoNativeArray<T>(ref NativeArray<T> output, GraphicsBuffer src, Action<AsyncGPUReadbackRequest> callback) where T : struct
            => ReadbackInto(output, () => src.Snapshot(-1, 0), callback);

        private static void ReadbackInto<T>(NativeArray<T> output, Func<byte[]> source, Action<AsyncGPUReadbackRequest> callback) where T : struct
        {
            AsyncGPUReadback.Enqueue(source, request =>
            {
                if (!request.hasError && output.IsCreated)
                {
                    NativeArray<T> data = request.GetData<T>();
                    data.AsSpan().Slice(0, Math.Min(data.Length, output.Length)).CopyTo(output.AsSpan());
                }
                callback?.Invoke(request);
            });
        }

        public void DrawMeshInstancedProcedural(Mesh mesh, int submeshIndex, Material material, int shaderPass, int count, MaterialPropertyBlock properties = null) { }
        public void DrawProcedural(Matrix4x4 matrix, Material material, int shaderPass, MeshTopology topology, int vertexCount, int instanceCount = 1, MaterialPropertyBlock properties = null) { }

        /// <summary>
        /// Binding targets has no effect in this stub, so later draws and blits go nowhere; in
        /// Unity they render into these colour and depth targets.
        /// </summary>
        public void SetRenderTarget(RenderTargetIdentifier color, RenderTargetIdentifier depth) { }
    }

    // The render graph's command buffer for unsafe passes: the same (empty) commands.
    public class UnsafeCommandBuffer : CommandBuffer { }

    public static class Blitter
    {
        /// <summary>
        /// Nothing is drawn in this stub; Unity's Blitter issues a full-screen draw that samples
        /// source with the given material pass into the currently bound target.
        /// </summary>
        public static void BlitTexture(CommandBuffer cmd, RTHandle source, Vector4 scaleBias, Material material, int pass) { }
    }

    // Per-frame data blocks, created on first request.
    public class ContextContainer : IDisposable
    {
        private readonly Dictionary<Type, object> items = new Dictionary<Type, object>();

        /// <summary>
        /// Asking for a type that is not stored yet creates it in this stub, whereas Unity's
        /// ContextContainer.Get throws unless the item was created first with Create&lt;T&gt;.
        /// </summary>
        public T Get<T>() where T : class, new()
        {
            if (!items.TryGetValue(typeof(T), out var item)) items[typeof(T)] = item = new T();
            return (T)item;
        }

        public void Dispose() => items.Clear();
    }

}

namespace UnityEngine.Rendering.RenderGraphModule
{
    [Flags]
    public enum AccessFlags { None = 0, Read = 1, Write = 2, Discard = 4, WriteAll = Write | Discard, ReadWrite = Read | Write }

    public struct TextureHandle
    {
        internal readonly int id;
        internal TextureHandle(int id) { this.id = id; }

        public bool IsValid() => id != 0;

        public static implicit operator RenderTargetIdentifier(TextureHandle handle) => new RenderTargetIdentifier((object)handle.id);
        public static implicit operator RTHandle(TextureHandle handle) => handle.IsValid() ? new RTHandle(null, handle) : null;
    }

    public struct TextureDesc
    {
        public TextureDesc(int width, int height, bool dynamicResolution = false, bool xrReady = false) : this()
        {
            this.width = width;
            this.height = height;
            filterMode = FilterMode.Point;
            wrapMode = TextureWrapMode.Repeat;
            clearBuffer = true;
        }

        public int width;
        public int height;
        public string name;
        public GraphicsFormat colorFormat;
        public bool enableRandomWrite;
        public FilterMode filterMode;
        public TextureWrapMode wrapMode;
        public bool clearBuffer;
    }

    public class UnsafeGraphContext
    {
        public UnsafeCommandBuffer cmd { get; } = new UnsafeCommandBuffer();
    }

    public delegate void BaseRenderFunc<PassData, ContextType>(PassData data, ContextType renderGraphContext) where PassData : class, new();

    public interface IBaseRenderGraphBuilder : IDisposable
    {
        void UseTexture(in TextureHandle input, AccessFlags flags = AccessFlags.Read);
        void UseAllGlobalTextures(bool enable);
        void AllowPassCulling(bool value);
        void AllowGlobalStateModification(bool value);
    }

    public interface IUnsafeRenderGraphBuilder : IBaseRenderGraphBuilder
    {
        void SetRenderFunc<PassData>(BaseRenderFunc<PassData, UnsafeGraphContext> renderFunc) where PassData : class, new();
    }

    // Declares passes and texture handles; Execute runs the render functions of the passes in the order they were added.
    public class RenderGraph
    {
        private sealed class Builder : IUnsafeRenderGraphBuilder
        {
            private readonly object passData;
            internal Action<UnsafeGraphContext> render;

            internal Builder(object passData) { this.passData = passData; }

            /// <summary>
            /// Texture use, global texture and culling declarations are all ignored in this stub,
            /// so nothing tracks dependencies and no pass is ever culled; Unity's render graph can
            /// drop a cullable pass whose outputs nobody reads.
            /// </summary>
            public void UseTexture(in TextureHandle input, AccessFlags flags = AccessFlags.Read) { }
            public void UseAllGlobalTextures(bool enable) { }
            public void AllowPassCulling(bool value) { }
            public void AllowGlobalStateModification(bool value) { }
            public void SetRenderFunc<PassData>(BaseRenderFunc<PassData, UnsafeGraphContext> renderFunc) where PassData : class, new()
                => render = context => renderFunc((PassData)passData, context);
            public void Dispose() { }
        }

        private readonly List<Builder> passes = new List<Builder>();
        private int nextHandle;

        /// <summary>
        /// The description is ignored and no texture is allocated; a handle is just the next
        /// counter value, starting at 1 so IsValid holds for every created handle, while in Unity
        /// it refers to a texture the graph allocates for the passes that use it.
        /// </summary>
        public TextureHandle CreateTexture(in TextureDesc desc) => new TextureHandle(++nextHandle);

        public IUnsafeRenderGraphBuilder AddUnsafePass<PassData>(string passName, out PassData passData) where PassData : class, new()
        {
            passData = new PassData();
            var builder = new Builder(passData);
            passes.Add(builder);
            return builder;
        }

        /// <summary>
        /// Passes run in the order they were added, with no compile, dependency or culling step; a
        /// pass whose builder never got a render function is skipped silently here, where Unity
        /// reports an error.
        /// </summary>
        internal void Execute()
        {
            var context = new UnsafeGraphContext();
            foreach (Builder pass in passes)
                pass.render?.Invoke(context);
            passes.Clear();
        }
    }
}

namespace UnityEngine.Rendering.Universal
{
    public enum RenderPassEvent
    {
        BeforeRendering = 0, BeforeRenderingShadows = 50, AfterRenderingShadows = 100, BeforeRenderingPrePasses = 150,
        AfterRenderingPrePasses = 200, BeforeRenderingGbuffer = 210, AfterRenderingGbuffer = 220, BeforeRenderingDeferredLights = 230,
        AfterRenderingDeferredLights = 240, BeforeRenderingOpaques = 250, AfterRenderingOpaques = 300, BeforeRenderingSkybox = 350,
        AfterRenderingSkybox = 400, BeforeRenderingTransparents = 450, AfterRenderingTransparents = 500, BeforeRenderingPostProcessing = 550,
        AfterRenderingPostProcessing = 600, AfterRendering = 1000
    }

    public class UniversalRenderPipelineAsset : RenderPipelineAsset
    {
        [SerializeField] private float m_ShadowDistance = 50f;
        public float shadowDistance { get => m_ShadowDistance; set => m_ShadowDistance = value; }

        // The renderer features every camera runs (in Unity they are listed by the renderer data asset).
        public List<ScriptableRendererFeature> rendererFeatures = new List<ScriptableRendererFeature>();
    }

    public class UniversalCameraData
    {
        public Camera camera;
        public RenderTextureDescriptor cameraTargetDescriptor = new RenderTextureDescriptor(Screen.width, Screen.height, RenderTextureFormat.Default, 24);
    }

    public class UniversalResourceData
    {
        public TextureHandle activeColorTexture;
        public TextureHandle activeDepthTexture;
        public bool isActiveTargetBackBuffer;
    }


    public struct RenderingData { }

    public abstract class ScriptableRenderPass
    {
        public RenderPassEvent renderPassEvent { get; set; } = RenderPassEvent.AfterRenderingOpaques;
        public virtual void RecordRenderGraph(RenderGraph renderGraph, ContextContainer frameData) { }
    }

    public abstract class ScriptableRenderer
    {
        internal readonly List<ScriptableRenderPass> queue = new List<ScriptableRenderPass>();
        public void EnqueuePass(ScriptableRenderPass pass) => queue.Add(pass);
    }

    public abstract class ScriptableRendererFeature : ScriptableObject, IDisposable
    {
        internal bool created;
        public bool isActive { get; private set; } = true;
        public void SetActive(bool active) => isActive = active;
        public abstract void Create();
        public abstract void AddRenderPasses(ScriptableRenderer renderer, ref RenderingData renderingData);
        public void Dispose() { }
    }

    // Renders every active, enabled camera after each frame with the features of the current pipeline asset.
    internal static class UniversalRenderPipeline
    {
        private sealed class Renderer : ScriptableRenderer { }

#pragma warning disable CA2255 // the stand-in hooks itself into the engine loop when it loads
        [ModuleInitializer]
#pragma warning restore CA2255
        internal static void Hook()
        {
            EngineLoop.AfterFrame += RenderCameras;
            EngineLoop.OnReset += () => GraphicsSettings.currentRenderPipeline = null;
        }

        internal static void RenderCameras()
        {
            if (!(GraphicsSettings.currentRenderPipeline is UniversalRenderPipelineAsset asset) || asset == null) return;
            // Cameras are taken in instance ID order in this stub; URP renders them sorted by
            // camera depth.
            foreach (Camera camera in Object.FindObjectsByType<Camera>(FindObjectsSortMode.InstanceID))
            {
                if (!camera.isActiveAndEnabled) continue;
                try { RenderCamera(asset, camera); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }

        internal static void RenderCamera(UniversalRenderPipelineAsset asset, Camera camera)
        {
            var renderer = new Renderer();
            var renderingData = new RenderingData();
            foreach (ScriptableRendererFeature feature in asset.rendererFeatures)
            {
                if (feature == null || !feature.isActive) continue;
                // Create runs once, on the first frame an active feature is rendered; Unity also
                // calls it when the feature is enabled or edited, so later changes to a feature's
                // settings do not re-run it here.
                if (!feature.created)
                {
                    feature.Create();
                    feature.created = true;
                }
                feature.AddRenderPasses(renderer, ref renderingData);
            }
            if (renderer.queue.Count == 0) return;
            // Passes run ordered by their event, in enqueue order within one event.
            var passes = new List<ScriptableRenderPass>(System.Linq.Enumerable.OrderBy(renderer.queue, p => p.renderPassEvent));

            var graph = new RenderGraph();
            using var frameData = new ContextContainer();
            UniversalCameraData cameraData = frameData.Get<UniversalCameraData>();
            cameraData.camera = camera;
            cameraData.cameraTargetDescriptor = new RenderTextureDescriptor(camera.pixelWidth, camera.pixelHeight, RenderTextureFormat.Default, 24);
            UniversalResourceData resourceData = frameData.Get<UniversalResourceData>();
            resourceData.activeColorTexture = graph.CreateTexture(new TextureDesc(camera.pixelWidth, camera.pixelHeight) { name = "_CameraColorTarget" });
            resourceData.activeDepthTexture = graph.CreateTexture(new TextureDesc(camera.pixelWidth, camera.pixelHeight) { name = "_CameraDepthTarget" });
            resourceData.isActiveTargetBackBuffer = camera.targetTexture == null;
            foreach (ScriptableRenderPass pass in passes)
                pass.RecordRenderGraph(graph, frameData);
            graph.Execute();
        }
    }
}
