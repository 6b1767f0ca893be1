// Stand-in for the Unity engine's GPU compute side (UnityEngine.ComputeBuffer, GraphicsBuffer, ComputeShader,
// AsyncGPUReadback, fences): buffers keep their bytes in memory, shaders keep their parameters, Dispatch runs nothing,
// readbacks complete at the start of the next frame with the contents the buffer has then.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Unity.Collections;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum ComputeBufferType { Default = 0, Raw = 1, Append = 2, Counter = 4, Constant = 8, Structured = 16, DrawIndirect = 256, IndirectArguments = 256 }

    // Shared storage of ComputeBuffer and GraphicsBuffer: count * stride bytes plus the hidden append counter.
    public abstract class GpuBufferStorage : IDisposable
    {
        internal byte[] bytes;
        internal uint counter;

        protected GpuBufferStorage(int count, int stride)
        {
            if (count < 0 || stride <= 0) throw new ArgumentException($"Invalid buffer size: count {count}, stride {stride}");
            this.count = count;
            this.stride = stride;
            bytes = new byte[(long)count * stride];
        }

        public int count { get; }
        public int stride { get; }
        public string name { get; set; }
        public bool IsValid() => bytes != null;
        public void Release() => bytes = null;
        public void Dispose() => Release();
        public void SetCounterValue(uint counterValue) => counter = counterValue;

        private Span<byte> Target(int bufferStartIndex, int elementCount, int elementSize)
        {
            if (bytes == null) throw new ObjectDisposedException(GetType().Name);
            long start = (long)bufferStartIndex * elementSize; // like Unity: indices count elements of the data's type
            long len = (long)elementCount * elementSize;
            if (bufferStartIndex < 0 || elementCount < 0 || start + len > bytes.Length)
                throw new ArgumentException($"Bad indices/count arguments (buffer start {bufferStartIndex}, count {elementCount}, buffer size {bytes.Length} bytes)");
            return bytes.AsSpan((int)start, (int)len);
        }

        private void Write<T>(ReadOnlySpan<T> data, int bufferStartIndex) where T : struct
            => MemoryMarshal.AsBytes(data).CopyTo(Target(bufferStartIndex, data.Length, Unsafe.SizeOf<T>()));

        private void Read<T>(Span<T> data, int bufferStartIndex) where T : struct
            => Target(bufferStartIndex, data.Length, Unsafe.SizeOf<T>()).CopyTo(MemoryMarshal.AsBytes(data));

        public void SetData<T>(T[] data) where T : struct => Write<T>(data, 0);
        public void SetData<T>(List<T> data) where T : struct => Write<T>(CollectionsMarshal.AsSpan(data), 0);
        public void SetData<T>(NativeArray<T> data) where T : struct => Write<T>(data.AsReadOnlySpan(), 0);
        public void SetData<T>(T[] data, int managedBufferStartIndex, int computeBufferStartIndex, int count) where T : struct
            => Write<T>(data.AsSpan(managedBufferStartIndex, count), computeBufferStartIndex);
        public void SetData<T>(List<T> data, int managedBufferStartIndex, int computeBufferStartIndex, int count) where T : struct
            => Write<T>(CollectionsMarshal.AsSpan(data).Slice(managedBufferStartIndex, count), computeBufferStartIndex);
        public void SetData<T>(NativeArray<T> data, int nativeBufferStartIndex, int computeBufferStartIndex, int count) where T : struct
            => Write<T>(data.AsReadOnlySpan().Slice(nativeBufferStartIndex, count), computeBufferStartIndex);

        public void GetData<T>(T[] data) where T : struct => Read<T>(data.AsSpan(0, Math.Min(data.Length, bytes.Length / Unsafe.SizeOf<T>())), 0);
        public void GetData<T>(T[] data, int managedBufferStartIndex, int computeBufferStartIndex, int count) where T : struct
            => Read<T>(data.AsSpan(managedBufferStartIndex, count), computeBufferStartIndex);

        // Raw bytes [offset, offset + size) for readbacks; size < 0 means to the end.
        internal byte[] Snapshot(int size, int offset)
        {
            if (bytes == null) return null;
            if (size < 0) size = bytes.Length - offset;
            if (offset < 0 || size < 0 || offset + size > bytes.Length) return null;
            return bytes.AsSpan(offset, size).ToArray();
        }

        internal void CopyCounterTo(GpuBufferStorage dst, int dstOffsetBytes)
            => MemoryMarshal.Write(dst.bytes.AsSpan(dstOffsetBytes, sizeof(uint)), in counter);
    }

    public sealed class ComputeBuffer : GpuBufferStorage
    {
        public ComputeBuffer(int count, int stride) : this(count, stride, ComputeBufferType.Default) { }
        public ComputeBuffer(int count, int stride, ComputeBufferType type) : base(count, stride) { this.type = type; }

        public ComputeBufferType type { get; }

        // Writes the append/counter value of src as a uint into dst at dstOffsetBytes.
        public static void CopyCount(ComputeBuffer src, ComputeBuffer dst, int dstOffsetBytes) => src.CopyCounterTo(dst, dstOffsetBytes);
    }

    public sealed class GraphicsBuffer : GpuBufferStorage
    {
        [Flags]
        public enum Target
        {
            Vertex = 1, Index = 2, CopySource = 4, CopyDestination = 8, Structured = 16, Raw = 32, Append = 64,
            Counter = 128, IndirectArguments = 256, Constant = 512
        }

        public GraphicsBuffer(Target target, int count, int stride) : base(count, stride) { this.target = target; }

        public Target target { get; }

        public static void CopyCount(GraphicsBuffer src, GraphicsBuffer dst, int dstOffsetBytes) => src.CopyCounterTo(dst, dstOffsetBytes);
    }

    public sealed class ComputeShader : Object
    {
        private readonly Dictionary<string, int> kernels = new Dictionary<string, int>();
        private readonly Dictionary<int, object> values = new Dictionary<int, object>();
        private readonly Dictionary<(int kernel, int id), object> kernelValues = new Dictionary<(int, int), object>();

        // Every kernel name gets a stable index (the kernels themselves are not in the repository).
        public int FindKernel(string name)
        {
            // A name not seen before simply gets the next free index here, so every name is
            // accepted; Unity throws when the shader has no kernel of that name.
            if (!kernels.TryGetValue(name, out int index))
            {
                index = kernels.Count;
                kernels.Add(name, index);
            }
            return index;
        }

        public void SetBuffer(int kernelIndex, int nameID, ComputeBuffer buffer) => kernelValues[(kernelIndex, nameID)] = buffer;
        public void SetBuffer(int kernelIndex, string name, ComputeBuffer buffer) => SetBuffer(kernelIndex, Shader.PropertyToID(name), buffer);
        public void SetBuffer(int kernelIndex, int nameID, GraphicsBuffer buffer) => kernelValues[(kernelIndex, nameID)] = buffer;
        public void SetBuffer(int kernelIndex, string name, GraphicsBuffer buffer) => SetBuffer(kernelIndex, Shader.PropertyToID(name), buffer);
        public void SetTexture(int kernelIndex, int nameID, Texture texture) => kernelValues[(kernelIndex, nameID)] = texture;
        public void SetTexture(int kernelIndex, string name, Texture texture) => SetTexture(kernelIndex, Shader.PropertyToID(name), texture);
        /// <summary>
        /// mipLevel is dropped here and only the texture is stored, unlike Unity, which binds just
        /// that mip level of the texture to the kernel.
        /// </summary>
        public void SetTexture(int kernelIndex, int nameID, Texture texture, int mipLevel) => SetTexture(kernelIndex, nameID, texture);
        public void SetTexture(int kernelIndex, string name, Texture texture, int mipLevel) => SetTexture(kernelIndex, name, texture);

        public void SetInt(int nameID, int val) => values[nameID] = val;
        public void SetInt(string name, int val) => SetInt(Shader.PropertyToID(name), val);
        public void SetInts(int nameID, params int[] values) => this.values[nameID] = (int[])values.Clone();
        public void SetInts(string name, params int[] values) => SetInts(Shader.PropertyToID(name), values);
        public void SetFloat(int nameID, float val) => values[nameID] = val;
        public void SetFloat(string name, float val) => SetFloat(Shader.PropertyToID(name), val);
        public void SetFloats(int nameID, params float[] values) => this.values[nameID] = (float[])values.Clone();
        public void SetFloats(string name, params float[] values) => SetFloats(Shader.PropertyToID(name), values);
        public void SetBool(int nameID, bool val) => values[nameID] = val;
        public void SetBool(string name, bool val) => SetBool(Shader.PropertyToID(name), val);
        public void SetVector(int nameID, Vector4 val) => values[nameID] = val;
        public void SetVector(string name, Vector4 val) => SetVector(Shader.PropertyToID(name), val);
        public void SetVectorArray(int nameID, Vector4[] values) => this.values[nameID] = (Vector4[])values.Clone();
        public void SetVectorArray(string name, Vector4[] values) => SetVectorArray(Shader.PropertyToID(name), values);
        public void SetMatrix(int nameID, Matrix4x4 val) => values[nameID] = val;
        public void SetMatrix(string name, Matrix4x4 val) => SetMatrix(Shader.PropertyToID(name), val);
        internal void SetBinding(int kernelIndex, int nameID, object value) => kernelValues[(kernelIndex, nameID)] = value;

        // Read back what was set (for hosts and tests): global values by id, per-kernel bindings by (kernel, id).
        public object GetValue(int nameID) => values.TryGetValue(nameID, out var v) ? v : null;
        public object GetValue(int kernelIndex, int nameID) => kernelValues.TryGetValue((kernelIndex, nameID), out var v) ? v : null;

        // The kernels are not available: dispatching runs nothing.
        public void Dispatch(int kernelIndex, int threadGroupsX, int threadGroupsY, int threadGroupsZ) { }
    }
}

namespace UnityEngine.Rendering
{
    public struct AsyncGPUReadbackRequest
    {
        internal sealed class State
        {
            public Func<byte[]> source;
            public byte[] data;
            public bool done, hasError;
            public Action<AsyncGPUReadbackRequest> callback;
        }

        internal State state;

        public bool done => state == null || state.done;
        public bool hasError => state == null || state.hasError;

        public void WaitForCompletion() => AsyncGPUReadback.Complete(state);

        /// <summary>
        /// layer is ignored here and all read-back bytes are returned; in Unity it selects one
        /// layer of a texture array readback.
        /// </summary>
        public NativeArray<T> GetData<T>(int layer = 0) where T : struct
        {
            if (state == null || !state.done || state.hasError) throw new InvalidOperationException("Cannot access the data as it is not available");
            var result = new NativeArray<T>(state.data.Length / Unsafe.SizeOf<T>(), Allocator.None);
            state.data.AsSpan(0, result.Length * Unsafe.SizeOf<T>()).CopyTo(MemoryMarshal.AsBytes(result.AsSpan()));
            return result;
        }
    }

    public static class AsyncGPUReadback
    {
        private static readonly List<AsyncGPUReadbackRequest.State> pending = new List<AsyncGPUReadbackRequest.State>();

        // Requests complete at the start of the next frame; a reset drops them and the render statics.
#pragma warning disable CA2255 // the stand-in hooks itself into the engine loop when it loads
        [ModuleInitializer]
#pragma warning restore CA2255
        internal static void Hook()
        {
            EngineLoop.BeforeFrame += CompletePending;
            EngineLoop.OnReset += () =>
            {
                pending.Clear();
                Shader.ResetGlobals();
                RenderTexture.active = null;
            };
        }

        internal static AsyncGPUReadbackRequest Enqueue(Func<byte[]> source, Action<AsyncGPUReadbackRequest> callback)
        {
            var state = new AsyncGPUReadbackRequest.State { source = source, callback = callback };
            pending.Add(state);
            return new AsyncGPUReadbackRequest { state = state };
        }

        // Runs at the start of each frame: completes every request made before it.
        internal static void CompletePending()
        {
            var batch = pending.ToArray();
            pending.Clear();
            foreach (var state in batch)
                Complete(state);
        }

        internal static void Complete(AsyncGPUReadbackRequest.State state)
        {
            if (state == null || state.done) return;
            pending.Remove(state);
            state.data = state.source();
            state.hasError = state.data == null;
            state.done = true;
            state.callback?.Invoke(new AsyncGPUReadbackRequest { state = state });
        }

        public static AsyncGPUReadbackRequest Request(ComputeBuffer src, Action<AsyncGPUReadbackRequest> callback = null)
            => Request(src, -1, 0, callback);
        public static AsyncGPUReadbackRequest Request(ComputeBuffer src, int size, int offset, Action<AsyncGPUReadbackRequest> callback = null)
            => Enqueue(() => src.Snapshot(size, offset), callback);
        public static AsyncGPUReadbackRequest Request(GraphicsBuffer src, Action<AsyncGPUReadbackRequest> callback = null)
            => Request(src, -1, 0, callback);
        public static AsyncGPUReadbackRequest Request(GraphicsBuffer src, int size, int offset, Action<AsyncGPUReadbackRequest> callback = null)
            => Enqueue(() => src.Snapshot(size, offset), callback);
        /// <summary>
        /// mipIndex is not passed on here, unlike Unity, which reads back only that mip level of
        /// the texture.
        /// </summary>
        public static AsyncGPUReadbackRequest Request(Texture src, int mipIndex = 0, Action<AsyncGPUReadbackRequest> callback = null)
            => Enqueue(() => src.ReadBytes(src.format), callback);
        public static AsyncGPUReadbackRequest Request(Texture src, int mipIndex, TextureFormat dstFormat, Action<AsyncGPUReadbackRequest> callback = null)
            => Enqueue(() => src.ReadBytes(dstFormat), callback);
    }

    public enum GraphicsFenceType { AsyncQueueSynchronisation, CPUSynchronisation }

    [Flags]
    public enum SynchronisationStageFlags { VertexProcessing = 1, PixelProcessing = 2, ComputeProcessing = 4, AllGPUOperations = 7 }

    public struct GraphicsFence
    {
        /// <summary>
        /// Every fence reports passed at once here; in Unity it stays false until the GPU has
        /// worked through the commands issued before the fence.
        /// </summary>
        public bool passed => true;
    }
}
