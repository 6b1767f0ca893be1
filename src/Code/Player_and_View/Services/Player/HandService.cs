/*
 * Runs the player's hand and body carry slots. Each LateUpdate it casts a world ray from the
 * camera, advances any throw charge and refreshes the crosshair. It also dispatches an
 * asynchronous instance raycast, at most one in flight, whose readback picks the grab hover (rigid
 * or instance) and the attack target, and then pins every carried item to its camera-relative slot
 * pose. Primary use interacts, grabs, or throws on release of a charged hold; secondary use moves
 * items between the hand slot and the body slots. Transfer coroutines write camera-local pose
 * overrides that ApplySlotTransform prefers over slot poses, and a version counter discards
 * readbacks issued before a disable or world load.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace LORRIVEX {
    /// <summary>
    /// Execution order -1000 makes Unity run this component's callbacks ahead of components with a
    /// higher order value, including LateUpdate, where carried poses are written.
    /// </summary>
    [DefaultExecutionOrder(-1000)]
    public class HandService : MonoBehaviour {
        /// <summary>
        /// Tags what a WorldCarryAssignment holds: nothing, an instance handle, or a rigid
        /// transform.
        /// </summary>
        public enum WorldCarryKind : byte {
            Empty = 0,
            LORRIVEXInstance = 1,
            Rigid = 2
        }

        /// <summary>
        /// One place an item can sit. The assignment helpers in this class set either activeRigid
        /// or activeInstance and clear the other, so a slot holds at most one item through them.
        /// </summary>
        [Serializable]
        public class CarrySlot {
            /// <summary>
            /// Camera-local position and euler angles for items in this slot, unless a rigid
            /// supplies an override through GetRigidCarryInfoOverride.
            /// </summary>
            public CarryInfo carryInfo;
            public RigidTransform activeRigid;
            /// <summary>
            /// When set, GetCameraLocalPose negates the local x position and the y and z euler
            /// angles, mirroring the pose across the camera's right axis.
            /// </summary>
            public bool mirrorCarryInfo;
            /// <summary>
            /// Handle.Null marks the slot as free of an instance.
            /// </summary>
            public Handle activeInstance = Handle.Null;
        }

        /// <summary>
        /// Packs a candidate's stable index into the low 16 bits and its faction into bits 16 to
        /// 18.
        /// </summary>
        public struct GrabCandidateData {
            public uint candidateData;

            /// <summary>
            /// Example: candidateData 0x00030042 gives stable index 0x0042 and faction value 3;
            /// bits above 18 are ignored.
            /// </summary>
            public ushort CandidateStableIndex => (ushort)(candidateData & 0xFFFF);
            public Faction CandidateFaction => (Faction)((candidateData >> 16) & 0x7);
            /// <summary>
            /// An index equal to Handle.INVALID_INDEX maps to Handle.Null, so callers can test
            /// isNull instead of IsValid.
            /// </summary>
            public Handle CandidateHandle => CandidateStableIndex != Handle.INVALID_INDEX ? new Handle { stableIndex = CandidateStableIndex } : Handle.Null;
            public bool IsValid => CandidateStableIndex != Handle.INVALID_INDEX;
            public Vector3 candidateHeadPos;

            /// <summary>
            /// Stores 0xFFFF as the stable index with zero faction bits and a zero head position;
            /// OnGrabReadback falls back to this when no instance qualifies.
            /// </summary>
            public static GrabCandidateData Invalid => new GrabCandidateData {
                candidateData = 0xFFFF,
                candidateHeadPos = Vector3.zero
            };
        }

        /// <summary>
        /// Snapshot of a single world carry slot, taken by TryGetWorldCarryAssignment and replayed
        /// by RestoreWorldCarryAssignment.
        /// </summary>
        public struct WorldCarryAssignment {
            public WorldCarryKind kind;
            public Handle handle;
            public RigidTransform rigid;
        }

        /// <summary>
        /// Camera ray captured at dispatch time. The near end sits at reach distance for grabbing,
        /// and the far end at farMaxDistance for attack targeting.
        /// </summary>
        private struct PendingGrabQuery {
            public Vector3 lineStart;
            public Vector3 nearLineEnd;
            public Vector3 farLineEnd;
        }

        [Header("References")]
        [SerializeField] protected Camera camera;
        /// <summary>
        /// Caps the per-frame world raycast, the instance raycast and the attack line.
        /// </summary>
        [SerializeField] private float farMaxDistance = 50f;

        [Header("LORRIVEX Carry Slots")]
        [SerializeField] protected CarrySlot handSlot = new CarrySlot();
        /// <summary>
        /// Body slots. In the world carry API, slot i sits at index i + 1 because index 0 is the
        /// hand.
        /// </summary>
        [SerializeField] private CarrySlot[] carrySlots = Array.Empty<CarrySlot>();
        [SerializeField] private PlayerController playerController;

        [Header("Grab Query")]
        [SerializeField] private float minGrabRayDistance = 0.2f;
        /// <summary>
        /// Queries per second. Zero or below dispatches a new query every frame once the previous
        /// readback has arrived.
        /// </summary>
        [SerializeField] private float grabQueryFrequency = 30f;
        /// <summary>
        /// A grab candidate qualifies when its Faction value is less than or equal to this, so the
        /// order of the enum values sets which factions can be grabbed.
        /// </summary>
        [SerializeField] private Faction grabFactionFilter = Faction.PASSIVE;
        [SerializeField] private bool debugDrawGrabCandidates;

        [Header("Carry Animation")]
        [SerializeField] private int grabbedMotionSetIndex = 2;
        /// <summary>
        /// Length of every transfer animation in seconds, floored at 0.001 in AnimateTransfer.
        /// </summary>
        [SerializeField] private float carryLerpDuration = 0.2f;
        /// <summary>
        /// Distance added along camera up to a carried instance's position before the crosshair
        /// anchor is projected; rigids get no offset.
        /// </summary>
        [SerializeField] private float lorrivexGrabYOffset = 0.5f;

        [Header("Throw")]
        [SerializeField] private float pullbackStartDuration = 0.3f;
        [SerializeField] private float fullPullbackDuration = 1.3f;
        /// <summary>
        /// Release speed is percent times this value along camera forward, so a 50% charge gives
        /// 1.5 with the default 3.
        /// </summary>
        [SerializeField] private float maxThrowSpeed = 3f;
        /// <summary>
        /// The FOV at full charge is the base FOV times this value, so a base of 60 reaches 72 with
        /// the default 1.2.
        /// </summary>
        [SerializeField] private float throwFOVMultiplier = 1.2f;

        /// <summary>
        /// Shown only while the hand holds an instance whose template faction is PLAYER, and moved
        /// onto that instance's pose each frame.
        /// </summary>
        [SerializeField] private Transform lod0Model;

        /// <summary>
        /// onGrabAvailableChange fires when the hovered stable index changes and when the hover is
        /// cleared, but not when only the head position updates.
        /// </summary>
        public event Action<GrabCandidateData> onGrabAvailableChange;
        /// <summary>
        /// Receives the previous and new hand handles. A rigid entering or leaving the hand reports
        /// the new handle as Handle.Null.
        /// </summary>
        public event Action<Handle, Handle> onHandGrabChange;
        public event Action<Handle> onLORRIVEXInstanceGrabbed;
        public event Action<Handle> onLORRIVEXInstanceReleased;
        public event Action<RigidTransform> onRigidHoverEnter;
        public event Action<RigidTransform> onRigidHoverExit;
        public event Action<float> onThrowPercent;
        public event Action onHandCarryChanged;
        public event Action<bool> onHolsterChanged;
        public event Action<bool> onThrowCompleted;
        public event Action<RigidTransform> onRigidGrabAttempted;

        public Camera Camera => camera;
        public GrabCandidateData CurrentAvailableCandidate => _currentAvailableCandidate;
        /// <summary>
        /// Checks only the hand slot; body slots are ignored.
        /// </summary>
        public bool HasCarriedLORRIVEX => handSlot != null && !handSlot.activeInstance.isNull;
        public bool IsHandCarrying => HasHandCarry();
        /// <summary>
        /// Reads the global World.playerController rather than the serialized playerController
        /// field, clamps at zero, and is 0 when none exists.
        /// </summary>
        public float ReachDistance => Mathf.Max(0f, World.playerController != null ? World.playerController.ReachDistance : 0f);
        public float FarMaxDistance => farMaxDistance;
        public bool HasLastWorldHit => _hasLastWorldHit;
        public World.HitInfo LastWorldHit => _lastWorldHit;

        /// <summary>
        /// Mirrors the branch order of UseHandPrimary's press path: carried item, then interactable
        /// world hit, then hover.
        /// </summary>
        public bool CanUseHandPrimary {
            get {
                if (HasHandCarry()) {
                    return true;
                }
                if (_hasLastWorldHit && _lastWorldHit.interactivityData != null) {
                    return true;
                }
                return _hasCurrentAvailableCandidate || _currentAvailableRigid != null;
            }
        }

        /// <summary>
        /// True while holding an item (to holster it), while charging (to cancel), or while any
        /// body slot is occupied (to draw from it).
        /// </summary>
        public bool CanUseHandSecondary => HasHandCarry() || _isThrowCharging || HasOccupiedBodyCarry();

        /// <summary>
        /// Counts the hand slot plus every body slot entry, null entries included.
        /// </summary>
        public int WorldCarrySlotCount => 1 + (carrySlots != null ? carrySlots.Length : 0);

        /// <summary>
        /// A rigid hit by the world ray within reach at dispatch time, kept for the readback. -1
        /// means none; the T value is that hit's distance and is compared against the instance
        /// candidate's distance.
        /// </summary>
        private int _pendingRigidCandidateId = -1;
        private float _pendingRigidCandidateT = float.MaxValue;

        private GrabCandidateData _currentAvailableCandidate = GrabCandidateData.Invalid;
        private RigidTransform _currentAvailableRigid;
        /// <summary>
        /// Nearest attackable instance from the latest readback, tracked apart from the grab hover.
        /// </summary>
        private World.LORRIVEXInstanceRaycastCandidate _currentAttackCandidate = World.LORRIVEXInstanceRaycastCandidate.Invalid;
        private float _currentAttackDistance = float.MaxValue;
        private bool _hasCurrentAttackCandidate;
        /// <summary>
        /// Candidates and query ray from the latest readback, kept so TryGetNextLaserAttackTarget
        /// can search again without a new query.
        /// </summary>
        private World.LORRIVEXInstanceRaycastCandidate[] _attackCandidateSnapshot = Array.Empty<World.LORRIVEXInstanceRaycastCandidate>();
        private PendingGrabQuery _attackCandidateQuery;
        private bool _hasAttackCandidateSnapshot;

        /// <summary>
        /// Running transfer coroutines and their current pose overrides, keyed by handle stable
        /// index; the rigid maps below use rigid id as the key.
        /// </summary>
        private readonly Dictionary<ushort, Coroutine> _transferCoroutines = new Dictionary<ushort, Coroutine>();
        private readonly Dictionary<ushort, TransferPoseOverride> _transferPoseOverrides = new Dictionary<ushort, TransferPoseOverride>();
        private readonly Dictionary<int, Coroutine> _rigidTransferCoroutines = new Dictionary<int, Coroutine>();
        private readonly Dictionary<int, TransferPoseOverride> _rigidTransferPoseOverrides = new Dictionary<int, TransferPoseOverride>();
        /// <summary>
        /// One nullable rotation per CrosshairStyle value, indexed by the style's integer value. A
        /// non-null entry marks that style as wanted.
        /// </summary>
        private readonly float?[] _crosshairRotations = new float?[Enum.GetValues(typeof(CrosshairStyle)).Length];
        private bool _grabReadbackPending;
        private PendingGrabQuery _pendingGrabQuery;
        /// <summary>
        /// Incremented to invalidate readbacks still in flight; each query captures the value it
        /// was dispatched with.
        /// </summary>
        private int _grabQueryVersion;
        private bool _hasCurrentAvailableCandidate;
        private bool _isThrowCharging;
        private float _throwHoldElapsed;
        private float _throwPercent;
        private float _baseFOV;
        /// <summary>
        /// Time.time at or after which LateUpdate may dispatch the next grab query.
        /// </summary>
        private float _nextGrabQueryTime;
        private bool _hasLastWorldHit;
        private World.HitInfo _lastWorldHit;
        /// <summary>
        /// While set, SyncCrosshairAnchorToHandCarry leaves the anchor where it is.
        /// </summary>
        private bool _crosshairAnchorSuppressed;

        /// <summary>
        /// Pose that overrides a slot pose during a transfer. isCameraLocal picks whether it is
        /// converted through the camera transform; AnimateTransfer writes only camera-local poses.
        /// </summary>
        private struct TransferPoseOverride {
            public Pose pose;
            public bool isCameraLocal;
        }

        /// <summary>
        /// Resolves the hovered handle to its physical index and tests it against both ranges.
        /// Returns false when there is no hover or the handle is no longer valid.
        /// </summary>
        public bool IsHoveringTemplate(LORRIVEXTemplateRanges firstRanges, LORRIVEXTemplateRanges secondRanges) {
            if (World.lorrivex == null || !_hasCurrentAvailableCandidate) {
                return false;
            }

            Handle hoveredHandle = _currentAvailableCandidate.CandidateHandle;
            if (hoveredHandle.isNull || !World.lorrivex.IsHandleValid(hoveredHandle)) {
                return false;
            }

            ushort physicalIndex = World.lorrivex.ResolveHandle(hoveredHandle);
            return firstRanges.IsWithinRange(physicalIndex) || secondRanges.IsWithinRange(physicalIndex);
        }

        /// <summary>
        /// Stops any transfer first so no stale override remains. The hand slot is cleared through
        /// SetHandRigid so hand events fire; body slots are cleared without events. The rigid's
        /// carried state is not changed here.
        /// </summary>
        public void ReleaseCarriedRigid(RigidTransform rigid) {
            if (rigid == null) {
                return;
            }

            StopTransferForHandle(rigid);
            if (handSlot != null && handSlot.activeRigid == rigid) {
                SetHandRigid(null);
                return;
            }

            RemoveFromAnyBodySlot(rigid);
        }

        /// <summary>
        /// Falls back to a PlayerController on a parent and wires two handlers of its own onto its
        /// events.
        /// </summary>
        private void Awake() {
            if (!playerController) {
                playerController = GetComponentInParent<PlayerController>();
            }
            // Passes the new handle to SetActiveHideHandle and enables lod0Model only for
            // PLAYER-faction templates; any other or empty hand passes Handle.Null and hides the
            // model.
            onHandGrabChange += (oldHandle, newHandle) => {
                bool showParentModel = !newHandle.isNull &&
                    World.lorrivex != null &&
                    World.lorrivex.GetTemplateFromHandle(newHandle)?.faction == Faction.PLAYER;
                World.lorrivex?.SetActiveHideHandle(showParentModel ? newHandle : Handle.Null);
                if (lod0Model != null) {
                    lod0Model.gameObject.SetActive(showParentModel);
                }
            };
            // Captured once; the throw FOV scales from this value, with 60 used when no camera is
            // set.
            _baseFOV = camera != null ? camera.fieldOfView : 60f;
            // LerpUnclamped is enough because SetThrowPercent already clamps percent to 0..1.
            onThrowPercent += (percent) => {
                if (camera) {
                    camera.fieldOfView = Mathf.LerpUnclamped(_baseFOV, _baseFOV * throwFOVMultiplier, percent);
                }
            };
        }

        /// <summary>
        /// Subscribes to the instance system's events only if it exists at enable time.
        /// </summary>
        private void OnEnable() {
            if (World.lorrivex != null) {
                World.lorrivex.onHandleDeleted += OnHandleDeleted;
                World.lorrivex.onBeforeRepulsionApplied += PrepareCarriedLORRIVEXForRepulsion;
                World.lorrivex.onAfterRepulsionApplied += RestoreCarriedLORRIVEXVisualTransforms;
            }
            onGrabAvailableChange += UpdateCarryCrosshair;
            // Brings the crosshair in line with the current hover state right away.
            UpdateCarryCrosshair(_currentAvailableCandidate);
            SyncHeavyRigidSprintLimit();
            // Zero makes the first LateUpdate after enabling dispatch a query immediately.
            _nextGrabQueryTime = 0f;
        }

        /// <summary>
        /// Cancels the charge, clears hover and attack state, drops every carried item back to free
        /// physics, empties all slots and stops all transfers.
        /// </summary>
        private void OnDisable() {
            if (World.lorrivex != null) {
                World.lorrivex.onHandleDeleted -= OnHandleDeleted;
                World.lorrivex.onBeforeRepulsionApplied -= PrepareCarriedLORRIVEXForRepulsion;
                World.lorrivex.onAfterRepulsionApplied -= RestoreCarriedLORRIVEXVisualTransforms;
            }
            onGrabAvailableChange -= UpdateCarryCrosshair;
            ResetThrowCharge(true);
            ClearAvailableCandidate();
            ClearAvailableRigid();
            _grabReadbackPending = false;
            // Bumping the version makes OnGrabReadback ignore any readback dispatched before this
            // point.
            _grabQueryVersion++;
            _crosshairAnchorSuppressed = false;
            ResetCrosshairAnchor();
            Array.Clear(_crosshairRotations, 0, _crosshairRotations.Length);
            ClearAttackTarget();
            ClearAttackCandidateSnapshot();
            // Carried items are collected and restored before the slots are cleared, because the
            // lists are read from the slots. Passing false applies no throw animation, and rigids
            // get zero velocity.
            List<Handle> carriedHandles = CollectAllCarriedHandles();
            for (int i = 0; i < carriedHandles.Count; i++) {
                RestoreAfterDrop(carriedHandles[i], false);
            }
            List<RigidTransform> carriedRigids = CollectAllCarriedRigids();
            for (int i = 0; i < carriedRigids.Count; i++) {
                RestoreAfterDrop(carriedRigids[i], false);
            }
            // SetHandHandle returns early when the hand holds a rigid (Null equals Null), so a
            // separate SetHandRigid call clears that case.
            SetHandHandle(Handle.Null);
            if (handSlot != null && handSlot.activeRigid != null) {
                SetHandRigid(null);
            }
            if (carrySlots != null) {
                for (int i = 0; i < carrySlots.Length; i++) {
                    ClearSlot(carrySlots[i]);
                }
            }
            foreach (Coroutine c in _transferCoroutines.Values) {
                if (c != null) {
                    StopCoroutine(c);
                }
            }
            _transferCoroutines.Clear();
            _transferPoseOverrides.Clear();
            foreach (Coroutine c in _rigidTransferCoroutines.Values) {
                if (c != null) {
                    StopCoroutine(c);
                }
            }
            _rigidTransferCoroutines.Clear();
            _rigidTransferPoseOverrides.Clear();
            // Lifts the heavy-carry sprint limit now that nothing is carried.
            if (playerController != null && playerController.preventSprinting != null) {
                playerController.preventSprinting.Remove(PlayerController.SlowPlayerReasons.HEAVY_RIGID_TRANSFORM);
            }
            World.crosshair?.SetCrosshair(CrosshairStyle.DEFAULT, 0f);
        }

        /// <summary>
        /// The world ray is sampled before everything else because the throw, crosshair and grab
        /// steps read _lastWorldHit. It is sampled even when the rest of the frame is skipped.
        /// </summary>
        private void LateUpdate() {
            SampleWorldRaycast();

            if (camera == null || World.lorrivex == null) {
                return;
            }

            UpdateThrowCharge();
            UpdateCrosshair();

            // Only one query is in flight at a time; a new one waits until the readback clears
            // _grabReadbackPending.
            if (!_grabReadbackPending) {
                float frequency = Mathf.Max(0f, grabQueryFrequency);
                // At 30 Hz the next dispatch is allowed 1/30 ≈ 0.033 s later.
                if (frequency <= 0f || Time.time >= _nextGrabQueryTime) {
                    DispatchGrabQuery();
                    if (frequency > 0f) {
                        _nextGrabQueryTime = Time.time + 1f / frequency;
                    }
                }
            } else if (HasHandCarry()) {
                _nextGrabQueryTime = 0f;
            }

            // Poses are written after the query so that both anchor syncs read the pose set this
            // frame; the lod0 model reads the instance matrix just written.
            ApplyCarriedTransforms();
            SyncCrosshairAnchorToHandCarry();
            SyncLod0ModelToHandCarry();
        }

        private void OnDestroy() {
        }

        /// <summary>
        /// Clears the hit flag first, so a missing camera or world leaves no hit. The mask includes
        /// default and station colliders.
        /// </summary>
        private void SampleWorldRaycast() {
            _hasLastWorldHit = false;
            if (camera == null || World.Instance == null) {
                return;
            }

            _hasLastWorldHit = World.Raycast(
                camera.transform.position,
                camera.transform.forward,
                farMaxDistance,
                out _lastWorldHit,
                CPUCollisionMask.DEFAULT | CPUCollisionMask.LORRIVEX_STATION);
        }

        /// <summary>
        /// started is true on press and false on release. A press may start a throw charge,
        /// interact or grab; a release throws or drops only if a charge was started.
        /// </summary>
        public virtual void UseHandPrimary(bool started) {
            if (started) {
                // Input is ignored while the cursor is visible.
                if (PlayerController.showCursor.value) {
                    return;
                }
                // With an item in hand, a press only starts charging; the throw itself happens on
                // release.
                if (HasHandCarry()) {
                    _isThrowCharging = true;
                    _throwHoldElapsed = 0f;
                    SetThrowPercent(0f);
                    UpdateCrosshair();
                    return;
                }

                // A world hit carrying interactivity data takes precedence over any grab hover.
                if (_hasLastWorldHit && _lastWorldHit.interactivityData != null) {
                    World.buildPartManager?.Interact(_lastWorldHit.interactivityData);
                    return;
                }

                if (_currentAvailableRigid != null) {
                    RigidTransform availableRigid = _currentAvailableRigid;
                    if (availableRigid == null) {
                        ClearAvailableRigid();
                        return;
                    }

                    // The attempt event fires before the Grabbable check, so listeners also see
                    // attempts on rigids that cannot be grabbed.
                    onRigidGrabAttempted?.Invoke(availableRigid);
                    if (!availableRigid.Grabbable) {
                        return;
                    }

                    // Removed from any body slot first, so the same rigid never sits in a body
                    // slot and the hand at once.
                    RemoveFromAnyBodySlot(availableRigid);
                    SetHandRigid(availableRigid);
                    // The animation runs from the rigid's current world pose, expressed relative
                    // to the camera, to the hand pose built with the rigid's grab override.
                    if (TryGetRigidWorldPose(availableRigid, out Pose worldPose)) {
                        Pose localToCamera = WorldToCameraLocalPose(worldPose);
                        Pose shoulderTarget = GetCameraLocalPose(handSlot, GetRigidCarryInfoOverride(handSlot, availableRigid));
                        StartTransferAnimation(availableRigid, localToCamera, shoulderTarget, false);
                    }
                    ApplyGrabState(availableRigid);
                    // Both hover states are cleared so the crosshair switches from the grab style
                    // to the carry style.
                    ClearAvailableRigid();
                    ClearAvailableCandidate();
                    return;
                }

                if (World.lorrivex == null || !_hasCurrentAvailableCandidate) {
                    return;
                }
                Handle grabbedHandle = _currentAvailableCandidate.CandidateHandle;
                // The hovered handle comes from an earlier readback and may have been deleted
                // since.
                if (!World.lorrivex.IsHandleValid(grabbedHandle)) {
                    ClearAvailableCandidate();
                    return;
                }

                RemoveFromAnyBodySlot(grabbedHandle);
                SetHandHandle(grabbedHandle);
                World.soundManager?.PlayAudioGroupAt(camera.transform.position, World.lorrivex?.GetTemplateFromHandle(grabbedHandle)?.pickupAudioGroup, true);
                // The instance matrix still holds the world pose here, because
                // ApplyCarriedTransforms only rewrites it in LateUpdate.
                if (TryGetHandleWorldPose(grabbedHandle, out Pose grabbedWorldPose)) {
                    Pose localToCamera = WorldToCameraLocalPose(grabbedWorldPose);
                    Pose shoulderTarget = GetCameraLocalPose(handSlot, null);
                    // easeIn false selects EaseOutQuad for grabs; slot-to-slot transfers pass true
                    // for EaseInOutQuad.
                    StartTransferAnimation(grabbedHandle, localToCamera, shoulderTarget, false);
                }
                ApplyGrabState(grabbedHandle);
                ClearAvailableCandidate();
                ClearAvailableRigid();
            }
            else {
                if (!_isThrowCharging) {
                    return;
                }

                // The carried items and the power are captured before ResetThrowCharge zeroes
                // _throwPercent.
                Handle releasedHandle = handSlot != null ? handSlot.activeInstance : Handle.Null;
                RigidTransform releasedRigid = handSlot != null ? handSlot.activeRigid : null;
                float throwPower = _throwPercent;
                // Passing true always fires onThrowPercent(0), which brings the FOV back to its
                // base value.
                ResetThrowCharge(true);

                if (World.lorrivex != null && World.lorrivex.IsHandleValid(releasedHandle)) {
                    StopTransferForHandle(releasedHandle);
                    SetHandHandle(Handle.Null);
                    // Re-enables movement, collision and push flags and restores the base motion
                    // set; a THROW animation plays only when the power is above zero.
                    RestoreAfterDrop(releasedHandle, throwPower > 0f);
                    if (throwPower > 0f) {
                        World.soundManager?.PlayAudioGroupAt(camera.transform.position, World.lorrivex?.GetTemplateFromHandle(releasedHandle)?.throwAudioGroup, false);
                    }

                    // Zero power is a plain drop, so the flat orientation is used; otherwise the
                    // camera pitch, through Tools.GetClampedRatio over -0.1..0.2, blends toward
                    // the camera orientation.
                    float angle01 = throwPower > 0f
                        ? Tools.GetClampedRatio(-0.1f, 0.2f, camera.transform.forward.y)
                        : 0f;

                    // Start from a safe flattened orientation and approach camera orientation as pitch increases.
                    Quaternion flatLook = Tools.SafeLookRotation(Tools.FlatForward(-camera.transform.forward), Vector3.up);
                    // cameraLook aims along the camera forward but flips to the negated forward
                    // once forward.y exceeds 0.75. flatLook always faces the negated forward
                    // flattened onto the horizontal plane.
                    Quaternion cameraLook = Tools.SafeLookRotation(camera.transform.forward.y > 0.75f ? -camera.transform.forward : camera.transform.forward, camera.transform.up);
                    Quaternion rot = Quaternion.Slerp(flatLook, cameraLook, angle01);

                    // Only the rotation is replaced; the position is kept from the current
                    // instance matrix. When no matrix is available, the orientation is left as it
                    // is.
                    Vector3? pos = TryGetHandleWorldPose(releasedHandle, out Pose releasedWorldPose)
                        ? releasedWorldPose.position
                        : (Vector3?)null;
                    if (pos.HasValue) {
                        Matrix4x4 matrix = Matrix4x4.TRS(pos.Value, rot, Vector3.one);
                        World.lorrivex.SetInstanceMatrix(releasedHandle, matrix);
                    }

                    Vector3 throwDir = camera != null ? camera.transform.forward : Vector3.forward;
                    // With zero power the velocity is zero, so the instance is simply let go where
                    // it is.
                    World.lorrivex.SetInstanceVelocity(releasedHandle, throwDir * (throwPower * maxThrowSpeed));
                    onThrowCompleted?.Invoke(throwPower > 0f);
                }
                else if (!releasedHandle.isNull) {
                    return;
                }
                else if (releasedRigid != null) {
                    StopTransferForHandle(releasedRigid);
                    SetHandRigid(null);
                    RestoreAfterDrop(releasedRigid, throwPower > 0f);
                    if (throwPower > 0f) {
                        float angle01 = Tools.GetClampedRatio(-0.1f, 0.2f, camera.transform.forward.y);

                        Quaternion flatLook = Tools.SafeLookRotation(Tools.FlatForward(-camera.transform.forward), Vector3.up);
                        Quaternion cameraLook = Tools.SafeLookRotation(camera.transform.forward.y > 0.75f ? -camera.transform.forward : camera.transform.forward, camera.transform.up);
                        Quaternion rot = Quaternion.Slerp(flatLook, cameraLook, angle01);
                        releasedRigid.rotation = rot;

                        Vector3 throwDir = camera != null ? camera.transform.forward : Vector3.forward;
                        releasedRigid.SetLinearVelocity(throwDir * (throwPower * maxThrowSpeed));
                    }
                    // True reports a throw and false a plain drop.
                    onThrowCompleted?.Invoke(throwPower > 0f);
                }
            }
        }

        /// <summary>
        /// Acts on press only, in priority order: cancel a charge, holster the hand item, or draw
        /// from a body slot.
        /// </summary>
        public virtual void UseHandSecondary(bool started) {
            if (!started) {
                return;
            }

            // Cancelling keeps the item in hand and only resets the charge.
            if (_isThrowCharging) {
                ResetThrowCharge(true);
                UpdateCrosshair();
                return;
            }

            if (HasHandCarry()) {
                // When every body slot is occupied, holstering does nothing.
                CarrySlot destination = FindFirstAvailableBodySlot();
                if (destination == null) {
                    return;
                }
                // Instance handles are checked before rigids; by the assignment rules at most one
                // of them is set.
                if (!handSlot.activeInstance.isNull) {
                    Handle handleToMove = handSlot.activeInstance;
                    TransferBetweenSlots(handSlot, destination, handleToMove);
                    onHolsterChanged?.Invoke(true);
                }
                else if (handSlot.activeRigid != null) {
                    RigidTransform rigidToMove = handSlot.activeRigid;
                    TransferBetweenSlots(handSlot, destination, rigidToMove);
                    onHolsterChanged?.Invoke(true);
                }
                return;
            }

            // Draws from the first occupied body slot in array order.
            CarrySlot source = FindFirstOccupiedBodySlot();
            if (source == null) {
                return;
            }

            if (!source.activeInstance.isNull) {
                Handle handleToMove = source.activeInstance;
                TransferBetweenSlots(source, handSlot, handleToMove);
                // Drawing re-applies grab state: the grabbed motion set, the grab event and the
                // look-target call.
                ApplyGrabState(handleToMove);
                onHolsterChanged?.Invoke(false);
            }
            else if (source.activeRigid != null) {
                RigidTransform rigidToMove = source.activeRigid;
                TransferBetweenSlots(source, handSlot, rigidToMove);
                ApplyGrabState(rigidToMove);
                onHolsterChanged?.Invoke(false);
            }
        }

        /// <summary>
        /// Switches an instance to the grabbed motion set, raises onLORRIVEXInstanceGrabbed and
        /// calls SetLookTarget for it. Invalid handles are ignored without raising events.
        /// </summary>
        private void ApplyGrabState(Handle handle) {
            if (World.lorrivex == null || !World.lorrivex.IsHandleValid(handle)) {
                return;
            }

            if (World.lorrivexAnimationManager != null) {
                ushort physicalIndex = World.lorrivex.ResolveHandle(handle);
                // ushort.MaxValue is excluded before the template lookup; a negative template
                // index skips only the motion set change.
                if (physicalIndex < ushort.MaxValue) {
                    int templateIndex = World.lorrivex.GetTemplateIndexFromPhysical(physicalIndex);
                    if (templateIndex >= 0) {
                        World.lorrivexAnimationManager.SetInstanceMotionSets(
                            new[] { handle },
                            grabbedMotionSetIndex,
                            templateIndex,
                            true);
                    }
                }
            }

            onLORRIVEXInstanceGrabbed?.Invoke(handle);
            World.lorrivexSightBehavior?.SetLookTarget(new[] { handle }, Handle.Null, null);
        }

        /// <summary>
        /// For rigids, grab state consists only of the carried flag.
        /// </summary>
        private void ApplyGrabState(RigidTransform rigid) {
            if (rigid == null) {
                return;
            }

            rigid.SetCarriedState(true);
        }

        /// <summary>
        /// Turns movement, collision and rigid push back on, then returns the instance to motion
        /// set 0 with the last argument set to !actuallyThrowing, the flag ApplyGrabState passes as
        /// true. The release event fires even when the template lookup fails.
        /// </summary>
        private void RestoreAfterDrop(Handle handle, bool actuallyThrowing) {
            if (World.lorrivex == null || !World.lorrivex.IsHandleValid(handle)) {
                return;
            }

            World.lorrivex.SetInstanceFlag(handle, LORRIVEX.InstanceFlags.Movement, true);
            World.lorrivex.SetInstanceFlag(handle, LORRIVEX.InstanceFlags.Collision, true);
            World.lorrivex.SetInstanceFlag(handle, LORRIVEX.InstanceFlags.RigidPush, true);

            ushort physicalIndex = World.lorrivex.ResolveHandle(handle);
            int templateIndex = World.lorrivex.GetTemplateIndexFromPhysical(physicalIndex);
            if (templateIndex >= 0) {
                World.lorrivexAnimationManager?.SetInstanceMotionSets(new[] { handle }, 0, templateIndex, !actuallyThrowing);
                if (actuallyThrowing) {
                    World.lorrivexAnimationManager?.PlayAnimations(new[] { handle }, AnimationEnum.THROW);
                }
            }

            onLORRIVEXInstanceReleased?.Invoke(handle);
        }

        /// <summary>
        /// Clears the carried flag. A plain drop also zeroes velocities; a throw leaves the
        /// velocity for the caller to set afterwards.
        /// </summary>
        private void RestoreAfterDrop(RigidTransform rigid, bool actuallyThrowing) {
            if (rigid == null) {
                return;
            }

            rigid.SetCarriedState(false);
            if (!actuallyThrowing) {
                rigid.ZeroVelocities();
            }
        }

        /// <summary>
        /// Captures a rigid candidate from this frame's world hit, stores the query rays, marks a
        /// readback as pending and issues the asynchronous instance raycast tagged with the current
        /// version.
        /// </summary>
        private void DispatchGrabQuery() {
            if (camera == null || World.lorrivex == null) {
                return;
            }

            _pendingRigidCandidateId = -1;
            _pendingRigidCandidateT = float.MaxValue;
            // With reach 2, a world hit on a rigid at 1.5 records that rigid with T = 1.5; a hit
            // at 3 records nothing.
            if (TryGetLastWorldHit(ReachDistance, out World.HitInfo worldHit) && worldHit.rigidId.HasValue) {
                _pendingRigidCandidateId = worldHit.rigidId.Value;
                _pendingRigidCandidateT = worldHit.distance;
            }

            Vector3 lineStart = camera.transform.position;
            _pendingGrabQuery = new PendingGrabQuery {
                lineStart = lineStart,
                nearLineEnd = lineStart + camera.transform.forward * ReachDistance,
                farLineEnd = lineStart + camera.transform.forward * farMaxDistance
            };
            _grabReadbackPending = true;

            // The version is copied into a local so the callback reports the value from dispatch
            // time, not the current one.
            int queryVersion = _grabQueryVersion;
            bool lorrivexRaycastDispatched = World.RaycastLORRIVEXInstances(
                lineStart,
                camera.transform.forward,
                camera.transform.right,
                farMaxDistance,
                minGrabRayDistance,
                Faction.UNUSED_5,
                delegate (World.LORRIVEXInstanceRaycastCandidate[] candidates) {
                    OnGrabReadback(candidates, queryVersion);
                });

            // When the raycast cannot be dispatched, the readback runs at once with no candidates,
            // which clears the pending flag and resolves the hover from the rigid candidate alone.
            if (!lorrivexRaycastDispatched) {
                OnGrabReadback(Array.Empty<World.LORRIVEXInstanceRaycastCandidate>(), queryVersion);
            }
        }

        /// <summary>
        /// this == null uses Unity's destroyed-object check. Stale versions and disabled components
        /// drop the result without clearing _grabReadbackPending, which OnDisable and
        /// ClearForWorldLoad reset themselves.
        /// </summary>
        private void OnGrabReadback(World.LORRIVEXInstanceRaycastCandidate[] candidates, int queryVersion) {
            if (this == null || queryVersion != _grabQueryVersion || !isActiveAndEnabled) {
                return;
            }

            _grabReadbackPending = false;
            // The snapshot and attack target are updated before the carry check, so attack
            // targeting keeps working while an item is held.
            _attackCandidateSnapshot = candidates ?? Array.Empty<World.LORRIVEXInstanceRaycastCandidate>();
            _attackCandidateQuery = _pendingGrabQuery;
            _hasAttackCandidateSnapshot = true;
            UpdateAttackTarget(candidates);
            // Nothing can be grabbed while the hand is full or the world is shutting down.
            if (World.isShuttingDown || HasHandCarry()) {
                ClearAvailableCandidate();
                ClearAvailableRigid();
                return;
            }

            // Without the instance system, only the rigid candidate recorded at dispatch can
            // become the hover.
            if (World.lorrivex == null) {
                ClearAttackTarget();
                ClearAvailableCandidate();
                if (_pendingRigidCandidateId >= 0 && RigidTransform.TryGetById(_pendingRigidCandidateId, out RigidTransform pendingFallbackRigid)) {
                    SetAvailableRigid(pendingFallbackRigid);
                }
                else {
                    ClearAvailableRigid();
                }
                return;
            }

            Vector3 grabLineStart = _pendingGrabQuery.lineStart + Vector3.down * 0.01f; // shift down slightly to not hit self
            // Picks the nearest instance along the grab line, which ends at reach distance. It
            // must pass the faction filter and have a clear line of sight from the camera; the
            // evaluation callback only draws debug lines.
            GrabCandidateData lorrivexCandidate = World.TryFindClosestLORRIVEXInstanceCandidate(
                candidates,
                grabLineStart,
                _pendingGrabQuery.nearLineEnd,
                minGrabRayDistance,
                Handle.Null,
                (candidate) => candidate.Faction <= grabFactionFilter && IsLORRIVEXCandidateVisible(candidate),
                OnGrabCandidateEvaluated,
                out World.LORRIVEXInstanceRaycastCandidate grabCandidate,
                out float lorrivexCandidateDistance)
                ? new GrabCandidateData {
                    candidateData = grabCandidate.candidateData,
                    candidateHeadPos = grabCandidate.candidateHeadPos
                }
                : GrabCandidateData.Invalid;

            RigidTransform rigidCandidate = null;
            if (_pendingRigidCandidateId >= 0 && RigidTransform.TryGetById(_pendingRigidCandidateId, out rigidCandidate)) {
                // The rigid wins ties and any case where it is nearer. For example, a rigid at 1.2
                // beats an instance at 1.5, and an instance at 1.0 beats it.
                if (!lorrivexCandidate.IsValid || _pendingRigidCandidateT <= lorrivexCandidateDistance) {
                    ClearAvailableCandidate();
                    SetAvailableRigid(rigidCandidate);
                    return;
                }
            }

            // When neither kind qualifies, both hovers are cleared.
            if (lorrivexCandidate.IsValid) {
                SetAvailableCandidate(lorrivexCandidate);
                ClearAvailableRigid();
            }
            else {
                ClearAvailableCandidate();
                ClearAvailableRigid();
            }
        }

        /// <summary>
        /// Searches the full-length line, skipping the possessed handle and accepting only PASSIVE
        /// or HOSTILE candidates. No line-of-sight check is made here; TryGetAttackTarget checks
        /// blocking against the world hit. The crosshair is refreshed on every path.
        /// </summary>
        private void UpdateAttackTarget(World.LORRIVEXInstanceRaycastCandidate[] candidates) {
            ClearAttackTarget();
            if (World.lorrivex == null) {
                UpdateCrosshair();
                return;
            }

            Handle selfHandle = World.playerController != null
                ? World.playerController.PossessedHandle
                : Handle.Null;

            bool found = World.TryFindClosestLORRIVEXInstanceCandidate(
                candidates,
                _pendingGrabQuery.lineStart,
                _pendingGrabQuery.farLineEnd,
                minGrabRayDistance,
                selfHandle,
                (candidate) => candidate.Faction is Faction.PASSIVE or Faction.HOSTILE,
                null,
                out World.LORRIVEXInstanceRaycastCandidate attackCandidate,
                out float attackDistance);

            if (!found) {
                UpdateCrosshair();
                return;
            }

            _currentAttackCandidate = attackCandidate;
            _currentAttackDistance = attackDistance;
            _hasCurrentAttackCandidate = true;
            UpdateCrosshair();
        }

        /// <summary>
        /// Revalidates the stored candidate on every call: the handle must still be valid and must
        /// not lie beyond this frame's world hit.
        /// </summary>
        public bool TryGetAttackTarget(out Handle targetHandle, out Vector3 lastKnownTargetPosHint, out float targetDistance) {
            targetHandle = Handle.Null;
            lastKnownTargetPosHint = Vector3.zero;
            targetDistance = float.MaxValue;

            if (!_hasCurrentAttackCandidate || World.lorrivex == null || !World.lorrivex.IsHandleValid(_currentAttackCandidate.Handle)) {
                return false;
            }
            // With a world hit at 10, a target at 10.005 passes (10.01 ≥ 10.005) and a target at
            // 12 is blocked.
            if (!IsAttackTargetUnblocked(_currentAttackDistance)) {
                return false;
            }

            targetHandle = _currentAttackCandidate.Handle;
            lastKnownTargetPosHint = _currentAttackCandidate.candidateHeadPos;
            targetDistance = _currentAttackDistance;
            return true;
        }

        /// <summary>
        /// Searches the last readback's candidates again along that readback's own ray, skipping
        /// excluded handles and checking line of sight from the snapshot's ray start. Returns false
        /// before the first readback and while the hand is full.
        /// </summary>
        public bool TryGetNextLaserAttackTarget(ISet<Handle> excludedTargets, out Handle targetHandle, out Vector3 lastKnownTargetPosHint) {
            targetHandle = Handle.Null;
            lastKnownTargetPosHint = Vector3.zero;

            if (!_hasAttackCandidateSnapshot || World.lorrivex == null || HasHandCarry()) {
                return false;
            }

            Handle selfHandle = playerController != null ? playerController.PossessedHandle : Handle.Null;
            bool found = World.TryFindClosestLORRIVEXInstanceCandidate(
                _attackCandidateSnapshot,
                _attackCandidateQuery.lineStart,
                _attackCandidateQuery.farLineEnd,
                minGrabRayDistance,
                selfHandle,
                (candidate) => candidate.Faction is Faction.PASSIVE or Faction.HOSTILE
                    && (excludedTargets == null || !excludedTargets.Contains(candidate.Handle))
                    && IsLORRIVEXCandidateVisible(candidate, _attackCandidateQuery.lineStart),
                null,
                out World.LORRIVEXInstanceRaycastCandidate attackCandidate,
                out _);

            if (!found) {
                return false;
            }

            targetHandle = attackCandidate.Handle;
            lastKnownTargetPosHint = attackCandidate.candidateHeadPos;
            return true;
        }

        /// <summary>
        /// With no world hit nothing blocks; a 0.01 tolerance lets targets just behind the hit
        /// surface count.
        /// </summary>
        private bool IsAttackTargetUnblocked(float targetDistance) {
            return !_hasLastWorldHit || _lastWorldHit.distance + 0.01f >= targetDistance;
        }

        private void ClearAttackTarget() {
            _currentAttackCandidate = World.LORRIVEXInstanceRaycastCandidate.Invalid;
            _currentAttackDistance = float.MaxValue;
            _hasCurrentAttackCandidate = false;
        }

        private void ClearAttackCandidateSnapshot() {
            _attackCandidateSnapshot = Array.Empty<World.LORRIVEXInstanceRaycastCandidate>();
            _attackCandidateQuery = default;
            _hasAttackCandidateSnapshot = false;
        }

        /// <summary>
        /// Line of sight is checked from the camera's current position, or from the dispatch origin
        /// when no camera is set.
        /// </summary>
        private bool IsLORRIVEXCandidateVisible(World.LORRIVEXInstanceRaycastCandidate candidate) {
            Vector3 sourcePosition = camera != null ? camera.transform.position : _pendingGrabQuery.lineStart;
            return IsLORRIVEXCandidateVisible(candidate, sourcePosition);
        }

        /// <summary>
        /// Casts from the candidate's head toward the source against default colliders only; any
        /// hit before the source counts as blocked. A source within 0.0001 counts as visible and
        /// avoids dividing by a near-zero length.
        /// </summary>
        private static bool IsLORRIVEXCandidateVisible(World.LORRIVEXInstanceRaycastCandidate candidate, Vector3 sourcePosition) {
            Vector3 rayToCandidate = sourcePosition - candidate.candidateHeadPos;
            float rayDistance = rayToCandidate.magnitude;
            return rayDistance <= 0.0001f || !World.Raycast(candidate.candidateHeadPos, rayToCandidate / rayDistance, rayDistance, out _, CPUCollisionMask.DEFAULT);
        }

        /// <summary>
        /// With minGrabRayDistance 0.2, candidates with squared distance below 0.04 draw green and
        /// the rest red. Each line lasts three frames' worth of deltaTime.
        /// </summary>
        private void OnGrabCandidateEvaluated(World.LORRIVEXInstanceRaycastCandidate candidate, float distanceSq, float _) {
            if (!debugDrawGrabCandidates) {
                return;
            }

            Debug.DrawLine(
                candidate.candidateHeadPos + Vector3.up * 0.01f,
                _pendingGrabQuery.lineStart + Vector3.up * 0.01f,
                distanceSq < minGrabRayDistance * minGrabRayDistance ? Color.green : Color.red,
                Time.deltaTime * 3f);
        }

        /// <summary>
        /// Always stores the newest data, head position included, but raises the event only when a
        /// hover starts or its stable index changes.
        /// </summary>
        private void SetAvailableCandidate(GrabCandidateData candidate) {
            bool changed = !_hasCurrentAvailableCandidate || _currentAvailableCandidate.CandidateStableIndex != candidate.CandidateStableIndex;
            _currentAvailableCandidate = candidate;
            _hasCurrentAvailableCandidate = true;
            if (changed) {
                onGrabAvailableChange?.Invoke(candidate);
            }
        }

        /// <summary>
        /// Does nothing for the rigid already hovered. Otherwise the exit event for the previous
        /// rigid fires before the enter event for the new one.
        /// </summary>
        private void SetAvailableRigid(RigidTransform rigid) {
            if (_currentAvailableRigid == rigid) {
                return;
            }

            RigidTransform previous = _currentAvailableRigid;
            _currentAvailableRigid = rigid;
            if (previous != null) {
                onRigidHoverExit?.Invoke(previous);
            }
            if (rigid != null) {
                onRigidHoverEnter?.Invoke(rigid);
            }
            UpdateCrosshair();
        }

        /// <summary>
        /// Returns early when nothing is hovered, so the clear event fires once per hover.
        /// </summary>
        private void ClearAvailableCandidate() {
            if (!_hasCurrentAvailableCandidate) {
                return;
            }

            _hasCurrentAvailableCandidate = false;
            _currentAvailableCandidate = GrabCandidateData.Invalid;
            onGrabAvailableChange?.Invoke(_currentAvailableCandidate);
        }

        private void ClearAvailableRigid() {
            if (_currentAvailableRigid == null) {
                return;
            }
            RigidTransform previous = _currentAvailableRigid;
            _currentAvailableRigid = null;
            onRigidHoverExit?.Invoke(previous);
            UpdateCrosshair();
        }

        /// <summary>
        /// Removes a deleted handle from the hover, the attack target, the hand, the body slots and
        /// the transfer maps.
        /// </summary>
        private void OnHandleDeleted(Handle handle, DeletionReason _) {
            if (!handle.isNull && _hasCurrentAvailableCandidate && _currentAvailableCandidate.CandidateHandle == handle) {
                ClearAvailableCandidate();
            }
            if (!handle.isNull && _hasCurrentAttackCandidate && _currentAttackCandidate.Handle == handle) {
                ClearAttackTarget();
                UpdateCrosshair();
            }
            if (!handle.isNull) {
                if (handSlot.activeInstance == handle) {
                    SetHandHandle(Handle.Null);
                    // The charge is cancelled because the item it would throw is gone.
                    if (_isThrowCharging) {
                        ResetThrowCharge(true);
                    }
                }
                if (carrySlots != null) {
                    for (int i = 0; i < carrySlots.Length; i++) {
                        if (carrySlots[i] != null && carrySlots[i].activeInstance == handle) {
                            ClearSlot(carrySlots[i]);
                        }
                    }
                }
                if (_transferCoroutines.TryGetValue(handle.stableIndex, out Coroutine c) && c != null) {
                    StopCoroutine(c);
                }
                _transferCoroutines.Remove(handle.stableIndex);
                _transferPoseOverrides.Remove(handle.stableIndex);
            }
        }

        /// <summary>
        /// Called each LateUpdate and again after repulsion, so carried items end every frame at
        /// their slot poses.
        /// </summary>
        private void ApplyCarriedTransforms() {
            ApplySlotTransform(handSlot);

            if (carrySlots == null) {
                return;
            }

            for (int i = 0; i < carrySlots.Length; i++) {
                ApplySlotTransform(carrySlots[i]);
            }
        }

        /// <summary>
        /// Before repulsion runs, drops each carried instance to the possessed player's cached
        /// height, keeping its x, z and rotation; the after-repulsion handler then reapplies the
        /// carry poses.
        /// </summary>
        private void PrepareCarriedLORRIVEXForRepulsion() {
            if (playerController == null || !playerController.IsPossessing || World.lorrivex == null) {
                return;
            }

            // The height sits 0.001 above the player's cached position.
            float playerY = playerController.CachedInstancePosition.y + 0.001f;
            PrepareCarriedLORRIVEXForRepulsion(handSlot, playerY);
            if (carrySlots == null) {
                return;
            }

            for (int i = 0; i < carrySlots.Length; i++) {
                PrepareCarriedLORRIVEXForRepulsion(carrySlots[i], playerY);
            }
        }

        /// <summary>
        /// Skips slots with no valid instance or no carry info, using the same checks as
        /// ApplySlotTransform.
        /// </summary>
        private void PrepareCarriedLORRIVEXForRepulsion(CarrySlot slot, float playerY) {
            if (!TryGetCarriedLORRIVEXVisualPose(slot, out Handle handle, out Pose pose)) {
                return;
            }
            pose.position.y = playerY;
            Matrix4x4 matrix = Matrix4x4.TRS(pose.position, pose.rotation, Vector3.one);
            World.lorrivex.SetInstanceMatrix(handle, matrix);
        }

        private void RestoreCarriedLORRIVEXVisualTransforms() {
            ApplyCarriedTransforms();
        }

        /// <summary>
        /// A rigid is put at its override or slot pose with velocities zeroed every frame, so
        /// physics cannot move it while carried. An instance gets its matrix written and its
        /// velocity zeroed.
        /// </summary>
        private void ApplySlotTransform(CarrySlot slot) {
            if (slot == null || camera == null) {
                return;
            }

            if (slot.activeRigid != null) {
                RigidTransform rigid = slot.activeRigid;
                if (rigid == null) {
                    ClearSlot(slot);
                    SyncHeavyRigidSprintLimit();
                    return;
                }
                Pose worldPose;
                // During a transfer the animated override replaces the slot pose; a camera-local
                // override is converted to world space here.
                if (_rigidTransferPoseOverrides.TryGetValue(rigid.id, out TransferPoseOverride overridePose)) {
                    worldPose = overridePose.isCameraLocal
                        ? CameraLocalToWorldPose(overridePose.pose)
                        : overridePose.pose;
                }
                else {
                    worldPose = GetWorldPose(slot, GetRigidCarryInfoOverride(slot, rigid));
                }

                rigid.position = worldPose.position;
                rigid.rotation = worldPose.rotation;
                rigid.ZeroVelocities();
                return;
            }

            if (!TryGetCarriedLORRIVEXVisualPose(slot, out Handle handle, out Pose pose)) {
                return;
            }

            Matrix4x4 matrix = Matrix4x4.TRS(pose.position, pose.rotation, Vector3.one);
            World.lorrivex.SetInstanceMatrix(handle, matrix);
            World.lorrivex.SetInstanceVelocity(handle, Vector3.zero);
        }

        /// <summary>
        /// Resolves a slot's instance pose, preferring a transfer override. An invalid handle is
        /// cleared from the slot here without raising events. Requires slot carryInfo and returns
        /// an identity pose at the origin on failure.
        /// </summary>
        private bool TryGetCarriedLORRIVEXVisualPose(CarrySlot slot, out Handle handle, out Pose pose) {
            handle = slot != null ? slot.activeInstance : Handle.Null;
            pose = new Pose(Vector3.zero, Quaternion.identity);
            if (slot == null || camera == null || handle.isNull || World.lorrivex == null || slot.carryInfo == null) {
                return false;
            }
            if (!World.lorrivex.IsHandleValid(handle)) {
                slot.activeInstance = Handle.Null;
                return false;
            }

            if (_transferPoseOverrides.TryGetValue(handle.stableIndex, out TransferPoseOverride overridePose)) {
                pose = overridePose.isCameraLocal
                    ? CameraLocalToWorldPose(overridePose.pose)
                    : overridePose.pose;
            }
            else {
                pose = GetWorldPose(slot);
            }
            return true;
        }

        /// <summary>
        /// Lists the hand rigid first, then body slot rigids in array order.
        /// </summary>
        public System.Collections.Generic.List<RigidTransform> CollectAllCarriedRigids() {
            var list = new System.Collections.Generic.List<RigidTransform>();
            if (handSlot != null && handSlot.activeRigid != null) list.Add(handSlot.activeRigid);
            if (carrySlots != null) {
                for (int i = 0; i < carrySlots.Length; i++) {
                    var holder = carrySlots[i];
                    if (holder != null && holder.activeRigid != null) list.Add(holder.activeRigid);
                }
            }
            return list;
        }

        /// <summary>
        /// True when any slot holds a rigid flagged PreventPlayerRunningWhileHolding.
        /// </summary>
        private bool HasHeavyRigidCarry() {
            if (handSlot != null && handSlot.activeRigid != null && handSlot.activeRigid.PreventPlayerRunningWhileHolding) {
                return true;
            }

            if (carrySlots == null) {
                return false;
            }

            for (int i = 0; i < carrySlots.Length; i++) {
                CarrySlot slot = carrySlots[i];
                if (slot != null && slot.activeRigid != null && slot.activeRigid.PreventPlayerRunningWhileHolding) {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Adds or removes the heavy-carry reason on the controller's preventSprinting. Slot
        /// mutators call it after each change so the limit follows what is carried.
        /// </summary>
        private void SyncHeavyRigidSprintLimit() {
            if (playerController == null || playerController.preventSprinting == null) {
                return;
            }

            if (HasHeavyRigidCarry()) {
                playerController.preventSprinting.Add(PlayerController.SlowPlayerReasons.HEAVY_RIGID_TRANSFORM);
            }
            else {
                playerController.preventSprinting.Remove(PlayerController.SlowPlayerReasons.HEAVY_RIGID_TRANSFORM);
            }
        }

        /// <summary>
        /// Index 0 is the hand and index i is carrySlots[i - 1]; for example, 2 gives
        /// carrySlots[1]. Negative or too-large indices return null.
        /// </summary>
        private CarrySlot GetWorldCarrySlot(int slotIndex) {
            if (slotIndex == 0) {
                return handSlot;
            }
            if (carrySlots == null || slotIndex - 1 < 0 || slotIndex - 1 >= carrySlots.Length) {
                return null;
            }
            return carrySlots[slotIndex - 1];
        }

        /// <summary>
        /// Both camera-local poses are read from the slots' carry info before the source is
        /// cleared. The item then animates from the source pose to the destination pose with
        /// ease-in-out.
        /// </summary>
        private void TransferBetweenSlots(CarrySlot from, CarrySlot to, Handle handle) {
            if (from == null || to == null || handle.isNull) {
                return;
            }

            Pose fromPose = GetCameraLocalPose(from);
            Pose toPose = GetCameraLocalPose(to);

            // The hand goes through SetHandHandle so hand events fire; body slots are cleared
            // without events.
            if (from == handSlot) {
                SetHandHandle(Handle.Null);
            }
            else {
                ClearSlot(from);
            }

            if (to == handSlot) {
                SetHandHandle(handle);
            }
            else {
                AssignToSlot(to, handle);
            }

            StartTransferAnimation(handle, fromPose, toPose, true);
        }

        /// <summary>
        /// Each end uses that slot's rigid override, the grab override for the hand and the carry
        /// override for body slots.
        /// </summary>
        private void TransferBetweenSlots(CarrySlot from, CarrySlot to, RigidTransform rigid) {
            if (from == null || to == null || rigid == null) {
                return;
            }

            Pose fromPose = GetCameraLocalPose(from, GetRigidCarryInfoOverride(from, rigid));
            Pose toPose = GetCameraLocalPose(to, GetRigidCarryInfoOverride(to, rigid));

            if (from == handSlot) {
                SetHandRigid(null);
            }
            else {
                ClearSlot(from);
            }

            if (to == handSlot) {
                SetHandRigid(rigid);
            }
            else {
                AssignToSlot(to, rigid);
            }

            StartTransferAnimation(rigid, fromPose, toPose, true);
        }

        /// <summary>
        /// Stops any transfer already running for the handle and drops its override before starting
        /// a new one. StartCoroutine runs the coroutine to its first yield, so the progress-0
        /// override is already in place when this returns.
        /// </summary>
        private void StartTransferAnimation(Handle handle, Pose fromCameraLocalPose, Pose toCameraLocalPose, bool easeIn) {
            if (handle.isNull) {
                return;
            }

            if (_transferCoroutines.TryGetValue(handle.stableIndex, out Coroutine existing) && existing != null) {
                StopCoroutine(existing);
            }

            _transferPoseOverrides.Remove(handle.stableIndex);
            Coroutine c = StartCoroutine(AnimateTransfer(handle, fromCameraLocalPose, toCameraLocalPose, easeIn));
            _transferCoroutines[handle.stableIndex] = c;
        }

        /// <summary>
        /// Removing the override lets the next ApplySlotTransform fall back to the slot's own pose.
        /// </summary>
        private void StopTransferForHandle(Handle handle) {
            if (handle.isNull) {
                return;
            }

            if (_transferCoroutines.TryGetValue(handle.stableIndex, out Coroutine existing) && existing != null) {
                StopCoroutine(existing);
            }

            _transferCoroutines.Remove(handle.stableIndex);
            _transferPoseOverrides.Remove(handle.stableIndex);
        }

        private void StartTransferAnimation(RigidTransform rigid, Pose fromCameraLocalPose, Pose toCameraLocalPose, bool easeIn) {
            if (rigid == null) {
                return;
            }

            if (_rigidTransferCoroutines.TryGetValue(rigid.id, out Coroutine existing) && existing != null) {
                StopCoroutine(existing);
            }

            _rigidTransferPoseOverrides.Remove(rigid.id);
            Coroutine c = StartCoroutine(AnimateTransfer(rigid, fromCameraLocalPose, toCameraLocalPose, easeIn));
            _rigidTransferCoroutines[rigid.id] = c;
        }

        /// <summary>
        /// Rigid counterpart of the handle version: stops the coroutine and drops the override
        /// keyed by rigid id.
        /// </summary>
        protected void StopTransferForHandle(RigidTransform rigid) {
            if (rigid == null) {
                return;
            }

            if (_rigidTransferCoroutines.TryGetValue(rigid.id, out Coroutine existing) && existing != null) {
                StopCoroutine(existing);
            }

            _rigidTransferCoroutines.Remove(rigid.id);
            _rigidTransferPoseOverrides.Remove(rigid.id);
        }

        /// <summary>
        /// Each frame writes a camera-local blend of the two poses, so the item follows camera
        /// motion during the transfer. With duration 0.2 and t = 0.1, raw progress is 0.5 before
        /// easing. Stops early if the handle becomes invalid and then removes its own override and
        /// map entry.
        /// </summary>
        private IEnumerator AnimateTransfer(Handle handle, Pose fromPose, Pose toPose, bool easeIn) {
            if (handle.isNull) {
                yield break;
            }

            float duration = Mathf.Max(0.001f, carryLerpDuration);
            float t = 0f;
            while (t < duration) {
                if (World.lorrivex == null || !World.lorrivex.IsHandleValid(handle)) {
                    break;
                }

                float progress = Mathf.Clamp01(t / duration);
                progress = easeIn ? Tools.EaseInOutQuad(progress) : Tools.EaseOutQuad(progress);

                Pose mixed = new Pose(
                    Vector3.Lerp(fromPose.position, toPose.position, progress),
                    Quaternion.Slerp(fromPose.rotation, toPose.rotation, progress));

                _transferPoseOverrides[handle.stableIndex] = new TransferPoseOverride { pose = mixed, isCameraLocal = true };

                t += Time.deltaTime;
                yield return null;
            }

            _transferPoseOverrides.Remove(handle.stableIndex);
            _transferCoroutines.Remove(handle.stableIndex);
        }

        /// <summary>
        /// Same as the handle animation but keyed by rigid id, stopping when the rigid compares
        /// equal to null.
        /// </summary>
        private IEnumerator AnimateTransfer(RigidTransform rigid, Pose fromPose, Pose toPose, bool easeIn) {
            if (rigid == null) {
                yield break;
            }

            float duration = Mathf.Max(0.001f, carryLerpDuration);
            float t = 0f;
            while (t < duration) {
                if (rigid == null) {
                    break;
                }

                float progress = Mathf.Clamp01(t / duration);
                progress = easeIn ? Tools.EaseInOutQuad(progress) : Tools.EaseOutQuad(progress);

                Pose mixed = new Pose(
                    Vector3.Lerp(fromPose.position, toPose.position, progress),
                    Quaternion.Slerp(fromPose.rotation, toPose.rotation, progress));

                _rigidTransferPoseOverrides[rigid.id] = new TransferPoseOverride { pose = mixed, isCameraLocal = true };

                t += Time.deltaTime;
                yield return null;
            }

            if (rigid != null) {
                _rigidTransferPoseOverrides.Remove(rigid.id);
                _rigidTransferCoroutines.Remove(rigid.id);
            }
        }

        private Pose GetWorldPose(CarrySlot slot, CarryInfo overrideInfo = null) {
            Pose localToCamera = GetCameraLocalPose(slot, overrideInfo);

            // LORRIVEX poses are direct camera-child transforms with no interpolation.
            return CameraLocalToWorldPose(localToCamera);
        }

        /// <summary>
        /// The hand slot uses the rigid's grab override and body slots use its carry-slot override.
        /// A null result makes GetCameraLocalPose fall back to the slot's carryInfo.
        /// </summary>
        private CarryInfo GetRigidCarryInfoOverride(CarrySlot slot, RigidTransform rigid) {
            if (slot == null || rigid == null) {
                return null;
            }

            return slot == handSlot ? rigid.GrabInfoOverride : rigid.CarrySlotOverride;
        }

        /// <summary>
        /// Builds a slot's camera-local pose from the override or the slot's carryInfo. With no
        /// slot or no info it returns an identity pose at the origin.
        /// </summary>
        private Pose GetCameraLocalPose(CarrySlot slot, CarryInfo overrideInfo = null) {
            CarryInfo info = overrideInfo != null ? overrideInfo : slot?.carryInfo;
            if (slot == null || info == null) {
                return new Pose(Vector3.zero, Quaternion.identity);
            }

            Vector3 pos = info.localPosition;
            Vector3 eulers = info.localEulerAngles;

            if (slot.mirrorCarryInfo) {
                // Mirror across camera right axis while preserving a rigid-transform-equivalent rotation.
                // A pure rotation matrix mirror is not a valid rotation; use X negation + Y/Z euler negation.
                pos.x = -pos.x;
                // Example: position (0.3, -0.2, 0.5) with eulers (10, 20, 30) becomes (-0.3, -0.2,
                // 0.5) with (10, -20, -30).
                eulers.y = -eulers.y;
                eulers.z = -eulers.z;
            }

            // Scales x by the camera aspect. An x of 0.3 on a 16:9 camera (aspect ≈ 1.78) becomes
            // about 0.53. This path reads camera, so it needs one.
            if (info.scaleLocalXByAspectRatio) {
                pos.x *= Mathf.Abs(camera.aspect);
            }

            return new Pose(pos, Quaternion.Euler(eulers));
        }

        /// <summary>
        /// TransformPoint applies the camera's position, rotation and scale. Without a camera the
        /// pose is returned unchanged.
        /// </summary>
        private Pose CameraLocalToWorldPose(Pose localPose) {
            if (camera == null) {
                return localPose;
            }
            return new Pose(
                camera.transform.TransformPoint(localPose.position),
                camera.transform.rotation * localPose.rotation);
        }

        /// <summary>
        /// Inverse of CameraLocalToWorldPose; used to start grab animations from where the item
        /// currently is.
        /// </summary>
        private Pose WorldToCameraLocalPose(Pose worldPose) {
            if (camera == null) {
                return worldPose;
            }
            return new Pose(
                camera.transform.InverseTransformPoint(worldPose.position),
                Quaternion.Inverse(camera.transform.rotation) * worldPose.rotation);
        }

        private bool TryGetHandleWorldPose(Handle handle, out Pose worldPose) {
            worldPose = new Pose(Vector3.zero, Quaternion.identity);
            if (World.lorrivex == null || !World.lorrivex.IsHandleValid(handle)) {
                return false;
            }

            // Use instance matrix as source of truth, and avoid stale transfer overrides.
            Matrix4x4? matrix = World.lorrivex.GetInstanceMatrixImmediate(handle);
            if (!matrix.HasValue) {
                return false;
            }

            Matrix4x4 m = matrix.Value;
            // Position comes from the matrix's fourth column and rotation from its rotation part.
            worldPose = new Pose(m.GetColumn(3), m.rotation);
            return true;
        }

        /// <summary>
        /// Reads the rigid's current position and rotation; fails only for a null rigid.
        /// </summary>
        private bool TryGetRigidWorldPose(RigidTransform rigid, out Pose worldPose) {
            worldPose = new Pose(Vector3.zero, Quaternion.identity);
            if (rigid == null) {
                return false;
            }
            worldPose = new Pose(rigid.position, rigid.rotation);
            return true;
        }

        /// <summary>
        /// Only an instance in the hand moves the model. It runs after ApplyCarriedTransforms, so
        /// the matrix read here is this frame's carry pose.
        /// </summary>
        private void SyncLod0ModelToHandCarry() {
            if (lod0Model == null || !HasHandCarry()) {
                return;
            }
            if (handSlot != null && handSlot.activeRigid != null) {
                return;
            }

            Handle handle = handSlot.activeInstance;
            if (!TryGetHandleWorldPose(handle, out Pose worldPose)) {
                return;
            }

            lod0Model.SetPositionAndRotation(worldPose.position, worldPose.rotation);
        }

        /// <summary>
        /// Projects the hand item to screen space and moves the crosshair anchor there. Instances
        /// are raised by lorrivexGrabYOffset along camera up; rigids use their raw position.
        /// </summary>
        protected virtual void SyncCrosshairAnchorToHandCarry() {
            if (_crosshairAnchorSuppressed || camera == null || World.crosshair == null) {
                return;
            }

            Transform anchor = World.crosshair.CrosshairAnchor;
            if (anchor == null || !HasHandCarry()) {
                return;
            }

            Pose carriedWorldPose;
            if (handSlot != null && handSlot.activeRigid != null) {
                if (!TryGetRigidWorldPose(handSlot.activeRigid, out carriedWorldPose)) {
                    return;
                }
            }
            else {
                if (!TryGetHandleWorldPose(handSlot.activeInstance, out carriedWorldPose)) {
                    return;
                }
                carriedWorldPose.position += camera.transform.up * lorrivexGrabYOffset;
            }

            Vector3 screenPoint = camera.WorldToScreenPoint(carriedWorldPose.position);
            // A negative depth means the point is behind the camera, so the anchor keeps its last
            // position.
            if (screenPoint.z < 0f) {
                return;
            }

            var anchorRect = anchor as RectTransform;
            var parentRect = anchorRect != null ? anchorRect.parent as RectTransform : null;
            if (anchorRect != null && parentRect != null) {
                Canvas canvas = anchorRect.GetComponentInParent<Canvas>();
                // Overlay canvases need a null camera for the screen-to-local conversion; other
                // render modes use the canvas's world camera.
                Camera uiCamera = canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay
                    ? canvas.worldCamera
                    : null;

                if (RectTransformUtility.ScreenPointToLocalPointInRectangle(
                    parentRect,
                    screenPoint,
                    uiCamera,
                    out Vector2 localPoint)) {
                    anchorRect.anchoredPosition = localPoint;
                    return;
                }
            }

            // Fallback for non-rect anchors or a failed conversion: offset from screen centre. On
            // a 1920x1080 screen, point (1000, 600) gives (40, 60).
            anchor.localPosition = screenPoint - new Vector3(Screen.width * 0.5f, Screen.height * 0.5f, 0f);
        }

        /// <summary>
        /// Puts the anchor back at its zero position; called when the hand empties and on disable.
        /// </summary>
        public void ResetCrosshairAnchor() {
            if (World.crosshair == null) {
                return;
            }

            Transform anchor = World.crosshair.CrosshairAnchor;
            if (anchor == null) {
                return;
            }

            if (anchor is RectTransform anchorRect) {
                anchorRect.anchoredPosition = Vector2.zero;
                return;
            }

            anchor.localPosition = Vector3.zero;
        }

        /// <summary>
        /// A charge whose hand item has gone is cancelled; otherwise elapsed time grows and is
        /// mapped to a percent.
        /// </summary>
        private void UpdateThrowCharge() {
            if (!_isThrowCharging) {
                return;
            }

            if (!HasHandCarry()) {
                ResetThrowCharge(true);
                return;
            }

            _throwHoldElapsed += Time.deltaTime;
            if (_throwHoldElapsed <= pullbackStartDuration) {
                SetThrowPercent(0f);
                return;
            }

            // The span is floored at 0.001 so equal or reversed durations cannot divide by zero.
            float denom = Mathf.Max(0.001f, fullPullbackDuration - pullbackStartDuration);
            float rawPercent = Mathf.Clamp01((_throwHoldElapsed - pullbackStartDuration) / denom);
            SetThrowPercent(rawPercent);
        }

        /// <summary>
        /// Clamps to 0..1 and ignores changes of 0.0001 or less, so listeners are not called every
        /// frame with the same value.
        /// </summary>
        private void SetThrowPercent(float percent) {
            percent = Mathf.Clamp01(percent);
            if (Mathf.Abs(_throwPercent - percent) <= 0.0001f) {
                return;
            }

            _throwPercent = percent;
            onThrowPercent?.Invoke(_throwPercent);
        }

        /// <summary>
        /// notifyZero forces a 0 event even when the percent is already 0. Otherwise a 0 is sent
        /// only if a charge was running, through SetThrowPercent's change filter.
        /// </summary>
        private void ResetThrowCharge(bool notifyZero) {
            bool wasCharging = _isThrowCharging;
            _isThrowCharging = false;
            _throwHoldElapsed = 0f;
            if (notifyZero) {
                _throwPercent = 0f;
                onThrowPercent?.Invoke(0f);
            }
            else if (wasCharging) {
                SetThrowPercent(0f);
            }
        }

        private bool HasHandCarry() {
            return handSlot != null && (!handSlot.activeInstance.isNull || handSlot.activeRigid != null);
        }

        private bool HasOccupiedBodyCarry() {
            if (carrySlots == null) {
                return false;
            }

            for (int i = 0; i < carrySlots.Length; i++) {
                CarrySlot slot = carrySlots[i];
                if (slot == null) {
                    continue;
                }
                if (!slot.activeInstance.isNull || slot.activeRigid != null) {
                    return true;
                }
            }
            return false;
        }

        private void UpdateCarryCrosshair(GrabCandidateData _) {
            UpdateCrosshair();
        }

        /// <summary>
        /// Recomputes the five built-in entries on every call and leaves entries set by
        /// SetToolCrosshair in place. The set entry with the highest enum index wins, so the order
        /// of the CrosshairStyle values is the priority order; with none set, DEFAULT is used.
        /// </summary>
        protected virtual void UpdateCrosshair() {
            _crosshairRotations[(int)CrosshairStyle.LORRIVEX_GRAB] = _hasCurrentAvailableCandidate || _currentAvailableRigid != null ? 0f : null;
            _crosshairRotations[(int)CrosshairStyle.LORRIVEX_CARRY] = HasHandCarry() ? 0f : null;
            _crosshairRotations[(int)CrosshairStyle.THROW_CHARGE] = _isThrowCharging && HasHandCarry() ? 0f : null;
            // The interact style shows only when the hand is empty, matching UseHandPrimary, where
            // carrying takes precedence.
            _crosshairRotations[(int)CrosshairStyle.BPART_INTERACT] = !HasHandCarry() && _hasLastWorldHit && _lastWorldHit.interactivityData != null ? 0f : null;
            // Uses the full attack check, including blocking by the world hit.
            _crosshairRotations[(int)CrosshairStyle.ATTACK] = TryGetAttackTarget(out _, out _, out _) ? 0f : null;

            CrosshairStyle style = CrosshairStyle.DEFAULT;
            float rotationDegrees = 0f;
            for (int i = _crosshairRotations.Length - 1; i >= 0; i--) {
                if (_crosshairRotations[i].HasValue) {
                    style = (CrosshairStyle)i;
                    rotationDegrees = _crosshairRotations[i].Value;
                    break;
                }
            }

            World.crosshair?.SetCrosshair(style, rotationDegrees);
        }

        public void SetCrosshairAnchorSuppressed(bool suppressed) {
            _crosshairAnchorSuppressed = suppressed;
        }

        /// <summary>
        /// A null rotation clears the style. The five built-in styles are overwritten on the next
        /// UpdateCrosshair, so tool entries last only for other styles.
        /// </summary>
        public void SetToolCrosshair(CrosshairStyle style, float? rotationDegrees = null) {
            int styleIndex = (int)style;
            if (styleIndex < 0 || styleIndex >= _crosshairRotations.Length) {
                return;
            }

            _crosshairRotations[styleIndex] = rotationDegrees;
            UpdateCrosshair();
        }

        public void RefreshCrosshair() {
            UpdateCrosshair();
        }

        /// <summary>
        /// Sets the hand instance and clears any hand rigid, then raises hand events, resyncs the
        /// sprint limit and refreshes the crosshair. It returns early when the handle is unchanged,
        /// so Handle.Null does not clear a rigid already in hand.
        /// </summary>
        private void SetHandHandle(Handle handle) {
            if (handSlot == null) {
                return;
            }

            Handle oldHandle = handSlot.activeInstance;
            if (oldHandle == handle) {
                return;
            }

            handSlot.activeRigid = null;
            handSlot.activeInstance = handle;
            if (handle.isNull) {
                ResetCrosshairAnchor();
            }
            onHandGrabChange?.Invoke(oldHandle, handle);
            onHandCarryChanged?.Invoke();
            SyncHeavyRigidSprintLimit();
            UpdateCrosshair();
        }

        /// <summary>
        /// Clears the hand instance and sets the rigid. Events fire even when nothing changes, and
        /// onHandGrabChange always reports Handle.Null as the new handle, which hides the lod0
        /// model.
        /// </summary>
        protected void SetHandRigid(RigidTransform rigid) {
            if (handSlot == null) {
                return;
            }

            Handle oldHandle = handSlot.activeInstance;
            handSlot.activeInstance = Handle.Null;
            handSlot.activeRigid = rigid;
            if (rigid == null) {
                ResetCrosshairAnchor();
            }
            onHandGrabChange?.Invoke(oldHandle, Handle.Null);
            onHandCarryChanged?.Invoke();
            SyncHeavyRigidSprintLimit();
            UpdateCrosshair();
        }

        /// <summary>
        /// Fills a body slot without raising events; only the sprint limit is resynced.
        /// </summary>
        private void AssignToSlot(CarrySlot slot, Handle handle) {
            if (slot == null) {
                return;
            }

            slot.activeRigid = null;
            slot.activeInstance = handle;
            SyncHeavyRigidSprintLimit();
        }

        private void AssignToSlot(CarrySlot slot, RigidTransform rigid) {
            if (slot == null) {
                return;
            }

            slot.activeInstance = Handle.Null;
            slot.activeRigid = rigid;
            SyncHeavyRigidSprintLimit();
        }

        private void ClearSlot(CarrySlot slot) {
            if (slot == null) {
                return;
            }

            slot.activeInstance = Handle.Null;
            slot.activeRigid = null;
            SyncHeavyRigidSprintLimit();
        }

        /// <summary>
        /// Returns the first slot in array order holding neither an instance nor a rigid, skipping
        /// null entries.
        /// </summary>
        private CarrySlot FindFirstAvailableBodySlot() {
            if (carrySlots == null) {
                return null;
            }

            for (int i = 0; i < carrySlots.Length; i++) {
                CarrySlot slot = carrySlots[i];
                if (slot != null && slot.activeInstance.isNull && slot.activeRigid == null) {
                    return slot;
                }
            }

            return null;
        }

        /// <summary>
        /// Returns the first non-null slot in array order that holds anything.
        /// </summary>
        private CarrySlot FindFirstOccupiedBodySlot() {
            if (carrySlots == null) {
                return null;
            }

            for (int i = 0; i < carrySlots.Length; i++) {
                CarrySlot slot = carrySlots[i];
                if (slot == null) {
                    continue;
                }

                if (!slot.activeInstance.isNull || slot.activeRigid != null) {
                    return slot;
                }
            }

            return null;
        }

        /// <summary>
        /// Clears every body slot holding this handle. It raises no events and does not resync the
        /// sprint limit itself.
        /// </summary>
        private void RemoveFromAnyBodySlot(Handle handle) {
            if (carrySlots == null || handle.isNull) {
                return;
            }

            for (int i = 0; i < carrySlots.Length; i++) {
                CarrySlot slot = carrySlots[i];
                if (slot != null && slot.activeInstance == handle) {
                    slot.activeInstance = Handle.Null;
                }
            }
        }

        protected void RemoveFromAnyBodySlot(RigidTransform rigid) {
            if (carrySlots == null || rigid == null) {
                return;
            }

            for (int i = 0; i < carrySlots.Length; i++) {
                CarrySlot slot = carrySlots[i];
                if (slot != null && slot.activeRigid == rigid) {
                    slot.activeRigid = null;
                }
            }
        }

        /// <summary>
        /// Lists the hand handle first, then body slot handles in array order.
        /// </summary>
        private List<Handle> CollectAllCarriedHandles() {
            List<Handle> handles = new List<Handle>();
            if (handSlot != null && !handSlot.activeInstance.isNull) {
                handles.Add(handSlot.activeInstance);
            }

            if (carrySlots != null) {
                for (int i = 0; i < carrySlots.Length; i++) {
                    CarrySlot slot = carrySlots[i];
                    if (slot != null && !slot.activeInstance.isNull) {
                        handles.Add(slot.activeInstance);
                    }
                }
            }

            return handles;
        }

        /// <summary>
        /// Always returns true. A slot index with no slot behind it reports Empty, the same as an
        /// empty slot.
        /// </summary>
        public bool TryGetWorldCarryAssignment(int slotIndex, out WorldCarryAssignment assignment) {
            assignment = new WorldCarryAssignment {
                kind = WorldCarryKind.Empty,
                handle = Handle.Null,
                rigid = null
            };
            CarrySlot slot = GetWorldCarrySlot(slotIndex);
            if (slot == null) {
                return true;
            }

            if (!slot.activeInstance.isNull) {
                assignment.kind = WorldCarryKind.LORRIVEXInstance;
                assignment.handle = slot.activeInstance;
            }
            else if (slot.activeRigid != null) {
                assignment.kind = WorldCarryKind.Rigid;
                assignment.rigid = slot.activeRigid;
            }

            return true;
        }

        /// <summary>
        /// The slot is emptied before the assignment is checked, so a failed restore leaves it
        /// empty. An out-of-range index succeeds only for Empty. Only a changed hand handle raises
        /// onHandGrabChange; onHandCarryChanged is not raised here.
        /// </summary>
        public bool RestoreWorldCarryAssignment(int slotIndex, WorldCarryAssignment assignment) {
            CarrySlot slot = GetWorldCarrySlot(slotIndex);
            if (slot == null && assignment.kind == WorldCarryKind.Empty) {
                return true;
            }
            if (slot == null) {
                return false;
            }

            Handle oldHandle = slot.activeInstance;
            slot.activeInstance = Handle.Null;
            slot.activeRigid = null;

            if (assignment.kind == WorldCarryKind.LORRIVEXInstance) {
                if (World.lorrivex == null || !World.lorrivex.IsHandleValid(assignment.handle)) {
                    return false;
                }
                slot.activeInstance = assignment.handle;
                // A restored instance gets the full grab state: motion set, grab event and
                // look-target call.
                ApplyGrabState(assignment.handle);
            }
            else if (assignment.kind == WorldCarryKind.Rigid) {
                if (assignment.rigid == null) {
                    return false;
                }
                slot.activeRigid = assignment.rigid;
                assignment.rigid.SetCarriedState(true);
            }
            else if (assignment.kind != WorldCarryKind.Empty) {
                return false;
            }

            if (slot == handSlot && oldHandle != slot.activeInstance) {
                onHandGrabChange?.Invoke(oldHandle, slot.activeInstance);
            }
            SyncHeavyRigidSprintLimit();
            UpdateCrosshair();
            return true;
        }

        /// <summary>
        /// Resets for a world load. Unlike OnDisable, carried items are only forgotten: no drop
        /// restoration is applied and body slots are cleared without events.
        /// </summary>
        public void ClearForWorldLoad() {
            Handle oldHandHandle = handSlot != null ? handSlot.activeInstance : Handle.Null;
            _isThrowCharging = false;
            _throwHoldElapsed = 0f;
            // Raises onThrowPercent only if a nonzero percent was showing, which returns the FOV
            // to base.
            SetThrowPercent(0f);
            _grabReadbackPending = false;
            // Bumping the version makes readbacks dispatched before the load be ignored.
            _grabQueryVersion++;
            _pendingRigidCandidateId = -1;
            _pendingRigidCandidateT = float.MaxValue;
            _hasLastWorldHit = false;
            ClearAttackTarget();
            ClearAttackCandidateSnapshot();
            ClearAvailableCandidate();
            ClearAvailableRigid();

            foreach (Coroutine c in _transferCoroutines.Values) {
                if (c != null) {
                    StopCoroutine(c);
                }
            }
            _transferCoroutines.Clear();
            _transferPoseOverrides.Clear();

            foreach (Coroutine c in _rigidTransferCoroutines.Values) {
                if (c != null) {
                    StopCoroutine(c);
                }
            }
            _rigidTransferCoroutines.Clear();
            _rigidTransferPoseOverrides.Clear();

            if (handSlot != null) {
                handSlot.activeInstance = Handle.Null;
                handSlot.activeRigid = null;
            }
            if (carrySlots != null) {
                for (int i = 0; i < carrySlots.Length; i++) {
                    if (carrySlots[i] != null) {
                        carrySlots[i].activeInstance = Handle.Null;
                        carrySlots[i].activeRigid = null;
                    }
                }
            }

            // Only a previously held instance is reported; a rigid leaving the hand raises no hand
            // event here.
            if (!oldHandHandle.isNull) {
                onHandGrabChange?.Invoke(oldHandHandle, Handle.Null);
            }
            SyncHeavyRigidSprintLimit();
            UpdateCrosshair();
        }

        /// <summary>
        /// Uses farMaxDistance as the limit, the same limit the world ray is cast with.
        /// </summary>
        public bool TryGetLastWorldHit(out World.HitInfo hit) {
            return TryGetLastWorldHit(farMaxDistance, out hit);
        }

        /// <summary>
        /// Always copies the last hit into hit, but returns true only when a hit exists within
        /// maxDistance, where a negative limit counts as 0.
        /// </summary>
        public bool TryGetLastWorldHit(float maxDistance, out World.HitInfo hit) {
            hit = _lastWorldHit;
            return _hasLastWorldHit && hit.distance <= Mathf.Max(0f, maxDistance);
        }
    }
}
