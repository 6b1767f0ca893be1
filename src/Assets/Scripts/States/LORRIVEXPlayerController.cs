/*
 * Drives a first-person player that takes control of one LORRIVEX instance. Possess seeds the
 * cached position, camera smoothing and input state; Unpossess or a deletion event clears them.
 * While possessing, Update places the camera on the instance and writes a world velocity into its
 * instance info whenever an input handler has marked it dirty. Input System callbacks only record
 * state, or forward presses to the selected Tool and to interact listeners; Update polls for long
 * presses and number keys. The class also registers a world-serialization section that stores the
 * tool selection and the hand service's carry slots, and it validates the whole section before
 * restoring any of it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.InputSystem;

namespace LORRIVEX
{
    /// <summary>
    /// FPS-style player controller. Possesses one LORRIVEX instance via <see cref="Possess"/> and
    /// <see cref="Unpossess"/>; while possessed, applies mouse-look and WASD input, positions the
    /// camera at the instance and writes the resulting world velocity to its <see cref="LORRIVEXInstanceInfo"/>.
    /// </summary>
    public class PlayerController : MonoBehaviour, IWorldSerializationParticipant
    {
        /// <summary>
        /// Keys for the preventSprinting group; while that group's value is true,
        /// ComputeAndUploadMovement uses the plain moveSpeed even if sprint is held.
        /// </summary>
        public enum SlowPlayerReasons
        {
            HEAVY_RIGID_TRANSFORM = 0,
        }

        /// <summary>
        /// Section id passed to WorldSerializer.Register; the matching load coroutine expects
        /// exactly the layout that SaveWorldSerialization writes under it.
        /// </summary>
        private const string WorldSerializationSectionId = "player.state";
        /// <summary>
        /// Keys for the static showCursor group. Any handler that checks showCursor.value treats a
        /// true value as UI mode and ignores tool presses and scroll cycling.
        /// </summary>
        public enum ReasonToShowCursor
        {
            BUILD_PART_UI = 0,
            PROMPT_UI = 1,
            SLEEPING = 2
        }
        /// <summary>
        /// Holds one carry slot decoded during load, so every slot can be validated before the hand
        /// service is cleared and refilled.
        /// </summary>
        private struct CarryRestore
        {
            public HandService.WorldCarryKind kind;
            public Handle handle;
            public RigidTransform rigid;
        }

        /// <summary>
        /// Shared across instances because cursor state is global. UpdateCursorVisibility is passed
        /// as the group's callback, and it locks or unlocks the cursor from the group's value.
        /// </summary>
        public static BoolLimitGroup<ReasonToShowCursor> showCursor { get; } = new BoolLimitGroup<ReasonToShowCursor>(false, UpdateCursorVisibility);
        
        /// <summary>
        /// Resolves through World.playerController, so it yields null when no player controller is
        /// registered there.
        /// </summary>
        public static HandService hand => World.playerController ? World.playerController.handService : null;

        [Header("Target")]
        [Header("Camera (FPS view)")]
        [SerializeField] private Camera camera;
        /// <summary>
        /// Owns the carry slots that the serialization section saves and restores; it may be null,
        /// and then the section records zero carry slots.
        /// </summary>
        [SerializeField] private HandService handService;
        public float ReachDistance => reachDistance;

        // Camera transform is set directly from the instance matrix; no parenting.
        [SerializeField] private Vector3 headOffset = new Vector3(0f, 1.7f, 0f);

        [Tooltip("When true, instance position is read back from the GPU asynchronously (1-2 frame latency). Lower CPU cost; disable for zero-latency sync readback.")]
        [SerializeField] private bool useAsyncInstanceData = true;
        /// <summary>
        /// Smoothing time for Vector3.SmoothDamp on the async path; values below 0.001 are raised
        /// to 0.001 when used.
        /// </summary>
        [SerializeField] private float cameraPositionSmoothTime = 0.04f;
        /// <summary>
        /// How many frames of estimated velocity to extrapolate ahead on the async path; negative
        /// values are treated as zero.
        /// </summary>
        [SerializeField] private float cameraPredictionFrames = 2f;

        [Header("Input")]
        [SerializeField] private float mouseSensitivity = 0.1f;
        [SerializeField] private float moveSpeed = 1f;
        /// <summary>
        /// Multiplies moveSpeed while sprint is held, so the defaults give 1 unit/s walking and 2
        /// units/s sprinting.
        /// </summary>
        [SerializeField] private float sprintMultiplier = 2f;
        /// <summary>
        /// minPitch and maxPitch bound the clamp applied in OnLookPerformed; NormalizePitch maps
        /// the camera's starting angle into the same signed range.
        /// </summary>
        [SerializeField] private float minPitch = -85f;
        [SerializeField] private float maxPitch =  85f;
        /// <summary>
        /// Seconds (unscaled time) that Interact must be held before onLongPressInteract(true)
        /// fires; negative values act as zero.
        /// </summary>
        [SerializeField] private float longPressDuration = 0.3f;
        [SerializeField] private float reachDistance = 2.2f;
        /// <summary>
        /// Created in Awake; ComputeAndUploadMovement also tolerates it being null.
        /// </summary>
        public BoolLimitGroup<SlowPlayerReasons> preventSprinting { get; private set; }

        [Header("Possession")]
        [Tooltip("Handle to possess at Enable. Set to -1 to start unpossessed.")]
        [SerializeField] private Faction faction = Faction.PLAYER;
        /// <summary>
        /// Read once in OnEnable; any value of zero or more is cast to ushort and used as a
        /// handle's stable index.
        /// </summary>
        [SerializeField] private int possessOnEnable = -1;
        
        [Header("Map")]
        [SerializeField] private BuildPartManager buildPartManager;
        
        [Header("Tools")]
        [SerializeField] private List<Tool> tools = new List<Tool>();

        /// <summary>
        /// Returns null instead of throwing when no tool is selected (index -1) or the index is
        /// outside the list.
        /// </summary>
        public Tool CurrentTool
        {
            get
            {
                if (tools == null || _currentToolIndex < 0 || _currentToolIndex >= tools.Count)
                    return null;
                return tools[_currentToolIndex];
            }
        }

        public IReadOnlyList<Tool> Tools => tools;
        /// <summary>
        /// onInteract fires true then false together on a short release; onLongPressInteract fires
        /// true once the hold time passes and false on release.
        /// </summary>
        public event Action<bool> onInteract;
        public event Action<bool> onLongPressInteract;
        public event Action<Vector2> onLookPerformed;
        public event Action<Tool, Tool> onToolSelected;
        public event Action<Tool, Tool> onToolScrolled;

        /// <summary>
        /// Possession is tracked only through the handle; Handle.Null means nothing is possessed.
        /// </summary>
        public bool IsPossessing => !_possessedHandle.isNull;
        public Handle PossessedHandle => _possessedHandle;

        /// <summary>
        /// Translation column of the last known instance matrix. ClearPossessionState leaves this
        /// matrix alone, so it keeps the last position after possession ends.
        /// </summary>
        public Vector3 CachedInstancePosition => _cachedInstanceMatrix.GetColumn(3);

        /// <summary>
        /// Starts at -1 (no tool); Awake selects index 0 when the list has entries.
        /// </summary>
        private int _currentToolIndex = -1;
        private Handle _possessedHandle = Handle.Null;
        private Matrix4x4 _cachedInstanceMatrix = Matrix4x4.identity;

        /// <summary>
        /// True while a GPU readback is in flight, so UpdateCameraTransform issues at most one
        /// request at a time.
        /// </summary>
        private bool _asyncReadbackPending = false;
        /// <summary>
        /// Bumped whenever cached position data becomes stale (teleport, loss of possession); a
        /// readback callback carrying an older version is discarded.
        /// </summary>
        private int _asyncReadbackVersion = 0;
        /// <summary>
        /// Position from the previous accepted readback; used with Time.deltaTime to estimate the
        /// instance's velocity.
        /// </summary>
        private Vector3 _lastAsyncInstancePos;
        private bool _hasLastAsyncInstancePos = false;
        /// <summary>
        /// Blended velocity estimate used to extrapolate the camera ahead of the lagging readback.
        /// </summary>
        private Vector3 _asyncVelocityEstimate;
        /// <summary>
        /// Camera position before headOffset; it is fed through SmoothDamp with
        /// _cameraSmoothDampVelocity as the carried velocity.
        /// </summary>
        private Vector3 _cameraSmoothedPos;
        private Vector3 _cameraSmoothDampVelocity;
        private bool _hasCameraSmoothedPos = false;

        private Vector2 _moveInput;
        private bool _isSprinting;
        /// <summary>
        /// Dirty flag set by input handlers and Possess; Update uploads the velocity at most once
        /// per frame and then clears the flag.
        /// </summary>
        private bool _needsUpload;
        /// <summary>
        /// Set by Interact (not ToolPrimary) despite the name; it marks a hold that is being timed
        /// for a long press.
        /// </summary>
        private bool _toolPrimaryPressed;
        private bool _longPressTriggered;
        /// <summary>
        /// When false, both scroll cycling and number-key selection are ignored.
        /// </summary>
        private bool allowCyclingTools = true;
        private float _toolPrimaryPressedTime;

        /// <summary>
        /// yaw and pitch are the source of the camera rotation; the camera's own Euler angles are
        /// read back only in Possess.
        /// </summary>
        private float yaw;   // degrees
        private float pitch; // degrees

        private UserInput _input;
        /// <summary>
        /// Created on the first Debug press, reused on later presses, and disposed in OnDisable.
        /// </summary>
        private FloodPathRequest debugNavFlowFieldRequest;

        public void SetAllowCyclingTools(bool allow)
        {
            allowCyclingTools = allow;
        }

        /// <summary>
        /// A null serializer is ignored; otherwise this controller's save and load coroutines are
        /// registered under the section id, with 160 as the ordering value.
        /// </summary>
        public void RegisterWorldSerialization(WorldSerializer serializer)
        {
            if (serializer == null)
                return;
            serializer.Register(
                WorldSerializationSectionId,
                this,
                160,
                SaveWorldSerialization,
                LoadWorldSerialization);
        }

        /// <summary>
        /// Delegates to the hand service, if any, so carried items are dropped before a world is
        /// loaded.
        /// </summary>
        public void ClearCarriedStateForWorldLoad()
        {
            handService?.ClearForWorldLoad();
        }

        /// <summary>
        /// Writes the section as magic bytes, tool count, selected index, carry-slot count, then
        /// for each slot a kind byte followed by a stable index for an instance, a managed index
        /// for a rigid, or nothing for the default kind.
        /// </summary>
        private System.Collections.IEnumerator SaveWorldSerialization(MemoryStream stream)
        {
            if (stream == null || !stream.CanWrite)
                throw new ArgumentException("A writable stream is required.", nameof(stream));
            // leaveOpen is true so disposing the writer does not close the serializer's stream.
            using (var writer = new BinaryWriter(stream, System.Text.Encoding.UTF8, true))
            {
                global::Tools.WriteSerializationMagic(writer, (byte)'P', (byte)'L', (byte)'Y');
                int toolCount = tools != null ? tools.Count : 0;
                // When tools exist the index is clamped into 0..count-1; with no tools -1 is
                // written, which the loader accepts.
                int currentTool = toolCount > 0 ? Mathf.Clamp(_currentToolIndex, 0, toolCount - 1) : -1;
                writer.Write(toolCount);
                writer.Write(currentTool);

                int carryCount = handService != null ? handService.WorldCarrySlotCount : 0;
                writer.Write(carryCount);
                for (int i = 0; i < carryCount; i++)
                {
                    // Any slot that cannot be read, or refers to something no longer valid, aborts
                    // the save with an exception instead of writing a partial section.
                    if (!handService.TryGetWorldCarryAssignment(i, out HandService.WorldCarryAssignment assignment))
                        throw new InvalidDataException("Player carry slot could not be read.");
                    writer.Write((byte)assignment.kind);
                    if (assignment.kind == HandService.WorldCarryKind.LORRIVEXInstance)
                    {
                        if (World.lorrivex == null || !World.lorrivex.IsHandleValid(assignment.handle))
                            throw new InvalidDataException("Player carry slot contains an invalid LORRIVEX handle.");
                        // Only the stable index is stored; the loader rebuilds a Handle from it
                        // and checks it against World.lorrivex.
                        writer.Write(assignment.handle.stableIndex);
                    }
                    else if (assignment.kind == HandService.WorldCarryKind.Rigid)
                    {
                        // Rigids are saved by their index in the rigid transform manager, so the
                        // manager must already know this rigid.
                        if (World.rigidTransformManager == null
                            || !World.rigidTransformManager.TryGetManagedIndex(assignment.rigid, out int managedIndex))
                            throw new InvalidDataException("Player carry slot contains an unmanaged rigid.");
                        writer.Write(managedIndex);
                    }
                }
            }

            // The work is synchronous; the iterator form only matches the serializer's coroutine
            // signature.
            yield break;
        }

        /// <summary>
        /// Reads the layout written by SaveWorldSerialization. Every field is validated and all
        /// carries are decoded before any live state changes, so malformed data throws and leaves
        /// the hand service untouched.
        /// </summary>
        private System.Collections.IEnumerator LoadWorldSerialization(MemoryStream stream)
        {
            if (stream == null || !stream.CanRead)
                throw new ArgumentException("A readable stream is required.", nameof(stream));
            using (var reader = new BinaryReader(stream, System.Text.Encoding.UTF8, true))
            {
                global::Tools.ReadSerializationMagic(reader, stream, (byte)'P', (byte)'L', (byte)'Y', "player section");
                int savedToolCount = reader.ReadInt32();
                int savedTool = reader.ReadInt32();
                int currentToolCount = tools != null ? tools.Count : 0;
                // The saved tool list must have the same length as the current one, and the index
                // must lie between -1 and count-1; for 3 tools, -1, 0, 1 and 2 pass.
                if (savedToolCount != currentToolCount || savedTool < -1 || savedTool >= currentToolCount)
                    throw new InvalidDataException("Player tool configuration does not match the saved world.");

                int savedCarryCount = reader.ReadInt32();
                int currentCarryCount = handService != null ? handService.WorldCarrySlotCount : 0;
                // Each slot takes at least its kind byte, so a count larger than the bytes left
                // cannot be valid; this check runs before the array is sized from it.
                if (savedCarryCount < 0
                    || savedCarryCount != currentCarryCount
                    || savedCarryCount > stream.Length - stream.Position)
                    throw new InvalidDataException("Player carry-slot configuration does not match the saved world.");
                var restoredCarries = new CarryRestore[savedCarryCount];
                for (int i = 0; i < savedCarryCount; i++)
                {
                    var kind = (HandService.WorldCarryKind)reader.ReadByte();
                    // Only the default kind and the two kinds with payloads are accepted; the
                    // default kind reads no further bytes.
                    if (kind != default(HandService.WorldCarryKind)
                        && kind != HandService.WorldCarryKind.LORRIVEXInstance
                        && kind != HandService.WorldCarryKind.Rigid)
                        throw new InvalidDataException("Player section contains an invalid carry kind.");
                    restoredCarries[i] = new CarryRestore
                    {
                        kind = kind,
                        handle = Handle.Null,
                    };
                    if (kind == HandService.WorldCarryKind.LORRIVEXInstance)
                    {
                        ushort stableIndex = reader.ReadUInt16();
                        var candidate = new Handle { stableIndex = stableIndex };
                        // ushort.MaxValue is rejected outright before the handle is checked for
                        // validity.
                        if (stableIndex == ushort.MaxValue
                            || World.lorrivex == null
                            || !World.lorrivex.IsHandleValid(candidate))
                            throw new InvalidDataException("Player section contains an invalid carried LORRIVEX handle.");
                        restoredCarries[i].handle = candidate;
                    }
                    else if (kind == HandService.WorldCarryKind.Rigid)
                    {
                        // Read as Int32 to match the managed index written on save, then turned
                        // back into a live rigid through the manager.
                        int managedIndex = reader.ReadInt32();
                        if (World.rigidTransformManager == null
                            || !World.rigidTransformManager.TryGetManagedRigid(
                                managedIndex,
                                out RigidTransform rigid))
                            throw new InvalidDataException("Player section contains an invalid carried rigid.");
                        restoredCarries[i].rigid = rigid;
                    }
                }
                // The section must be consumed exactly; leftover bytes mean the layout does not
                // match.
                if (stream.Position != stream.Length)
                    throw new InvalidDataException("Player section contains trailing data.");

                if (handService != null)
                {
                    // Existing carries are cleared only after the whole section has been decoded;
                    // slots are then restored in saved order by index.
                    handService.ClearForWorldLoad();
                    for (int i = 0; i < restoredCarries.Length; i++)
                    {
                        CarryRestore carry = restoredCarries[i];
                        if (!handService.RestoreWorldCarryAssignment(
                                i,
                                new HandService.WorldCarryAssignment
                                {
                                    kind = carry.kind,
                                    handle = carry.handle,
                                    rigid = carry.rigid,
                                }))
                            throw new InvalidDataException("Player carry slot could not be restored.");
                    }
                }

                // SelectTool returns early if savedTool is already selected; -1 only resets the
                // index.
                if (savedTool >= 0)
                {
                    SelectTool(savedTool);
                }
                else
                {
                    _currentToolIndex = -1;
                }
            }

            yield break;
        }

        /// <summary>
        /// Every tool component is disabled first so that SelectTool(0) leaves exactly the chosen
        /// one enabled; SelectTool passes its check because the index still starts at -1.
        /// </summary>
        private void Awake()
        {
            preventSprinting = new BoolLimitGroup<SlowPlayerReasons>(false);
            
            // Disable all tools; SelectTool enables the chosen one.
            if (tools != null)
            {
                for (int i = 0; i < tools.Count; i++)
                    if (tools[i] != null)
                        tools[i].enabled = false;

                // Default to the first available tool.
                if (tools.Count > 0)
                    SelectTool(0);
            }
        }

        private void OnEnable()
        {
            // The subscriptions here are removed in OnDisable; they keep possession state and the
            // shader index in step with instance deletions and layout changes.
            if (World.lorrivex != null)
            {
                World.lorrivex.onHandleDeleted += OnHandleDeleted;
                World.lorrivex.onLORRIVEXInstanceLayoutChanged += UpdateGlobalPossessedIndex;
            }

            // A new UserInput is built on each enable; the handlers below are detached in
            // OnDisable in the same set.
            _input = new UserInput();
            _input.User.Enable();
            _input.User.Move.performed += OnMovePerformed;
            _input.User.Move.canceled += OnMoveCanceled;
            _input.User.Look.performed += OnLookPerformed;
            _input.User.Sprint.performed += OnSprintPerformed;
            _input.User.Sprint.canceled += OnSprintCanceled;
            _input.User.ToolPrimary.started += OnToolPrimaryStarted;
            _input.User.ToolPrimary.canceled += OnToolPrimaryCanceled;
            _input.User.Interact.started += OnInteractStarted;
            _input.User.Interact.canceled += OnInteractCanceled;
            _input.User.ToolSecondary.started += OnToolSecondaryStarted;
            _input.User.ToolSecondary.canceled += OnToolSecondaryCanceled;
            _input.User.ToolAlt.performed += OnAltToolPerformed;
            _input.User.ScrollTool.performed += OnScrollToolPerformed;
            _input.User.QuickSave.performed += OnQuickSavePerformed;
            _input.User.QuickLoad.performed += OnQuickLoadPerformed;
            _input.User.Hint.performed += OnHintPerformed;
            _input.User.Debug.performed += OnDebugPerformed;
            // Sends a null old tool so listeners learn the current selection at enable time.
            onToolSelected?.Invoke(null, CurrentTool);

            // Possess validates the handle itself, so an index that does not resolve leaves the
            // player unpossessed.
            if (possessOnEnable >= 0)
                Possess(new Handle { stableIndex = (ushort)possessOnEnable });
        }

        private void OnHintPerformed(InputAction.CallbackContext context)
        {
            if (context.ReadValueAsButton())
                ToggleHint();
        }

        private void ToggleHint()
        {
            LORRIVEXScreenIconsRenderFeature.ToggleVisibility();
        }

        private void OnDisable()
        {
            // Paused by a save or load: keep the possessed creature.
            if (IsPossessing && !(World.worldSerializer != null && World.worldSerializer.IsBusy)) Unpossess();
            debugNavFlowFieldRequest?.Dispose();
            debugNavFlowFieldRequest = null;

            if (World.lorrivex != null)
            {
                World.lorrivex.onHandleDeleted -= OnHandleDeleted;
                World.lorrivex.onLORRIVEXInstanceLayoutChanged -= UpdateGlobalPossessedIndex;
            }

            _input.User.Move.performed   -= OnMovePerformed;
            _input.User.Move.canceled    -= OnMoveCanceled;
            _input.User.Look.performed   -= OnLookPerformed;
            _input.User.Sprint.performed -= OnSprintPerformed;
            _input.User.Sprint.canceled  -= OnSprintCanceled;
            _input.User.ToolPrimary.started -= OnToolPrimaryStarted;
            _input.User.ToolPrimary.canceled -= OnToolPrimaryCanceled;
            _input.User.Interact.started -= OnInteractStarted;
            _input.User.Interact.canceled -= OnInteractCanceled;
            _input.User.ToolSecondary.started -= OnToolSecondaryStarted;
            _input.User.ToolSecondary.canceled -= OnToolSecondaryCanceled;
            _input.User.ToolAlt.performed -= OnAltToolPerformed;
            _input.User.ScrollTool.performed -= OnScrollToolPerformed;
            _input.User.QuickSave.performed -= OnQuickSavePerformed;
            _input.User.QuickLoad.performed -= OnQuickLoadPerformed;
            _input.User.Hint.performed -= OnHintPerformed;
            _input.User.Debug.performed -= OnDebugPerformed;
            _input.User.Disable();
            // Disabling always frees the cursor, whatever showCursor holds.
            UnlockCursor();
        }

        /// <summary>
        /// Shaders receive -1 when nothing is possessed or World.lorrivex is missing; otherwise the
        /// handle is resolved again, since a layout change can move its index.
        /// </summary>
        private void UpdateGlobalPossessedIndex()
        {
            int index = IsPossessing && World.lorrivex ? World.lorrivex.ResolveHandle(_possessedHandle) : -1;

            Shader.SetGlobalInt(Constants.possessedIndexID, index);
        }

        private void OnApplicationFocus(bool hasFocus)
        {
            // On regaining focus, the cursor is locked unless some reason in showCursor wants it
            // shown; losing focus always unlocks it.
            if (hasFocus && !showCursor.value)
                LockCursor();
            else
                UnlockCursor();
        }

        private void OnDestroy()
        {
            _input.Dispose();
        }

        // ---------------- possession ----------------

        public void Possess(Handle handle)
        {
            // Returns silently, without changing state, when there is no LORRIVEX system or the
            // handle is invalid.
            if (World.lorrivex == null)
            {
                return;
            }

            if (!World.lorrivex.IsHandleValid(handle))
            {
                return;
            }

            // Releasing the previous instance first writes its cleared info before the new handle
            // replaces it.
            if (IsPossessing)
                Unpossess();

            _possessedHandle = handle;
            // Seeding the cache, last position and smoothed camera position from the instance's
            // current matrix stops the camera from gliding in from its previous place.
            _cachedInstanceMatrix = World.lorrivex.GetInstanceMatrixImmediate(handle) ?? Matrix4x4.identity;
            _asyncReadbackPending = false;
            _lastAsyncInstancePos = _cachedInstanceMatrix.GetColumn(3);
            _hasLastAsyncInstancePos = true;
            _asyncVelocityEstimate = Vector3.zero;
            _cameraSmoothedPos = _lastAsyncInstancePos;
            _cameraSmoothDampVelocity = Vector3.zero;
            _hasCameraSmoothedPos = true;
            // Reads keys already held down so movement starts at once, without waiting for a fresh
            // press event.
            _moveInput   = _input.User.Move.ReadValue<Vector2>();
            _isSprinting = _input.User.Sprint.IsPressed();
            _needsUpload = true;

            World.lorrivex.SetInstanceInfo(handle, new LORRIVEXInstanceInfo(
                255,
                faction,
                Vector3.zero,
                (byte)0,
                (byte)15,
                (byte)0));

            // The view keeps the camera's current orientation, and the instance is moved to the
            // camera's full transform, so possession starts from where the camera already is.
            if (camera != null)
            {
                yaw = camera.transform.eulerAngles.y;
                pitch = NormalizePitch(camera.transform.eulerAngles.x);
                World.lorrivex.SetInstanceMatrix(handle, camera.transform.localToWorldMatrix);
            }

            // Update the global shader property with the possessed instance index.
            UpdateGlobalPossessedIndex();
        }

        /// <summary>
        /// Keeps the instance's rotation and scale and replaces only its translation; returns false
        /// when not possessing or when the write is rejected.
        /// </summary>
        public bool TeleportTo(Vector3 position)
        {
            if (!IsPossessing || World.lorrivex == null)
            {
                return false;
            }

            Matrix4x4 matrix = World.lorrivex.GetInstanceMatrixImmediate(_possessedHandle) ?? _cachedInstanceMatrix;
            matrix.SetColumn(3, new Vector4(position.x, position.y, position.z, 1f));
            if (!World.lorrivex.SetInstanceMatrix(_possessedHandle, matrix))
            {
                return false;
            }

            // Bumping the version makes any readback already in flight discard itself, so a
            // pre-teleport position cannot overwrite the new one; smoothing is reset so the camera
            // snaps instead of gliding.
            _asyncReadbackVersion++;
            _asyncReadbackPending = false;
            _cachedInstanceMatrix = matrix;
            _lastAsyncInstancePos = position;
            _hasLastAsyncInstancePos = true;
            _asyncVelocityEstimate = Vector3.zero;
            _cameraSmoothedPos = position;
            _cameraSmoothDampVelocity = Vector3.zero;
            _hasCameraSmoothedPos = true;
            return true;
        }

        public void Unpossess()
        {
            // Writes cleared info back to the instance before forgetting the handle, unlike
            // OnHandleDeleted, which only forgets it.
            if (!IsPossessing || World.lorrivex == null) return;

            World.lorrivex.SetInstanceInfo(_possessedHandle, new LORRIVEXInstanceInfo(LORRIVEX.nullFlowFieldIndex, 0, Vector3.zero, 0, 15, 0)); // zero the faction and velocity.
            ClearPossessionState();
        }

        /// <summary>
        /// If the possessed instance is deleted elsewhere (pool shrink, user action), drop our
        /// handle so we don't keep reading GPU buffers on a freed slot.
        /// </summary>
        private void OnHandleDeleted(Handle handle, DeletionReason reason)
        {
            if (_possessedHandle == handle)
                ClearPossessionState();
        }

        private void ClearPossessionState()
        {
            _possessedHandle = Handle.Null;
            // The version bump invalidates any pending async readback for the released handle.
            _asyncReadbackVersion++;
            _asyncReadbackPending = false;
            _moveInput = Vector2.zero;
            _isSprinting = false;
            _needsUpload = false;
            _hasLastAsyncInstancePos = false;
            _asyncVelocityEstimate = Vector3.zero;
            _cameraSmoothDampVelocity = Vector3.zero;
            _hasCameraSmoothedPos = false;
            // Publishes -1 to shaders now that no handle is held.
            UpdateGlobalPossessedIndex();
        }

        // ---------------- per-frame ----------------

        private void Update()
        {
            // Cursor handling, camera updates, long-press timing and number-key selection all run
            // only while possessing.
            if (!IsPossessing || World.lorrivex == null) return;

            // ESC key to release cursor (with lock mode set to None)
            if (Keyboard.current != null && Keyboard.current.escapeKey.wasPressedThisFrame)
            {
                UnlockCursor();
            }

            // Left-click to re-lock cursor when currently unlocked
            else if(!showCursor.value && Cursor.lockState != CursorLockMode.Locked && Mouse.current != null && Mouse.current.leftButton.wasPressedThisFrame)
            {
                LockCursor();
            }

            // The camera is positioned before the velocity upload, so this frame's camera uses
            // data from before any new velocity takes effect.
            UpdateCameraTransform();

            if (_needsUpload)
            {
                ComputeAndUploadMovement();
                _needsUpload = false;
            }

            UpdateToolPrimaryLongPress();
            PollToolSelectionKeys();
        }

        /// <summary>
        /// Places the camera at the possessed instance. The position comes either from an
        /// async GPU readback (smoothed and extrapolated by the estimated velocity) or from a
        /// synchronous read of the instance matrix.
        /// </summary>
        private void UpdateCameraTransform()
        {
            if (camera == null) return;

            Vector3 instancePos;

            if (useAsyncInstanceData)
            {
                // The async path uses the cached matrix at once and requests a fresh one, so the
                // camera lags the instance by the readback latency.
                instancePos = _cachedInstanceMatrix.GetColumn(3);

                if (!_asyncReadbackPending)
                {
                    // The version and handle are captured per request; the callback compares them
                    // to the live fields to detect that the request is stale.
                    int readbackVersion = _asyncReadbackVersion;
                    Handle readbackHandle = _possessedHandle;
                    _asyncReadbackPending = true;
                    World.lorrivex.GetInstanceMatrixAsync(readbackHandle, m =>
                    {
                        if (readbackVersion != _asyncReadbackVersion || readbackHandle != _possessedHandle)
                        {
                            _asyncReadbackPending = false;
                            return;
                        }

                        if (World.isShuttingDown)
                        {
                            _asyncReadbackPending = false;
                            return;
                        }

                        if (m.HasValue)
                        {
                            _cachedInstanceMatrix = m.Value;

                            Vector3 newPos = _cachedInstanceMatrix.GetColumn(3);
                            if (_hasLastAsyncInstancePos)
                            {
                                // Velocity is the change between readbacks divided by the current
                                // frame time, floored at 0.0001 s, then blended 50/50 with the old
                                // estimate: 0.1 m in 0.02 s gives 5 m/s, and from 3 m/s the
                                // estimate becomes 4.
                                float dt = Mathf.Max(Time.deltaTime, 0.0001f);
                                Vector3 estimatedVelocity = (newPos - _lastAsyncInstancePos) / dt;
                                _asyncVelocityEstimate = Vector3.Lerp(_asyncVelocityEstimate, estimatedVelocity, 0.5f);
                            }

                            _lastAsyncInstancePos = newPos;
                            _hasLastAsyncInstancePos = true;
                        }

                        // Cleared on every path, including a null result, so the next frame can
                        // issue a new request.
                        _asyncReadbackPending = false;
                    });
                }
            }
            else
            {
                // The sync path reads the matrix directly each frame; if the read returns null,
                // the identity matrix places the camera at the origin plus headOffset.
                instancePos = (World.lorrivex.GetInstanceMatrixImmediate(_possessedHandle) ?? Matrix4x4.identity).GetColumn(3);
            }

            if (useAsyncInstanceData)
            {
                if (!_hasCameraSmoothedPos)
                {
                    _cameraSmoothedPos = instancePos;
                    _hasCameraSmoothedPos = true;
                }

                // Extrapolates by frames times the current frame time: 2 frames at 0.016 s with a
                // 5 m/s estimate puts the target 0.16 m ahead.
                float predictionSeconds = Mathf.Max(0f, cameraPredictionFrames) * Time.deltaTime;
                Vector3 predictedPos = instancePos + (_asyncVelocityEstimate * predictionSeconds);
                _cameraSmoothedPos = Vector3.SmoothDamp(
                    _cameraSmoothedPos,
                    predictedPos,
                    ref _cameraSmoothDampVelocity,
                    Mathf.Max(0.001f, cameraPositionSmoothTime),
                    Mathf.Infinity,
                    Time.deltaTime);
                camera.transform.position = _cameraSmoothedPos + headOffset;
            }
            else
            {
                camera.transform.position = instancePos + headOffset;
            }
            // Roll is always zero; the rotation comes only from the yaw and pitch that
            // OnLookPerformed maintains.
            camera.transform.rotation = Quaternion.Euler(pitch, yaw, 0f);
        }

        /// <summary>
        /// World-space velocity on the instance, derived from yaw + WASD input. Writes happen
        /// only when flagged by an input change (press / release, look while moving); the
        /// shader's persistent velocity drives the instance until the next change.
        /// </summary>
        private void ComputeAndUploadMovement()
        {
            // Sprint applies only while no reason in preventSprinting is active (or the group does
            // not exist yet).
            float speed = (_isSprinting && (preventSprinting == null || !preventSprinting.value)) ? moveSpeed * sprintMultiplier : moveSpeed;
            Vector3 velocity = Vector3.zero;

            if (_moveInput.sqrMagnitude > 0.0001f)
            {
                // +Z in our coordinate convention is "north" — rotate it by yaw to get the
                // camera's forward, then project onto XZ (already XZ for unit vectors) and
                // apply the WASD offsets.
                float  yawRad = yaw * Mathf.Deg2Rad;
                // With yaw 0, forward is +Z and right is +X; with yaw 90, forward is +X and right
                // is -Z.
                Vector3 forward = new Vector3(Mathf.Sin(yawRad), 0f, Mathf.Cos(yawRad));
                Vector3 right   = new Vector3(forward.z, 0f, -forward.x);

                // Input (1,1) becomes forward plus right, and normalizing before scaling keeps
                // diagonal speed equal to straight speed.
                Vector3 world = forward * _moveInput.y + right * _moveInput.x;
                if (world.sqrMagnitude > 0.0001f)
                    velocity = world.normalized * speed;
            }

            // A zero velocity is uploaded too, so releasing the keys stops the instance.
            World.lorrivex.SetInstanceInfo(_possessedHandle, new LORRIVEXInstanceInfo(
                255,
                faction,
                velocity,
                0,
                15,
                0));
        }

        // ---------------- input handlers ----------------

        private void OnMovePerformed(InputAction.CallbackContext ctx)
        {
            _moveInput = ctx.ReadValue<Vector2>();
            _needsUpload = true;
        }

        private void OnMoveCanceled(InputAction.CallbackContext ctx)
        {
            _moveInput = Vector2.zero;
            _needsUpload = true;
        }

        /// <summary>
        /// Look input is ignored while the cursor is unlocked, so moving the mouse over UI does not
        /// turn the view.
        /// </summary>
        private void OnLookPerformed(InputAction.CallbackContext ctx)
        {
            if (Cursor.lockState != CursorLockMode.Locked)
                return;

            Vector2 delta = ctx.ReadValue<Vector2>() * mouseSensitivity;
            onLookPerformed?.Invoke(delta);
            yaw   += delta.x;
            // Subtracting the vertical delta makes upward mouse motion reduce pitch, which tilts
            // the camera up; the result stays within minPitch..maxPitch.
            pitch  = Mathf.Clamp(pitch - delta.y, minPitch, maxPitch);

            // Movement direction follows yaw, so re-upload the velocity while moving.
            if (_moveInput.sqrMagnitude > 0.0001f)
                _needsUpload = true;
        }

        private void OnSprintPerformed(InputAction.CallbackContext ctx)
        {
            _isSprinting = true;
            // Shift only changes magnitude (× sprintMultiplier), not direction.
            if (_moveInput.sqrMagnitude > 0.0001f) _needsUpload = true;
        }

        private void OnSprintCanceled(InputAction.CallbackContext ctx)
        {
            _isSprinting = false;
            if (_moveInput.sqrMagnitude > 0.0001f) _needsUpload = true;
        }

        private void OnToolPrimaryStarted(InputAction.CallbackContext ctx)
        {
            if (showCursor.value) return;
            if (CurrentTool != null && CurrentTool.isActiveAndEnabled)
                CurrentTool.UseToolPrimary(true);
        }

        /// <summary>
        /// The release is forwarded whether or not the cursor is shown, while the press handler
        /// ignores presses when it is.
        /// </summary>
        private void OnToolPrimaryCanceled(InputAction.CallbackContext ctx)
        {
            if (showCursor.value)
            {
                if (CurrentTool != null && CurrentTool.isActiveAndEnabled)
                    CurrentTool.UseToolPrimary(false);
                return;
            }
            if (CurrentTool != null && CurrentTool.isActiveAndEnabled)
                CurrentTool.UseToolPrimary(false);
        }

        /// <summary>
        /// Only records the press; whether it becomes a tap or a long press is decided by
        /// UpdateToolPrimaryLongPress and OnInteractCanceled.
        /// </summary>
        private void OnInteractStarted(InputAction.CallbackContext ctx)
        {
            _toolPrimaryPressed = true;
            _longPressTriggered = false;
            _toolPrimaryPressedTime = Time.unscaledTime;
        }

        private void OnInteractCanceled(InputAction.CallbackContext ctx)
        {
            // A hold that already fired the long press ends it with false; otherwise the release
            // counts as a tap and fires a full true/false pair on onInteract.
            if (_longPressTriggered)
            {
                onLongPressInteract?.Invoke(false);
            }
            else
            {
                onInteract?.Invoke(true);
                onInteract?.Invoke(false);
            }

            _toolPrimaryPressed = false;
            _longPressTriggered = false;
        }

        /// <summary>
        /// Polled from Update and measured with unscaled time, so the hold still completes when
        /// time scale is zero; it fires at most once per press.
        /// </summary>
        private void UpdateToolPrimaryLongPress()
        {
            if (!_toolPrimaryPressed || _longPressTriggered)
                return;

            if (Time.unscaledTime - _toolPrimaryPressedTime < Mathf.Max(0f, longPressDuration))
                return;

            _longPressTriggered = true;
            onLongPressInteract?.Invoke(true);
        }
        private void OnToolSecondaryStarted(InputAction.CallbackContext ctx)
        {
            if (showCursor.value) return;
            if (CurrentTool != null && CurrentTool.isActiveAndEnabled)
                CurrentTool.UseToolSecondary(true);
        }

        /// <summary>
        /// As with the primary tool, the release always reaches the tool, while presses are dropped
        /// when the cursor is shown.
        /// </summary>
        private void OnToolSecondaryCanceled(InputAction.CallbackContext ctx)
        {
            if (showCursor.value) 
            {
                if (CurrentTool != null && CurrentTool.isActiveAndEnabled)
                    CurrentTool.UseToolSecondary(false);
                return;
            }

            if (CurrentTool != null && CurrentTool.isActiveAndEnabled)
                CurrentTool.UseToolSecondary(false);
        }

        private void OnAltToolPerformed(InputAction.CallbackContext ctx)
        {
            if (showCursor.value) return;
            if (CurrentTool != null && CurrentTool.isActiveAndEnabled)
                CurrentTool.OnAltToolKey();
        }

        private void OnScrollToolPerformed(InputAction.CallbackContext ctx)
        {
            if (!allowCyclingTools) return;
            if (showCursor.value) return;
            if (tools == null || tools.Count == 0) return;

            // Mouse scroll returns a signed value; only its sign matters here.
            float delta = ctx.ReadValue<float>();
            if (Mathf.Approximately(delta, 0f)) return;

            int direction = delta > 0f ? 1 : -1;
            // Wraps around in both directions: with 3 tools, index 0 scrolled down gives (0 - 1 +
            // 3) % 3 = 2, and index -1 scrolled up gives 0.
            int next = (_currentToolIndex + direction + tools.Count) % tools.Count;

            Tool oldTool = CurrentTool;
            // With a single selected tool the wrap lands on the same index, and nothing fires.
            if (next == _currentToolIndex) return;

            SelectTool(next);
            onToolScrolled?.Invoke(oldTool, CurrentTool);
        }

        private void OnQuickSavePerformed(InputAction.CallbackContext ctx)
        {
            WorldSerializer serializer = World.worldSerializer;
            if (serializer == null)
            {
                Debug.LogWarning("[PlayerController] Quick save skipped because no WorldSerializer is active.");
                return;
            }

            // Both quick save and quick load use the fixed slot name "test" and only log the
            // outcome.
            serializer.Save("test", success =>
            {
                if (success)
                    Debug.Log("[PlayerController] Quick save completed: test");
                else
                    Debug.Log("[PlayerController] Quick save failed: test");
            });
        }

        private void OnQuickLoadPerformed(InputAction.CallbackContext ctx)
        {
            WorldSerializer serializer = World.worldSerializer;
            if (serializer == null)
            {
                Debug.LogWarning("[PlayerController] Quick load skipped because no WorldSerializer is active.");
                return;
            }

            serializer.Load("test", success =>
            {
                if (success)
                    Debug.Log("[PlayerController] Quick load completed: test");
                else
                    Debug.Log("[PlayerController] Quick load failed: test");
            });
        }

        private void PollToolSelectionKeys()
        {
            if (!allowCyclingTools) return;
            if (tools == null || tools.Count == 0) return;

            var keyboard = Keyboard.current;
            if (keyboard == null) return;

            // Keys 1 to 9 map to indices 0 to 8; when several are pressed in one frame, the lowest
            // digit wins.
            int desired = -1;
            if (keyboard.digit1Key.wasPressedThisFrame) desired = 0;
            else if (keyboard.digit2Key.wasPressedThisFrame) desired = 1;
            else if (keyboard.digit3Key.wasPressedThisFrame) desired = 2;
            else if (keyboard.digit4Key.wasPressedThisFrame) desired = 3;
            else if (keyboard.digit5Key.wasPressedThisFrame) desired = 4;
            else if (keyboard.digit6Key.wasPressedThisFrame) desired = 5;
            else if (keyboard.digit7Key.wasPressedThisFrame) desired = 6;
            else if (keyboard.digit8Key.wasPressedThisFrame) desired = 7;
            else if (keyboard.digit9Key.wasPressedThisFrame) desired = 8;

            // Numbers beyond the tool count and re-selecting the current tool are ignored; unlike
            // scrolling, this path does not check showCursor.
            if (desired < 0 || desired >= tools.Count || desired == _currentToolIndex) return;

            SelectTool(desired);
        }

        /// <summary>
        /// Disable the old tool and enable the new one. Each Tool is a MonoBehaviour
        /// with its own <c>Update</c>/<c>OnEnable</c> lifecycle; the player is just a
        /// keeper of indices.
        /// </summary>
        private void SelectTool(int next)
        {
            // Invalid or unchanged indices leave the tools and listeners untouched.
            if (tools == null || next < 0 || next >= tools.Count || next == _currentToolIndex)
                return;

            Tool prevTool = CurrentTool;
            if (prevTool != null)
                prevTool.enabled = false;

            _currentToolIndex = next;

            Tool nextTool = CurrentTool;
            if (nextTool != null)
                nextTool.enabled = true;

            // Listeners receive both tools, and either may be null.
            onToolSelected?.Invoke(prevTool, nextTool);
        }

        private void OnDebugPerformed(InputAction.CallbackContext context)
        {
            if (context.ReadValueAsButton())
            {
                // Builds one target at the cell holding the NavManagerDebug object, or at the
                // origin if none exists, and routes the request to the player's floored cell.
                Vector3 instancePos = _cachedInstanceMatrix.GetColumn(3);
                NavManagerDebug debug = FindAnyObjectByType<NavManagerDebug>(FindObjectsInactive.Include);
                Vector3 debugPos = debug != null ? debug.transform.position : Vector3.zero;
                var targets = new List<InstanceDataExtraction> {
                    new InstanceDataExtraction((0), Cell.Pack(Vector3Int.FloorToInt(debugPos)))
                };
                Vector3Int cell = Vector3Int.FloorToInt(instancePos);
                if (debugNavFlowFieldRequest == null || debugNavFlowFieldRequest.isDisposed)
                {
                    // A new request is created only when none exists or the last one was disposed;
                    // otherwise its end and targets are updated in place.
                    debugNavFlowFieldRequest = World.navManager.CreateFloodPathRequest(cell, null, 2, initialTargets: targets);
                }
                else
                {
                    debugNavFlowFieldRequest.SetEnd(cell);
                    debugNavFlowFieldRequest.SetTargets(targets);
                }
            }
        }

        /// <summary>
        /// An angle of 350 becomes -10, so it can be clamped against minPitch and maxPitch.
        /// </summary>
        private static float NormalizePitch(float eulerX)
        {
            // Camera reports eulerAngles.x in [0, 360); we want [-180, 180] for clamping.
            return eulerX > 180f ? eulerX - 360f : eulerX;
        }

        private static void LockCursor()
        {
            UnityEngine.Cursor.lockState = UnityEngine.CursorLockMode.Locked;
            UnityEngine.Cursor.visible = false;
        }

        private static void UnlockCursor()
        {
            UnityEngine.Cursor.lockState = UnityEngine.CursorLockMode.None;
            UnityEngine.Cursor.visible = true;
        }

        /// <summary>
        /// Invoked through showCursor, so the cursor locks only once no reason to show it remains.
        /// </summary>
        private static void UpdateCursorVisibility()
        {
            if (showCursor.value)
                UnlockCursor();
            else
                LockCursor();
        }
    }
}
