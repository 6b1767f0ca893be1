using System;
using System.Collections.Generic;
using UnityEngine;

namespace LORRIVEX
{
    /// <summary>
    /// Tracks which chunk (on the XZ plane, <see cref="chunkSize"/> world units wide) the camera is in each
    /// frame, and keeps the set of chunks within <see cref="chunkRadius"/> chunks of it. Subscribers get a
    /// visible callback for every chunk entering that set and an invisible callback for every chunk leaving it.
    /// </summary>
    public class CameraChunkChangeListener : MonoBehaviour
    {
        public int chunkSize = 128;
        public float chunkRadius = 3f;

        /// <summary>
        /// Divides the per-chunk work of consumers that generate content per chunk (e.g. HeightfieldMeshes
        /// instance grids) to save GPU threads; 1 means full density.
        /// </summary>
        public int threadPerformanceDivisor = 1;

        [SerializeField] private Transform target;

        private readonly HashSet<Vector2Int> visible = new HashSet<Vector2Int>();
        private readonly List<Vector2Int> scratch = new List<Vector2Int>();
        private event Action<Vector2Int> onVisible;
        private event Action<Vector2Int> onInvisible;

        public IEnumerable<Vector2Int> CurrentlyVisible => visible;
        public bool HasCurrentCameraChunk { get; private set; }
        public Vector2Int CurrentCameraChunk { get; private set; }

        /// <summary>Most chunks that can be visible at once: the chunks whose offset lies within the radius.</summary>
        public int MaxChunkCount
        {
            get
            {
                int r = Mathf.FloorToInt(Mathf.Max(0f, chunkRadius));
                int count = 0;
                for (int x = -r; x <= r; x++)
                    for (int z = -r; z <= r; z++)
                        if (IsInRadius(new Vector2Int(x, z)))
                            count++;
                return count;
            }
        }

        public void Subscribe(Action<Vector2Int> visibleCallback, Action<Vector2Int> invisibleCallback)
        {
            onVisible += visibleCallback;
            onInvisible += invisibleCallback;
            if (visibleCallback != null)
            {
                foreach (Vector2Int chunk in visible)
                    visibleCallback(chunk);
            }
        }

        public void Unsubscribe(Action<Vector2Int> visibleCallback, Action<Vector2Int> invisibleCallback)
        {
            onVisible -= visibleCallback;
            onInvisible -= invisibleCallback;
        }

        private void Update()
        {
            Transform t = target != null ? target : Camera.main?.transform;
            if (t == null || chunkSize <= 0)
                return;

            Vector3 position = t.position;
            var cameraChunk = new Vector2Int(
                Mathf.FloorToInt(position.x / chunkSize),
                Mathf.FloorToInt(position.z / chunkSize));
            if (HasCurrentCameraChunk && cameraChunk == CurrentCameraChunk)
                return;

            HasCurrentCameraChunk = true;
            CurrentCameraChunk = cameraChunk;

            scratch.Clear();
            foreach (Vector2Int chunk in visible)
            {
                if (!IsInRadius(chunk - cameraChunk))
                    scratch.Add(chunk);
            }
            foreach (Vector2Int chunk in scratch)
            {
                visible.Remove(chunk);
                onInvisible?.Invoke(chunk);
            }

            int r = Mathf.FloorToInt(Mathf.Max(0f, chunkRadius));
            for (int x = -r; x <= r; x++)
            {
                for (int z = -r; z <= r; z++)
                {
                    var offset = new Vector2Int(x, z);
                    if (IsInRadius(offset) && visible.Add(cameraChunk + offset))
                        onVisible?.Invoke(cameraChunk + offset);
                }
            }
        }

        private bool IsInRadius(Vector2Int offset)
        {
            return offset.x * offset.x + offset.y * offset.y <= chunkRadius * chunkRadius;
        }
    }
}
