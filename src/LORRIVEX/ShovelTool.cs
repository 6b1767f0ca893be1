/*
 * Lets the player dig terrain up into a carried dirt count or dump it back, one heightfield corner
 * per click or as a stepped pyramid on a held secondary press. Each frame, LateUpdate finds the
 * aimed terrain cell and its nearest corner, places the grid preview there and colours it. The
 * colour comes from a cached tree-collision query for that cell and from the dirt count. A click
 * or hold records its target in the pending fields and starts an asynchronous collision-instance
 * query on the heightfield. The edit runs only in the query's callback, where tree-covered corners
 * are skipped, heights are written, effects pixels are marked and the dirt count, crosshair and
 * audio are updated. The operationPending and previewCollisionQueryPending flags let only one
 * query be outstanding at a time, because they share the queryCells list.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

namespace LORRIVEX
{
    /// <summary>
    /// Makes Unity run this component's callbacks before scripts left at the default execution
    /// order of 0.
    /// </summary>
    [DefaultExecutionOrder(-100)]
    public class ShovelTool : Tool
    {
        /// <summary>
        /// Corner offsets from a cell's minimum corner, listed SW, SE, NE, NW. The index order is
        /// the corner index returned by GetClosestCornerIndex and used to index the action scratch
        /// arrays.
        /// </summary>
        private static readonly Vector2Int[] cornerOffsets = new Vector2Int[]
        {
            new Vector2Int(0, 0), // SW
            new Vector2Int(1, 0), // SE
            new Vector2Int(1, 1), // NE
            new Vector2Int(0, 1)  // NW
        };

        /// <summary>
        /// Greatest distance from the aim ray or the hand's last hit at which terrain can be
        /// targeted.
        /// </summary>
        [Header("Shovel")]
        [SerializeField] private float maxShovelRadius = 2f;
        /// <summary>
        /// Templates indexed by each collision instance's templateIndex. Instances whose index
        /// falls outside this array never block a corner.
        /// </summary>
        [SerializeField] private HeightfieldMesh[] collisionMeshes = System.Array.Empty<HeightfieldMesh>();

        [Header("References")]
        [SerializeField] private Camera camera;
        [SerializeField] private GridHelper gridHelper;

        [Header("Audio")]
        [SerializeField] private AudioGroup digStartAudioGroup;
        [SerializeField] private AudioGroup digDumpAudioGroup;

        // Preview colors
        [Header("Preview Colors")]
        [SerializeField] private Color blockedColor = new Color(1f, 0f, 0f, 0.7f);
        [SerializeField] private Color digFullColor = new Color(1f, 0.8f, 0f, 0.7f);
        [SerializeField] private Color dumpEmptyColor = new Color(0f, 0.5f, 1f, 0.7f);
        [SerializeField] private Color defaultColor = new Color(0f, 1f, 0f, 0.7f);

        /// <summary>
        /// Dirt carried. Digging adds one per changed corner and dumping removes what was placed,
        /// kept within 0..maxDirt.
        /// </summary>
        [SerializeField] private int dirtCounter = 0;
        [SerializeField] private int maxDirt = 10;
        /// <summary>
        /// Shared cell list for both action and preview queries. A single-cell query fills it with
        /// 9 cells and a pyramid query with more.
        /// </summary>
        private readonly List<uint> queryCells = new List<uint>( 16 );
        /// <summary>
        /// Scratch buffers indexed like cornerOffsets and reused by every single-corner action to
        /// avoid allocations.
        /// </summary>
        private readonly byte[] actionCurrentHeights = new byte[cornerOffsets.Length];
        private readonly int[] actionCornerStates = new int[cornerOffsets.Length];

        [Header( "Crosshair Animation" )]
        [SerializeField] private float digAnimEndRot = -30f;
        [SerializeField] private float digAnimDuration = 0.2f;
        [SerializeField] private float digAnimStartRot = 0f;
        [SerializeField] private float dumpAnimEndRot = -30f;
        [SerializeField] private float dumpAnimDuration = 0.2f;
        [SerializeField] private float dumpAnimStartRot = 0f;

        /// <summary>
        /// True from queuing a dig/dump query until its callback runs. While it is set, no new
        /// action or preview query is started.
        /// </summary>
        private bool operationPending = false;
        /// <summary>
        /// Target captured when the action was queued and read back in OnCollisionInstancesReady.
        /// </summary>
        private int pendingCellX, pendingCellZ, pendingClosestCornerIndex;
        private Vector3 pendingActionPos;
        private int pendingDelta;
        private bool pendingDumpAll;
        private int pendingDumpCenterX, pendingDumpCenterZ, pendingDumpBaseWidth;
        /// <summary>
        /// Cell whose tree instances are cached in latestPreviewInstances. int.MinValue means
        /// nothing is cached, so the next preview always queries.
        /// </summary>
        private int latestPreviewCellX = int.MinValue;
        private int latestPreviewCellZ = int.MinValue;
        private Heightfield.HeightfieldMeshCollisionInstanceGPU[] latestPreviewInstances = System.Array.Empty<Heightfield.HeightfieldMeshCollisionInstanceGPU>();
        private bool previewCollisionQueryPending = false;
        /// <summary>
        /// Cell the in-flight preview query was made for. It is copied into latestPreviewCell only
        /// when the result arrives.
        /// </summary>
        private int previewCollisionQueryCellX, previewCollisionQueryCellZ;
        private Coroutine crosshairAnimationCoroutine;
        private Coroutine secondaryHoldCoroutine;
        private bool shovelCrosshairVisible = false;
        private bool handPrimaryActive = false;
        private bool handSecondaryActive = false;
        /// <summary>
        /// Tracks a secondary press on terrain. secondaryLongPressTriggered is set once the hold
        /// dump has fired, so that the release does not also dump a single unit.
        /// </summary>
        private bool secondaryPressed = false;
        private bool secondaryLongPressTriggered = false;

        /// <summary>
        /// Per-corner outcome of a single action. It is stored as int in actionCornerStates.
        /// </summary>
        private enum CornerModificationState
        {
            Stay,
            Dig,
            Dump,
            BlockedByTree
        }

        public override ToolEnum toolEnum => ToolEnum.SHOVEL;

        /// <summary>
        /// Seconds, in real time, that secondary must be held before the whole load is dumped as a
        /// pyramid instead of one unit.
        /// </summary>
        private const float dumpAllHoldDuration = 0.25f;

        /// <summary>
        /// Raised with the new dirt count, only when a dig or dump actually changed it.
        /// </summary>
        public event System.Action<int> onDirtCountChange;

        void Awake()
        {
            // Sanitises inspector values so that 0 <= dirtCounter <= maxDirt holds from the start.
            maxDirt = Mathf.Max( 0, maxDirt );
            dirtCounter = Mathf.Clamp( dirtCounter, 0, maxDirt );
        }

        /// <summary>
        /// Shows the grid with height lines and refreshes the dirt count text whenever the shovel
        /// becomes the active component.
        /// </summary>
        void OnEnable()
        {
            if( gridHelper != null )
            {
                gridHelper.SetVisible( true );
                gridHelper.SetEnableHeightLines( true );
            }

            UpdateShovelCrosshairText();
        }

        /// <summary>
        /// Stops both coroutines and clears every pending flag. A query callback that arrives while
        /// disabled is then ignored, and re-enabling starts with no lock and an empty preview
        /// cache.
        /// </summary>
        void OnDisable()
        {
            if( gridHelper != null )
            {
                // Hide in overlay, but keep GameObject active so rendering continues
                gridHelper.SetVisible( false );
            }

            if( crosshairAnimationCoroutine != null )
            {
                StopCoroutine( crosshairAnimationCoroutine );
                crosshairAnimationCoroutine = null;
            }

            if( secondaryHoldCoroutine != null )
            {
                StopCoroutine( secondaryHoldCoroutine );
                secondaryHoldCoroutine = null;
            }

            secondaryPressed = false;
            secondaryLongPressTriggered = false;
            handPrimaryActive = false;
            handSecondaryActive = false;

            // Clearing these releases the lock, even if a query callback never comes back while
            // the tool is disabled.
            operationPending = false;
            pendingDumpAll = false;
            previewCollisionQueryPending = false;
            latestPreviewInstances = System.Array.Empty<Heightfield.HeightfieldMeshCollisionInstanceGPU>();
            latestPreviewCellX = int.MinValue;
            latestPreviewCellZ = int.MinValue;

            HideShovelCrosshair();
            World.crosshair?.SetCrosshairText( string.Empty );
        }

        /// <summary>
        /// Runs after Update so the preview follows the aim for this frame. Without a valid terrain
        /// target the grid and shovel crosshair are hidden.
        /// </summary>
        void LateUpdate()
        {
            if( !TryGetTargetTerrainCell( out int cellX, out int cellZ, out Vector3 actionPos ) )
            {
                ApplyNeutralGridPreview( false );
                HideShovelCrosshair();
                return;
            }

            // The crosshair is shown even when gridHelper is missing. Only the grid preview needs
            // gridHelper.
            ShowShovelCrosshair();

            if( gridHelper == null )
            {
                return;
            }

            Heightfield heightfield = World.heightfield;
            if( heightfield == null )
            {
                ApplyNeutralGridPreview( false );
                return;
            }

            // The grid is placed at the cell origin at height 0. The highlighted corner gets its
            // real world height from the heightfield.
            int closestCornerIndex = GetClosestCornerIndex( cellX, cellZ, actionPos );
            gridHelper.transform.position = new Vector3( cellX, 0f, cellZ );
            gridHelper.SetVisible( true );
            gridHelper.SetTargetCornerPos( GetCornerWorldPosition( heightfield, cellX, cellZ, closestCornerIndex ) );
            // May also start a preview collision query. Until that result arrives for this cell,
            // the colour ignores trees.
            GenerateCornerModificationState( heightfield, cellX, cellZ, closestCornerIndex, out Color color );
            gridHelper.SetCornerColor( color );
        }

        /// <summary>
        /// Clears the corner highlight and sets the grid's visibility. Callers in this file pass
        /// false.
        /// </summary>
        private void ApplyNeutralGridPreview( bool visible )
        {
            if( gridHelper == null )
            {
                return;
            }

            gridHelper.SetCornerColor( Color.clear );
            gridHelper.SetTargetCornerPos( Vector3.zero );
            gridHelper.SetVisible( visible );
        }

        /// <summary>
        /// A press on terrain digs one unit. A press elsewhere goes to the hand service instead,
        /// and handPrimaryActive remembers this so the release is routed there too.
        /// </summary>
        public override void UseToolPrimary( bool started )
        {
            HandService handService = PlayerController.hand;

            // The release only reaches the hand if the press did. A shovel press has nothing to
            // undo.
            if( !started )
            {
                if( handPrimaryActive && handService != null )
                {
                    handService.UseHandPrimary( false );
                }

                handPrimaryActive = false;
                return;
            }

            if( !TryGetTargetTerrainCell( out int cellX, out int cellZ, out Vector3 actionPos ) )
            {
                handPrimaryActive = handService != null;
                handService?.UseHandPrimary( true );
                return;
            }

            // Ignored while any query is in flight, so the shared pending fields and queryCells
            // are not overwritten.
            if( operationPending || previewCollisionQueryPending )
            {
                return;
            }

            if( dirtCounter >= maxDirt )
            {
                return;
            }

            // delta -1 means dig: the corner is lowered by one raw step and dirt rises by one.
            TryQueueShovelAction( -1 );
        }

        /// <summary>
        /// A press on terrain starts the hold timer. A release before dumpAllHoldDuration dumps one
        /// unit (delta +1), while a completed hold has already dumped everything. A press off
        /// terrain is forwarded to the hand.
        /// </summary>
        public override void UseToolSecondary( bool started )
        {
            if( started )
            {
                HandService handService = PlayerController.hand;

                if( !TryGetTargetTerrainCell( out int cellX, out int cellZ, out Vector3 actionPos ) )
                {
                    handSecondaryActive = handService != null;
                    handService?.UseHandSecondary( true );
                    return;
                }

                // A repeated press without a release does not start a second hold timer.
                if( secondaryPressed )
                {
                    return;
                }

                secondaryPressed = true;
                secondaryLongPressTriggered = false;
                secondaryHoldCoroutine = StartCoroutine( DumpAllAfterSecondaryHold() );
                return;
            }

            // A press forwarded to the hand is released on the hand and never dumps.
            if( handSecondaryActive )
            {
                PlayerController.hand?.UseHandSecondary( false );
                handSecondaryActive = false;
                return;
            }

            if( secondaryHoldCoroutine != null )
            {
                StopCoroutine( secondaryHoldCoroutine );
                secondaryHoldCoroutine = null;
            }

            // The flag is read before it is reset, so a release after a completed hold returns
            // here without a single dump.
            bool longPressTriggered = secondaryLongPressTriggered;
            secondaryPressed = false;
            secondaryLongPressTriggered = false;

            if( longPressTriggered || operationPending || previewCollisionQueryPending )
            {
                return;
            }

            TryQueueShovelAction( 1 );
        }

        /// <summary>
        /// Checks capacity for the direction, captures the target into the pending fields and
        /// starts the asynchronous collision query. Nothing is changed until
        /// OnCollisionInstancesReady runs.
        /// </summary>
        private void TryQueueShovelAction( int delta )
        {
            // Digging needs room below maxDirt. Dumping needs at least one unit carried.
            if( delta < 0 )
            {
                if( dirtCounter >= maxDirt )
                {
                    return;
                }
            }
            else
            {
                if( dirtCounter <= 0 )
                {
                    return;
                }
            }

            if( !TryGetTargetTerrainCell( out int cellX, out int cellZ, out Vector3 actionPos ) )
            {
                return;
            }

            Heightfield heightfield = World.heightfield;
            if( heightfield == null )
            {
                return;
            }

            // These are read later by the callback, after the aim may have moved, so the edit
            // lands where the click happened.
            pendingCellX = cellX;
            pendingCellZ = cellZ;
            pendingClosestCornerIndex = GetClosestCornerIndex( cellX, cellZ, actionPos );
            pendingActionPos = actionPos;
            pendingDelta = delta;
            pendingDumpAll = false;
            operationPending = true;

            // The query covers the 3x3 block of cells around the target. The four cells touching
            // the chosen corner lie inside it.
            queryCells.Clear();
            BuildQueryCells( cellX, cellZ, queryCells );
            heightfield.GetHeightfieldMeshCollisionInstances( queryCells, collisionMeshes, OnCollisionInstancesReady );
        }

        /// <summary>
        /// Waits in unscaled time, then waits out any in-flight query. It gives up if the button
        /// was released or the component disabled meanwhile, and only then marks the long press and
        /// queues the pyramid.
        /// </summary>
        private IEnumerator DumpAllAfterSecondaryHold()
        {
            yield return new WaitForSecondsRealtime( Mathf.Max( 0f, dumpAllHoldDuration ) );
            // Cleared before the checks so a later release does not try to stop a coroutine that
            // is finishing on its own.
            secondaryHoldCoroutine = null;

            if( !secondaryPressed || !isActiveAndEnabled )
            {
                yield break;
            }

            // Waits frame by frame rather than dropping the hold, since a query started just
            // before the hold ended would make TryQueuePyramidDump return without doing anything.
            while( operationPending || previewCollisionQueryPending )
            {
                if( !secondaryPressed || !isActiveAndEnabled )
                {
                    yield break;
                }

                yield return null;
            }

            if( !secondaryPressed )
            {
                yield break;
            }

            // Set before queuing, so the pending release skips its single dump even if the pyramid
            // could not be queued.
            secondaryLongPressTriggered = true;
            TryQueuePyramidDump();
        }

        /// <summary>
        /// The pyramid is centred on the corner nearest the aim point, not the cell. Its base width
        /// is derived from all the carried dirt.
        /// </summary>
        private void TryQueuePyramidDump()
        {
            if( operationPending || previewCollisionQueryPending || dirtCounter <= 0 )
            {
                return;
            }

            if( !TryGetTargetTerrainCell( out int cellX, out int cellZ, out Vector3 actionPos ) )
            {
                return;
            }

            Heightfield heightfield = World.heightfield;
            if( heightfield == null )
            {
                return;
            }

            int closestCornerIndex = GetClosestCornerIndex( cellX, cellZ, actionPos );
            Vector2Int centerOffset = cornerOffsets[closestCornerIndex];
            pendingDumpCenterX = cellX + centerOffset.x;
            pendingDumpCenterZ = cellZ + centerOffset.y;
            // For example, 10 dirt gives a base width of 3, which is 3x3 = 9 corners.
            pendingDumpBaseWidth = GetPyramidBaseWidth( dirtCounter );
            pendingActionPos = actionPos;
            pendingDumpAll = true;
            operationPending = true;

            // Corners span center±r. Each corner touches cells x-1 and x, so cells from center-r-1
            // to center+r cover every cell sharing a pyramid corner. With r = 1 that is a 4x4
            // block.
            int searchRadius = pendingDumpBaseWidth / 2;
            queryCells.Clear();
            BuildQueryCells( pendingDumpCenterX - searchRadius - 1, pendingDumpCenterX + searchRadius, pendingDumpCenterZ - searchRadius - 1, pendingDumpCenterZ + searchRadius, queryCells );
            heightfield.GetHeightfieldMeshCollisionInstances( queryCells, collisionMeshes, OnCollisionInstancesReady );
        }

        /// <summary>
        /// Largest odd width whose square fits the dirt, at least 3 once there are 3 or more units.
        /// For example, 10 gives floor(sqrt 10) = 3, 16 gives 4 then 3, 25 gives 5, 4 gives 2 then
        /// 1 then 3, and 2 gives 1.
        /// </summary>
        private static int GetPyramidBaseWidth( int dirtAmount )
        {
            // Max(1, …) keeps the square root defined for 0 or negative input, which yields a
            // width of 1.
            int maxOddWidth = Mathf.FloorToInt( Mathf.Sqrt( Mathf.Max( 1, dirtAmount ) ) );
            // Decrementing an even width keeps the pyramid centred on one corner with the same
            // number of corners on each side.
            if( ( maxOddWidth & 1 ) == 0 )
            {
                maxOddWidth--;
            }

            if( dirtAmount <= 2 )
            {
                return Mathf.Max( 1, maxOddWidth );
            }

            return Mathf.Max( 3, maxOddWidth );
        }

        /// <summary>
        /// Fills result with the 3x3 cells centred on the given cell.
        /// </summary>
        private static void BuildQueryCells( int cellX, int cellZ, List<uint> result )
        {
            BuildQueryCells( cellX - 1, cellX + 1, cellZ - 1, cellZ + 1, result );
        }

        /// <summary>
        /// Clears result, then packs every cell in the inclusive rectangle in z-major order at y =
        /// 0.
        /// </summary>
        private static void BuildQueryCells( int minCellX, int maxCellX, int minCellZ, int maxCellZ, List<uint> result )
        {
            result.Clear();

            for( int z = minCellZ; z <= maxCellZ; z++ )
            {
                for( int x = minCellX; x <= maxCellX; x++ )
                {
                    result.Add( Cell.Pack( new Vector3Int( x, 0, z ) ) );
                }
            }
        }

        /// <summary>
        /// Finds the terrain cell under the aim. With a locked cursor or no mouse it uses the
        /// hand's last world hit within maxShovelRadius, otherwise a raycast from the mouse
        /// position through the camera. It returns false with zeroed outputs on any failure.
        /// </summary>
        private bool TryGetTargetTerrainCell( out int cellX, out int cellZ, out Vector3 actionPos )
        {
            cellX = 0;
            cellZ = 0;
            actionPos = Vector3.zero;

            Camera aimCamera = camera;
            if( aimCamera == null )
            {
                return false;
            }

            // With the cursor locked, the mouse position is not where the player aims, so the
            // hand's hit is used instead.
            if( Cursor.lockState == CursorLockMode.Locked || Mouse.current == null )
            {
                HandService handService = PlayerController.hand;
                return handService != null &&
                       handService.TryGetLastWorldHit( maxShovelRadius, out World.HitInfo hit ) &&
                       TryGetTerrainCell( hit, out cellX, out cellZ, out actionPos );
            }
            Vector2 mousePos = Mouse.current.position.ReadValue();
            Ray ray = aimCamera.ScreenPointToRay( new Vector3( mousePos.x, mousePos.y, 0 ) );
            if( !World.Raycast( ray.origin, ray.direction, maxShovelRadius, out World.HitInfo worldHit ) )
            {
                return false;
            }

            return TryGetTerrainCell( worldHit, out cellX, out cellZ, out actionPos );
        }

        /// <summary>
        /// Only hits with no block, rigid, box or interactivity data count as bare terrain. The
        /// cell is the floor of the hit point, so x = -0.3 gives cell -1.
        /// </summary>
        private bool TryGetTerrainCell( World.HitInfo hit, out int cellX, out int cellZ, out Vector3 actionPos )
        {
            cellX = 0;
            cellZ = 0;
            actionPos = Vector3.zero;

            if( hit.blockId != null ||
                hit.rigidId != null ||
                hit.boxId != null ||
                hit.interactivityData != null )
            {
                return false;
            }

            cellX = Mathf.FloorToInt( hit.point.x );
            cellZ = Mathf.FloorToInt( hit.point.z );
            actionPos = hit.point;

            return true;
        }

        /// <summary>
        /// Finishes a queued dig, dump or pyramid with the tree instances found around the target.
        /// The pending flags are cleared first so the tool is never left locked, even when the
        /// result is then discarded.
        /// </summary>
        private void OnCollisionInstancesReady( Heightfield.HeightfieldMeshCollisionInstanceGPU[] instances )
        {
            operationPending = false;
            bool dumpAll = pendingDumpAll;
            pendingDumpAll = false;

            // A result that arrives after disable or during shutdown is dropped without touching
            // the terrain.
            if( !isActiveAndEnabled || World.isShuttingDown )
            {
                return;
            }

            if( dumpAll )
            {
                TryApplyPyramidDump( instances );
                return;
            }

            // Digging plays digStartAudioGroup and a single dump plays digDumpAudioGroup.
            AudioGroup audioGroup = pendingDelta < 0 ? digStartAudioGroup : digDumpAudioGroup;
            TryApplyShovelAction( pendingDelta,
                                  pendingCellX,
                                  pendingCellZ,
                                  pendingClosestCornerIndex,
                                  instances,
                                  audioGroup );
        }

        /// <summary>
        /// A corner is blocked when some colliding template instance, with collisions on and a
        /// positive collisionHeight, has the corner among the four corners
        /// (floor(root)..floor(root)+1 on each axis) of its root cell. A null or empty instance
        /// list blocks nothing.
        /// </summary>
        private bool IsCornerBlockedByTree( Heightfield.HeightfieldMeshCollisionInstanceGPU[] instances, int cornerX, int cornerZ )
        {
            if( instances == null || instances.Length == 0 || collisionMeshes == null )
            {
                return false;
            }

            for( int i = 0; i < instances.Length; i++ )
            {
                Heightfield.HeightfieldMeshCollisionInstanceGPU instance = instances[i];
                int templateIndex = instance.templateIndex;
                if( templateIndex < 0 || templateIndex >= collisionMeshes.Length )
                {
                    continue;
                }

                HeightfieldMesh template = collisionMeshes[templateIndex];
                if( template == null || !template.collisions || template.collisionHeight <= 0f )
                {
                    continue;
                }

                // For example, rootPos (4.7, _, 9.2) blocks corners x 4..5 and z 9..10.
                int meshMinX = Mathf.FloorToInt( instance.rootPos.x );
                int meshMinZ = Mathf.FloorToInt( instance.rootPos.z );
                if( cornerX >= meshMinX && cornerX <= meshMinX + 1 &&
                    cornerZ >= meshMinZ && cornerZ <= meshMinZ + 1 )
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// A cell counts as blocked if any of its four corners is blocked.
        /// </summary>
        private bool IsCellBlockedByTree( Heightfield.HeightfieldMeshCollisionInstanceGPU[] instances, int cellX, int cellZ )
        {
            for( int i = 0; i < cornerOffsets.Length; i++ )
            {
                int cornerX = cellX + cornerOffsets[i].x;
                int cornerZ = cellZ + cornerOffsets[i].y;
                if( IsCornerBlockedByTree( instances, cornerX, cornerZ ) )
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Inclusive corner range -2048..2047 on each axis. Corners outside it are never edited.
        /// </summary>
        private static bool IsValidHeightPoint( int x, int z )
        {
            return x >= -2048 && x <= 2047 && z >= -2048 && z <= 2047;
        }

        /// <summary>
        /// Picks the corner nearest the point by squared distance within the cell, with the point
        /// clamped into the cell first. Ties go to the lower index because the comparisons are
        /// strict.
        /// </summary>
        private static int GetClosestCornerIndex( int cellX, int cellZ, Vector3 point )
        {
            float localX = Mathf.Clamp01( point.x - cellX );
            float localZ = Mathf.Clamp01( point.z - cellZ );

            // For example, a point at (5.8, 3.3) in cell (5, 3) has local (0.8, 0.3), giving SW
            // 0.73, SE 0.13, NE 0.53 and NW 1.13, so SE (index 1) wins.
            float dSW = localX * localX + localZ * localZ;
            float dSE = ( 1f - localX ) * ( 1f - localX ) + localZ * localZ;
            float dNE = ( 1f - localX ) * ( 1f - localX ) + ( 1f - localZ ) * ( 1f - localZ );
            float dNW = localX * localX + ( 1f - localZ ) * ( 1f - localZ );

            int closestCornerIndex = 0;
            float closestDist = dSW;
            if( dSE < closestDist ) { closestCornerIndex = 1; closestDist = dSE; }
            if( dNE < closestDist ) { closestCornerIndex = 2; closestDist = dNE; }
            if( dNW < closestDist ) { closestCornerIndex = 3; }

            return closestCornerIndex;
        }

        /// <summary>
        /// Returns the corner at its scaled terrain height. An invalid index or a missing
        /// heightfield falls back to the cell origin at height 0.
        /// </summary>
        private static Vector3 GetCornerWorldPosition( Heightfield heightfield, int cellX, int cellZ, int cornerIndex )
        {
            if( heightfield == null || cornerIndex < 0 || cornerIndex >= cornerOffsets.Length )
            {
                return new Vector3( cellX, 0, cellZ );
            }

            int cornerX = cellX + cornerOffsets[cornerIndex].x;
            int cornerZ = cellZ + cornerOffsets[cornerIndex].y;
            float cornerHeight = heightfield.GetScaledHeight( cornerX, cornerZ );

            return new Vector3( cornerX, cornerHeight, cornerZ );
        }

        /// <summary>
        /// Chooses the preview colour. Blocked (red) comes first, then full (can't dig), then empty
        /// (can't dump), else default. Trees are checked only once cached instances exist for this
        /// exact cell.
        /// </summary>
        private void GenerateCornerModificationState( Heightfield heightfield, int cellX, int cellZ, int closestCornerIndex, out Color cornerColor )
        {
            cornerColor = defaultColor;

            // A preview query is not started while an action query is pending, because both use
            // queryCells.
            if( !operationPending )
            {
                TryRequestPreviewCollisionInstances( heightfield, cellX, cellZ );
            }

            bool cornerBlocked = false;
            if( closestCornerIndex >= 0 && closestCornerIndex < cornerOffsets.Length )
            {
                Vector2Int cornerOffset = cornerOffsets[closestCornerIndex];
                int cornerX = cellX + cornerOffset.x;
                int cornerZ = cellZ + cornerOffset.y;
                if( IsValidHeightPoint( cornerX, cornerZ ) &&
                    TryGetPreviewInstancesForCell( cellX, cellZ, out Heightfield.HeightfieldMeshCollisionInstanceGPU[] previewInstances ) )
                {
                    cornerBlocked = IsCornerBlockedByTree( previewInstances, cornerX, cornerZ );
                }
            }

            if( cornerBlocked )
            {
                cornerColor = blockedColor;
            }
            else if( dirtCounter >= maxDirt )
            {
                cornerColor = digFullColor;
            }
            else if( dirtCounter <= 0 )
            {
                cornerColor = dumpEmptyColor;
            }
            else
            {
                cornerColor = defaultColor;
            }
        }

        /// <summary>
        /// Starts one preview query at a time, only when collision meshes exist and the aimed cell
        /// differs from the cached one, so standing still on a cell does not re-query every frame.
        /// </summary>
        private void TryRequestPreviewCollisionInstances( Heightfield heightfield, int cellX, int cellZ )
        {
            if( previewCollisionQueryPending )
            {
                return;
            }

            if( collisionMeshes == null || collisionMeshes.Length == 0 )
            {
                return;
            }

            if( latestPreviewCellX == cellX && latestPreviewCellZ == cellZ )
            {
                return;
            }

            previewCollisionQueryPending = true;
            previewCollisionQueryCellX = cellX;
            previewCollisionQueryCellZ = cellZ;

            // Overwrites queryCells. This is allowed here because the caller checked that no
            // action query is pending.
            BuildQueryCells( cellX, cellZ, queryCells );
            heightfield.GetHeightfieldMeshCollisionInstances( queryCells, collisionMeshes, OnPreviewCollisionInstancesReady );
        }

        /// <summary>
        /// Caches the result for the cell it was requested for, which may no longer be the aimed
        /// cell. A null result becomes an empty array, so "no trees" is cached rather than
        /// "unknown".
        /// </summary>
        private void OnPreviewCollisionInstancesReady( Heightfield.HeightfieldMeshCollisionInstanceGPU[] instances )
        {
            previewCollisionQueryPending = false;

            if( !isActiveAndEnabled || World.isShuttingDown )
            {
                return;
            }

            latestPreviewCellX = previewCollisionQueryCellX;
            latestPreviewCellZ = previewCollisionQueryCellZ;
            latestPreviewInstances = instances ?? System.Array.Empty<Heightfield.HeightfieldMeshCollisionInstanceGPU>();
        }

        /// <summary>
        /// Returns the cached instances only when they belong to exactly this cell. Otherwise the
        /// caller treats the corner as unblocked.
        /// </summary>
        private bool TryGetPreviewInstancesForCell( int cellX, int cellZ, out Heightfield.HeightfieldMeshCollisionInstanceGPU[] instances )
        {
            if( latestPreviewCellX == cellX && latestPreviewCellZ == cellZ )
            {
                instances = latestPreviewInstances;
                return true;
            }

            instances = null;
            return false;
        }

        /// <summary>
        /// Sets every entry to Stay, then marks only the closest corner as Dig/Dump, or
        /// BlockedByTree if a tree covers it. At most one corner is ever edited per action.
        /// </summary>
        private void EvaluateCornerModificationStates( Heightfield heightfield, int cellX, int cellZ, int delta, int closestCornerIndex, Heightfield.HeightfieldMeshCollisionInstanceGPU[] instances, byte[] currentHeights, int[] cornerStates )
        {
            int modifyState = delta < 0 ? (int)CornerModificationState.Dig : (int)CornerModificationState.Dump;

            for( int i = 0; i < cornerOffsets.Length; i++ )
            {
                cornerStates[i] = (int)CornerModificationState.Stay;
            }

            // Returns before reading heights, so currentHeights keeps stale values only at indices
            // left in Stay, which callers ignore.
            if( closestCornerIndex < 0 || closestCornerIndex >= cornerOffsets.Length )
            {
                return;
            }

            int cornerX = cellX + cornerOffsets[closestCornerIndex].x;
            int cornerZ = cellZ + cornerOffsets[closestCornerIndex].y;

            if( !IsValidHeightPoint( cornerX, cornerZ ) )
            {
                return;
            }

            if( IsCornerBlockedByTree( instances, cornerX, cornerZ ) )
            {
                cornerStates[closestCornerIndex] = (int)CornerModificationState.BlockedByTree;
                return;
            }

            byte currentRaw = heightfield.GetRawHeight( cornerX, cornerZ );
            currentHeights[closestCornerIndex] = currentRaw;

            // Digging a corner already at raw 0 or dumping one at 255 leaves it in Stay. The
            // caller then sees no modification and the dirt count is unchanged.
            if( delta < 0 ? currentRaw == 0 : currentRaw == 255 )
            {
                return;
            }

            cornerStates[closestCornerIndex] = modifyState;
        }

        /// <summary>
        /// Applies the states computed above. It returns true only if a height was written, and the
        /// effects pixels are marked only in that case.
        /// </summary>
        private bool TryModifyCellCorners( Heightfield heightfield, int cellX, int cellZ, int delta, int closestCornerIndex, Heightfield.HeightfieldMeshCollisionInstanceGPU[] instances )
        {
            EvaluateCornerModificationStates( heightfield, cellX, cellZ, delta, closestCornerIndex, instances, actionCurrentHeights, actionCornerStates );

            int modifyState = delta < 0 ? (int)CornerModificationState.Dig : (int)CornerModificationState.Dump;
            bool modifiedAny = false;

            for( int i = 0; i < cornerOffsets.Length; i++ )
            {
                if( actionCornerStates[i] != modifyState )
                {
                    continue;
                }

                int cornerX = cellX + cornerOffsets[i].x;
                int cornerZ = cellZ + cornerOffsets[i].y;
                // The byte cast cannot wrap, because corners at 0 (dig) or 255 (dump) were left in
                // Stay.
                byte unclampedRaw = (byte)( actionCurrentHeights[i] + delta );
                heightfield.SetRawHeight( cornerX, cornerZ, unclampedRaw );
                modifiedAny = true;
            }

            if( modifiedAny )
            {
                MarkEffectsPixelsForModifiedCorners( heightfield, cellX, cellZ, actionCornerStates, modifyState, instances );
            }

            return modifiedAny;
        }

        /// <summary>
        /// Marks the four cells sharing this corner (x-1..x and z-1..z) in the effects texture. Any
        /// cell with a tree-blocked corner is skipped.
        /// </summary>
        private void MarkEffectsPixelsForCorner( Heightfield heightfield, int cornerX, int cornerZ, Heightfield.HeightfieldMeshCollisionInstanceGPU[] instances )
        {
            for( int x = cornerX - 1; x <= cornerX; x++ )
            {
                for( int z = cornerZ - 1; z <= cornerZ; z++ )
                {
                    if( IsCellBlockedByTree( instances, x, z ) )
                    {
                        continue;
                    }

                    heightfield.SetEffectsTexturePixel( x, z, 1f, 1f );
                }
            }
        }

        /// <summary>
        /// Marks effects only around corners whose state equals the applied direction, which are
        /// the ones actually written.
        /// </summary>
        private void MarkEffectsPixelsForModifiedCorners( Heightfield heightfield, int cellX, int cellZ, int[] cornerStates, int modifyState, Heightfield.HeightfieldMeshCollisionInstanceGPU[] instances )
        {
            for( int i = 0; i < cornerOffsets.Length; i++ )
            {
                if( cornerStates[i] != modifyState )
                {
                    continue;
                }

                int cornerX = cellX + cornerOffsets[i].x;
                int cornerZ = cellZ + cornerOffsets[i].y;
                MarkEffectsPixelsForCorner( heightfield, cornerX, cornerZ, instances );
            }
        }

        /// <summary>
        /// Runs after the query for a single action. If a corner changed, dirt moves by -delta, so
        /// a dig (-1) adds one unit and a dump (+1) removes one, clamped to 0..maxDirt.
        /// </summary>
        private void TryApplyShovelAction( int delta, int cellX, int cellZ, int closestCornerIndex, Heightfield.HeightfieldMeshCollisionInstanceGPU[] instances, AudioGroup audioGroup )
        {
            Heightfield heightfield = World.heightfield;
            if( heightfield == null )
            {
                return;
            }

            // When nothing was modified (blocked, at a height limit, or out of range), no dirt
            // change, animation or sound follows.
            bool modified = TryModifyCellCorners( heightfield, cellX, cellZ, delta, closestCornerIndex, instances );
            if( !modified )
            {
                return;
            }

            int prevDirt = dirtCounter;
            // The clamp can absorb the change, for example when dirt is already at a limit. Then
            // the event and animation are skipped, but the sound still plays.
            dirtCounter = Mathf.Clamp( dirtCounter - delta, 0, maxDirt );
            if( dirtCounter != prevDirt )
            {
                onDirtCountChange?.Invoke( dirtCounter );
                if( shovelCrosshairVisible )
                {
                    UpdateShovelCrosshair();
                    PlayShovelCrosshairAnimation( isDig: delta < 0 );
                }
            }

            if( audioGroup != null )
            {
                World.soundManager?.PlayAudioGroupAt( pendingActionPos, audioGroup, false );
            }
        }

        /// <summary>
        /// Builds the pyramid in memory, then writes it. Each layer raises up to width² corners by
        /// one around the centre and the width shrinks by 2 per layer. Once the width is 1, further
        /// units keep stacking on the centre corner.
        /// </summary>
        private bool TryModifyPyramidCorners( Heightfield heightfield, int centerX, int centerZ, int baseWidth, Heightfield.HeightfieldMeshCollisionInstanceGPU[] instances, out int placedDirt )
        {
            placedDirt = 0;
            int remainingDirt = dirtCounter;
            int currentWidth = Mathf.Max( 1, baseWidth );
            // Holds the height each touched corner will end with. Later layers build on earlier
            // raises, and each corner is written once.
            Dictionary<Vector2Int, int> raisedHeights = new Dictionary<Vector2Int, int>();

            while( remainingDirt > 0 )
            {
                // For example, 12 dirt with base 3 places 9, then 1, 1 and 1 on the centre, so the
                // centre rises by 4 and the ring corners by 1.
                int requestedCount = currentWidth * currentWidth;
                int applyCount = Mathf.Min( remainingDirt, requestedCount );
                int placedThisRow = 0;
                int halfWidth = currentWidth / 2;

                // A partial layer fills in x-major order from the min corner and stops at
                // applyCount.
                for( int x = centerX - halfWidth; x <= centerX + halfWidth && placedThisRow < applyCount; x++ )
                {
                    for( int z = centerZ - halfWidth; z <= centerZ + halfWidth && placedThisRow < applyCount; z++ )
                    {
                        if( !IsValidHeightPoint( x, z ) || IsCornerBlockedByTree( instances, x, z ) )
                        {
                            continue;
                        }

                        Vector2Int key = new Vector2Int( x, z );
                        int currentHeight = heightfield.GetRawHeight( x, z );
                        if( raisedHeights.TryGetValue( key, out int raisedHeight ) )
                        {
                            currentHeight = raisedHeight;
                        }

                        // A corner already at raw 255 is skipped, so other corners in the layer
                        // take the dirt instead.
                        if( currentHeight >= 255 )
                        {
                            continue;
                        }

                        raisedHeights[key] = currentHeight + 1;
                        placedThisRow++;
                    }
                }

                // A layer where every corner is blocked, out of range or at 255 ends the loop.
                // Otherwise the width-1 stage could loop forever with dirt remaining.
                if( placedThisRow == 0 )
                {
                    break;
                }

                remainingDirt -= placedThisRow;
                placedDirt += placedThisRow;

                if( currentWidth > 1 )
                {
                    currentWidth -= 2;
                }
            }

            // Writes the final heights and marks effects for every raised corner.
            foreach( KeyValuePair<Vector2Int, int> kvp in raisedHeights )
            {
                Vector2Int point = kvp.Key;
                heightfield.SetRawHeight( point.x, point.y, (byte)kvp.Value );
                MarkEffectsPixelsForCorner( heightfield, point.x, point.y, instances );
            }

            return placedDirt > 0;
        }

        /// <summary>
        /// Applies the queued pyramid and removes exactly the dirt placed. Dirt that could not be
        /// placed stays carried.
        /// </summary>
        private void TryApplyPyramidDump( Heightfield.HeightfieldMeshCollisionInstanceGPU[] instances )
        {
            Heightfield heightfield = World.heightfield;
            if( heightfield == null )
            {
                return;
            }

            // Uses the centre and width captured when the hold fired, not the current aim.
            bool modified = TryModifyPyramidCorners( heightfield, pendingDumpCenterX, pendingDumpCenterZ, pendingDumpBaseWidth, instances, out int placedDirt );
            if( !modified )
            {
                return;
            }

            int prevDirt = dirtCounter;
            // For example, 10 carried with 7 placed leaves 3.
            dirtCounter = Mathf.Clamp( dirtCounter - placedDirt, 0, maxDirt );
            if( dirtCounter != prevDirt )
            {
                onDirtCountChange?.Invoke( dirtCounter );
                UpdateShovelCrosshair();
                PlayShovelCrosshairAnimation( isDig: false );
            }

            if( digDumpAudioGroup != null )
            {
                World.soundManager?.PlayAudioGroupAt( pendingActionPos, digDumpAudioGroup, false );
            }
        }

        /// <summary>
        /// Refreshes the count text and, while visible, picks the full or empty shovel icon at
        /// rotation 0.
        /// </summary>
        private void UpdateShovelCrosshair()
        {
            UpdateShovelCrosshairText();

            if( !shovelCrosshairVisible )
            {
                return;
            }

            // Keep the visible empty/full shovel icon synced after successful dig/dump actions.
            SetShovelCrosshair( dirtCounter >= maxDirt ? CrosshairStyle.SHOVEL_FULL : CrosshairStyle.SHOVEL, 0f );
        }

        /// <summary>
        /// A zero count shows no text rather than "0".
        /// </summary>
        private void UpdateShovelCrosshairText()
        {
            World.crosshair?.SetCrosshairText( dirtCounter > 0 ? dirtCounter.ToString() : string.Empty );
        }

        /// <summary>
        /// Guarded so the per-frame call only refreshes the icon on the hidden-to-visible
        /// transition.
        /// </summary>
        private void ShowShovelCrosshair()
        {
            if( shovelCrosshairVisible )
            {
                return;
            }

            shovelCrosshairVisible = true;
            UpdateShovelCrosshair();
        }

        /// <summary>
        /// Cancels any running rotation, so it cannot re-set an icon after hiding, and clears both
        /// shovel icons.
        /// </summary>
        private void HideShovelCrosshair()
        {
            shovelCrosshairVisible = false;

            if( crosshairAnimationCoroutine != null )
            {
                StopCoroutine( crosshairAnimationCoroutine );
                crosshairAnimationCoroutine = null;
            }

            // Keep DEFAULT style set on transform/hand/tool, but make it invisible by clearing texture.
            SetShovelCrosshair( CrosshairStyle.DEFAULT, 0f );
        }

        /// <summary>
        /// Restarts the rotation from the start, using the dig or dump angles and duration and the
        /// full/empty icon matching the new count.
        /// </summary>
        void PlayShovelCrosshairAnimation( bool isDig )
        {
            if( !isActiveAndEnabled || !shovelCrosshairVisible )
            {
                return;
            }

            if( crosshairAnimationCoroutine != null )
            {
                StopCoroutine( crosshairAnimationCoroutine );
                crosshairAnimationCoroutine = null;
            }

            CrosshairStyle style = dirtCounter >= maxDirt ? CrosshairStyle.SHOVEL_FULL : CrosshairStyle.SHOVEL;
            float startRotation = isDig ? digAnimStartRot : dumpAnimStartRot;
            float endRotation = isDig ? digAnimEndRot : dumpAnimEndRot;
            float duration = Mathf.Max( 0f, isDig ? digAnimDuration : dumpAnimDuration );

            crosshairAnimationCoroutine = StartCoroutine( AnimateCrosshairRotation( style, startRotation, endRotation, duration ) );
        }

        /// <summary>
        /// Eases the icon's rotation from start to end with EaseOutQuad over the duration, in
        /// scaled frame time, then snaps back to 0. A duration of zero or less sets rotation 0 at
        /// once.
        /// </summary>
        private IEnumerator AnimateCrosshairRotation( CrosshairStyle style, float startRotation, float endRotation, float duration )
        {
            if( PlayerController.hand == null )
            {
                crosshairAnimationCoroutine = null;
                yield break;
            }

            if( duration <= 0f )
            {
                SetShovelCrosshair( style, 0f );
                crosshairAnimationCoroutine = null;
                yield break;
            }

            float elapsed = 0f;
            while( elapsed < duration )
            {
                // For example, t = 0.5 with start 0 and end -30 gives eased 0.75 and a rotation of
                // -22.5.
                float t = elapsed / duration;
                t = Tools.EaseOutQuad( t );

                float currentRotation = Mathf.Lerp( startRotation, endRotation, t );
                SetShovelCrosshair( style, currentRotation );

                elapsed += Time.deltaTime;
                yield return null;
            }

            SetShovelCrosshair( style, 0f );
            crosshairAnimationCoroutine = null;
        }

        /// <summary>
        /// Sets the icon through the hand service. DEFAULT clears both shovel icons, and any other
        /// style first clears the opposite shovel style so only one icon shows.
        /// </summary>
        private void SetShovelCrosshair( CrosshairStyle style, float? rotationDegrees = 0f )
        {
            HandService handService = PlayerController.hand;
            if( handService == null )
            {
                return;
            }

            if( style == CrosshairStyle.DEFAULT )
            {
                // Clear icon texture but keep style values (no black square).
                handService.SetToolCrosshair( CrosshairStyle.SHOVEL, null );
                handService.SetToolCrosshair( CrosshairStyle.SHOVEL_FULL, null );
                return;
            }

            // Any style other than SHOVEL clears SHOVEL, so both SHOVEL_FULL and anything else
            // land here.
            CrosshairStyle clearStyle = style == CrosshairStyle.SHOVEL ? CrosshairStyle.SHOVEL_FULL : CrosshairStyle.SHOVEL;
            handService.SetToolCrosshair( clearStyle, null );
            handService.SetToolCrosshair( style, rotationDegrees );
        }
    }
}
