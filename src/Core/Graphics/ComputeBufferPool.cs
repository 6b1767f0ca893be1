/*
 * Pools buffers of one stride and type in a free list. Rent takes the smallest free buffer that
 * fits, or allocates a new one with its count rounded up to a power of two, so a renter may get
 * more elements than it asked for. Rented buffers are not tracked: the caller owns a buffer until
 * it calls Return or Release. Locks on the free list and on the shared dictionary let several
 * threads call in.
 */
using System.Collections.Generic;
using UnityEngine;

namespace LORRIVEX
{
    /// <summary>
    /// Reuses compute buffers of one stride and type. Rent gives a buffer with at least the
    /// requested count; Return puts it back for reuse; Release frees it for good.
    /// Shared pools are keyed by (stride, type) and freed together by DisposeAllShared.
    /// </summary>
    public sealed class ComputeBufferPool
    {
        /// <summary>
        /// The dictionary itself serves as the lock for creating and looking up shared pools.
        /// </summary>
        private static readonly Dictionary<(int, ComputeBufferType), ComputeBufferPool> shared =
            new Dictionary<(int, ComputeBufferType), ComputeBufferPool>();

        private readonly int stride;
        private readonly ComputeBufferType type;
        private readonly List<ComputeBuffer> free = new List<ComputeBuffer>();

        public ComputeBufferPool(int stride, ComputeBufferType type = ComputeBufferType.Default)
        {
            this.stride = stride;
            this.type = type;
        }

        public static ComputeBufferPool GetShared(int stride, ComputeBufferType type = ComputeBufferType.Default)
        {
            lock (shared)
            {
                if (!shared.TryGetValue((stride, type), out ComputeBufferPool pool))
                {
                    pool = new ComputeBufferPool(stride, type);
                    shared.Add((stride, type), pool);
                }
                return pool;
            }
        }

        public ComputeBuffer Rent(int count)
        {
            // A count of zero or less is treated as 1.
            count = Mathf.Max(1, count);
            lock (free)
            {
                int best = -1;
                for (int i = 0; i < free.Count; i++)
                {
                    // Best fit: with free counts 64, 16 and 32 and a request of 20, 16 is too
                    // small and 32 beats 64, so the buffer with 32 elements is taken.
                    if (free[i].count >= count && (best < 0 || free[i].count < free[best].count))
                        best = i;
                }
                if (best >= 0)
                {
                    ComputeBuffer buffer = free[best];
                    free.RemoveAt(best);
                    return buffer;
                }
            }
            // New buffers are allocated outside the lock. A request of 20 allocates 32 elements; a
            // request of 64 allocates exactly 64.
            return new ComputeBuffer(Mathf.NextPowerOfTwo(count), stride, type);
        }

        public void Return(ComputeBuffer buffer)
        {
            if (buffer == null) return;
            lock (free)
            {
                // A buffer already in the list is not added a second time, so one free buffer
                // cannot be handed to two renters.
                if (!free.Contains(buffer))
                    free.Add(buffer);
            }
        }

        public void Release(ComputeBuffer buffer)
        {
            if (buffer == null) return;
            lock (free)
            {
                // The buffer is removed from the free list before it is released, so a later Rent
                // cannot hand out a released buffer.
                free.Remove(buffer);
            }
            buffer.Release();
        }

        public void DisposeAll()
        {
            lock (free)
            {
                // Only free buffers are released here; buffers still rented stay with their
                // callers.
                for (int i = 0; i < free.Count; i++)
                    free[i].Release();
                free.Clear();
            }
        }

        public static void DisposeAllShared()
        {
            lock (shared)
            {
                // The pools stay in the dictionary after this call, empty and still usable.
                foreach (ComputeBufferPool pool in shared.Values)
                    pool.DisposeAll();
            }
        }
    }
}
