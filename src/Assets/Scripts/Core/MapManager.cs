/*
 * Caches each creature's grid cell by stable index so CPU-side code can look it up. At most once
 * per refreshInterval, and with only one request in flight, Update reads the instance matrix
 * buffer back from the GPU. The callback then rebuilds the cache from each matrix's translation. A
 * layout change or a world reload bumps _generation, so a callback from an older request is
 * dropped.
 */
using System.Collections.Generic;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Rendering;

namespace LORRIVEX
{
    /// <summary>
    /// Keeps a cached map of which cell each creature stands in, refreshed every
    /// <see cref="refreshInterval"/> seconds by an async readback of the instance matrices.
    /// Lets CPU-side systems (e.g. command ownership) pick creatures by position without live GPU reads.
    /// </summary>
    public class MapManager : MonoBehaviour
    {
        [SerializeField] private float refreshInterval = 0.5f;

        private readonly Dictionary<ushort, uint> _packedCellByStableIndex = new Dictionary<ushort, uint>();
        private float _timer;
        private bool _readbackPending;
        /// <summary>
        /// Each request captures this value; a mismatch in its callback marks the returned data as
        /// stale.
        /// </summary>
        private int _generation;

        /// <summary>
        /// Subscribes only if World.lorrivex exists at the moment of enabling.
        /// </summary>
        private void OnEnable()
        {
            if (World.lorrivex != null)
                World.lorrivex.onLORRIVEXInstanceLayoutChanged += InvalidatePending;
        }

        private void OnDisable()
        {
            if (World.lorrivex != null)
                World.lorrivex.onLORRIVEXInstanceLayoutChanged -= InvalidatePending;
        }

        public bool TryGetCachedPackedCell(ushort stableIndex, out uint packedCell)
        {
            return _packedCellByStableIndex.TryGetValue(stableIndex, out packedCell);
        }

        public void ResetForWorldLoad()
        {
            // Also drops any pending readback and restarts the interval from zero.
            _packedCellByStableIndex.Clear();
            InvalidatePending();
            _timer = 0f;
        }

        // Physical indices change with the layout: a readback requested before the change is dropped.
        private void InvalidatePending()
        {
            _generation++;
            _readbackPending = false;
        }

        private void Update()
        {
            _timer += Time.deltaTime;
            if (_readbackPending || _timer < refreshInterval || World.lorrivex == null)
                return;

            ComputeBuffer matrices = World.lorrivex.GetInstanceMatricesBuffer();
            int count = World.lorrivex.instanceCount;
            if (matrices == null || count <= 0)
                return;

            _timer = 0f;
            _readbackPending = true;
            int generation = _generation;
            // Each Matrix4x4 is 64 bytes, so 100 instances read 6400 bytes from offset 0.
            int stride = sizeof(float) * 16;
            AsyncGPUReadback.Request(matrices, count * stride, 0, request =>
            {
                // A stale callback leaves _readbackPending alone, because InvalidatePending
                // already cleared it and a newer request may now be pending.
                if (generation != _generation || World.isShuttingDown || World.lorrivex == null)
                    return;

                _readbackPending = false;
                // On error the previous cache is kept.
                if (request.hasError)
                    return;

                NativeArray<Matrix4x4> data = request.GetData<Matrix4x4>();
                _packedCellByStableIndex.Clear();
                // Bounded both by the data read and by the current instanceCount, which may have
                // shrunk since the request.
                for (int i = 0; i < data.Length && i < World.lorrivex.instanceCount; i++)
                {
                    Handle handle = World.lorrivex.GetHandle((ushort)i);
                    if (handle.isNull)
                        continue;

                    // Column 3 holds the translation; a position of (2.7, -0.2, 5) floors to cell
                    // (2, -1, 5).
                    Vector3 position = data[i].GetColumn(3);
                    _packedCellByStableIndex[handle.stableIndex] = Cell.Pack(Vector3Int.FloorToInt(position));
                }
            });
        }
    }
}
