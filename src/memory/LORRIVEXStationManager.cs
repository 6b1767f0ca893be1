/*
 * Moves instances assigned to station slots by writing their matrices directly into the shared
 * instance-matrix GPU buffer. A dirty flag is raised by station registration changes, handle
 * deletion, instance layout changes, or a station Tick returning true. Update then resolves each
 * assigned handle to its physical index, builds one entry per handle with the slot's world pose,
 * uploads the entries and dispatches the placement kernel over them. Events are hooked only if the
 * world exists when the component is enabled.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace LORRIVEX
{
    /// <summary>
    /// Manages LORRIVEX station placement by overriding instance matrices
    /// in-place on the GPU.
    ///
    /// Lifecycle:
    ///   OnEnable  — subscribe to LORRIVEX events
    ///   Update    — tick stations, upload slot entries when dirty, dispatch placement shader
    ///   OnDisable — unsubscribe
    ///   OnDestroy — release the entries buffer
    /// </summary>
    public class LORRIVEXStationManager : MonoBehaviour
    {
        readonly List<LORRIVEXStation> activeStations = new List<LORRIVEXStation>();

        [SerializeField] ComputeShader stationPlacementShader;

        /// <summary>
        /// 4 bytes for the uint index, 12 for the Vector3 and 16 for the Quaternion; this must
        /// match StationEntry and the shader's struct.
        /// </summary>
        const int EntryStride = 32;

        int _placeKernel = -1;
        ComputeBuffer _entriesBuffer;
        /// <summary>
        /// Set by any change that can move a slot or a physical index, and cleared only once an
        /// upload is actually attempted.
        /// </summary>
        bool _needsReupload;

        public void RegisterStation(LORRIVEXStation station)
        {
            // The duplicate check stops a station's entries from being uploaded twice.
            if (!activeStations.Contains(station))
            {
                activeStations.Add(station);
                _needsReupload = true;
            }
        }

        public void UnregisterStation(LORRIVEXStation station)
        {
            if (activeStations.Remove(station))
                _needsReupload = true;
        }

        public void OnInstanceHandlesChanged()
        {
            _needsReupload = true;
        }

        /// <summary>
        /// Returns true if the given handle is assigned to any station that
        /// plays the sleep animation.
        /// </summary>
        public bool IsHandleAssignedToSleepingStation(Handle handle)
        {
            if (handle.isNull)
                return false;

            for (int i = 0; i < activeStations.Count; i++)
            {
                var station = activeStations[i];
                if (station != null && station.IsSleepStation
                    && station.instanceTargets.Contains(handle))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Counts unique instances of the given faction that are currently
        /// assigned to station slots with SLEEP_START animation.
        /// </summary>
        public int GetSleepingInstanceCount(Faction faction)
        {
            // The set ensures a handle listed in several sleep stations is counted once.
            var counted = new HashSet<Handle>();
            for (int i = 0; i < activeStations.Count; i++)
            {
                var station = activeStations[i];
                if (station == null || !station.IsSleepStation)
                    continue;

                for (int j = 0; j < station.instanceTargets.Count; j++)
                {
                    var handle = station.instanceTargets[j];
                    if (handle.isNull || counted.Contains(handle))
                        continue;

                    // A missing world or template makes the comparison false, so that handle is
                    // not counted.
                    if (World.lorrivex?.GetTemplateFromHandle(handle)?.faction == faction)
                        counted.Add(handle);
                }
            }

            return counted.Count;
        }

        void Awake()
        {
            // The kernel stays -1 without a shader, which makes Update skip uploads.
            if (stationPlacementShader != null)
                _placeKernel = stationPlacementShader.FindKernel("PlaceInstances");
        }

        void OnEnable()
        {
            // Without a world no subscription is made, and OnDisable skips unsubscribing
            // symmetrically.
            if (World.lorrivex == null)
                return;

            World.lorrivex.onHandleDeleted         += OnHandleDeleted;
            World.lorrivex.onLORRIVEXInstanceLayoutChanged += OnInstanceHandlesChanged;
        }

        void OnDisable()
        {
            if (World.lorrivex == null)
                return;

            World.lorrivex.onHandleDeleted         -= OnHandleDeleted;
            World.lorrivex.onLORRIVEXInstanceLayoutChanged -= OnInstanceHandlesChanged;
        }

        void OnHandleDeleted(Handle handle, DeletionReason reason)
        {
            _needsReupload = true;
        }

        void Update()
        {
            // Every station is ticked each frame, even when nothing is dirty.
            for (int i = 0; i < activeStations.Count; i++)
            {
                if (activeStations[i] != null && activeStations[i].Tick())
                    _needsReupload = true;
            }

            if (!_needsReupload)
                return;

            // The flag is left set on this early return, so the upload is retried on a later frame
            // once the shader and buffer exist.
            if (stationPlacementShader == null || _placeKernel < 0
                || World.lorrivex == null || World.lorrivex.GetInstanceMatricesBuffer() == null)
                return;

            _needsReupload = false;

            _entryList.Clear();
            foreach (var station in activeStations)
            {
                if (station == null)
                    continue;
                foreach (var handle in station.instanceTargets)
                {
                    ushort physical = World.lorrivex.ResolveHandle(handle);
                    // ushort.MaxValue marks an unresolved handle, and such handles are left out of
                    // the upload.
                    if (physical != ushort.MaxValue)
                    {
                        var (pos, rot) = station.GetWorldSlot(handle);
                        _entryList.Add(new StationEntry
                        {
                            instanceIndex = physical,
                            position      = pos,
                            rotation      = rot
                        });
                    }
                }
            }

            // With no entries nothing is dispatched, and the flag is already cleared.
            if (_entryList.Count == 0)
                return;

            // --- Upload to shader and dispatch ---
            int count = _entryList.Count;
            // The buffer grows to the next power of two and never shrinks, so 70 entries allocate
            // 128 slots and later growth up to 128 needs no reallocation.
            if (_entriesBuffer == null || _entriesBuffer.count < count)
            {
                _entriesBuffer?.Release();
                _entriesBuffer = new ComputeBuffer(Mathf.NextPowerOfTwo(count), EntryStride);
            }
            _entriesBuffer.SetData(_entryList);

            stationPlacementShader.SetBuffer(_placeKernel, Constants.lorrivexInstanceMatricesID, World.lorrivex.GetInstanceMatricesBuffer());
            stationPlacementShader.SetBuffer(_placeKernel, Constants.stationEntriesID,     _entriesBuffer);
            stationPlacementShader.SetInt("_EntryCount", count);
            // Rounds up to 64-thread groups, so 70 entries dispatch 2 groups; _EntryCount tells
            // the kernel where real entries end.
            stationPlacementShader.Dispatch(_placeKernel, (count + 63) / 64, 1, 1);
        }

        void OnDestroy()
        {
            _entriesBuffer?.Release();
        }

        // One placement entry as uploaded to the placement shader
        struct StationEntry
        {
            /// <summary>
            /// Field order and sizes define the 32-byte layout copied by SetData.
            /// </summary>
            public uint   instanceIndex;
            public Vector3 position;
            public Quaternion rotation;
        }

        readonly List<StationEntry> _entryList = new List<StationEntry>();
    }
}
