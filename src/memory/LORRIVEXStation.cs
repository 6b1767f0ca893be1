/*
 * Places unit handles into the numbered slots it copies from a template, and optionally plays a
 * timed jump from each unit's current pose to its slot. Three collections stay in step:
 * instanceTargets, instanceSlotMap and occupiedSlots. The station registers with the station
 * manager when its first unit arrives and unregisters when the last one leaves. Tick moves the
 * jumps in progress by writing in-between poses into the slot entries. Handles deleted elsewhere
 * are dropped through the onHandleDeleted subscription, which the constructor adds and Dispose
 * removes.
 */
using System;
using static LORRIVEX.LORRIVEX;
using System.Collections.Generic;
using UnityEngine;

namespace LORRIVEX
{
    public class LORRIVEXStation
    {
        /// <summary>
        /// Static, so one subscriber hears about every station. It receives the handle's template
        /// on assignment and null on removal.
        /// </summary>
        public static event Action<Handle, Template> onStationAssignmentChange;

        public struct SlotAssignment
        {
            public Handle handle;
            public int slotIndex;
        }

        /// <summary>
        /// Entries are read, changed and written back by index. During a jump they hold
        /// station-local in-between poses, not only the template values.
        /// </summary>
        public readonly List<LORRIVEXStationTemplate.Slot> slots = new List<LORRIVEXStationTemplate.Slot>();
        public readonly List<Handle> instanceTargets = new List<Handle>();
        /// <summary>
        /// Maps each handle to its slot. occupiedSlots holds the same slot indices as a set, so
        /// slot checks are quick without searching the map values.
        /// </summary>
        private readonly Dictionary<Handle, int> instanceSlotMap = new Dictionary<Handle, int>();
        private readonly HashSet<int> occupiedSlots = new HashSet<int>();

        struct JumpTransition
        {
            public Vector3 worldStart;
            public Vector3 worldEnd;
            public Quaternion worldStartRotation;
            public Quaternion worldEndRotation;
            public float delayRemaining;
            public float elapsed;
        }

        /// <summary>
        /// Keyed by slot index, so each slot has at most one jump in progress.
        /// </summary>
        private readonly Dictionary<int, JumpTransition> jumpTransitions = new Dictionary<int, JumpTransition>();

        public event Action onDisposed;
        private readonly Vector3 position;
        private readonly Quaternion rotation;
        private readonly int setAnimationMotionSet;
        private readonly bool alsoAssignAsIdleAnimation;
        private readonly AnimationEnum? playAnimationWhenReached;
        private readonly float delayJumpAnimationTime;
        private readonly float jumpTransitionTime;
        private bool disposed;

        /// <summary>
        /// Max keeps the result at zero or above. AddInstance also rejects out-of-range slots, so
        /// occupiedSlots cannot normally exceed slots.Count.
        /// </summary>
        public int AvailableSlotCount => Mathf.Max(0, slots.Count - occupiedSlots.Count);
        public Vector3 Position => position;
        public Quaternion Rotation => rotation;
        /// <summary>
        /// False when no arrival animation is set, because the nullable comparison with null fails.
        /// </summary>
        public bool IsSleepStation => playAnimationWhenReached == AnimationEnum.SLEEP_START;
        public bool IsDisposed => disposed;

        /// <summary>
        /// A null template gives a station with no slots, so AddInstance and RestoreAssignment
        /// always return false for it.
        /// </summary>
        public LORRIVEXStation(Vector3 position, Quaternion rotation, LORRIVEXStationTemplate template)
        {
            this.position = position;
            this.rotation = rotation;
            // -1 turns off the motion-set change in ApplyArrivalAnimation.
            setAnimationMotionSet = template != null ? template.setAnimationMotionSet : -1;
            alsoAssignAsIdleAnimation = template != null && template.alsoAssignAsIdleAnimation;
            playAnimationWhenReached = template?.playAnimationWhenReached;
            // A negative delay is clamped to 0. A jump time of 0 or less is kept as is and turns
            // off jumps in StartJumpTransition.
            delayJumpAnimationTime = template != null ? Mathf.Max(0f, template.delayJumpAnimationTime) : 0f;
            jumpTransitionTime = template != null ? template.jumpTransitionTime : 0f;
            if (template != null)
                slots.AddRange(template.slots);

            // Subscribes only if the world system exists at this moment; Dispose removes the
            // subscription with the same check.
            if (World.lorrivex != null)
                World.lorrivex.onHandleDeleted += RemoveDeletedInstance;
        }

        public static void GetStationsInSphere(Vector3 center, float radius, List<LORRIVEXStation> results)
        {
            // Cleared first, so the caller gets an empty list when box3DManager is null.
            results.Clear();
            World.box3DManager?.SphereOverlapEntities(center, radius, CPUCollisionMask.LORRIVEX_STATION, results);
        }

        public static void RemoveInstancesFromAllStations(Handle[] handles)
        {
            if (handles == null || handles.Length == 0)
                return;

            var stations = new List<LORRIVEXStation>();
            World.box3DManager?.GetStations(stations);
            for (int s = 0; s < stations.Count; s++)
            {
                var station = stations[s];
                // Iterates backwards because RemoveInstance takes the handle out of this same
                // list.
                for (int i = station.instanceTargets.Count - 1; i >= 0; i--)
                {
                    var handle = station.instanceTargets[i];
                    if (ContainsHandle(handles, handle))
                        station.RemoveInstance(handle);
                }
            }
        }

        public static void RemoveInstancesFromAllStations()
        {
            var stations = new List<LORRIVEXStation>();
            World.box3DManager?.GetStations(stations);
            for (int s = 0; s < stations.Count; s++)
            {
                var station = stations[s];
                // Takes a snapshot because RemoveInstance changes instanceTargets while the loop
                // runs.
                var handles = station.instanceTargets.ToArray();
                for (int i = 0; i < handles.Length; i++)
                    station.RemoveInstance(handles[i]);
            }
        }

        public bool AddInstance(Handle handle, int slotIndex)
        {
            // Rejects a disposed station, an index outside 0..slots.Count-1, and a slot that is
            // already taken.
            if (disposed || slotIndex < 0 || slotIndex >= slots.Count || occupiedSlots.Contains(slotIndex))
                return false;

            // A handle already on this station is moved: its old slot is freed. It stays in
            // instanceTargets, its collision flag is already off, and the station stays
            // registered.
            if (instanceSlotMap.TryGetValue(handle, out int currentSlot))
            {
                if (currentSlot == slotIndex)
                    return true;

                occupiedSlots.Remove(currentSlot);
                occupiedSlots.Add(slotIndex);
                instanceSlotMap[handle] = slotIndex;
                ApplyArrivalAnimation(handle);
                StartJumpTransition(handle, slotIndex);
                NotifyAssignmentChanged(handle);
                World.lorrivexStationManager?.OnInstanceHandlesChanged();
                return true;
            }

            // New handle: it is added to all three collections before the side effects, so a
            // callback sees a consistent state.
            instanceTargets.Add(handle);
            instanceSlotMap[handle] = slotIndex;
            occupiedSlots.Add(slotIndex);

            if (World.lorrivex != null)
                World.lorrivex.SetInstanceFlag(handle, InstanceFlags.Collision, false);

            // A count of 1 means this is the first unit, so the station starts being tracked by
            // the manager.
            if (instanceTargets.Count == 1)
                World.lorrivexStationManager?.RegisterStation(this);

            // The arrival animation starts before the jump. StartJumpTransition reads the unit's
            // current matrix as the start pose.
            ApplyArrivalAnimation(handle);
            StartJumpTransition(handle, slotIndex);
            NotifyAssignmentChanged(handle);
            World.lorrivexStationManager?.OnInstanceHandlesChanged();
            return true;
        }

        public bool TryGetSlotIndex(Handle handle, out int slotIndex)
        {
            return instanceSlotMap.TryGetValue(handle, out slotIndex);
        }

        public void GetSlotAssignments(List<SlotAssignment> assignments)
        {
            // A null list is ignored. Entries follow the dictionary's enumeration order, not slot
            // order.
            if (assignments == null)
                return;

            assignments.Clear();
            foreach (var kvp in instanceSlotMap)
            {
                assignments.Add(new SlotAssignment
                {
                    handle = kvp.Key,
                    slotIndex = kvp.Value
                });
            }
        }

        public void ClearAssignmentsForRestore()
        {
            // Removals are announced while instanceTargets still holds the handles. Collision
            // flags and manager registration are left unchanged.
            for (int i = 0; i < instanceTargets.Count; i++)
                NotifyAssignmentRemoved(instanceTargets[i]);

            instanceSlotMap.Clear();
            occupiedSlots.Clear();
            instanceTargets.Clear();
            // Copies the keys because ResetJumpTransition removes them from the dictionary. Each
            // slot snaps to its end pose.
            foreach (int slotIndex in new List<int>(jumpTransitions.Keys))
                ResetJumpTransition(slotIndex);
        }

        /// <summary>
        /// Unlike AddInstance, this needs a valid handle and skips the arrival animation, the jump
        /// and the OnInstanceHandlesChanged call.
        /// </summary>
        public bool RestoreAssignment(Handle handle, int slotIndex)
        {
            if (World.lorrivex == null || !World.lorrivex.IsHandleValid(handle))
                return false;

            if (slotIndex < 0 || slotIndex >= slots.Count || occupiedSlots.Contains(slotIndex))
                return false;

            // A handle already on this station is rejected, not moved to the new slot.
            if (instanceSlotMap.ContainsKey(handle))
                return false;

            instanceSlotMap.Add(handle, slotIndex);
            occupiedSlots.Add(slotIndex);
            instanceTargets.Add(handle);
            World.lorrivex.SetInstanceFlag(handle, InstanceFlags.Collision, false);

            if (instanceTargets.Count == 1)
                World.lorrivexStationManager?.RegisterStation(this);

            NotifyAssignmentChanged(handle);
            return true;
        }

        public void RemoveInstance(Handle handle)
        {
            // Unknown handles are ignored, so repeated calls are harmless.
            if (!instanceSlotMap.TryGetValue(handle, out int slotIndex))
                return;

            // Restore the default motion set assignments of the entity.
            RestoreDefaultMotionSet(handle);

            instanceSlotMap.Remove(handle);
            occupiedSlots.Remove(slotIndex);
            instanceTargets.Remove(handle);
            // Writes the jump's end pose into the slot, so the slot keeps its target local pose
            // and not a half-finished one.
            ResetJumpTransition(slotIndex);

            // Turns collision back on, which AddInstance and RestoreAssignment had turned off.
            if (World.lorrivex != null)
                World.lorrivex.SetInstanceFlag(handle, InstanceFlags.Collision, true);

            NotifyAssignmentRemoved(handle);

            // The last unit has left, so the manager stops tracking this station.
            if (instanceTargets.Count == 0)
                World.lorrivexStationManager?.UnregisterStation(this);
            World.lorrivexStationManager?.OnInstanceHandlesChanged();
        }

        /// <summary>
        /// Returns false when no jump is running, so a caller can skip work. It returns true
        /// otherwise, even if every jump is still in its delay.
        /// </summary>
        public bool Tick()
        {
            if (jumpTransitions.Count == 0)
                return false;

            // Copies the keys because ResetJumpTransition removes finished entries during the
            // loop.
            var keys = new int[jumpTransitions.Count];
            jumpTransitions.Keys.CopyTo(keys, 0);
            for (int i = 0; i < keys.Length; i++)
            {
                int slot = keys[i];
                var transition = jumpTransitions[slot];

                // While delayed, only the countdown moves. The slot keeps its previous pose, and
                // elapsed starts once the delay reaches zero.
                if (transition.delayRemaining > 0f)
                {
                    transition.delayRemaining -= Time.deltaTime;
                    jumpTransitions[slot] = transition;
                    continue;
                }

                float elapsed = Mathf.Min(transition.elapsed, jumpTransitionTime);

                // The divisor is above zero here because StartJumpTransition creates transitions
                // only when jumpTransitionTime > 0.
                float t = Mathf.Clamp01(elapsed / jumpTransitionTime);
                Vector3 linearPosition = Vector3.Lerp(transition.worldStart, transition.worldEnd, t);
                const float gravity = -4.905f;
                // Adds a parabolic rise that is zero at both ends. With T=1 and elapsed=0.5:
                // -4.905*0.5*(0.5-1) = 1.226 upward, the highest point, since the peak is
                // 4.905*T²/4 at the midpoint.
                Vector3 verticalFactor = new Vector3(0, gravity, 0) * elapsed * (elapsed - jumpTransitionTime);
                Quaternion worldRotation = Quaternion.Lerp(transition.worldStartRotation, transition.worldEndRotation, t);

                var newSlot = slots[slot];
                // Turns the world pose into a station-local offset, undoing the station's position
                // and then its rotation.
                newSlot.position = Quaternion.Inverse(rotation) * (linearPosition + verticalFactor - position);
                newSlot.rotation = (Quaternion.Inverse(rotation) * worldRotation).eulerAngles;
                slots[slot] = newSlot;

                // Advanced after the pose is written, so the first frame after the delay writes
                // the start pose (t=0).
                transition.elapsed += Time.deltaTime;

                // Once the time has run out, ResetJumpTransition places the slot exactly at the
                // end pose and removes the transition.
                if (transition.elapsed >= jumpTransitionTime)
                {
                    ResetJumpTransition(slot);
                }
                else
                {
                    jumpTransitions[slot] = transition;
                }
            }

            return true;
        }

        /// <summary>
        /// Gives the world pose for a handle. While a jump runs, it computes the same curve as Tick
        /// from the transition. Otherwise it combines the station pose with the slot's local pose.
        /// A handle not on this station gets the station's own pose.
        /// </summary>
        public (Vector3 position, Quaternion rotation) GetWorldSlot(Handle handle)
        {
            if (instanceSlotMap.TryGetValue(handle, out int slotIndex) && slotIndex < slots.Count)
            {
                if (jumpTransitions.TryGetValue(slotIndex, out var transition))
                {
                    // A delayed jump is shown at its start pose (elapsed 0).
                    float effectiveElapsed = transition.delayRemaining > 0f ? 0f : Mathf.Min(transition.elapsed, jumpTransitionTime);
                    // Uses t=1 if the jump time is 0 or less, so it never divides by zero.
                    float t = jumpTransitionTime > 0f ? Mathf.Clamp01(effectiveElapsed / jumpTransitionTime) : 1f;
                    Vector3 linearPosition = Vector3.Lerp(transition.worldStart, transition.worldEnd, t);
                    const float gravity = -4.905f;
                    Vector3 verticalFactor = new Vector3(0, gravity, 0) * effectiveElapsed * (effectiveElapsed - jumpTransitionTime);
                    return (linearPosition + verticalFactor, Quaternion.Lerp(transition.worldStartRotation, transition.worldEndRotation, t));
                }

                var slot = slots[slotIndex];
                return (position + rotation * slot.position, rotation * Quaternion.Euler(slot.rotation));
            }

            return (position, rotation);
        }

        /// <summary>
        /// Can be called more than once. onDisposed fires once and is then cleared so its
        /// subscribers are not kept alive.
        /// </summary>
        public void Dispose()
        {
            if (disposed)
                return;

            disposed = true;
            onDisposed?.Invoke();
            onDisposed = null;

            if (World.lorrivex != null)
                World.lorrivex.onHandleDeleted -= RemoveDeletedInstance;

            // Removes the units through RemoveInstance, so each unit gets its collision and
            // default motion set back and the station unregisters.
            var handles = instanceTargets.ToArray();
            for (int i = 0; i < handles.Length; i++)
                RemoveInstance(handles[i]);
        }

        static bool ContainsHandle(Handle[] handles, Handle target)
        {
            for (int i = 0; i < handles.Length; i++)
            {
                // Compares with Equals in a linear scan. RemoveInstancesFromAllStations calls this
                // once for every assigned handle.
                if (handles[i].Equals(target))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Called when a handle is deleted. It updates the same bookkeeping as RemoveInstance but
        /// does not change the deleted handle's motion set or collision flag.
        /// </summary>
        void RemoveDeletedInstance(Handle handle, DeletionReason reason)
        {
            if (!instanceSlotMap.TryGetValue(handle, out int slotIndex))
                return;

            instanceSlotMap.Remove(handle);
            occupiedSlots.Remove(slotIndex);
            instanceTargets.Remove(handle);
            ResetJumpTransition(slotIndex);

            NotifyAssignmentRemoved(handle);

            if (instanceTargets.Count == 0)
                World.lorrivexStationManager?.UnregisterStation(this);
            World.lorrivexStationManager?.OnInstanceHandlesChanged();
        }

        private void ResetJumpTransition(int slotIndex)
        {
            // Does nothing when the slot has no jump in progress.
            if (!jumpTransitions.TryGetValue(slotIndex, out var transition))
                return;

            var slot = slots[slotIndex];
            slot.position = Quaternion.Inverse(rotation) * (transition.worldEnd - position);
            slot.rotation = (Quaternion.Inverse(rotation) * transition.worldEndRotation).eulerAngles;
            slots[slotIndex] = slot;
            jumpTransitions.Remove(slotIndex);
        }

        void StartJumpTransition(Handle handle, int slotIndex)
        {
            // With no jump, the slot keeps its template pose. StartJumpTransition also stops here
            // when no immediate matrix is available.
            if (jumpTransitionTime <= 0f || World.lorrivex == null)
                return;

            var current = World.lorrivex.GetInstanceMatrixImmediate(handle);
            if (!current.HasValue)
                return;

            var slot = slots[slotIndex];
            // Replaces any earlier jump for this slot, starting from wherever the unit is now.
            // elapsed starts at its default of 0.
            jumpTransitions[slotIndex] = new JumpTransition
            {
                worldStart = current.Value.GetPosition(),
                worldStartRotation = current.Value.rotation,
                worldEnd = position + rotation * slot.position,
                worldEndRotation = rotation * Quaternion.Euler(slot.rotation),
                delayRemaining = delayJumpAnimationTime,
            };
        }

        void ApplyArrivalAnimation(Handle handle)
        {
            if (World.lorrivex == null || World.lorrivexAnimationManager == null)
                return;

            // The motion set changes only when it is set (0 or more), the handle resolves
            // (ushort.MaxValue means it does not) and a template index is found. The arrival
            // animation below is handled separately.
            if (setAnimationMotionSet >= 0)
            {
                ushort physical = World.lorrivex.ResolveHandle(handle);
                if (physical != ushort.MaxValue)
                {
                    int templateIndex = World.lorrivex.GetTemplateIndexFromPhysical(physical);
                    if (templateIndex >= 0)
                    {
                        World.lorrivexAnimationManager.SetInstanceMotionSets(
                            new[] { handle }, setAnimationMotionSet, templateIndex, alsoAssignAsIdleAnimation);
                    }
                }
            }

            if (playAnimationWhenReached.HasValue)
            {
                World.lorrivexAnimationManager.PlayAnimations(
                    new[] { handle }, playAnimationWhenReached.Value, null, false);
            }
        }

        void RestoreDefaultMotionSet(Handle handle)
        {
            if (World.lorrivex == null || World.lorrivexAnimationManager == null)
                return;

            ushort physical = World.lorrivex.ResolveHandle(handle);
            if (physical == ushort.MaxValue)
                return;

            int templateIndex = World.lorrivex.GetTemplateIndexFromPhysical(physical);
            if (templateIndex >= 0)
            {
                // Resets to motion set 0 with the idle assignment flag set to true, whatever
                // alsoAssignAsIdleAnimation was at arrival.
                World.lorrivexAnimationManager.SetInstanceMotionSets(
                    new[] { handle }, 0, templateIndex, true);
            }
        }

        void NotifyAssignmentChanged(Handle handle)
        {
            // Gives null when the world system is missing, so listeners then see the same
            // arguments as a removal.
            var template = World.lorrivex?.GetTemplateFromHandle(handle);
            onStationAssignmentChange?.Invoke(handle, template);
        }

        static void NotifyAssignmentRemoved(Handle handle)
        {
            onStationAssignmentChange?.Invoke(handle, null);
        }
    }
}
