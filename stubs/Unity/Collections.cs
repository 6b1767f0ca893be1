// Stand-in for the Unity Collections and Jobs packages (Unity.Collections, Unity.Collections.LowLevel.Unsafe, Unity.Jobs):
// NativeArray is backed by a pinned managed array so its pointers are real; NativeHashMap by a Dictionary.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using SysUnsafe = System.Runtime.CompilerServices.Unsafe;

namespace Unity.Collections
{
    public enum Allocator { Invalid, None, Temp, TempJob, Persistent, Domain, AudioKernel }

    public enum NativeArrayOptions { UninitializedMemory = 0, ClearMemory = 1 }

    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Parameter)]
    public sealed class ReadOnlyAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Parameter)]
    public sealed class WriteOnlyAttribute : Attribute { }

    public struct NativeArray<T> : IDisposable, IEnumerable<T>, IEquatable<NativeArray<T>> where T : struct
    {
        internal T[] m_Array;
        internal int m_Offset;
        internal int m_Length;

        /// <summary>
        /// The allocator and options are ignored. Storage is always a pinned managed array, which
        /// comes back zeroed even when UninitializedMemory is asked for.
        /// </summary>
        public NativeArray(int length, Allocator allocator, NativeArrayOptions options = NativeArrayOptions.ClearMemory)
        {
            if (length < 0) throw new ArgumentOutOfRangeException(nameof(length));
            m_Array = GC.AllocateArray<T>(length, pinned: true);
            m_Offset = 0;
            m_Length = length;
        }

        public NativeArray(T[] array, Allocator allocator) : this(array.Length, allocator)
        {
            array.CopyTo(m_Array, 0);
        }

        public NativeArray(NativeArray<T> array, Allocator allocator) : this(array.Length, allocator)
        {
            array.AsReadOnlySpan().CopyTo(m_Array);
        }

        public int Length => m_Length;
        public bool IsCreated => m_Array != null;

        /// <summary>
        /// Returns a reference, so an element can be changed in place, even through a copy of the
        /// struct. Unity's indexer is a get/set pair that passes elements by value.
        /// </summary>
        public ref T this[int index]
        {
            get
            {
                if ((uint)index >= (uint)m_Length) throw new IndexOutOfRangeException($"Index {index} is out of range of '{m_Length}' Length.");
                return ref m_Array[m_Offset + index];
            }
        }

        public Span<T> AsSpan() => new Span<T>(m_Array, m_Offset, m_Length);
        public ReadOnlySpan<T> AsReadOnlySpan() => new ReadOnlySpan<T>(m_Array, m_Offset, m_Length);

        /// <summary>
        /// Only this struct value loses its array. Other copies and sub-arrays of the same storage
        /// stay readable and writable, whereas Unity's safety checks make them throw after Dispose.
        /// </summary>
        public void Dispose()
        {
            if (m_Array == null) throw new ObjectDisposedException("The NativeArray has been deallocated.");
            m_Array = null;
            m_Length = 0;
        }

        /// <summary>
        /// These copies throw only when the target span is shorter than the source, so a longer
        /// target or a shorter source goes through. Unity's CopyFrom, CopyTo and Copy throw
        /// whenever the two lengths differ.
        /// </summary>
        public void CopyFrom(T[] array) => array.AsSpan().CopyTo(AsSpan());
        public void CopyTo(T[] array) => AsReadOnlySpan().CopyTo(array);
        public void CopyTo(NativeArray<T> array) => AsReadOnlySpan().CopyTo(array.AsSpan());
        public T[] ToArray() => AsReadOnlySpan().ToArray();

        public NativeArray<T> GetSubArray(int start, int length)
        {
            if (start < 0 || length < 0 || start + length > m_Length) throw new ArgumentOutOfRangeException(nameof(start));
            return new NativeArray<T> { m_Array = m_Array, m_Offset = m_Offset + start, m_Length = length };
        }

        public static void Copy(NativeArray<T> src, NativeArray<T> dst) => src.AsReadOnlySpan().CopyTo(dst.AsSpan());
        public static void Copy(T[] src, NativeArray<T> dst) => src.AsSpan().CopyTo(dst.AsSpan());
        public static void Copy(NativeArray<T> src, T[] dst) => src.AsReadOnlySpan().CopyTo(dst);
        public static void Copy(NativeArray<T> src, T[] dst, int length) => src.AsReadOnlySpan().Slice(0, length).CopyTo(dst);
        public static void Copy(T[] src, NativeArray<T> dst, int length) => src.AsSpan(0, length).CopyTo(dst.AsSpan());
        public static void Copy(NativeArray<T> src, int srcIndex, NativeArray<T> dst, int dstIndex, int length)
            => src.AsReadOnlySpan().Slice(srcIndex, length).CopyTo(dst.AsSpan().Slice(dstIndex));
        public static void Copy(T[] src, int srcIndex, NativeArray<T> dst, int dstIndex, int length)
            => src.AsSpan(srcIndex, length).CopyTo(dst.AsSpan().Slice(dstIndex));
        public static void Copy(NativeArray<T> src, int srcIndex, T[] dst, int dstIndex, int length)
            => src.AsReadOnlySpan().Slice(srcIndex, length).CopyTo(dst.AsSpan(dstIndex));

        public IEnumerator<T> GetEnumerator()
        {
            for (int i = 0; i < m_Length; i++) yield return m_Array[m_Offset + i];
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public bool Equals(NativeArray<T> other) => m_Array == other.m_Array && m_Offset == other.m_Offset && m_Length == other.m_Length;
        public override bool Equals(object obj) => obj is NativeArray<T> other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(m_Array, m_Offset, m_Length);
    }

    // A view into part of a NativeArray (same storage).
    public struct NativeSlice<T> where T : struct
    {
        private NativeArray<T> m_View;
        public NativeSlice(NativeArray<T> array, int start, int length) { m_View = array.GetSubArray(start, length); }

        public int Length => m_View.Length;
        public ref T this[int index] => ref m_View[index];
        public void CopyTo(T[] array) => m_View.CopyTo(array);
        public T[] ToArray() => m_View.ToArray();
    }

    public static class NativeSliceExtensions
    {
        public static NativeSlice<T> Slice<T>(this NativeArray<T> array, int start, int length) where T : struct => new NativeSlice<T>(array, start, length);
        public static NativeSlice<T> Slice<T>(this NativeArray<T> array, int start) where T : struct => new NativeSlice<T>(array, start, array.Length - start);
        public static NativeSlice<T> Slice<T>(this NativeArray<T> array) where T : struct => new NativeSlice<T>(array, 0, array.Length);
    }

    public struct NativeHashMap<TKey, TValue> : IDisposable, IEnumerable<KeyValuePair<TKey, TValue>>
        where TKey : unmanaged, IEquatable<TKey> where TValue : unmanaged
    {
        private Dictionary<TKey, TValue> m_Map;

        public NativeHashMap(int initialCapacity, Allocator allocator) { m_Map = new Dictionary<TKey, TValue>(initialCapacity); }

        public bool IsCreated => m_Map != null;
        public int Count => m_Map.Count;

        public TValue this[TKey key]
        {
            get => m_Map.TryGetValue(key, out var v) ? v : throw new ArgumentException($"Key: {key} is not present.");
            set => m_Map[key] = value;
        }

        public bool TryAdd(TKey key, TValue value) => m_Map.TryAdd(key, value);
        public void Add(TKey key, TValue value)
        {
            if (!m_Map.TryAdd(key, value)) throw new ArgumentException($"An item with the same key has already been added: {key}");
        }
        public bool Remove(TKey key) => m_Map.Remove(key);
        public bool TryGetValue(TKey key, out TValue item) => m_Map.TryGetValue(key, out item);
        public bool ContainsKey(TKey key) => m_Map.ContainsKey(key);
        public void Clear() => m_Map.Clear();
        public void Dispose() { m_Map = null; }

        public NativeArray<TKey> GetKeyArray(Allocator allocator)
        {
            var result = new NativeArray<TKey>(m_Map.Count, allocator);
            m_Map.Keys.CopyTo(result.m_Array, 0);
            return result;
        }

        public NativeArray<TValue> GetValueArray(Allocator allocator)
        {
            var result = new NativeArray<TValue>(m_Map.Count, allocator);
            m_Map.Values.CopyTo(result.m_Array, 0);
            return result;
        }

        public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator() => m_Map.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace Unity.Collections.LowLevel.Unsafe
{
    public static unsafe class NativeArrayUnsafeUtility
    {
        public static void* GetUnsafePtr<T>(this NativeArray<T> nativeArray) where T : struct
            => (byte*)SysUnsafe.AsPointer(ref MemoryMarshal.GetArrayDataReference(nativeArray.m_Array)) + (long)nativeArray.m_Offset * SysUnsafe.SizeOf<T>();

        public static void* GetUnsafeReadOnlyPtr<T>(this NativeArray<T> nativeArray) where T : struct => GetUnsafePtr(nativeArray);
    }

    public static unsafe class UnsafeUtility
    {
        public static int SizeOf<T>() where T : struct => SysUnsafe.SizeOf<T>();
    }
}

namespace Unity.Jobs
{
    // Jobs run synchronously here, so a handle is always complete.
    public struct JobHandle
    {
        public bool IsCompleted => true;
        public void Complete() { }
    }
}
