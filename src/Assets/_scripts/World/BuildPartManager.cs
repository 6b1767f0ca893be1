/*
 * Tracks every build part placed in a level. Each placement is identified by a packed key of
 * template index, grid cell and rotation, and owns the render meshes, collision blocks, CPU
 * collision boxes, optional station and navigation preventions built from its template.
 * CreateBuildPart and RemoveBuildPart create and tear down those resources. They also keep three
 * lookup maps (from key, block id and CPU box id) pointing back to a recyclable runtime slot,
 * which hit queries and interaction requests use to reach a part's data. Placements are saved as a
 * compact .bpm stream. Station slot assignments go in a second serializer section whose loader
 * restores only stations that the build-part section has already recreated.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace LORRIVEX
{
    public class BuildPartManager : MonoBehaviour, IWorldSerializationParticipant
    {
        // ------------------------------------------------------------------
        // Build part serialisation helpers
        // ------------------------------------------------------------------
        readonly struct PartKey : IEquatable<PartKey>
        {
            /// <summary>
            /// Cell position packed by Cell.Pack. Together with packedTemplateRotation it is the
            /// whole identity of a placement, so equality and hashing compare only these two words.
            /// </summary>
            public readonly uint packedPos;
            /// <summary>
            /// Template index in the low 16 bits and rotation in the high 16 bits. The station
            /// section writes this word raw, while SaveTo uses its own different packing.
            /// </summary>
            public readonly uint packedTemplateRotation;

            public PartKey(int templateIndex, Vector3Int pos, BuildPart.Rotation rot)
                : this(templateIndex, Cell.Pack(pos), rot) { }

            public PartKey(int templateIndex, uint packedPos, BuildPart.Rotation rot)
            {
                // The unsigned cast turns negative indices into huge values, so one comparison
                // rejects both negatives and values above 65535.
                if ((uint)templateIndex > ushort.MaxValue)
                    throw new ArgumentOutOfRangeException(nameof(templateIndex));

                if ((uint)rot > ushort.MaxValue)
                    throw new ArgumentOutOfRangeException(nameof(rot));

                this.packedPos = packedPos;
                // Example: template 3 with rotation value 2 packs to 3 | (2 << 16) = 0x00020003.
                packedTemplateRotation = (ushort)templateIndex | ((uint)(ushort)rot << 16);
            }

            /// <summary>
            /// Takes already-packed words as they are, so keys read back from the station section
            /// compare equal to live keys built by the public constructors.
            /// </summary>
            private PartKey(uint packedPos, uint packedTemplateRotation)
            {
                this.packedPos = packedPos;
                this.packedTemplateRotation = packedTemplateRotation;
            }

            public bool Equals(PartKey other)
                => packedPos == other.packedPos
                   && packedTemplateRotation == other.packedTemplateRotation;

            public override bool Equals(object obj)
                => obj is PartKey other && Equals(other);

            public override int GetHashCode()
                => unchecked((int)(packedPos * 397u ^ packedTemplateRotation));

            /// <summary>
            /// Reverses the packing done in the public constructor.
            /// </summary>
            public int         TemplateIndex => (int)(packedTemplateRotation & ushort.MaxValue);
            public BuildPart.Rotation Rotation      => (BuildPart.Rotation)(ushort)(packedTemplateRotation >> 16);
            public Vector3Int  Position      => Cell.Unpack(packedPos);

            public static PartKey FromPacked(uint packedPos, uint packedTemplateRotation)
                => new PartKey(packedPos, packedTemplateRotation);
        }

        /// <summary>
        /// Ids created for one collision shape of a part. A value of -1 in either field means that
        /// resource was not created.
        /// </summary>
        private struct CollisionIds
        {
            public int blockId;
            public int cpuCollisionId;
        }

        /// <summary>
        /// Per-placement record that holds the key and every id RemoveBuildPart needs to undo the
        /// placement.
        /// </summary>
        private class BuildPartRuntimeInfo
        {
            public PartKey key;
            /// <summary>
            /// Null when the template has no interactivity; otherwise its parentId is this record's
            /// runtime id.
            /// </summary>
            public InteractivityData interactivityData;
            /// <summary>
            /// Set only for LORRIVEX_STATION templates that have a station template.
            /// </summary>
            public LORRIVEXStation station;
            public List<int>          renderIds      = new List<int>();
            public List<CollisionIds> collisionIds   = new List<CollisionIds>();
        }

        /// <summary>
        /// Slot list indexed by runtime id. Removed parts leave null holes that AddRuntime refills.
        /// </summary>
        private readonly List<BuildPartRuntimeInfo> m_runtime = new List<BuildPartRuntimeInfo>();
        /// <summary>
        /// Freed runtime ids, reused last-in first-out.
        /// </summary>
        private readonly Stack<int> m_freeRuntimeIds = new Stack<int>();
        /// <summary>
        /// Maps a placement key to its runtime id. CreateBuildPart uses it to refuse placing the
        /// same key twice.
        /// </summary>
        private readonly Dictionary<PartKey, int> m_runtimeIdByKey
            = new Dictionary<PartKey, int>();
        /// <summary>
        /// Reverse lookup used by hit queries; only non-negative block ids are stored.
        /// </summary>
        private readonly Dictionary<int, int> m_runtimeIdByBlockId
            = new Dictionary<int, int>();
        /// <summary>
        /// Reverse lookup from CPU box id; only boxes that were actually created are stored.
        /// </summary>
        private readonly Dictionary<int, int> m_runtimeIdByCpuCollisionId
            = new Dictionary<int, int>();

        /// <summary>
        /// A PartKey's template index is a position in this list, and .bpm data stores that index,
        /// so reordering the list changes what saved data refers to.
        /// </summary>
        [SerializeField] private List<BuildPart>      buildPartTemplates;

        /// <summary>
        /// Indexed by the numeric value of a template's Interactivity mode.
        /// </summary>
        [SerializeField]
        private InteractivityManagerBase[] interactivityManagers;
        /// <summary>
        /// Sixteen-entry table. The static constructor fills six slots; the rest hold Side's
        /// default value.
        /// </summary>
        static readonly Side[] _vectorToSide;
        const string WorldSerializationSectionId    = "build.parts";
        const string StationSerializationSectionId  = "build.stations";
        /// <summary>
        /// Number of non-null slots in m_runtime. SaveTo writes it as the part count.
        /// </summary>
        int m_activeRuntimeCount;

        public IReadOnlyList<BuildPart> BuildPartTemplates => buildPartTemplates;

        static BuildPartManager()
        {
            _vectorToSide = new Side[16];

            _vectorToSide[4]  = Side.FRONT;
            _vectorToSide[12] = Side.BACK;

            _vectorToSide[1]  = Side.RIGHT;
            _vectorToSide[9]  = Side.LEFT;

            _vectorToSide[2]  = Side.UP;
            _vectorToSide[10] = Side.DOWN;
        }

        /// <summary>
        /// Registers two sections: build-part placements, and station slot assignments keyed by the
        /// same packed part words. A null serializer is ignored.
        /// </summary>
        public void RegisterWorldSerialization(WorldSerializer serializer)
        {
            if (serializer == null) return;

            serializer.Register(
                WorldSerializationSectionId,
                this,
                80,
                SaveWorldSerialization,
                LoadWorldSerialization);

            serializer.Register(
                StationSerializationSectionId,
                this,
                120,
                SaveStationSerialization,
                LoadStationSerialization);
        }

        private IEnumerator SaveWorldSerialization(MemoryStream stream)
        {
            SaveTo(stream);
            yield break;
        }

        /// <summary>
        /// Turns a rejected stream into an InvalidDataException instead of completing normally.
        /// </summary>
        private IEnumerator LoadWorldSerialization(MemoryStream stream)
        {
            if (!LoadFrom(stream))
                throw new InvalidDataException("Build-part section could not be loaded.");
            yield break;
        }

        /// <summary>
        /// Writes BST magic and the station count. Then, for each station, it writes its two raw
        /// key words, the assignment count and every assignment's handle index and slot index,
        /// which the loader reads back as uint16 and int32.
        /// </summary>
        private IEnumerator SaveStationSerialization(MemoryStream stream)
        {
            using var writer = new BinaryWriter(stream, System.Text.Encoding.UTF8, true);
            Tools.WriteSerializationMagic(writer, 66, 83, 84); // BST

            // Counted in a separate first pass because the count must precede the entries.
            int stationCount = 0;
            for (int i = 0; i < m_runtime.Count; i++)
                if (m_runtime[i]?.station != null)
                    stationCount++;

            writer.Write(stationCount);

            var assignments = new List<LORRIVEXStation.SlotAssignment>();
            for (int runtimeId = 0; runtimeId < m_runtime.Count; runtimeId++)
            {
                var runtime = m_runtime[runtimeId];
                if (runtime?.station == null)
                    continue;

                writer.Write(runtime.key.packedPos);
                writer.Write(runtime.key.packedTemplateRotation);
                runtime.station.GetSlotAssignments(assignments);
                writer.Write(assignments.Count);
                for (int i = 0; i < assignments.Count; i++)
                {
                    var assignment = assignments[i];
                    writer.Write(assignment.handle.stableIndex);
                    writer.Write(assignment.slotIndex);
                }
            }

            yield break;
        }

        private IEnumerator LoadStationSerialization(MemoryStream stream)
        {
            using var reader = new BinaryReader(stream, System.Text.Encoding.UTF8, true);
            Tools.ReadSerializationMagic(reader, stream, 66, 83, 84, "station section");

            // A negative count is rejected. Each entry's assignment count is then bounded against
            // the bytes left.
            int stationCount = reader.ReadInt32();
            if (stationCount < 0)
                throw new InvalidDataException("Invalid station count.");

            for (int i = 0; i < stationCount; i++)
            {
                uint packedPos = reader.ReadUInt32();
                uint packedTemplateRotation = reader.ReadUInt32();
                var key = PartKey.FromPacked(packedPos, packedTemplateRotation);
                // An unknown key becomes runtime id -1. TryGetRuntime rejects it below, so the
                // entry is skipped rather than failing the load.
                if (!m_runtimeIdByKey.TryGetValue(key, out int runtimeId))
                    runtimeId = -1;

                int assignmentCount = reader.ReadInt32();
                // Six bytes is the smallest encoding of one assignment (uint16 plus int32). With
                // 12 bytes left, at most 2 assignments pass this check.
                long remaining = stream.Length - stream.Position;
                long minimumAssignmentSpace = checked((long)assignmentCount * 6L);
                if (assignmentCount < 0 || minimumAssignmentSpace > remaining)
                    throw new InvalidDataException("Invalid station assignment count.");

                if (!TryGetRuntime(runtimeId, out var runtime) || runtime.station == null)
                {
                    // Skip the assignments of stations that are not present
                    // in the restored map.
                    for (int j = 0; j < assignmentCount; j++)
                    {
                        // Reading and discarding the values keeps the stream positioned on the
                        // next station entry.
                        reader.ReadUInt16();
                        reader.ReadInt32();
                    }
                    continue;
                }

                // Clearing first means the restored set replaces whatever the station already
                // held.
                runtime.station.ClearAssignmentsForRestore();
                for (int j = 0; j < assignmentCount; j++)
                {
                    var handle = new Handle
                    {
                        stableIndex = reader.ReadUInt16()
                    };
                    int slotIndex = reader.ReadInt32();
                    runtime.station.RestoreAssignment(handle, slotIndex);
                }
            }

            // Every byte must be consumed; any leftover data fails the section.
            if (stream.Position != stream.Length)
                throw new InvalidDataException("Station section contains trailing data.");

            yield break;
        }

        // ---------------------------------------------------------------
        // Nav position rotation helpers
        // Local space nav positions must be rotated around the pivot to
        // match the part's visual orientation in world space.
        // ---------------------------------------------------------------
        private Vector3Int RotateNavPosition(Vector3Int v, BuildPart.Rotation rot)
        {
            // Quarter turns about the Y axis applied to whole cells. A cell spanning [x, x+1] on X
            // maps to [-x-1, -x] on Z, which is where the -1 offsets come from. Example: (2,0,1)
            // at R_90 gives (1,0,-3). Applying R_90 twice gives the R_180 case, and four times
            // returns the original cell.
            return rot switch
            {
                BuildPart.Rotation.R_0   => v,
                BuildPart.Rotation.R_90  => new Vector3Int( v.z,  v.y, -v.x - 1),
                BuildPart.Rotation.R_180 => new Vector3Int(-v.x - 1, v.y, -v.z - 1),
                BuildPart.Rotation.R_270 => new Vector3Int(-v.z - 1, v.y,  v.x),
                _                        => v
            };
        }

        public int GetTemplateIndex(BuildPart part)
        {
            // Returns -1 for a null list, a null part or a part not in the list.
            if (buildPartTemplates == null || part == null) return -1;
            return buildPartTemplates.IndexOf(part);
        }

        public bool TryGetInteractivityData(int blockId, out InteractivityData data)
        {
            data = null;
            // Resolves block id to runtime id to InteractivityData. It also returns false when the
            // owning part has no interactivity.
            if (m_runtimeIdByBlockId.TryGetValue(blockId, out int runtimeId)
                && TryGetRuntime(runtimeId, out var runtime))
            {
                return (data = runtime.interactivityData) != null;
            }
            return false;
        }

        public bool TryGetCpuInteractivityData(int boxId, out InteractivityData data)
        {
            data = null;
            // Same lookup as TryGetInteractivityData, but keyed by CPU box id.
            if (m_runtimeIdByCpuCollisionId.TryGetValue(boxId, out int runtimeId)
                && TryGetRuntime(runtimeId, out var runtime))
            {
                return (data = runtime.interactivityData) != null;
            }
            return false;
        }

        public void Interact(InteractivityData data)
        {
            // A freed runtime slot can be reused by another part. The reference check rejects
            // stale data whose parentId now points at a different part's InteractivityData.
            if (data == null || !TryGetRuntime(data.parentId, out var runtime)
                || !ReferenceEquals(runtime.interactivityData, data))
            {
                return;
            }

            if (buildPartTemplates == null
                || runtime.key.TemplateIndex >= buildPartTemplates.Count)
            {
                return;
            }

            // The template's mode value picks the manager; NONE, an out-of-range value or a
            // missing manager ends the call silently.
            var mode = buildPartTemplates[runtime.key.TemplateIndex].interactivity;
            int modeIndex = (int)mode;
            if (mode == Interactivity.NONE
                || interactivityManagers == null
                || modeIndex < 0
                || modeIndex >= interactivityManagers.Length)
            {
                return;
            }

            interactivityManagers[modeIndex]?.Interact(data);
        }

        public bool TryGetBuildPart(World.HitInfo hit, out int templateIndex, out Vector3Int gridPos, out BuildPart.Rotation rotation)
        {
            templateIndex = -1;
            gridPos       = default;
            rotation      = BuildPart.Rotation.R_0;

            // The box id is tried first. If it is absent or unmapped, the block id is tried, and
            // both checks write the same runtimeIdA.
            if ((hit.boxId != null && m_runtimeIdByCpuCollisionId.TryGetValue(hit.boxId.Value, out int runtimeIdA))
                || (hit.blockId != null && m_runtimeIdByBlockId.TryGetValue(hit.blockId.Value, out runtimeIdA)))
            {
                if (!TryGetRuntime(runtimeIdA, out var runtimeA))
                    return false;

                templateIndex = runtimeA.key.TemplateIndex;
                gridPos       = runtimeA.key.Position;
                rotation      = runtimeA.key.Rotation;
                return true;
            }

            return false;
        }

        public void CreateBuildPart(int buildPartTemplateIndex, Vector3Int gridPos, BuildPart.Rotation rotation)
        {
            // Positions outside Cell bounds are logged and not placed, since Cell.Pack is used for
            // the key.
            if (!Cell.IsCellCoordInBounds(gridPos))
            {
                Debug.LogError($"[BuildPartManager] Build part position {gridPos} is outside Cell bounds.");
                return;
            }

            // The constructor throws for a template index outside 0..65535. An index inside that
            // range but past the list throws at the indexer below.
            var key = new PartKey(buildPartTemplateIndex, gridPos, rotation);
            // Placing an identical key is a silent no-op. The same cell with another template or
            // rotation is a distinct key and is placed alongside.
            if (m_runtimeIdByKey.ContainsKey(key)) return;

            var part     = buildPartTemplates[buildPartTemplateIndex];
            // Rotation's numeric value times 90 degrees about Y; the same rotation drives
            // RotateNavPosition below.
            var rotQuat  = Quaternion.Euler(0, 90 * (int)rotation, 0);
            var localToWorld = Matrix4x4.TRS(gridPos, rotQuat, Vector3.one);
            var runtimeInfo = new BuildPartRuntimeInfo { key = key };
            // The runtime id is allocated before any resource so it can be stored as parentId and
            // in the id maps.
            int runtimeId = AddRuntime(runtimeInfo);
            m_runtimeIdByKey.Add(key, runtimeId);

            // Interactivity is deliberately independent of collision. Decorative
            // geometry may be cosmetic or contain no shapes at all, while its
            // InteractivityData still only reports a collider raycast through
            // TryGetInteractivityData.
            if (part.interactivity != Interactivity.NONE)
                runtimeInfo.interactivityData
                    = new InteractivityData { data = null, parentId = runtimeId };

            // A ghost part is logged but still gets meshes and blocks; only its CPU boxes are
            // skipped below.
            if (part.mask == CPUCollisionType.GHOST_BUILD_PART)
            {
                Debug.LogError($"[BuildPartManager] Build part '{part.name}' uses GHOST_BUILD_PART, which is reserved for previews.");
            }
            else if (part.mask == CPUCollisionType.LORRIVEX_STATION)
            {
                if (part.stationTemplate == null)
                    Debug.LogError($"[BuildPartManager] Build part '{part.name}' uses LORRIVEX_STATION without a LORRIVEXStationTemplate.");
                else
                    runtimeInfo.station = new LORRIVEXStation(gridPos, rotQuat, part.stationTemplate);
            }

            // --- Render ---
            for (int mi = 0; mi < part.MeshMaterialCount; mi++)
            {
                if (part.GetMesh(mi) == null) continue;
                // Negative render ids are not kept, so RemoveBuildPart only removes meshes that
                // were added.
                int renderId = World.staticRenderer.AddMesh(buildPartTemplateIndex, mi, localToWorld);
                if (renderId >= 0)
                    runtimeInfo.renderIds.Add(renderId);
            }

            // --- Collision ---
            foreach (var shape in part.collisionShapes)
            {
                // Each shape matrix is in part-local space. Composing it with the placement
                // transform and decomposing the result gives the position, rotation and scale that
                // the block and box managers take.
                Matrix4x4 ltw   = localToWorld * shape;
                Vector3   pos   = ltw.GetPosition();
                Quaternion rot  = ltw.rotation;
                Vector3   scale = ltw.lossyScale;

                // A block is created for every shape regardless of mask.
                int blockId = World.blockManager.AddBlock(pos, rot, scale);
                var collisionIds = new CollisionIds { blockId = blockId, cpuCollisionId = -1 };
                // Only valid block ids participate in lookup.
                if (blockId >= 0)
                    m_runtimeIdByBlockId[blockId] = runtimeId;

                // The CPU box is skipped for ghost parts, for station parts whose station could
                // not be built, and when no box manager exists; cpuCollisionId then stays -1.
                if (part.mask != CPUCollisionType.GHOST_BUILD_PART
                    && !(part.mask == CPUCollisionType.LORRIVEX_STATION
                         && runtimeInfo.station == null)
                    && World.box3DManager != null)
                {
                    int cpuCollisionId = World.box3DManager.CreateStaticBox(
                        pos, rot, scale, part.mask, runtimeInfo.station
                    );
                    if (cpuCollisionId >= 0)
                    {
                        collisionIds.cpuCollisionId = cpuCollisionId;
                        m_runtimeIdByCpuCollisionId[cpuCollisionId] = runtimeId;
                    }
                }

                runtimeInfo.collisionIds.Add(collisionIds);
            }

            // --- Nav preventions ---
            // Nav positions are stored in local space (centered at origin).
            // Rotate around pivot (0,0,0) to match visual orientation,
            // then add the grid cell position to get the world cell position.
            foreach (var local in part.navPrevents)
            {
                // Example: local cell (0,0,0) at R_90 on grid (10,0,10) becomes (10,0,9).
                Vector3Int rotatedPos = RotateNavPosition(local.cell, rotation);
                var rotatedSide = BuildPart.RotateNeighborSide(local.side, rotation);
                var navEdge = new BuildPart.NavEdge(
                    gridPos + rotatedPos, rotatedSide);
                navEdge.Absolute();
                World.navManager.AddPrevent(navEdge);
            }
        }

        public void RemoveBuildPart(int buildPartTemplateIndex, Vector3Int gridPos, BuildPart.Rotation rotation)
        {
            // Looks the placement up with the same key used at creation; unknown keys are ignored.
            // Teardown runs meshes, CPU boxes, station, blocks, nav preventions, then the key and
            // slot.
            var key = new PartKey(buildPartTemplateIndex, gridPos, rotation);
            if (!m_runtimeIdByKey.TryGetValue(key, out int runtimeId)
                || !TryGetRuntime(runtimeId, out var part))
            {
                return;
            }

            // --- Render ---
            foreach (int renderId in part.renderIds)
                World.staticRenderer.RemoveMesh(renderId);

            // --- Collision ---
            for (int i = 0; i < part.collisionIds.Count; i++)
            {
                var collisionIds = part.collisionIds[i];
                // Only boxes that were created, and entered in the reverse map, are removed.
                if (collisionIds.cpuCollisionId >= 0)
                {
                    World.box3DManager?.RemoveBox(collisionIds.cpuCollisionId);
                    m_runtimeIdByCpuCollisionId.Remove(collisionIds.cpuCollisionId);
                }
            }

            // Disposed after its CPU boxes are removed, since those boxes were created with a
            // reference to it.
            part.station?.Dispose();

            for (int i = 0; i < part.collisionIds.Count; i++)
            {
                int blockId = part.collisionIds[i].blockId;
                if (blockId >= 0)
                {
                    World.blockManager.RemoveBlock(blockId);
                    m_runtimeIdByBlockId.Remove(blockId);
                }
            }

            // --- Nav preventions ---
            var template = buildPartTemplates[part.key.TemplateIndex];
            // Edges are recomputed from the template and stored key with the same rotation as in
            // CreateBuildPart, so RemovePrevent receives edges equal to those that were added.
            foreach (var local in template.navPrevents)
            {
                Vector3Int gridPos2     = part.key.Position;
                Vector3Int rotatedPos  = RotateNavPosition(local.cell, part.key.Rotation);
                var rotatedSide = BuildPart.RotateNeighborSide(local.side, part.key.Rotation);
                var navEdge = new BuildPart.NavEdge(
                    gridPos2 + rotatedPos, rotatedSide);
                navEdge.Absolute();
                World.navManager.RemovePrevent(navEdge);
            }            

            // Released last; the freed id may be handed to the next CreateBuildPart.
            m_runtimeIdByKey.Remove(key);
            RemoveRuntime(runtimeId);
        }

        /// <summary>
        /// Serialises all placed build parts to a MemoryStream in .bpm format.
        /// Format: BPM magic, then count (int32), followed by count × 10 bytes:
        ///   template/rotation (uint32): template index in the upper thirty bits,
        ///     rotation in the lower two bits.
        ///   posX (int16), posY (int16), posZ (int16)
        /// </summary>
        public void SaveTo(MemoryStream stream)
        {
            if (stream is null || !stream.CanWrite)
                throw new ArgumentException("A writable stream is required.", nameof(stream));

            using var writer = new BinaryWriter(stream, System.Text.Encoding.UTF8, true);

            writer.Write((byte)'B'); writer.Write((byte)'P'); writer.Write((byte)'M');
            // Equals the number of non-null slots written by the loop below.
            writer.Write(m_activeRuntimeCount);

            for (int i = 0; i < m_runtime.Count; i++)
            {
                var runtimeInfo = m_runtime[i];
                if (runtimeInfo == null) continue;

                // Example: template index 5 with rotation value 3 writes 5 << 2 | 3 = 23. LoadFrom
                // reverses this with >> 2 and & 3.
                writer.Write((uint)(runtimeInfo.key.TemplateIndex << 2 | (int)runtimeInfo.key.Rotation));
                Vector3Int pos = runtimeInfo.key.Position;
                // Coordinates are stored as int16; LoadFrom rejects positions outside Cell bounds
                // when reading.
                writer.Write((short)pos.x);
                writer.Write((short)pos.y);
                writer.Write((short)pos.z);
            }

            // Flushed because the writer is created with leaveOpen set and the caller keeps using
            // the stream.
            writer.Flush();
        }

        public void Save(string mapName)
        {
            using var stream = new MemoryStream();
            SaveTo(stream);

            // The file holds Base64 text of the SaveTo bytes, not the raw bytes.
            var encoded = Convert.ToBase64String(stream.ToArray());
            string path = Path.Combine(Application.persistentDataPath, mapName + ".bpm");
            File.WriteAllText(path, encoded);
            Debug.Log($"[BuildPartManager] Saved {m_activeRuntimeCount} parts to {path}");
        }

        /// <summary>
        /// Deserialises build parts from a MemoryStream in .bpm format.
        /// Clears the current level before loading.
        /// </summary>
        public bool LoadFrom(MemoryStream stream)
        {
            if (stream is null || !stream.CanRead)
                throw new ArgumentException("A readable stream is required.", nameof(stream));

            long begin = stream.Position;
            // Seven bytes is the smallest valid stream: three magic bytes plus the int32 count.
            if (stream.Length - begin < 7)
            {
                Debug.LogError("[BuildPartManager] Invalid .bpm stream.");
                return false;
            }

            using var reader = new BinaryReader(stream, System.Text.Encoding.UTF8, true);
            if (reader.ReadByte() != 'B' || reader.ReadByte() != 'P' || reader.ReadByte() != 'M')
            {
                Debug.LogError("[BuildPartManager] Invalid .bpm stream.");
                return false;
            }
            int count  = reader.ReadInt32();
            long bytesAvailable = stream.Length - stream.Position;

            // Each entry is exactly ten bytes, so the count can be checked
            // before pre-allocating or parsing untrusted data.
            if (count < 0 || count > bytesAvailable / 10)
            {
                Debug.LogError("[BuildPartManager] Invalid .bpm part count.");
                return false;
            }

            // The capacity is safe to allocate because count was bounded by the remaining bytes.
            // For example, 35 bytes after the count allow at most 3 entries.
            var parts = new List<PartKey>(count);

            for (int i = 0; i < count; i++)
            {
                uint packedTemplateRotation = reader.ReadUInt32();
                // The shift leaves at most 30 bits, so the index is never negative; & 3 keeps the
                // rotation in 0..3.
                int templateIdx = (int)(packedTemplateRotation >> 2);
                var rot         = (BuildPart.Rotation)(packedTemplateRotation & 3);
                short posX = reader.ReadInt16();
                short posY = reader.ReadInt16();
                short posZ = reader.ReadInt16();
                var pos    = new Vector3Int(posX, posY, posZ);

                // Bad entries are skipped with a warning, and the load still returns true.
                if (buildPartTemplates == null || templateIdx >= buildPartTemplates.Count)
                {
                    Debug.LogWarning($"[BuildPartManager] Template index {templateIdx} out of range; skipping part.");
                    continue;
                }

                if (!Cell.IsCellCoordInBounds(pos))
                {
                    Debug.LogWarning($"[BuildPartManager] Part position {pos} is outside Cell bounds; skipping part.");
                    continue;
                }

                parts.Add(new PartKey(templateIdx, pos, rot));
            }

            // The whole stream is parsed before the level is touched, so an early false return
            // leaves existing parts in place. Keys are gathered first, then every current part is
            // removed.
            var existingParts = new List<PartKey>(m_activeRuntimeCount);
            for (int i = 0; i < m_runtime.Count; i++)
            {
                var runtime = m_runtime[i];
                if (runtime != null) existingParts.Add(runtime.key);
            }

            foreach (var key in existingParts)
                RemoveBuildPart(key.TemplateIndex, key.Position, key.Rotation);

            // Duplicate entries collapse to one part because CreateBuildPart ignores keys it
            // already holds.
            for (int i = 0; i < parts.Count; i++)
            {
                var key = parts[i];
                CreateBuildPart(key.TemplateIndex, key.Position, key.Rotation);
            }

            return true;
        }

        public void Load(string mapName)
        {
            string path = Path.Combine(Application.persistentDataPath, mapName + ".bpm");
            // A missing file or bad Base64 is logged and returns without changing the level.
            if (!File.Exists(path))
            {
                Debug.LogWarning($"[BuildPartManager] Save file not found: {path}");
                return;
            }

            byte[] data;
            try
            {
                data = Convert.FromBase64String(File.ReadAllText(path));
            }
            catch (Exception e)
            {
                Debug.LogError($"[BuildPartManager] Failed to decode save file: {e.Message}");
                return;
            }

            using var stream = new MemoryStream(data);
            if (LoadFrom(stream))
                Debug.Log($"[BuildPartManager] Loaded build parts from {path}");
        }

        /// <summary>
        /// Reuses the most recently freed slot if there is one; otherwise it appends. Either way
        /// the active count rises by one.
        /// </summary>
        int AddRuntime(BuildPartRuntimeInfo runtime)
        {
            int runtimeId;
            if (m_freeRuntimeIds.Count > 0)
            {
                runtimeId = m_freeRuntimeIds.Pop();
                m_runtime[runtimeId] = runtime;
            }
            else
            {
                runtimeId = m_runtime.Count;
                m_runtime.Add(runtime);
            }

            m_activeRuntimeCount++;
            return runtimeId;
        }

        void RemoveRuntime(int partId)
        {
            // Nulling the slot makes SaveTo, the station save and TryGetRuntime skip it until the
            // id is reused.
            m_runtime[partId] = null;
            m_freeRuntimeIds.Push(partId);
            m_activeRuntimeCount--;
        }

        bool TryGetRuntime(int partId, out BuildPartRuntimeInfo runtime)
        {
            // Out-of-range ids, including -1, and freed slots both return false with a null
            // runtime.
            runtime = null;
            if (partId < 0 || partId >= m_runtime.Count)
                return false;

            runtime = m_runtime[partId];
            return runtime != null;
        }
    }
}
