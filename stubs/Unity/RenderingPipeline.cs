// Stand-in for the Unity render pipeline API (UnityEngine.Rendering CommandBuffer/RTHandle/GraphicsSettings,
// URP's ScriptableRenderPass and frame data, the RenderGraph module, Blitter, GraphicsFormat): passes can be
// declared and recorded, but no pipeline runs them and every command does nothing.
using System;
using System.Collections.Generic;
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

    // Records nothing: no pipeline executes command buffers here.
    public class CommandBuffer : IDisposable
    {
        public string name { get; set; }
        public void Dispose() { }

        public void SetComputeBufferParam(ComputeShader computeShader, int kernelIndex, int nameID, ComputeBuffer buffer) { }
        public void SetComputeBufferParam(ComputeShader computeShader, int kernelIndex, string name, ComputeBuffer buffer) { }
        public void SetComputeBufferParam(ComputeShader computeShader, int kernelIndex, int nameID, GraphicsBuffer buffer) { }
        public void SetComputeBufferParam(ComputeShader computeShader, int kernelIndex, string name, GraphicsBuffer buffer) { }
        public void SetComputeTextureParam(ComputeShader computeShader, int kernelIndex, int nameID, RenderTargetIdentifier rt) { }
        public void SetComputeTextureParam(ComputeShader computeShader, int kernelIndex, string name, RenderTargetIdentifier rt) { }
        public void SetComputeIntParam(ComputeShader computeShader, int nameID, int val) { }
        public void SetComputeIntParam(ComputeShader computeShader, string name, int val) { }
        public void SetComputeFloatParam(ComputeShader computeShader, int nameID, float val) { }
        public void SetComputeFloatParam(ComputeShader computeShader, string name, float val) { }
        public void SetComputeVectorParam(ComputeShader computeShader, int nameID, Vector4 val) { }
        public void SetComputeVectorParam(ComputeShader computeShader, string name, Vector4 val) { }
        public void SetComputeMatrixParam(ComputeShader computeShader, int nameID, Matrix4x4 val) { }
        public void SetComputeMatrixParam(ComputeShader computeShader, string name, Matrix4x4 val) { }
        public void DispatchCompute(ComputeShader computeShader, int kernelIndex, int threadGroupsX, int threadGroupsY, int threadGroupsZ) { }

        public void SetBufferCounterValue(ComputeBuffer buffer, uint counterValue) { }
        public void SetBufferCounterValue(GraphicsBuffer buffer, uint counterValue) { }
        public void CopyCounterValue(ComputeBuffer src, ComputeBuffer dst, uint dstOffsetBytes) { }
        public void CopyCounterValue(GraphicsBuffer src, GraphicsBuffer dst, uint dstOffsetBytes) { }

        public void RequestAsyncReadbackIntoNativeArray<T>(ref NativeArray<T> output, ComputeBuffer src, Action<AsyncGPUReadbackRequest> callback) where T : struct { }
        public void RequestAsyncReadbackIntoNativeArray<T>(ref NativeArray<T> output, GraphicsBuffer src, Action<AsyncGPUReadbackRequest> callback) where T : struct { }

        public void DrawMeshInstancedProcedural(Mesh mesh, int submeshIndex, Material material, int shaderPass, int count, MaterialPropertyBlock properties = null) { }
        public void DrawProcedural(Matrix4x4 matrix, Material material, int shaderPass, MeshTopology topology, int vertexCount, int instanceCount = 1, MaterialPropertyBlock properties = null) { }

        public void SetRenderTarget(RenderTargetIdentifier color, RenderTargetIdentifier depth) { }
    }

    // The render graph's command buffer for unsafe passes: the same (empty) commands.
    public class UnsafeCommandBuffer : CommandBuffer { }

    public static class Blitter
    {
        public static void BlitTexture(CommandBuffer cmd, RTHandle source, Vector4 scaleBias, Material material, int pass) { }
    }

    // Per-frame data blocks, created on first request.
    public class ContextContainer : IDisposable
    {
        private readonly Dictionary<Type, object> items = new Dictionary<Type, object>();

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

    // Declares passes and resources; nothing executes them.
    public class RenderGraph
    {
        private sealed class Builder : IUnsafeRenderGraphBuilder
        {
            public void UseTexture(in TextureHandle input, AccessFlags flags = AccessFlags.Read) { }
            public void UseAllGlobalTextures(bool enable) { }
            public void AllowPassCulling(bool value) { }
            public void AllowGlobalStateModification(bool value) { }
            public void SetRenderFunc<PassData>(BaseRenderFunc<PassData, UnsafeGraphContext> renderFunc) where PassData : class, new() { }
            public void Dispose() { }
        }

        private int nextHandle;

        public TextureHandle CreateTexture(in TextureDesc desc) => new TextureHandle(++nextHandle);

        public IUnsafeRenderGraphBuilder AddUnsafePass<PassData>(string passName, out PassData passData) where PassData : class, new()
        {
            passData = new PassData();
            return new Builder();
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
        private readonly List<ScriptableRenderPass> queue = new List<ScriptableRenderPass>();
        public void EnqueuePass(ScriptableRenderPass pass) => queue.Add(pass);
    }

    public abstract class ScriptableRendererFeature : ScriptableObject, IDisposable
    {
        public abstract void Create();
        public abstract void AddRenderPasses(ScriptableRenderer renderer, ref RenderingData renderingData);
        public void Dispose() { }
    }
}
