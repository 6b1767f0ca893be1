/*
 * Holds the per-template rendering state for GPU instances and unpacks per-instance data read back
 * from the GPU. LORRIVEXTemplateRanges maps a physical instance index to template entries. Each
 * LORRIVEXTemplateEntry owns one half-open slice of physical indices and a parallel set of per-LOD
 * buffers and counters. Call AllocateLODBuffers or EnsureLODBuffersCapacity before those lists are
 * indexed, and call ReleaseLODBuffers to free the append buffers and return the count buffers to
 * the shared pool.
 */
using System;
using System.Collections.Generic;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Rendering;

namespace LORRIVEX
{
    // ---------------------------------------------------------------
    // Set of template entries, each covering a contiguous range
    // of physical instance indices.
    // ---------------------------------------------------------------
    public struct LORRIVEXTemplateRanges
    {
        /// <summary>
        /// May be null, in which case IsWithinRange reports false for every index.
        /// </summary>
        public LORRIVEXTemplateEntry[] entries;

        // Quick check: does a physical GPU index belong to this template?
        public bool IsWithinRange(ushort tgtPhys)
        {
            if (entries == null)
                return false;

            // Linear scan that stops at the first entry whose range contains the index.
            for (int i = 0; i < entries.Length; i++)
            {
                if (entries[i].IsWithinRange(tgtPhys))
                    return true;
            }

            return false;
        }
    }

    [Serializable]
    public class LORRIVEXTemplateEntry
    {
        [SerializeField] public Template template;
        /// <summary>
        /// Start and count define the half-open range [startIndex, startIndex + count) of physical
        /// indices.
        /// </summary>
        [NonSerialized] public int startIndex;
        [NonSerialized] public int count;

        // LOD RENDERING STATE
        [NonSerialized] public readonly List<ComputeBuffer> lodWriteBuffers = new();
        [NonSerialized] public readonly List<ComputeBuffer> lodCountBuffers = new();
        [NonSerialized] public readonly List<ComputeBuffer> lodRenderBuffers = new();
        /// <summary>
        /// Static, so every entry rents its per-LOD count buffers from one shared pool, and
        /// ReleaseLODBuffers gives them back instead of releasing them.
        /// </summary>
        readonly static ComputeBufferPool LodCountPool = ComputeBufferPool.GetShared(4, ComputeBufferType.Raw);
        [NonSerialized] public readonly List<int> cachedLodCounts = new();
        [NonSerialized] public readonly List<int> tempLodCounts = new();
        [NonSerialized] public readonly List<Material> runtimeMaterials = new();
        /// <summary>
        /// The prepass flag and pending readback count are reset by both allocate and release, but
        /// neither resets lodPrepassEpoch.
        /// </summary>
        [NonSerialized] public bool lodPrepassInProgress;
        [NonSerialized] public int pendingLodReadbacks;
        [NonSerialized] public int lodPrepassEpoch;

        public void AllocateLODBuffers(int capacity, int lodCount)
        {
            ComputeBuffer App()
            {
                // Each append buffer holds up to capacity uint elements.
                return new ComputeBuffer(capacity, sizeof(uint), ComputeBufferType.Append);
            }

            ComputeBuffer Ind()
            {
                // Count buffers are rented from a shared pool.
                return LodCountPool.Rent(1);
            }

            // Clamping keeps every buffer at least one element and at least one LOD; capacity 0
            // becomes 1.
            capacity = Mathf.Max(1, capacity);
            lodCount = Mathf.Max(1, lodCount);

            // Freeing the previous set first stops repeated calls from leaking GPU memory and
            // keeps each list exactly lodCount long.
            ReleaseLODBuffers();

            // The five lists grow together, so index i in each list refers to the same LOD.
            for (int i = 0; i < lodCount; i++)
            {
                lodWriteBuffers.Add(App());
                lodRenderBuffers.Add(App());
                lodCountBuffers.Add(Ind());
                cachedLodCounts.Add(0);
                tempLodCounts.Add(0);
            }

            lodPrepassInProgress = false;
            pendingLodReadbacks = 0;
        }

        public void EnsureLODBuffersCapacity(int capacity, int lodCount)
        {
            capacity = Mathf.Max(1, capacity);
            lodCount = Mathf.Max(1, lodCount);

            // Only buffer 0 is checked because all LODs are allocated with the same capacity. For
            // example, 3 LODs at capacity 1024 are kept for a request of (500, 3) but rebuilt for
            // (2000, 3) or (500, 4), so capacity grows but never shrinks here.
            if (lodWriteBuffers.Count == lodCount
                && lodWriteBuffers.Count > 0
                && lodWriteBuffers[0] != null
                && lodWriteBuffers[0].count >= capacity)
            {
                return;
            }

            AllocateLODBuffers(capacity, lodCount);
        }

        public void ReleaseLODBuffers()
        {
            for (int i = 0; i < lodWriteBuffers.Count; i++)
            {
                // Write and render buffers are released directly, while count buffers are handed
                // back to the pool below.
                lodWriteBuffers[i]?.Release();
            }
            for (int i = 0; i < lodCountBuffers.Count; i++)
            {
                LodCountPool.Release(lodCountBuffers[i]);
            }
            for (int i = 0; i < lodRenderBuffers.Count; i++)
            {
                lodRenderBuffers[i]?.Release();
            }

            lodWriteBuffers.Clear();
            lodCountBuffers.Clear();
            lodRenderBuffers.Clear();
            cachedLodCounts.Clear();
            tempLodCounts.Clear();
            lodPrepassInProgress = false;
            pendingLodReadbacks = 0;
        }

        public void ReleaseRuntimeMaterials()
        {
            for (int i = 0; i < runtimeMaterials.Count; i++)
            {
                if (runtimeMaterials[i] != null)
                    UnityEngine.Object.Destroy(runtimeMaterials[i]);
            }

            runtimeMaterials.Clear();
        }

        public bool IsWithinRange(ushort physicalIndex)
        {
            // The sum is computed as int, so it cannot wrap at the ushort limit; start 10 with
            // count 5 accepts 10 through 14.
            return physicalIndex >= startIndex && physicalIndex < startIndex + count;
        }
    }

    // ---------------------------------------------------------------
    // GPU instance data extraction.
    // ---------------------------------------------------------------
    public readonly struct InstanceDataExtraction
    {
        public readonly uint stableAndFlowFieldIndex;
        /// <summary>
        /// Stored as given; nothing here decodes it.
        /// </summary>
        public readonly uint cellPacked;

        public InstanceDataExtraction(uint stableAndFlowFieldIndex, uint cellPacked)
        {
            this.stableAndFlowFieldIndex = stableAndFlowFieldIndex;
            this.cellPacked = cellPacked;
        }

        /// <summary>
        /// Layout: bits 0–7 hold the flow-field index, bits 8–15 the faction and bits 16–31 the
        /// stable index, so 0x00050302 yields stable 5, faction 3 and flow field 2.
        /// </summary>
        public byte flowFieldIndex => (byte)(stableAndFlowFieldIndex & 0xFF);
        public Faction faction => (Faction)((stableAndFlowFieldIndex >> 8) & 0xFF);
        public ushort stableIndex => (ushort)((stableAndFlowFieldIndex >> 16) & 0xFFFF);
        public Handle stableHandle => new Handle { stableIndex = stableIndex };
    }
}
