/*
 * Keeps a lock-guarded free list of persistent native arrays so that worker threads can reuse
 * them. Rent takes the shortest free array that is long enough, or else allocates a new one.
 * Return puts an array back once. DisposeAll frees only the arrays in the free list, so arrays
 * still rented stay with their renters.
 */
using System.Collections.Generic;
using Unity.Collections;
using UnityEngine;

namespace LORRIVEX
{
    /// <summary>
    /// Reuses persistent native arrays (used by flow-field searches on worker threads).
    /// Rent gives an array with at least the requested length; Return puts it back.
    /// </summary>
    public sealed class NativeArrayPool<T> where T : struct
    {
        private readonly List<NativeArray<T>> free = new List<NativeArray<T>>();

        public NativeArray<T> Rent(int length)
        {
            length = Mathf.Max(1, length);
            lock (free)
            {
                int best = -1;
                for (int i = 0; i < free.Count; i++)
                {
                    // Best fit: for a request of 5 with free lengths 8, 16 and 4, the 4 is too
                    // short and the 8 wins over the 16.
                    if (free[i].Length >= length && (best < 0 || free[i].Length < free[best].Length))
                        best = i;
                }
                if (best >= 0)
                {
                    NativeArray<T> array = free[best];
                    free.RemoveAt(best);
                    return array;
                }
            }
            // The new array is allocated outside the lock and rounded up, so a request of 5 gets
            // length 8 and a request of 0 gets length 1.
            return new NativeArray<T>(Mathf.NextPowerOfTwo(length), Allocator.Persistent);
        }

        public void Return(NativeArray<T> array)
        {
            if (!array.IsCreated) return;
            lock (free)
            {
                // A second Return of the same array does not add a duplicate entry.
                if (!free.Contains(array))
                    free.Add(array);
            }
        }

        public void DisposeAll()
        {
            lock (free)
            {
                for (int i = 0; i < free.Count; i++)
                {
                    if (free[i].IsCreated)
                        free[i].Dispose();
                }
                free.Clear();
            }
        }
    }
}
