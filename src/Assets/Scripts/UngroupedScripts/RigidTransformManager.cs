/*
 * Spawns rigid objects from a registered prefab list, tracks each instance with its prefab index,
 * and saves and restores them as one world section. Spawn and load both instantiate under this
 * transform, require a RigidTransform on the prefab root and append a ManagedRigid entry. Remove
 * and ClearManagedRigids destroy instances and drop their entries. Entries whose objects were
 * destroyed elsewhere are pruned by RemoveDestroyedEntries before index lookups and before saving.
 * Save writes a magic tag, the prefab count and per-record state; load reads and validates the
 * whole section before clearing the current rigids and spawning replacements.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

namespace LORRIVEX
{
    /// <summary>
    /// Owns one GameObject instance per registered rigid prefab. Rigid components remain ordinary transforms in the world.
    /// </summary>
    public class RigidTransformManager : MonoBehaviour, IWorldSerializationParticipant
    {
        // -----------------------------------------------------------------
        // Serialization contract
        // -----------------------------------------------------------------
        // IMPORTANT: This section uses serialized prefab lists.
        //
        // If you add, remove, or reorder registered prefab arrays, previously saved worlds may point to the wrong
        // prefab, restore the wrong rigid object, fail to restore, or load incorrectly.
        //
        // The manager currently serializes one list:
        //   - prefabs
        //
        // Saved records store:
        //   - prefab list count
        //   - per-record prefab index
        //   - position, rotation, velocity, frozen, carried
        private const string WorldSerializationSectionId = "rigid.transforms";

        /// <summary>
        /// Includes entries whose objects were destroyed elsewhere, until the next prune.
        /// </summary>
        public int Count => managedRigids.Count;
        public int PrefabCount => prefabs?.Count ?? 0;

        /// <summary>
        /// Linear search by reference. The index is the prefab's position in the serialized list,
        /// which is the value saves store.
        /// </summary>
        public bool TryGetPrefabIndex(GameObject prefab, out int index)
        {
            index = -1;
            if (prefab == null || prefabs == null) return false;
            for (int i = 0; i < prefabs.Count; i++)
            {
                if (prefabs[i] == prefab)
                {
                    index = i;
                    return true;
                }
            }
            return false;
        }

        public bool TryGetPrefab(int index, out GameObject prefab)
        {
            prefab = null;
            // A null slot in the list counts as missing, so save and load both reject a record
            // that points at it.
            if (prefabs == null || index < 0 || index >= prefabs.Count) return false;
            prefab = prefabs[index];
            return prefab != null;
        }

        /// <summary>
        /// Prunes dead entries first, so the index is a position in the compacted list. It matches
        /// TryGetManagedRigid until entries are next added, removed or pruned.
        /// </summary>
        public bool TryGetManagedIndex(RigidTransform rigid, out int index)
        {
            index = -1;
            if (rigid == null) return false;
            RemoveDestroyedEntries();
            for (int i = 0; i < managedRigids.Count; i++)
            {
                if (managedRigids[i].rigid != rigid) continue;
                index = i;
                return true;
            }
            return false;
        }

        public bool TryGetManagedRigid(int index, out RigidTransform rigid)
        {
            rigid = null;
            if (index < 0 || index >= managedRigids.Count) return false;
            rigid = managedRigids[index].rigid;
            return rigid != null;
        }

        /// <summary>
        /// Only registered prefabs can be spawned, because saves identify each object by its prefab
        /// index.
        /// </summary>
        public RigidTransform Spawn(GameObject prefab, Vector3 position, Quaternion rotation)
        {
            if (!TryGetPrefabIndex(prefab, out int prefabIndex))
            {
                Debug.LogWarning("[RigidTransformManager] Spawn rejected because the prefab is not registered.");
                return null;
            }

            // Parenting under the manager groups the instances. If the prefab is active, the
            // RigidTransform's OnEnable creates its box during Instantiate at this pose.
            GameObject instance = Instantiate(prefab, position, rotation, transform);
            RigidTransform rigid = instance.GetComponent<RigidTransform>();
            if (rigid == null)
            {
                // The instance is discarded because it could not be tracked or saved without a
                // root RigidTransform.
                Destroy(instance);
                Debug.LogWarning($"[RigidTransformManager] Registered prefab '{prefab.name}' has no root RigidTransform.");
                return null;
            }

            managedRigids.Add(new ManagedRigid { prefabIndex = prefabIndex, instance = instance, rigid = rigid });
            return rigid;
        }

        /// <summary>
        /// Finds only objects spawned through this manager and leaves any other object untouched.
        /// It removes one matching entry and destroys the whole instance, not just the component.
        /// </summary>
        public void Remove(RigidTransform rigid)
        {
            if (rigid == null) return;
            for (int i = managedRigids.Count - 1; i >= 0; i--)
            {
                if (managedRigids[i].rigid != rigid) continue;
                GameObject instance = managedRigids[i].instance;
                managedRigids.RemoveAt(i);
                if (instance != null) Destroy(instance);
                return;
            }
        }

        /// <summary>
        /// Unity's overloaded == treats destroyed objects as null, which is how instances destroyed
        /// outside Remove are found. Walking backward keeps RemoveAt from skipping entries.
        /// </summary>
        private void RemoveDestroyedEntries()
        {
            for (int i = managedRigids.Count - 1; i >= 0; i--)
            {
                if (managedRigids[i].instance == null || managedRigids[i].rigid == null) managedRigids.RemoveAt(i);
            }
        }

        /// <summary>
        /// Unity defers Destroy to the end of the frame, so the instances still exist briefly after
        /// the list is cleared.
        /// </summary>
        private void ClearManagedRigids()
        {
            for (int i = managedRigids.Count - 1; i >= 0; i--)
            {
                if (managedRigids[i].instance != null) Destroy(managedRigids[i].instance);
            }
            managedRigids.Clear();
        }

        [SerializeField] private List<GameObject> prefabs = new List<GameObject>();
        private readonly List<ManagedRigid> managedRigids = new List<ManagedRigid>();

        public void RegisterWorldSerialization(WorldSerializer serializer)
        {
            if (serializer == null) return;
            // The section id ties saved data to this manager, and the value 140 is passed to the
            // serializer as given.
            serializer.Register(WorldSerializationSectionId, this, 140, SaveWorldSerialization, LoadWorldSerialization);
        }

        private IEnumerator SaveWorldSerialization(MemoryStream stream)
        {
            if (stream == null || !stream.CanWrite) throw new ArgumentException("A writable stream is required.", nameof(stream));

            // Pruning first means dead entries are neither counted nor written, so the record
            // count matches the records that follow.
            RemoveDestroyedEntries();
            // leaveOpen is true, so disposing the writer leaves the serializer's stream usable
            // after this section.
            using (BinaryWriter writer = new BinaryWriter(stream, Encoding.UTF8, true))
            {
                Tools.WriteSerializationMagic(writer, (byte)'R', (byte)'I', (byte)'G');
                // The prefab count is written so load can reject a save made with a list of a
                // different length.
                writer.Write(PrefabCount);
                writer.Write(managedRigids.Count);
                for (int i = 0; i < managedRigids.Count; i++)
                {
                    ManagedRigid rigid = managedRigids[i];
                    // Save fails instead of writing a record that load would reject, such as a
                    // prefab index whose list slot is now null or out of range.
                    if (rigid.rigid == null || !TryGetPrefab(rigid.prefabIndex, out _))
                        throw new InvalidDataException("A managed rigid has an invalid prefab entry.");
                    writer.Write(rigid.prefabIndex);
                    Tools.WriteVector3(writer, rigid.rigid.position);
                    Tools.WriteQuaternion(writer, rigid.rigid.rotation);
                    Tools.WriteVector3(writer, rigid.rigid.LinearVelocity);
                    writer.Write(rigid.rigid.IsFrozen);
                    writer.Write(rigid.rigid.IsCarried);
                }
            }
            // The whole section is written before the first step ends; nothing yields.
            yield break;
        }

        private IEnumerator LoadWorldSerialization(MemoryStream stream)
        {
            // Everything is read and validated before ClearManagedRigids runs, so a corrupt
            // section throws while the current rigids are still in place.
            RigidSnapshot[] snapshots = ReadWorldSnapshot(stream);
            ClearManagedRigids();
            // One frame passes so the deferred Destroy calls complete, and their boxes are removed
            // in RigidTransform.OnDisable, before new instances are created.
            yield return null;
            for (int i = 0; i < snapshots.Length; i++)
            {
                RigidSnapshot snapshot = snapshots[i];
                if (!TryGetPrefab(snapshot.prefabIndex, out GameObject prefab))
                    throw new InvalidDataException($"Rigid prefab index {snapshot.prefabIndex} is not registered.");

                GameObject instance = Instantiate(prefab, snapshot.position, snapshot.rotation, transform);
                RigidTransform rigid = instance.GetComponent<RigidTransform>();
                if (rigid == null)
                {
                    Destroy(instance);
                    throw new InvalidDataException($"Registered rigid prefab '{prefab.name}' has no root RigidTransform.");
                }
                // The entry is recorded before the state is restored, so the instance is tracked
                // even if the restore call throws.
                managedRigids.Add(new ManagedRigid { prefabIndex = snapshot.prefabIndex, instance = instance, rigid = rigid });
                // Instantiate already placed the object at the saved pose. This call also applies
                // the velocity and the frozen and carried flags to the body.
                rigid.RestoreRuntimeState(
                    snapshot.position,
                    snapshot.rotation,
                    snapshot.velocity,
                    snapshot.frozen,
                    snapshot.carried);
            }
            yield return null;
        }

        private RigidSnapshot[] ReadWorldSnapshot(Stream stream)
        {
            if (stream == null || !stream.CanRead) throw new ArgumentException("A readable stream is required.", nameof(stream));

            using (BinaryReader reader = new BinaryReader(stream, Encoding.UTF8, true))
            {
                Tools.ReadSerializationMagic(
                    reader,
                    stream,
                    (byte)'R',
                    (byte)'I',
                    (byte)'G',
                    "rigid-transform section");

                // Any difference from the current prefab count rejects the save. Equal counts pass
                // even when the list contents differ.
                int loadedPrefabCount = reader.ReadInt32();
                int savedRecordCount = reader.ReadInt32();

                if (loadedPrefabCount < 0 || savedRecordCount < 0
                    || loadedPrefabCount != PrefabCount)
                    throw new InvalidDataException("Rigid prefab list does not match the saved world.");

                // Sum of the byte sizes given by the terms: a 4-byte int prefab index, 12, 16 and
                // 12 bytes for the position, rotation and velocity fields, and two one-byte bools,
                // 46 in total. Dividing the remaining bytes by it caps the count before the array
                // is allocated. With 460 bytes left, at most 10 records are accepted, so a huge
                // bogus count cannot allocate a huge array.
                int maximumRecordBytes = 4 + 12 + 16 + 12 + 2;
                if (savedRecordCount > (stream.Length - stream.Position) / maximumRecordBytes)
                    throw new InvalidDataException("Invalid rigid-transform count.");

                var snapshots = new RigidSnapshot[savedRecordCount];

                for (int i = 0; i < savedRecordCount; i++)
                {
                    int prefabIndex = reader.ReadInt32();
                    if (!TryGetPrefab(prefabIndex, out _))
                        throw new InvalidDataException($"Rigid prefab index {prefabIndex} is not registered.");
                    snapshots[i] = new RigidSnapshot
                    {
                        prefabIndex = prefabIndex,
                        position = Tools.ReadVector3(reader),
                        rotation = Tools.ReadQuaternion(reader),
                        velocity = Tools.ReadVector3(reader),
                        frozen = reader.ReadBoolean(),
                        carried = reader.ReadBoolean()
                    };
                }

                // The section must be consumed exactly. Leftover bytes mean the count or layout
                // does not match what was read.
                if (stream.Position != stream.Length)
                    throw new InvalidDataException("Rigid-transform section contains trailing data.");

                return snapshots;
            }
        }

        /// <summary>
        /// Holds one decoded record between validation and spawning.
        /// </summary>
        private struct RigidSnapshot
        {
            public int prefabIndex;
            public Vector3 position;
            public Quaternion rotation;
            public Vector3 velocity;
            public bool frozen;
            public bool carried;
        }

        /// <summary>
        /// Pairs a spawned root object with its RigidTransform and with the prefab index written to
        /// saves.
        /// </summary>
        private sealed class ManagedRigid
        {
            public int prefabIndex;
            public GameObject instance;
            public RigidTransform rigid;
        }

        /// <summary>
        /// Spawned instances are destroyed along with the manager.
        /// </summary>
        private void OnDestroy()
        {
            ClearManagedRigids();
        }
    }
}
