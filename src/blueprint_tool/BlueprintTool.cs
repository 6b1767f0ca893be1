/*
 * Lets the player aim at the world, shows a chosen build part as a ghost mesh snapped to an
 * integer cell at one of four quarter-turn rotations, and places or removes ghost build parts.
 * Each LateUpdate first checks the picker, the hand and the look state, then calls
 * RequestNextPlaceable. That method raycasts, snaps the hit to a cell, and either judges the cell
 * at once through CanPlaceAt or starts an asynchronous heightfield collision query whose callback
 * commits the result. The last* fields hold the committed placement that drawing and placing read,
 * the pending* fields snapshot the query in flight, and a sequence counter lets callbacks that
 * arrive after a clear be dropped. Primary input places a ghost at the committed cell; a short
 * secondary press removes the ghost under the aim, and holding it opens the part picker.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;

namespace LORRIVEX
{
    public class BlueprintTool : Tool
    {
        /// <summary>
        /// new hides the inherited member of the same name; this camera supplies the aim ray and is
        /// the origin for every reach-distance check.
        /// </summary>
        [SerializeField] private new Camera camera;
        [SerializeField] private Material ghostStencilMaterial;
        [SerializeField] private Material ghostBehindMaterial;
        [SerializeField] private Material ghostPreviewMaterial;
        [SerializeField] private GridHelper gridHelper;
        [SerializeField] private LineRenderer errorPointerLines;
        [SerializeField] private Color validBuildColor = Color.green;
        [SerializeField] private Color invalidBuildColor = Color.red;
        /// <summary>
        /// Only one tint is applied: invalid wins over too far, and too far wins over valid.
        /// </summary>
        [SerializeField] private Color tooFarBuildColor = Color.yellow;
        /// <summary>
        /// Length of the placement raycast; it is clamped to zero again where it is used.
        /// </summary>
        [SerializeField] [Min(0)] private float buildShowDistance = 10f;
        /// <summary>
        /// Quarter-turn index from 0 to 3, cycled by OnAltToolKey and turned into degrees as 90
        /// times its value.
        /// </summary>
        [SerializeField] private BuildPart.Rotation rotation = BuildPart.Rotation.R_0;
        [SerializeField, Range(0f, 1f)] private float overlapVolumePercent = 0.5f;
        [SerializeField] private AudioGroup ghostPartPlacedAudioGroup = null;
        [SerializeField] private AudioGroup ghostPartRemovedAudioGroup = null;
        [SerializeField] private BuildPartUI buildPartUI = null;
        /// <summary>
        /// Heightfield meshes that the asynchronous footprint query tests against; a returned
        /// instance makes the placement invalid.
        /// </summary>
        [SerializeField] private HeightfieldMesh[] collisionMeshes = Array.Empty<HeightfieldMesh>();
        /// <summary>
        /// -1 means nothing has been picked yet, so currentBuildPart is null and no preview is
        /// drawn until SelectBuildPart sets an index.
        /// </summary>
        private int _currentBuildPartIndex = -1;
        public override ToolEnum toolEnum => ToolEnum.BLUEPRINT;
        /// <summary>
        /// Committed placement read by LateUpdate and UseToolPrimary; it is meaningful only while
        /// hasResolvedPlacement is true.
        /// </summary>
        private Matrix4x4 lastSpawnMatrix;
        private Vector3Int lastPlaceableCell;
        private bool lastPlaceableValid;
        private bool lastPlaceableTooFar;
        private bool hasResolvedPlacement;
        public event Action onRotated;
        private bool _isHoveringNonGhostObject;
        private bool _isHandPrimaryActive;
        private bool _isHandSecondaryActive;
        private bool _secondaryPressed;
        private bool _buildPartPickerOpened;
        /// <summary>
        /// Set after a ghost is placed and cleared by the first look movement, which keeps the
        /// preview hidden in between.
        /// </summary>
        private bool _previewHiddenUntilLook;
        private Coroutine _secondaryHoldRoutine;
        private const float buildPartPickerHoldDuration = 0.2f;
        private const float ghostRotationDuration = 0.08f;
        private Quaternion _ghostRotFrom = Quaternion.identity;
        private Quaternion _ghostRotTo = Quaternion.identity;
        /// <summary>
        /// Starting at MaxValue makes the animation fraction clamp to 1, so the first frame shows
        /// the target rotation with no easing.
        /// </summary>
        private float _ghostRotElapsed = float.MaxValue;
        /// <summary>
        /// Reused buffer of packed cell keys so that each query does not allocate a new list.
        /// </summary>
        private readonly List<uint> collisionQueryCells = new List<uint>(64);
        private bool collisionQueryPending = false;
        /// <summary>
        /// Raised on each query start and each ClearResolvedPlacement; a callback whose recorded
        /// sequence no longer matches is ignored.
        /// </summary>
        private int collisionQuerySequence = 0;
        private int pendingCollisionQuerySequence = 0;
        /// <summary>
        /// Snapshot of the request in flight; it stays set after the callback, so
        /// RequestNextPlaceable can also compare it to skip re-querying an unchanged cell.
        /// </summary>
        private int pendingBuildPartIndex = -1;
        private Matrix4x4 pendingSpawnMatrix;
        private Vector3Int pendingPlaceableCell;
        private BuildPart.Rotation pendingRotation;

        /// <summary>
        /// Null when there is no build part manager, and then every lookup below yields no part.
        /// </summary>
        private IReadOnlyList<BuildPart> buildParts => World.buildPartManager != null
            ? World.buildPartManager.BuildPartTemplates
            : null;

        /// <summary>
        /// Returns null for a missing or empty template list, or for an index outside it, such as
        /// the initial -1.
        /// </summary>
        private BuildPart currentBuildPart
        {
            get
            {
                if (buildParts == null || buildParts.Count == 0)
                {
                    return null;
                }

                if (_currentBuildPartIndex < 0 || _currentBuildPartIndex >= buildParts.Count)
                {
                    return null;
                }

                return buildParts[_currentBuildPartIndex];
            }
        }
        /// <summary>
        /// Twice the player's reach; with no player controller it is 0, so any placement that is
        /// not exactly at the camera counts as too far.
        /// </summary>
        private float ReachDistance => World.playerController != null ? World.playerController.ReachDistance * 2f : 0f;

        /// <summary>
        /// Resets all input and query state so that nothing left over from an earlier activation
        /// leaks into this one, and shows the grid.
        /// </summary>
        private void OnEnable()
        {
            hasResolvedPlacement = false;
            _isHoveringNonGhostObject = false;
            _isHandPrimaryActive = false;
            _isHandSecondaryActive = false;
            _secondaryPressed = false;
            _buildPartPickerOpened = false;
            _previewHiddenUntilLook = false;
            collisionQueryPending = false;
            collisionQuerySequence = 0;
            pendingCollisionQuerySequence = 0;
            pendingBuildPartIndex = -1;
            ClearErrorPointerLine();

            if (World.playerController != null)
            {
                // Paired with the unsubscribe in OnDisable so the handler is attached only while
                // the tool is enabled.
                World.playerController.onLookPerformed += OnLookPerformed;
            }

            if (gridHelper != null)
            {
                gridHelper.enabled = true;
                gridHelper.SetVisible(true);
                gridHelper.SetEnableHeightLines(false);
                gridHelper.SetCornerColor(validBuildColor);
            }
        }

        /// <summary>
        /// Releases any hand action this tool started, stops the hold timer and closes the picker,
        /// so that disabling mid-press leaves nothing held.
        /// </summary>
        private void OnDisable()
        {
            if (World.playerController != null)
            {
                World.playerController.onLookPerformed -= OnLookPerformed;
            }

            if (_secondaryHoldRoutine != null)
            {
                StopCoroutine(_secondaryHoldRoutine);
                _secondaryHoldRoutine = null;
            }
            if (_isHandSecondaryActive)
            {
                PlayerController.hand?.UseHandSecondary(false);
            }
            _isHandSecondaryActive = false;
            _secondaryPressed = false;
            _buildPartPickerOpened = false;
            buildPartUI?.Close();

            if (_isHandPrimaryActive)
            {
                PlayerController.hand?.UseHandPrimary(false);
            }
            _isHandPrimaryActive = false;

            if (World.buildPartIcons != null)
            {
                // Passing null clears the construction requirements display.
                World.buildPartIcons.DisplayConstructionRequirements(null);
            }

            if (gridHelper != null)
            {
                gridHelper.enabled = false;
                gridHelper.SetVisible(false);
            }

            ClearErrorPointerLine();
        }

        /// <summary>
        /// Runs a fixed chain of early exits: picker open, carrying, hand candidate, hidden
        /// preview. Each exit hides the grid and the error line, and the first three also clear the
        /// resolved placement, which cancels any query in flight.
        /// </summary>
        private void LateUpdate()
        {
            if (BuildPartUI.IsOpen)
            {
                ClearResolvedPlacement();
                if (gridHelper != null)
                {
                    gridHelper.enabled = false;
                }
                ClearErrorPointerLine();
                return;
            }

            if (PlayerController.hand != null && PlayerController.hand.HasCarriedLORRIVEX)
            {
                // Marking hover here sends the next primary press to the hand rather than placing
                // a ghost.
                _isHoveringNonGhostObject = true;
                ClearResolvedPlacement();

                World.buildPartIcons?.DisplayConstructionRequirements(null);
                if (gridHelper != null)
                {
                    gridHelper.enabled = false;
                }
                ClearErrorPointerLine();
                return;
            }

            if (PlayerController.hand != null)
            {
                var handCandidate = PlayerController.hand.CurrentAvailableCandidate;

                if (handCandidate.IsValid)
                {
                    _isHoveringNonGhostObject = true;
                    ClearResolvedPlacement();

                    World.buildPartIcons?.DisplayConstructionRequirements(null);
                    if (gridHelper != null)
                    {
                        gridHelper.enabled = false;
                    }
                    ClearErrorPointerLine();
                    return;
                }
            }

            // Keeps the committed placement, unlike the exits above, so the ghost reappears at
            // once after a look movement.
            if (_previewHiddenUntilLook)
            {
                if (gridHelper != null)
                {
                    gridHelper.enabled = false;
                }
                ClearErrorPointerLine();
                return;
            }

            // May commit synchronously or only start a query; in the second case
            // hasResolvedPlacement still holds the previous result, so the ghost keeps drawing
            // there until the callback arrives.
            RequestNextPlaceable();

            if (World.buildPartIcons != null)
            {
                World.buildPartIcons.DisplayConstructionRequirements(currentBuildPart);
            }

            // _isHoveringNonGhostObject was just refreshed by RequestNextPlaceable, so this
            // reflects this frame's raycast.
            if (_isHoveringNonGhostObject ||
                currentBuildPart == null ||
                !currentBuildPart.HasMesh ||
                ghostPreviewMaterial == null ||
                ghostBehindMaterial == null ||
                ghostStencilMaterial == null)
            {
                if (gridHelper != null)
                {
                    gridHelper.enabled = false;
                }
                ClearErrorPointerLine();
                return;
            }

            if (!hasResolvedPlacement)
            {
                if (gridHelper != null)
                {
                    gridHelper.enabled = false;
                }
                ClearErrorPointerLine();
                return;
            }

            // Eases the rotation over ghostRotationDuration; for example, 0.04 s after a rotate
            // the fraction is 0.5 and the ghost sits halfway between the old and new angles.
            _ghostRotElapsed += Time.deltaTime;
            float rotT = Mathf.Clamp01(_ghostRotElapsed / ghostRotationDuration);

            Quaternion ghostRot = Quaternion.Slerp(_ghostRotFrom, _ghostRotTo, rotT);
            // Position comes straight from the committed matrix while rotation comes from the
            // animation, so position snaps to cells and only rotation eases.
            Matrix4x4 ghostMatrix = Matrix4x4.TRS(lastSpawnMatrix.GetPosition(), ghostRot, Vector3.one);

            // Each mesh is drawn three times, once per ghost material, for all cameras, submesh 0,
            // with no shadow casting.
            for (int i = 0; i < currentBuildPart.MeshMaterialCount; i++)
            {
                var mesh = currentBuildPart.GetMesh(i);
                if (mesh == null)
                    continue;

                Graphics.DrawMesh(mesh, ghostMatrix, ghostStencilMaterial, 0, null, 0, null, ShadowCastingMode.Off, true);
                Graphics.DrawMesh(mesh, ghostMatrix, ghostBehindMaterial, 0, null, 0, null, ShadowCastingMode.Off, true);
                Graphics.DrawMesh(mesh, ghostMatrix, ghostPreviewMaterial, 0, null, 0, null, ShadowCastingMode.Off, true);
            }

            var gridPos = ghostMatrix.GetPosition();
            if (gridHelper != null)
            {
                // The grid follows the ghost in X and Z but stays at height 0.
                gridHelper.transform.position = new Vector3(gridPos.x, 0f, gridPos.z);
                gridHelper.enabled = true;
            }

            ghostPreviewMaterial.color = !lastPlaceableValid
                ? invalidBuildColor
                : lastPlaceableTooFar ? tooFarBuildColor
                : validBuildColor;
        }

        /// <summary>
        /// Rejects a placement when any collision shape, moved by the spawn matrix, is reported by
        /// BoxEncapsulates at the overlapVolumePercent threshold. It also rejects one whose
        /// combined bounds are not above the heightfield surface with a 0.5 margin. The heightfield
        /// test runs only if the block test passed.
        /// </summary>
        private bool CanPlaceAt(Matrix4x4 matrix)
        {
            bool isLocationValid = true;

            if (World.blockManager != null && currentBuildPart.collisionShapes != null)
            {
                foreach (var c in currentBuildPart.collisionShapes)
                {
                    // Composing the spawn matrix with the shape's matrix gives the shape's world
                    // position, rotation and scale.
                    var local = matrix * c;
                    if (World.blockManager.BoxEncapsulates(local.GetPosition(), local.rotation, local.lossyScale, overlapVolumePercent))
                    {
                        isLocationValid = false;
                        break;
                    }
                }
            }

            if (isLocationValid && World.heightfield != null && !World.heightfield.IsAboveSurface(currentBuildPart.GetCombinedMeshBounds(), matrix, 0.5f))
            {
                isLocationValid = false;
            }

            return isLocationValid;
        }

        /// <summary>
        /// Starts the new turn from the rotation currently shown, so pressing mid-animation does
        /// not snap. From R_3 the index wraps as (3 + 1) % 4 = 0, and Slerp turns the short 90
        /// degrees back to 0.
        /// </summary>
        public override void OnAltToolKey()
        {
            float currentT = Mathf.Clamp01(_ghostRotElapsed / ghostRotationDuration);
            _ghostRotFrom = Quaternion.Slerp(_ghostRotFrom, _ghostRotTo, currentT);
            rotation = (BuildPart.Rotation)(((int)rotation + 1) % 4);
            _ghostRotTo = Quaternion.Euler(0f, 90f * (int)rotation, 0f);
            _ghostRotElapsed = 0f;
            onRotated?.Invoke();
        }

        /// <summary>
        /// A press while hovering something else or carrying goes to the hand, and a release ends
        /// any hand action it started. Otherwise a press places a ghost at the committed cell only
        /// if it is resolved, valid, within reach and not waiting on a query.
        /// </summary>
        public override void UseToolPrimary(bool started)
        {
            if (started && (_isHoveringNonGhostObject || (PlayerController.hand?.HasCarriedLORRIVEX ?? false)))
            {
                _isHandPrimaryActive = true;
                PlayerController.hand?.UseHandPrimary(true);
                return;
            }

            if (!started)
            {
                if (_isHandPrimaryActive)
                {
                    PlayerController.hand?.UseHandPrimary(false);
                }
                _isHandPrimaryActive = false;
                return;
            }

            if (collisionQueryPending || !hasResolvedPlacement || !lastPlaceableValid || lastPlaceableTooFar || currentBuildPart == null || World.buildPartManager == null || World.ghostBuildPartManager == null)
            {
                return;
            }

            int buildPartIndex = World.buildPartManager.GetTemplateIndex(currentBuildPart);
            if (buildPartIndex < 0)
            {
                Debug.LogError($"[BuildTool] BuildPart '{currentBuildPart.name}' is not registered with the BuildPartManager.");
                return;
            }

            if (!World.ghostBuildPartManager.CreateGhostBuildPart(buildPartIndex, lastPlaceableCell, this.rotation))
            {
                return;
            }

            // The LateUpdate early exit then hides the preview until OnLookPerformed sees any
            // movement.
            _previewHiddenUntilLook = true;
            World.soundManager.PlayAudioGroupAt(Camera.main.transform.position, ghostPartPlacedAudioGroup, true);
        }

        /// <summary>
        /// Any nonzero look delta, however small, brings the preview back.
        /// </summary>
        private void OnLookPerformed(Vector2 delta)
        {
            if (delta.sqrMagnitude > 0f)
            {
                _previewHiddenUntilLook = false;
            }
        }

        /// <summary>
        /// On press, repeats are ignored. Carrying sends the press to the hand and never starts the
        /// hold timer, while hovering sends it to the hand and also starts the timer. On release,
        /// the timer stops, and then one of three things happens in order: a release that opened
        /// the picker is consumed, an active hand action is ended, or the ghost part hit by the
        /// camera ray within ReachDistance is removed.
        /// </summary>
        public override void UseToolSecondary(bool started)
        {
            if (started)
            {
                if (_secondaryPressed)
                {
                    return;
                }
                _secondaryPressed = true;
                _buildPartPickerOpened = false;
                if (PlayerController.hand?.HasCarriedLORRIVEX ?? false)
                {
                    _isHandSecondaryActive = true;
                    PlayerController.hand.UseHandSecondary(true);
                    // Returning here skips the hold timer, so the picker cannot open while
                    // carrying.
                    return;
                }
                else if (_isHoveringNonGhostObject)
                {
                    _isHandSecondaryActive = true;
                    PlayerController.hand?.UseHandSecondary(true);
                }
                _secondaryHoldRoutine = StartCoroutine(OpenBuildPartPickerAfterHold());
                return;
            }

            _secondaryPressed = false;
            if (_secondaryHoldRoutine != null)
            {
                StopCoroutine(_secondaryHoldRoutine);
                _secondaryHoldRoutine = null;
            }

            if (_buildPartPickerOpened)
            {
                _buildPartPickerOpened = false;
                return;
            }

            if (_isHandSecondaryActive)
            {
                PlayerController.hand?.UseHandSecondary(false);
                _isHandSecondaryActive = false;
                return;
            }

            if (camera == null || World.ghostBuildPartManager == null)
            {
                return;
            }

            if (World.ghostBuildPartManager.GetGhostBuildPart(
                    camera.transform.position,
                    camera.transform.forward,
                    ReachDistance,
                    out var ghostBuildPart))
            {
                // Reached only on a short press with no hand action, for example a press and
                // release within 0.2 s while aiming at a ghost.
                World.ghostBuildPartManager.RemoveGhostBuildPart(ghostBuildPart);
                World.soundManager.PlayAudioGroupAt(Camera.main.transform.position, ghostPartRemovedAudioGroup, true);
            }
        }

        /// <summary>
        /// Waits in real time, so the hold length ignores the time scale. The handle is cleared
        /// first so later release or disable code does not stop a finished routine.
        /// </summary>
        private IEnumerator OpenBuildPartPickerAfterHold()
        {
            yield return new WaitForSecondsRealtime(buildPartPickerHoldDuration);
            _secondaryHoldRoutine = null;

            if (!_secondaryPressed || buildPartUI == null)
            {
                yield break;
            }

            if (_isHandSecondaryActive)
            {
                PlayerController.hand?.UseHandSecondary(false);
                _isHandSecondaryActive = false;
            }

            // This flag makes the matching release do nothing further.
            _buildPartPickerOpened = true;
            buildPartUI.PickBuildPartFor(SelectBuildPart);
        }

        /// <summary>
        /// Finds the picked part by reference in the template list; a part that is not in the list
        /// leaves the selection unchanged.
        /// </summary>
        private void SelectBuildPart(BuildPart selectedBuildPart)
        {
            if (selectedBuildPart == null || buildParts == null)
            {
                return;
            }

            for (int i = 0; i < buildParts.Count; i++)
            {
                if (buildParts[i] == selectedBuildPart)
                {
                    _currentBuildPartIndex = i;
                    return;
                }
            }
        }

        /// <summary>
        /// Raycasts from the screen, routes hits on other objects to the hand, offsets and snaps
        /// the hit into a cell, and then either reuses, resolves synchronously, or queries the
        /// heightfield for that cell.
        /// </summary>
        private void RequestNextPlaceable()
        {
            // Cleared on every call so the hover flag only reflects this frame's hit.
            _isHoveringNonGhostObject = false;

            if (currentBuildPart == null)
            {
                ClearResolvedPlacement();
                return;
            }

            if (camera == null)
            {
                ClearResolvedPlacement();
                return;
            }

            Vector3 rayOrigin;
            Vector3 rayDirection;

            // With a locked cursor or no mouse the aim is the viewport center; otherwise it
            // follows the mouse pointer.
            if (Cursor.lockState == CursorLockMode.Locked || Mouse.current == null)
            {
                var ray = camera.ViewportPointToRay(new Vector3(0.5f, 0.5f, 0));
                rayOrigin = ray.origin;
                rayDirection = ray.direction;
            }
            else
            {
                var mousePos = Mouse.current.position.ReadValue();
                var ray = camera.ScreenPointToRay(new Vector3(mousePos.x, mousePos.y, 0));
                rayOrigin = ray.origin;
                rayDirection = ray.direction;
            }

            // The mask includes ghost build parts and stations, so those can be hit and then told
            // apart below.
            if (!World.Raycast(rayOrigin, rayDirection, Mathf.Max(0f, buildShowDistance), out var hitInfo, CPUCollisionMask.DEFAULT | CPUCollisionMask.GHOST_BUILD_PART | CPUCollisionMask.LORRIVEX_STATION))
            {
                ClearResolvedPlacement();
                return;
            }

            bool targetsPlacedBuildPart = World.buildPartManager != null &&
                                         World.buildPartManager.TryGetBuildPart(
                                             hitInfo,
                                             out _,
                                             out _,
                                             out _);

            // A hit is treated as another object when it has interactivity data, or when it has a
            // collision type that is neither a ghost build part nor a placed build part. Hits with
            // no collision type fall through to placement.
            if (hitInfo.interactivityData != null ||
                (hitInfo.cpuCollisionType.HasValue &&
                 hitInfo.cpuCollisionType.Value != CPUCollisionType.GHOST_BUILD_PART &&
                 !targetsPlacedBuildPart))
            {
                _isHoveringNonGhostObject = true;
                ClearResolvedPlacement();
                return;
            }

            var clampedHit = new Vector3Int();
            // The half-extent offset applies only to hits on a block, rigid or box.
            if (hitInfo.blockId != null || hitInfo.rigidId != null || hitInfo.boxId != null)
            {
                if (currentBuildPart && currentBuildPart.HasMesh)
                {
                    Bounds dims = currentBuildPart.GetCombinedMeshBounds();
                    Vector3 extents = dims.extents;

                    // These are the weights of the part's X and Z extents after rotation. At index
                    // 1, AX is about 0 and AZ is 1, so the half-width becomes extents.z and the
                    // half-depth becomes extents.x. At index 2 they swap back.
                    float AX = Mathf.Abs(Mathf.Cos(90f * ((int)rotation) * Mathf.Deg2Rad));
                    float AZ = Mathf.Abs(Mathf.Sin(90f * ((int)rotation) * Mathf.Deg2Rad));

                    float rotatedHalfWidth = extents.x * AX + extents.z * AZ;
                    float rotatedHalfDepth = extents.x * AZ + extents.z * AX;
                    float rotatedHalfHeight = extents.y;

                    float absX = Mathf.Abs(hitInfo.normal.x);
                    float absY = Mathf.Abs(hitInfo.normal.y);
                    float absZ = Mathf.Abs(hitInfo.normal.z);
                    // Picks the half-extent along the dominant axis of the hit normal, with ties
                    // going to Y and then X. For example, a normal of (0,1,0) with extents.y of
                    // 0.5 moves the point up 0.5 when Y offsets are allowed.
                    float relevantHalf =
                        absY >= absX && absY >= absZ ? rotatedHalfHeight :
                        absX >= absZ ? rotatedHalfWidth : rotatedHalfDepth;

                    if (currentBuildPart.allowYOffsetPlacement)
                    {
                        hitInfo.point.y += hitInfo.normal.y * relevantHalf;
                    }

                    if (currentBuildPart.allowXZOffsetPlacement)
                    {
                        hitInfo.point.x += hitInfo.normal.x * relevantHalf;
                        hitInfo.point.z += hitInfo.normal.z * relevantHalf;
                    }
                }
            }

            // The small push along the normal keeps the rounding below on the side the normal
            // faces.
            Vector3 spawnPoint = hitInfo.point + hitInfo.normal * 0.005f;
            var buildPartRotation = Quaternion.Euler(0, 90f * ((int)rotation), 0);
            // Moves half a cell against the sign of the rotated mesh center on X and Z; a center x
            // of 0.4 subtracts 0.5, and Mathf.Sign treats 0 as positive.
            if (currentBuildPart.oddCellOccupation)
            {
                var center = currentBuildPart.GetCombinedMeshBounds().center;
                var rotatedCenter = buildPartRotation * center;
                spawnPoint.x -= Mathf.Sign(rotatedCenter.x) * 0.5f;
                spawnPoint.z -= Mathf.Sign(rotatedCenter.z) * 0.5f;
            }

            // Rounds to the nearest cell; Mathf.RoundToInt sends exact halves to the even integer,
            // so 2.5 becomes 2 and 3.5 becomes 4.
            clampedHit = new Vector3Int(
                Mathf.RoundToInt(spawnPoint.x),
                Mathf.RoundToInt(spawnPoint.y),
                Mathf.RoundToInt(spawnPoint.z));

            var matrix = Matrix4x4.TRS(clampedHit, buildPartRotation, Vector3.one);

            // While a query is in flight the newly computed cell is dropped, and the ghost stays
            // at the last committed one.
            if (collisionQueryPending)
            {
                return;
            }

            // Same part, rotation and cell as the last started query, already resolved, so only
            // the reach check is refreshed. The pending fields are written only when a query
            // starts, so this shortcut applies to cells resolved that way.
            if (hasResolvedPlacement &&
                pendingBuildPartIndex == _currentBuildPartIndex &&
                pendingRotation == rotation &&
                pendingPlaceableCell == clampedHit)
            {
                lastPlaceableTooFar = Vector3.Distance(camera.transform.position, lastSpawnMatrix.GetPosition()) > ReachDistance;
                return;
            }

            // With no heightfield, validity is decided at once by CanPlaceAt alone.
            if (World.heightfield == null)
            {
                CommitResolvedPlacement(matrix, clampedHit, CanPlaceAt(matrix));
                return;
            }

            BuildFootprintQueryCells(matrix, currentBuildPart.GetCombinedMeshBounds(), collisionQueryCells);

            // An empty footprint, such as bounds with zero width in X or Z, has nothing to query,
            // so the placement resolves synchronously.
            if (collisionQueryCells.Count == 0)
            {
                CommitResolvedPlacement(matrix, clampedHit, CanPlaceAt(matrix));
                return;
            }

            // Snapshots the request and gives it a new sequence number before the call, so the
            // callback can commit exactly these values.
            collisionQueryPending = true;
            pendingCollisionQuerySequence = ++collisionQuerySequence;
            pendingSpawnMatrix = matrix;
            pendingPlaceableCell = clampedHit;
            pendingBuildPartIndex = _currentBuildPartIndex;
            pendingRotation = rotation;
            World.heightfield.GetHeightfieldMeshCollisionInstances(
                collisionQueryCells,
                collisionMeshes,
                OnBuildCollisionInstancesReady);
        }

        /// <summary>
        /// Clears the pending flag even for a dropped result so the next request can start. Any
        /// returned instance marks the placement invalid and draws the error line; otherwise
        /// CanPlaceAt decides.
        /// </summary>
        private void OnBuildCollisionInstancesReady(Heightfield.HeightfieldMeshCollisionInstanceGPU[] instances)
        {
            int queuedSequence = pendingCollisionQuerySequence;
            collisionQueryPending = false;

            // A callback that arrives after disable or during shutdown must not touch placement or
            // line state.
            if (!isActiveAndEnabled || World.isShuttingDown)
            {
                return;
            }

            // ClearResolvedPlacement raises the counter, so a result that arrives after a clear no
            // longer matches and is discarded.
            if (queuedSequence != collisionQuerySequence)
            {
                return;
            }

            if (instances != null && instances.Length > 0)
            {
                CommitResolvedPlacement(pendingSpawnMatrix, pendingPlaceableCell, false);
                DrawErrorPointerLine(
                    instances,
                    pendingSpawnMatrix,
                    currentBuildPart != null ? currentBuildPart.GetCombinedMeshBounds() : default);
                return;
            }

            ClearErrorPointerLine();
            bool isValid = CanPlaceAt(pendingSpawnMatrix);
            CommitResolvedPlacement(pendingSpawnMatrix, pendingPlaceableCell, isValid);
        }

        /// <summary>
        /// Besides dropping the committed placement, it releases the pending flag and invalidates
        /// the outstanding callback through the sequence counter.
        /// </summary>
        private void ClearResolvedPlacement()
        {
            hasResolvedPlacement = false;
            collisionQueryPending = false;
            collisionQuerySequence++;
        }

        /// <summary>
        /// Records the placement and sets the reach check from the current camera distance, which
        /// RequestNextPlaceable refreshes for unchanged cells.
        /// </summary>
        private void CommitResolvedPlacement(Matrix4x4 spawnMatrix, Vector3Int placeableCell, bool isValid)
        {
            lastSpawnMatrix = spawnMatrix;
            lastPlaceableCell = placeableCell;
            lastPlaceableValid = isValid;
            lastPlaceableTooFar = Vector3.Distance(camera.transform.position, spawnMatrix.GetPosition()) > ReachDistance;
            hasResolvedPlacement = true;
        }

        /// <summary>
        /// Transforms the four bottom corners of the bounds to world space, takes their X and Z
        /// range, and lists each integer cell that range covers, packed with y = 0. The 0.0001
        /// inset stops edges lying on integers from adding a neighbor cell. For example, X from 2.0
        /// to 4.0 gives xMin 2 and xMax ceil(3.9999) - 1 = 3, so cells 2 and 3.
        /// </summary>
        private static void BuildFootprintQueryCells(Matrix4x4 matrix, Bounds bounds, List<uint> result)
        {
            result.Clear();

            Vector3 min = bounds.min;
            Vector3 max = bounds.max;
            Vector3[] localCorners =
            {
                new Vector3(min.x, min.y, min.z),
                new Vector3(min.x, min.y, max.z),
                new Vector3(max.x, min.y, min.z),
                new Vector3(max.x, min.y, max.z)
            };

            float minX = float.MaxValue;
            float maxX = float.MinValue;
            float minZ = float.MaxValue;
            float maxZ = float.MinValue;

            for (int i = 0; i < localCorners.Length; i++)
            {
                Vector3 worldCorner = matrix.MultiplyPoint3x4(localCorners[i]);
                minX = Mathf.Min(minX, worldCorner.x);
                maxX = Mathf.Max(maxX, worldCorner.x);
                minZ = Mathf.Min(minZ, worldCorner.z);
                maxZ = Mathf.Max(maxZ, worldCorner.z);
            }

            int xMin = Mathf.FloorToInt(minX + 0.0001f);
            int xMax = Mathf.CeilToInt(maxX - 0.0001f) - 1;
            int zMin = Mathf.FloorToInt(minZ + 0.0001f);
            int zMax = Mathf.CeilToInt(maxZ - 0.0001f) - 1;

            for (int x = xMin; x <= xMax; x++)
            {
                for (int z = zMin; z <= zMax; z++)
                {
                    result.Add(Cell.Pack(new Vector3Int(x, 0, z)));
                }
            }
        }

        /// <summary>
        /// Points from the colliding instance nearest the placement's bottom center, measured by
        /// squared distance, with ties kept at the first. The line starts one unit above that
        /// instance's root. Without a line renderer it only clears.
        /// </summary>
        private void DrawErrorPointerLine(
            Heightfield.HeightfieldMeshCollisionInstanceGPU[] instances,
            Matrix4x4 spawnMatrix,
            Bounds bounds)
        {
            if (instances == null || instances.Length == 0 || errorPointerLines == null)
            {
                ClearErrorPointerLine();
                return;
            }

            Vector3 placementCenter = GetPlacementCenter(spawnMatrix, bounds);
            int nearestIndex = 0;
            float nearestDistanceSq = float.MaxValue;

            for (int i = 0; i < instances.Length; i++)
            {
                float distanceSq = (instances[i].rootPos - placementCenter).sqrMagnitude;
                if (distanceSq < nearestDistanceSq)
                {
                    nearestDistanceSq = distanceSq;
                    nearestIndex = i;
                }
            }

            errorPointerLines.positionCount = 2;
            errorPointerLines.enabled = true;
            errorPointerLines.SetPosition(0, instances[nearestIndex].rootPos + Vector3.up);
            errorPointerLines.SetPosition(1, placementCenter);
        }

        /// <summary>
        /// Uses the middle of the bounds in X and Z at their lowest Y; bounds from (-1,0,-0.5) to
        /// (1,2,0.5) give the local point (0,0,0) before the matrix moves it.
        /// </summary>
        private static Vector3 GetPlacementCenter(Matrix4x4 spawnMatrix, Bounds bounds)
        {
            Vector3 localAnchor = new Vector3(
                (bounds.min.x + bounds.max.x) * 0.5f,
                bounds.min.y,
                (bounds.min.z + bounds.max.z) * 0.5f);
            return spawnMatrix.MultiplyPoint3x4(localAnchor);
        }

        /// <summary>
        /// Removing the positions and disabling the renderer hides the line until the next
        /// collision result draws it again.
        /// </summary>
        private void ClearErrorPointerLine()
        {
            if (errorPointerLines == null)
            {
                return;
            }

            errorPointerLines.positionCount = 0;
            errorPointerLines.enabled = false;
        }
    }
}
