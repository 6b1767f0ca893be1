/*
 * Links a GameObject to a box body held by World.box3DManager and keeps the two in step. OnEnable
 * creates the box from the serialized collision size and center, scaled by the object's world
 * scale, and keeps its id. OnDisable removes the box and resets the runtime flags; other calls are
 * keyed by that id, with -1 meaning no box. FixedUpdate copies the simulated pose into the
 * Transform unless the body is frozen, while the position and rotation setters push changes the
 * other way. Carrying freezes the body and changes its collision filter, and RestoreRuntimeState
 * rebuilds that state from saved values.
 */
using System;
using UnityEngine;

namespace LORRIVEX
{
    /// <summary>
    /// Adds hybrid box collision to a movable GameObject.
    /// </summary>
    [DisallowMultipleComponent]
    public class RigidTransform : MonoBehaviour
    {
        /// <summary>
        /// -1 while the component is disabled, or when no box manager existed at enable time.
        /// </summary>
        public int id => boxId;
        public CarryInfo GrabInfoOverride => grabInfoOverride;
        public CarryInfo CarrySlotOverride => carrySlotOverride;
        public float CarryOffset => carryOffset;
        public Vector3 CarryRotationOffset => carryRotationOffset;
        public LORRIVEXPickupBehavior.CommandShape CommandShape => commandShape;
        public bool Grabbable => grabbable;
        public bool PreventPlayerRunningWhileHolding => preventPlayerRunningWhileHolding;
        public bool IsCarried => isCarried;
        public bool IsFrozen => frozen;

        /// <summary>
        /// Falls back to zero when there is no manager or the id is unknown, which includes while
        /// disabled.
        /// </summary>
        public Vector3 LinearVelocity =>
            World.box3DManager != null && World.box3DManager.TryGetBoxVelocity(boxId, out Vector3 v)
                ? v : Vector3.zero;

        public ConstructionMaterial SelfMaterial => selfMaterial;

        public static bool TryGetById(int id, out RigidTransform rigid)
        {
            rigid = null;
            return World.box3DManager != null && World.box3DManager.TryGetRigid(id, out rigid);
        }

        public Vector3 position
        {
            // Prefers the simulated pose over the Transform. The Transform only catches up in
            // FixedUpdate, and not at all while frozen.
            get => World.box3DManager != null && World.box3DManager.TryGetBoxTransform(boxId, out Vector3 position, out _)
                ? position
                : transform.position;
            set => SetPosition(value);
        }

        public Quaternion rotation
        {
            get => World.box3DManager != null && World.box3DManager.TryGetBoxTransform(boxId, out _, out Quaternion rotation)
                ? rotation
                : transform.rotation;
            set => SetRotation(value);
        }

        /// <summary>
        /// Keeps the body's current rotation and moves only its position. When the box can't be
        /// read, only the Transform moves.
        /// </summary>
        public void SetPosition(Vector3 value)
        {
            if (World.box3DManager != null && World.box3DManager.TryGetBoxTransform(boxId, out _, out Quaternion rotation))
                World.box3DManager.SetBoxTransform(boxId, value, rotation);
            transform.position = value;
        }

        public void SetRotation(Quaternion value)
        {
            if (World.box3DManager != null && World.box3DManager.TryGetBoxTransform(boxId, out Vector3 position, out _))
                World.box3DManager.SetBoxTransform(boxId, position, value);
            transform.rotation = value;
        }

        /// <summary>
        /// No-op when the state already matches or there is no box. Freezing also clears
        /// velocities, so an unfrozen body starts at rest.
        /// </summary>
        public void SetFrozen(bool value)
        {
            if (frozen == value || boxId < 0) return;
            frozen = value;
            World.box3DManager?.SetBoxType(boxId, frozen);
            if (frozen) ZeroVelocities();
        }

        public void ZeroVelocities()
        {
            World.box3DManager?.ZeroBoxVelocities(boxId);
        }

        public void SetLinearVelocity(Vector3 velocity)
        {
            World.box3DManager?.SetBoxVelocity(boxId, velocity);
        }

        /// <summary>
        /// onGrabbed fires before the body is frozen and refiltered. While carried, the box keeps
        /// the default mask as its first filter value but gets 0 as the second; dropping it sets
        /// both back to the default mask.
        /// </summary>
        public void SetCarriedState(bool carried)
        {
            if (isCarried == carried || boxId < 0) return;
            isCarried = carried;
            if (carried) onGrabbed?.Invoke();
            SetFrozen(carried);

            ulong defaultMask = Box3DManager.GetMaskBits(CPUCollisionMask.DEFAULT);
            if (carried)
            {
                hasOriginalFilter = true;
                World.box3DManager?.SetBoxFilter(boxId, defaultMask, 0);
                ZeroVelocities();
            }
            else if (hasOriginalFilter)
            {
                World.box3DManager?.SetBoxFilter(boxId, defaultMask, defaultMask);
            }
        }

        /// <summary>
        /// Applies saved state directly rather than through SetCarriedState, so onGrabbed is not
        /// raised on load. A carried record is always restored frozen: restoredFrozen false with
        /// restoredCarried true gives frozen true, a second filter value of 0 and zero velocity.
        /// </summary>
        public void RestoreRuntimeState(
            Vector3 restoredPosition,
            Quaternion restoredRotation,
            Vector3 restoredVelocity,
            bool restoredFrozen,
            bool restoredCarried)
        {
            if (boxId < 0) return;

            // Both the body and the Transform are set, because FixedUpdate does not sync a frozen
            // body.
            World.box3DManager?.SetBoxTransform(boxId, restoredPosition, restoredRotation);
            transform.SetPositionAndRotation(restoredPosition, restoredRotation);

            isCarried = restoredCarried;
            frozen = restoredFrozen || restoredCarried;
            hasOriginalFilter = restoredCarried;
            World.box3DManager?.SetBoxType(boxId, frozen);

            ulong defaultMask = Box3DManager.GetMaskBits(CPUCollisionMask.DEFAULT);
            World.box3DManager?.SetBoxFilter(
                boxId,
                defaultMask,
                restoredCarried ? 0 : defaultMask);

            if (frozen) ZeroVelocities();
            else SetLinearVelocity(restoredVelocity);
        }

        /// <summary>
        /// The size is scaled once here by lossyScale, so a later scale change does not resize the
        /// box until the component is re-enabled. Example: size (1,2,1) on an object with world
        /// scale 2 gives a (2,4,2) box.
        /// </summary>
        private void OnEnable()
        {
            boxId = World.box3DManager != null
                ? World.box3DManager.CreateDynamicBox(
                    transform.position,
                    transform.rotation,
                    Vector3.Scale(collisionSize, transform.lossyScale),
                    Vector3.Scale(collisionCenter, transform.lossyScale),
                    this)
                : -1;
        }

        /// <summary>
        /// Clearing onGrabbed drops every subscriber, so listeners have to subscribe again after a
        /// re-enable.
        /// </summary>
        private void OnDisable()
        {
            World.box3DManager?.RemoveBox(boxId);
            boxId = -1;
            frozen = false;
            isCarried = false;
            hasOriginalFilter = false;
            onGrabbed = null;
        }

        private void FixedUpdate()
        {
            if (boxId < 0) return;
            // The heightfield chunk under the object is requested every step, before the frozen
            // early return, so frozen bodies request it too.
            World.heightfield?.EnsureHeightfieldChunk(transform.position.x, transform.position.z);
            if (frozen || World.box3DManager == null) return;
            if (World.box3DManager.TryGetBoxTransform(boxId, out Vector3 position, out Quaternion rotation))
                transform.SetPositionAndRotation(position, rotation);
        }

        /// <summary>
        /// Draws the local box through localToWorldMatrix, which applies the object's world scale
        /// and rotation, then restores the previous gizmo matrix and color.
        /// </summary>
        private void OnDrawGizmos()
        {
            Matrix4x4 previousMatrix = Gizmos.matrix;
            Color previousColor = Gizmos.color;

            Gizmos.matrix = transform.localToWorldMatrix;
            Gizmos.color = Color.magenta;
            Gizmos.DrawWireCube(collisionCenter, collisionSize);

            Gizmos.matrix = previousMatrix;
            Gizmos.color = previousColor;
        }

        [SerializeField] private bool grabbable = true;
        [SerializeField] private Vector3 collisionSize = Vector3.one;
        [SerializeField] private Vector3 collisionCenter = Vector3.zero;
        [SerializeField] private CarryInfo grabInfoOverride;
        [SerializeField] private CarryInfo carrySlotOverride;
        [SerializeField] private float carryOffset = 0.75f;
        [SerializeField] private Vector3 carryRotationOffset = Vector3.zero;
        [SerializeField] private LORRIVEXPickupBehavior.CommandShape commandShape;
        [SerializeField] private bool preventPlayerRunningWhileHolding = false;
        [SerializeField] private ConstructionMaterial selfMaterial = default;

        public event Action onGrabbed;
        
        /// <summary>
        /// -1 means no box. Methods that touch the body check this id or pass it on to the manager.
        /// </summary>
        private int boxId = -1;
        private bool frozen;
        private bool isCarried;
        /// <summary>
        /// Set once a carry has changed the collision filter or a carried state was restored;
        /// cleared on disable.
        /// </summary>
        private bool hasOriginalFilter;
    }
}
