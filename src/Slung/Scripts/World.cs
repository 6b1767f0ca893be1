/*
 * World is a scene singleton that holds references to the game's subsystems and exposes each
 * through a static accessor that yields null while no instance exists. It also answers CPU ray
 * queries by merging block, heightfield and Box3D hits, either into one nearest hit or into a
 * distance-sorted list. A separate asynchronous GPU query gathers instance candidates along a ray
 * with a compute shader. That query moves from Dispatch to a count readback, then a candidate
 * readback, then Complete, which recycles the pooled buffers and calls the caller's callback. The
 * execution order of -11000 lets Awake set Instance before scripts with a higher order run their
 * own Awake.
 */
using System;
using System.Collections.Generic;
using Box3d.Hybrid;
using Unity.Collections;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using UnityEngine.VFX;

namespace LORRIVEX
{
    // Main component for interacting with all the major systems.
    // Access different systems using World.[system], for example World.mapManager to look at the MapManager system.
    [DefaultExecutionOrder(-11000)]
    public class World : MonoBehaviour
    {
        /// <summary>
        /// Bytes per candidate element: one uint plus three floats, 4 + 12 = 16. This must match
        /// the field layout of LORRIVEXInstanceRaycastCandidate, because the readback reinterprets
        /// the raw bytes as that struct.
        /// </summary>
        const int LORRIVEXInstanceRaycastCandidateStrideBytes = sizeof(uint) + sizeof(float) * 3;
        /// <summary>
        /// Sent to the shader as _GrabMaxCandidatesPerCell and multiplied by the ray cell count to
        /// size the results. For example, 10 cells allow 40 candidates.
        /// </summary>
        const int MaxLORRIVEXInstanceRaycastCandidatesPerCell = 4;

        /// <summary>
        /// Set true only in OnApplicationQuit. It is reset at subsystem registration and in
        /// OnEnable, so a true value left in the static from an earlier play session does not carry
        /// over.
        /// </summary>
        public static bool isShuttingDown = false;
        /// <summary>
        /// Static scratch storage shared by every dispatch. It is cleared and refilled each time,
        /// and its contents are only needed until SetData uploads them to the request's GPU buffer.
        /// </summary>
        static readonly List<uint> _lorrivexInstanceRaycastRayCellsScratch = new List<uint>(128);
        static readonly HashSet<uint> _lorrivexInstanceRaycastRayCellSetScratch = new HashSet<uint>();

        /// <summary>
        /// Inspector list that Awake turns into _particlePoolMap. Entries without a pool are
        /// skipped, and for a duplicated type the later entry wins.
        /// </summary>
        [SerializeField] private List<ParticlePoolEntry> particlePools = new List<ParticlePoolEntry>();

        /// <summary>
        /// Assigned in Awake. OnDestroy clears it only if it still points at the object being
        /// destroyed, so a replacement instance is not cleared by the old one.
        /// </summary>
        public static World Instance { get; private set; }

        /// <summary>
        /// Inspector references. Awake creates _box3DManager and _ghostBuildPartManager on new
        /// GameObjects when they are left empty. Awake also calls Initialize on
        /// _commandOwnershipService with no null check, so that one must be assigned.
        /// </summary>
        [SerializeField] private Heightfield _heightfield;
        [SerializeField] private HeightfieldMeshes _heightFieldMeshes;
        [SerializeField] private BlockManager _blockManager;
        [SerializeField] private Box3DManager _box3DManager;
        [SerializeField] private RigidTransformManager _rigidTransformManager;
        [SerializeField] private WorldSerializer _worldSerializer;
        [SerializeField] private LORRIVEX _lorrivex;
        [SerializeField] private ComputeShader _lorrivexInstanceRaycastShader;
        [SerializeField] private LORRIVEXAnimationManager _lorrivexAnimationManager;
        [SerializeField] private LORRIVEXSmartCombatBehavior _lorrivexSmartCombatBehavior;
        [SerializeField] private NavManager _navManager;
        [SerializeField] private LORRIVEXStationManager _lorrivexStationManager;
        [SerializeField] private LORRIVEXSightBehavior _lorrivexSightBehavior;
        [SerializeField] private LORRIVEXUtilities _lorrivexUtilities;
        [SerializeField] private MapManager _mapManager;
        [SerializeField] private LORRIVEXRunRandomlyBehavior _lorrivexRunRandomlyBehavior;
        [SerializeField] private LORRIVEXCommandManager _lorrivexCommandManager;
        [SerializeField] private StaticRenderer _staticRenderer;
        [SerializeField] private LORRIVEXBuncher _lorrivexBuncher;
        [SerializeField] private LORRIVEXSpeechManager _speechManager;
        [SerializeField] private LORRIVEXSoundManager _soundManager;
        [SerializeField] private BufferRelayoutUtil _bufferRelayoutUtil;
        [SerializeField] private PlayerController _playerController;
        [SerializeField] private BuildPartManager _buildPartManager;
        [SerializeField] private GhostBuildPartManager _ghostBuildPartManager;
        [SerializeField] private CommandService _commandService;
        [SerializeField] private CommandOwnershipService _commandOwnershipService;
        [SerializeField] private DayManager _dayManager;
        [SerializeField] private TutorialManager _tutorialManager;
        [SerializeField] private Singleplayer _singleplayer;

        /// <summary>
        /// UI components are exposed through the same static accessor pattern as the systems above.
        /// </summary>
        [Header("UI")]
        [SerializeField] private Crosshair _crosshair;
        [SerializeField] private BuildPartIcons _buildPartIcons;
        [SerializeField] BuildPartUI _buildPartUI;
        [SerializeField] private PromptUI _promptUI;
        [SerializeField] private LORRIVEXStateDisplayUI _stateDisplayUI;
        [SerializeField] private FadeUI _fadeUI;

        /// <summary>
        /// Each accessor checks Instance with Unity's overloaded comparison, so a destroyed World
        /// also yields null. Callers must handle null, for example during scene teardown.
        /// </summary>
        public static Heightfield heightfield => Instance != null ? Instance._heightfield : null;
        public static HeightfieldMeshes heightfieldMeshes => Instance != null ? Instance._heightFieldMeshes : null;
        public static BlockManager blockManager => Instance != null ? Instance._blockManager : null;
        public static Box3DManager box3DManager => Instance != null ? Instance._box3DManager : null;
        public static RigidTransformManager rigidTransformManager => Instance != null ? Instance._rigidTransformManager : null;
        public static WorldSerializer worldSerializer => Instance != null ? Instance._worldSerializer : null;
        public static LORRIVEX lorrivex => Instance != null ? Instance._lorrivex : null;
        public static LORRIVEXAnimationManager lorrivexAnimationManager => Instance != null ? Instance._lorrivexAnimationManager : null;
        public static LORRIVEXSmartCombatBehavior lorrivexSmartCombatBehavior => Instance != null ? Instance._lorrivexSmartCombatBehavior : null;
        public static NavManager navManager => Instance != null ? Instance._navManager : null;
        public static LORRIVEXStationManager lorrivexStationManager => Instance != null ? Instance._lorrivexStationManager : null;
        public static LORRIVEXSightBehavior lorrivexSightBehavior => Instance != null ? Instance._lorrivexSightBehavior : null;
        public static LORRIVEXUtilities lorrivexUtilities => Instance != null ? Instance._lorrivexUtilities : null;
        public static MapManager mapManager => Instance != null ? Instance._mapManager : null;
        public static LORRIVEXRunRandomlyBehavior lorrivexRunRandomlyBehavior => Instance != null ? Instance._lorrivexRunRandomlyBehavior : null;
        public static LORRIVEXCommandManager lorrivexCommandManager => Instance != null ? Instance._lorrivexCommandManager : null;
        public static StaticRenderer staticRenderer => Instance != null ? Instance._staticRenderer : null;
        public static LORRIVEXBuncher lorrivexBuncher => Instance != null ? Instance._lorrivexBuncher : null;
        public static LORRIVEXSpeechManager speechManager => Instance != null ? Instance._speechManager : null;
        public static LORRIVEXSoundManager soundManager => Instance != null ? Instance._soundManager : null;
        public static BufferRelayoutUtil bufferRelayoutUtil => Instance != null ? Instance._bufferRelayoutUtil : null;
        public static Crosshair crosshair => Instance != null ? Instance._crosshair : null;
        public static PlayerController playerController => Instance != null ? Instance._playerController : null;
        public static BuildPartManager buildPartManager => Instance != null ? Instance._buildPartManager : null;
        public static BuildPartIcons buildPartIcons => Instance != null ? Instance._buildPartIcons : null;
        public static BuildPartUI buildPartUI => Instance != null ? Instance._buildPartUI : null;
        public static GhostBuildPartManager ghostBuildPartManager => Instance != null ? Instance._ghostBuildPartManager : null;
        public static CommandService commandService => Instance != null ? Instance._commandService : null;
        public static CommandOwnershipService commandOwnershipService => Instance != null ? Instance._commandOwnershipService : null;
        public static DayManager dayManager => Instance != null ? Instance._dayManager : null;
        public static Singleplayer singleplayer => Instance != null ? Instance._singleplayer : null;
        public static PromptUI promptUI => Instance != null ? Instance._promptUI : null;
        public static TutorialManager tutorialManager => Instance != null ? Instance._tutorialManager : null;
        public static LORRIVEXStateDisplayUI stateDisplayUI => Instance != null ? Instance._stateDisplayUI : null;
        public static FadeUI fadeUI => Instance != null ? Instance._fadeUI : null;

        /// <summary>
        /// Runs before any scene loads, so the shutdown flag starts false in every play session
        /// even when static fields are not reloaded between sessions.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetShutdownFlag()
        {
            isShuttingDown = false;
        }

        void OnEnable()
        {
            isShuttingDown = false;
        }

        void OnDisable()
        {
        }

        /// <summary>
        /// Managed mirror of one GPU result element. candidateData packs the stable index in bits
        /// 0–15 and a faction in bits 16–18. For example, 0x00020005 gives StableIndex 5 and
        /// faction value 2. A stable index of 0xFFFF marks an empty or invalid candidate.
        /// </summary>
        public struct LORRIVEXInstanceRaycastCandidate
        {
            public uint candidateData;
            public Vector3 candidateHeadPos;

            public ushort StableIndex => (ushort)(candidateData & 0xffffu);
            /// <summary>
            /// Shifts out the index, then keeps only the low three bits, so any bits above bit 18
            /// are ignored.
            /// </summary>
            public Faction Faction => (Faction)((ushort)(candidateData >> 16) & 0x7u);

            /// <summary>
            /// Builds a Handle from the stable index alone, and an invalid candidate maps to
            /// Handle.Null.
            /// </summary>
            public Handle Handle => StableIndex != ushort.MaxValue ? new Handle { stableIndex = StableIndex } : Handle.Null;
            public bool IsValid => StableIndex != ushort.MaxValue;

            /// <summary>
            /// candidateData of 0xFFFF makes StableIndex 65535, so IsValid is false. The
            /// closest-candidate search uses this as its starting value.
            /// </summary>
            public static LORRIVEXInstanceRaycastCandidate Invalid => new LORRIVEXInstanceRaycastCandidate
            {
                candidateData = ushort.MaxValue,
                candidateHeadPos = Vector3.zero
            };
        }

        /// <summary>
        /// State for one in-flight GPU query: its three rented buffers, the clamp for the read-back
        /// count, and the callback. Request objects are recycled through
        /// _lorrivexInstanceRaycastRequestPool, and their buffers are rented again on each acquire.
        /// </summary>
        sealed class LORRIVEXInstanceRaycastRequest
        {
            public ComputeBuffer rayCellsBuffer;
            public ComputeBuffer resultCandidatesBuffer;
            public ComputeBuffer resultCountBuffer;
            /// <summary>
            /// Upper bound applied to the GPU append count before the candidates are read back. It
            /// is never larger than the candidate buffer's power-of-two capacity.
            /// </summary>
            public int maxCandidateCount;
            public Action<LORRIVEXInstanceRaycastCandidate[]> callback;
        }

        void OnApplicationQuit()
        {
            isShuttingDown = true;
        }

        private void Awake()
        {
            // A second World does not abort. It takes over Instance, and the earlier object keeps
            // running without being the singleton.
            if (Instance != null && Instance != this)
            {
                Debug.LogWarning("[World] Multiple instances detected; the previous one will be replaced.");
            }

            Instance = this;
            // Started here and shut down in OnDestroy, so its lifetime follows this component.
            _commandOwnershipService.Initialize();
            if (_lorrivexInstanceRaycastShader != null)
            {
                // The kernel index stays -1 when no shader is assigned, and
                // DispatchLORRIVEXInstanceRaycast then refuses every query.
                _lorrivexInstanceRaycastKernel = _lorrivexInstanceRaycastShader.FindKernel("QueryGrabCandidates");
            }

            // Fallback managers are created so the box3DManager and ghostBuildPartManager
            // accessors are not null while this instance lives.
            if (_box3DManager == null)
            {
                var go = new GameObject("Box3D Manager");
                _box3DManager = go.AddComponent<Box3DManager>();
            }

            if (_ghostBuildPartManager == null)
            {
                var go = new GameObject("Block Ghost Manager");
                _ghostBuildPartManager = go.AddComponent<GhostBuildPartManager>();
            }

            // Sized to the inspector list. SpawnParticles looks pools up by their type string
            // here.
            _particlePoolMap = new Dictionary<string, InstancePool>(particlePools.Count);
            foreach (var entry in particlePools)
            {
                if (entry.pool == null)
                {
                    Debug.LogWarning($"[World] Particle pool entry '{entry.type}' has no InstancePool assigned.");
                    continue;
                }

                _particlePoolMap[entry.type] = entry.pool;
            }
        }

        /// <summary>
        /// Buffers of requests still in flight and of pooled requests go through Release rather
        /// than Return before the shared pools are disposed. Clearing
        /// _lorrivexInstanceRaycastRequests means any readback that arrives later finds its request
        /// missing and returns without calling back.
        /// </summary>
        private void OnDestroy()
        {
            _commandOwnershipService?.Shutdown();
            for (int i = 0; i < _lorrivexInstanceRaycastRequests.Count; i++)
            {
                ReleaseLORRIVEXInstanceRaycastRequestBuffers(_lorrivexInstanceRaycastRequests[i]);
            }
            _lorrivexInstanceRaycastRequests.Clear();
            for (int i = 0; i < _lorrivexInstanceRaycastRequestPool.Count; i++)
            {
                ReleaseLORRIVEXInstanceRaycastRequestBuffers(_lorrivexInstanceRaycastRequestPool[i]);
            }
            _lorrivexInstanceRaycastRequestPool.Clear();
            if (Instance == this)
            {
                Instance = null;
            }
            // Disposes the shared pools obtained through ComputeBufferPool.GetShared, including
            // the three raycast pools below.
            ComputeBufferPool.DisposeAllShared();
        }

        /// <summary>
        /// Returns false without dispatching when there is no instance or the query is rejected.
        /// True means the callback is queued, and it later receives an array that may be empty if a
        /// readback fails or nothing is found.
        /// </summary>
        public static bool RaycastLORRIVEXInstances(Vector3 origin, Vector3 direction, Vector3 right, float maxDistance, float sideOffset, Faction factionFilter, Action<LORRIVEXInstanceRaycastCandidate[]> callback)
        {
            if (Instance == null)
            {
                return false;
            }

            return Instance.DispatchLORRIVEXInstanceRaycast(origin, direction, right, maxDistance, sideOffset, factionFilter, callback);
        }

        /// <summary>
        /// Builds the list of grid cells along the ray and uploads it to a pooled buffer. It then
        /// dispatches the kernel, which appends matching instances, and copies the append counter
        /// into a small buffer. The count is read back first so the second readback fetches only
        /// the bytes that were written.
        /// </summary>
        bool DispatchLORRIVEXInstanceRaycast(Vector3 origin, Vector3 direction, Vector3 right, float maxDistance, float sideOffset, Faction factionFilter, Action<LORRIVEXInstanceRaycastCandidate[]> callback)
        {
            if (_lorrivexInstanceRaycastShader == null || _lorrivexInstanceRaycastKernel < 0 || _lorrivex == null)
            {
                return false;
            }

            float directionMagnitude = direction.magnitude;
            // A negative distance is clamped to 0 and then rejected together with a near-zero
            // direction, because neither can produce any ray cells.
            maxDistance = Mathf.Max(0f, maxDistance);
            if (directionMagnitude < 1e-6f || maxDistance <= 0f)
            {
                return false;
            }

            // Grid and instance buffers owned by _lorrivex. If any of them is not yet created, the
            // query fails instead of dispatching against missing data.
            ComputeBuffer gridCellCountsBuffer = _lorrivex.GetGridCellCountsBuffer();
            ComputeBuffer gridParticleIndicesBuffer = _lorrivex.GetGridParticleIndicesBuffer();
            ComputeBuffer instanceInfoBuffer = _lorrivex.GetInstanceInfoBuffer();
            ComputeBuffer instanceMatricesBuffer = _lorrivex.GetInstanceMatricesBuffer();
            if (gridCellCountsBuffer == null || gridParticleIndicesBuffer == null || instanceInfoBuffer == null || instanceMatricesBuffer == null)
            {
                return false;
            }

            // Normalized here so the cell walk measures maxDistance in world units.
            direction /= directionMagnitude;
            _lorrivexInstanceRaycastRayCellsScratch.Clear();
            _lorrivexInstanceRaycastRayCellSetScratch.Clear();
            // Fills the list and the set with the cells to search. The cell count is taken from
            // the list, which is what gets uploaded.
            ToolUtil.BuildDualRayCells(origin, direction, right, maxDistance, sideOffset, _lorrivexInstanceRaycastRayCellsScratch, _lorrivexInstanceRaycastRayCellSetScratch);
            int rayCellCount = _lorrivexInstanceRaycastRayCellsScratch.Count;
            if (rayCellCount <= 0)
            {
                return false;
            }

            // Example: 10 cells give maxCandidateCount 40, cellCapacity 16 and candidateCapacity
            // 64. Rounding up to powers of two limits how many distinct buffer sizes the pools are
            // asked for.
            int maxCandidateCount = rayCellCount * MaxLORRIVEXInstanceRaycastCandidatesPerCell;
            int cellCapacity = Mathf.NextPowerOfTwo(Mathf.Max(1, rayCellCount));
            int candidateCapacity = Mathf.NextPowerOfTwo(Mathf.Max(1, maxCandidateCount));

            LORRIVEXInstanceRaycastRequest request = AcquireLORRIVEXInstanceRaycastRequest(cellCapacity, candidateCapacity);
            request.maxCandidateCount = maxCandidateCount;
            request.callback = callback;
            // The request is tracked before dispatch. Each readback stage checks membership in
            // this list to decide whether the request is still live.
            _lorrivexInstanceRaycastRequests.Add(request);

            request.rayCellsBuffer.SetData(_lorrivexInstanceRaycastRayCellsScratch, 0, 0, rayCellCount);
            // Resets the append counter, because a rented buffer may still hold the count from its
            // previous use.
            request.resultCandidatesBuffer.SetCounterValue(0);

            // Parameters are set on the shared ComputeShader object and take effect for the
            // Dispatch that follows directly on the same thread.
            _lorrivexInstanceRaycastShader.SetInt("_GrabCellCount", rayCellCount);
            _lorrivexInstanceRaycastShader.SetInt("_InstanceCount", _lorrivex.instanceCount);
            _lorrivexInstanceRaycastShader.SetInt("_GrabFactionFilter", (int)factionFilter);
            _lorrivexInstanceRaycastShader.SetInt("_GrabMaxCandidatesPerCell", MaxLORRIVEXInstanceRaycastCandidatesPerCell);
            _lorrivexInstanceRaycastShader.SetBuffer(_lorrivexInstanceRaycastKernel, "_GrabRayCells", request.rayCellsBuffer);
            _lorrivexInstanceRaycastShader.SetBuffer(_lorrivexInstanceRaycastKernel, "_GrabResultCandidates", request.resultCandidatesBuffer);
            _lorrivexInstanceRaycastShader.SetBuffer(_lorrivexInstanceRaycastKernel, Constants.gridCellCountsID, gridCellCountsBuffer);
            _lorrivexInstanceRaycastShader.SetBuffer(_lorrivexInstanceRaycastKernel, Constants.gridParticleIndicesID, gridParticleIndicesBuffer);
            _lorrivexInstanceRaycastShader.SetBuffer(_lorrivexInstanceRaycastKernel, Constants.lorrivexInstanceInfoID, instanceInfoBuffer);
            _lorrivexInstanceRaycastShader.SetBuffer(_lorrivexInstanceRaycastKernel, Constants.lorrivexInstanceMatricesID, instanceMatricesBuffer);

            // Ceiling division, so 100 cells give 2 groups. This covers every ray cell only if the
            // kernel's thread group size is 64.
            int groups = (rayCellCount + 63) / 64;
            _lorrivexInstanceRaycastShader.Dispatch(_lorrivexInstanceRaycastKernel, groups, 1, 1);

            // The append counter is not directly readable, so CopyCount writes it into the Raw
            // count buffer, and a 4-byte readback fetches it. The lambda captures the request so
            // the stages stay linked.
            ComputeBuffer.CopyCount(request.resultCandidatesBuffer, request.resultCountBuffer, 0);
            AsyncGPUReadback.Request(request.resultCountBuffer, sizeof(uint), 0, readback => OnLORRIVEXInstanceRaycastCountReadback(request, readback));
            return true;
        }

        void OnLORRIVEXInstanceRaycastCountReadback(LORRIVEXInstanceRaycastRequest request, AsyncGPUReadbackRequest readback)
        {
            // The request is gone if it already completed or if OnDestroy cleared the list. In
            // either case its buffers are no longer this request's to read.
            if (!_lorrivexInstanceRaycastRequests.Contains(request))
            {
                return;
            }

            if (readback.hasError)
            {
                CompleteLORRIVEXInstanceRaycast(request, Array.Empty<LORRIVEXInstanceRaycastCandidate>());
                return;
            }

            NativeArray<uint> count = readback.GetData<uint>();
            // Clamps to the size the caller planned for. For example, a GPU count of 70 with a
            // maximum of 40 reads 40. A readback with no elements counts as zero.
            int candidateCount = count.Length > 0 ? Mathf.Min((int)count[0], request.maxCandidateCount) : 0;
            if (candidateCount <= 0)
            {
                CompleteLORRIVEXInstanceRaycast(request, Array.Empty<LORRIVEXInstanceRaycastCandidate>());
                return;
            }

            // Reads only candidateCount × 16 bytes from the start of the append buffer, not its
            // whole capacity.
            AsyncGPUReadback.Request(request.resultCandidatesBuffer, LORRIVEXInstanceRaycastCandidateStrideBytes * candidateCount, 0, candidateReadback =>
                OnLORRIVEXInstanceRaycastCandidatesReadback(request, candidateReadback, candidateCount));
        }

        /// <summary>
        /// Final stage. The data is copied into a managed array so the results outlive the
        /// readback's native data, which is only accessed inside this callback.
        /// </summary>
        void OnLORRIVEXInstanceRaycastCandidatesReadback(LORRIVEXInstanceRaycastRequest request, AsyncGPUReadbackRequest readback, int expectedCount)
        {
            if (!_lorrivexInstanceRaycastRequests.Contains(request))
            {
                return;
            }

            if (readback.hasError)
            {
                CompleteLORRIVEXInstanceRaycast(request, Array.Empty<LORRIVEXInstanceRaycastCandidate>());
                return;
            }

            NativeArray<LORRIVEXInstanceRaycastCandidate> data = readback.GetData<LORRIVEXInstanceRaycastCandidate>();
            // Uses the smaller of the expected count and the returned length, so a shorter
            // readback cannot cause an index past the data.
            int count = Mathf.Min(expectedCount, data.Length);
            var candidates = new LORRIVEXInstanceRaycastCandidate[count];
            for (int i = 0; i < count; i++)
            {
                candidates[i] = data[i];
            }

            CompleteLORRIVEXInstanceRaycast(request, candidates);
        }

        /// <summary>
        /// Remove doubles as a guard. A request that was already completed or cleared fails it, so
        /// no callback runs twice. The callback is detached, the buffers are returned, and the
        /// request is pooled before the callback runs. A callback that starts a new raycast may
        /// therefore reuse this same request object, which is why the callback is held in a local.
        /// </summary>
        void CompleteLORRIVEXInstanceRaycast(LORRIVEXInstanceRaycastRequest request, LORRIVEXInstanceRaycastCandidate[] candidates)
        {
            if (!_lorrivexInstanceRaycastRequests.Remove(request))
            {
                return;
            }

            Action<LORRIVEXInstanceRaycastCandidate[]> callback = request.callback;
            request.callback = null;
            ReturnLORRIVEXInstanceRaycastRequestBuffers(request);
            _lorrivexInstanceRaycastRequestPool.Add(request);

            if (callback == null)
            {
                return;
            }

            callback(candidates);
        }

        LORRIVEXInstanceRaycastRequest AcquireLORRIVEXInstanceRaycastRequest(int cellCapacity, int candidateCapacity)
        {
            LORRIVEXInstanceRaycastRequest request;
            // Pops from the end of the list, so the most recently finished request is reused
            // first.
            if (_lorrivexInstanceRaycastRequestPool.Count > 0)
            {
                int index = _lorrivexInstanceRaycastRequestPool.Count - 1;
                request = _lorrivexInstanceRaycastRequestPool[index];
                _lorrivexInstanceRaycastRequestPool.RemoveAt(index);
            }
            else
            {
                request = new LORRIVEXInstanceRaycastRequest();
            }

            request.rayCellsBuffer = _lorrivexInstanceRaycastRayCellsPool.Rent(cellCapacity);
            request.resultCandidatesBuffer = _lorrivexInstanceRaycastCandidatesPool.Rent(candidateCapacity);
            request.resultCountBuffer = _lorrivexInstanceRaycastCountPool.Rent(1);
            return request;
        }

        /// <summary>
        /// Gives the buffers back to their pools for reuse and nulls the fields, so a pooled
        /// request holds no buffers.
        /// </summary>
        void ReturnLORRIVEXInstanceRaycastRequestBuffers(LORRIVEXInstanceRaycastRequest request)
        {
            if (request == null)
            {
                return;
            }

            _lorrivexInstanceRaycastRayCellsPool.Return(request.rayCellsBuffer);
            _lorrivexInstanceRaycastCandidatesPool.Return(request.resultCandidatesBuffer);
            _lorrivexInstanceRaycastCountPool.Return(request.resultCountBuffer);
            request.rayCellsBuffer = null;
            request.resultCandidatesBuffer = null;
            request.resultCountBuffer = null;
        }

        /// <summary>
        /// Teardown counterpart of the Return method, passing the buffers to the pools' Release. It
        /// is called only from OnDestroy.
        /// </summary>
        void ReleaseLORRIVEXInstanceRaycastRequestBuffers(LORRIVEXInstanceRaycastRequest request)
        {
            if (request == null)
            {
                return;
            }

            _lorrivexInstanceRaycastRayCellsPool.Release(request.rayCellsBuffer);
            _lorrivexInstanceRaycastCandidatesPool.Release(request.resultCandidatesBuffer);
            _lorrivexInstanceRaycastCountPool.Release(request.resultCountBuffer);
            request.rayCellsBuffer = null;
            request.resultCandidatesBuffer = null;
            request.resultCountBuffer = null;
        }

        /// <summary>
        /// Scans the candidates and drops entries with an invalid index, a handle that is not valid
        /// or excluded, or a filter failure. For each remaining one it measures the squared
        /// distance from the head position to the segment and its position along the segment. Among
        /// those within maxRadius it keeps the one earliest along the segment, not the one nearest
        /// to it. Example: segment length 10 and radius 0.5. A candidate at percent 0.2 lying 0.6
        /// away is rejected, while one at 0.3 lying 0.4 away is kept, giving distance 3.
        /// </summary>
        public static bool TryFindClosestLORRIVEXInstanceCandidate(
            LORRIVEXInstanceRaycastCandidate[] candidates,
            Vector3 lineStart,
            Vector3 lineEnd,
            float maxRadius,
            Handle excludedHandle,
            Predicate<LORRIVEXInstanceRaycastCandidate> additionalFilter,
            Action<LORRIVEXInstanceRaycastCandidate, float, float> onCandidateEvaluated,
            out LORRIVEXInstanceRaycastCandidate closest,
            out float distance)
        {
            closest = LORRIVEXInstanceRaycastCandidate.Invalid;
            distance = float.MaxValue;
            // Handle validity is checked against the static lorrivex, so with no World or no
            // lorrivex nothing can match.
            if (candidates == null || lorrivex == null)
            {
                return false;
            }

            // A negative radius is clamped to 0, so only points lying on the segment pass. The
            // radius is squared to compare against squared distances without a square root.
            float radiusSquared = Mathf.Max(0f, maxRadius);
            radiusSquared *= radiusSquared;
            float closestPercent = float.MaxValue;
            float segmentLength = Vector3.Distance(lineStart, lineEnd);

            for (int i = 0; i < candidates.Length; i++)
            {
                LORRIVEXInstanceRaycastCandidate candidate = candidates[i];
                if (!candidate.IsValid || !lorrivex.IsHandleValid(candidate.Handle))
                {
                    continue;
                }

                if (!excludedHandle.isNull && candidate.Handle == excludedHandle)
                {
                    continue;
                }

                if (additionalFilter != null && !additionalFilter(candidate))
                {
                    continue;
                }

                float candidateDistanceSquared = ToolUtil.DistanceSqPointToSegment(candidate.candidateHeadPos, lineStart, lineEnd, out float candidatePercent);
                // The observer sees every candidate that passed the filters, including those the
                // radius test rejects next.
                onCandidateEvaluated?.Invoke(candidate, candidateDistanceSquared, candidatePercent);
                if (candidateDistanceSquared > radiusSquared)
                {
                    continue;
                }

                // Strictly smaller only, so on equal percent the candidate earlier in the array is
                // kept.
                if (candidatePercent >= closestPercent)
                {
                    continue;
                }

                closestPercent = candidatePercent;
                closest = candidate;
            }

            if (!closest.IsValid)
            {
                return false;
            }

            // The stored percent scaled by the segment length gives the distance along the line.
            distance = closestPercent * segmentLength;
            return true;
        }

        /// <summary>
        /// Convenience overload with no extra filter and no per-candidate observer.
        /// </summary>
        public static bool TryFindClosestLORRIVEXInstanceCandidate(
            LORRIVEXInstanceRaycastCandidate[] candidates,
            Vector3 lineStart,
            Vector3 lineEnd,
            float maxRadius,
            Handle excludedHandle,
            out LORRIVEXInstanceRaycastCandidate closest,
            out float distance)
        {
            return TryFindClosestLORRIVEXInstanceCandidate(candidates, lineStart, lineEnd, maxRadius, excludedHandle, null, null, out closest, out distance);
        }

        /// <summary>
        /// A null or empty type is silently ignored, while an unregistered type logs a warning. The
        /// spawned instance faces along the normal, and a near-zero normal falls back to identity
        /// rotation instead of passing a zero vector to LookRotation.
        /// </summary>
        public void SpawnParticles(Vector3 position, Vector3 normal, string type)
        {
            if (string.IsNullOrEmpty(type))
            {
                return;
            }

            if (!_particlePoolMap.TryGetValue(type, out var pool))
            {
                Debug.LogWarning($"[World] No particle pool registered for type '{type}'.");
                return;
            }

            Quaternion rotation = normal.sqrMagnitude > 1e-6f ? Quaternion.LookRotation(normal) : Quaternion.identity;
            var instance = pool.Get(position, rotation);
            var particle = instance.GetComponent<VisualEffect>();
            // Pool instances without a VisualEffect are placed but nothing is played.
            if (particle != null) particle.Play();
        }

        /// <summary>
        /// The nullable ids tell which system produced the hit. A block hit sets blockId. A
        /// heightfield hit leaves all ids null. A Box3D hit sets boxId and cpuCollisionType, and
        /// sets rigidId only when the entity is a RigidTransform.
        /// </summary>
        public struct HitInfo
        {
            public Vector3 point;
            public Vector3 normal;
            public int? blockId;
            public InteractivityData interactivityData;
            public int? rigidId;
            public int? boxId;
            public CPUCollisionType? cpuCollisionType;
            public float distance;
        }

        /// <summary>
        /// Finds the nearest hit across blocks, terrain and Box3D, in that order. Each later query
        /// is limited to the current closest distance, so it can only report something nearer.
        /// Every later winner overwrites all fields, so the result describes a single system. The
        /// mask applies only to the Box3D query.
        /// </summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, out HitInfo hitInfo, CPUCollisionMask cpuCollisionMask = CPUCollisionMask.DEFAULT)
        {
            hitInfo = default;

            if (Instance == null)
            {
                return false;
            }

            float dirMag = direction.magnitude;
            if (dirMag < 1e-6f)
                return false;

            Vector3 rayDir = direction / dirMag;
            bool hitAnything = false;
            float closest = maxDistance;
            // The default normal is never reported, because hitInfo is only filled when something
            // was hit.
            Vector3 normal = Vector3.up;
            int? blockId = null;
            int? rigidId = null;
            int? boxId = null;
            CPUCollisionType? cpuCollisionType = null;
            InteractivityData interactivityData = null;

            // Check blocks
            if (Instance._blockManager != null &&
                Instance._blockManager.Raycast(origin, rayDir, closest, out int block, out float blockDistance, out Vector3 blockNormal) &&
                blockDistance < closest)
            {
                closest = blockDistance;
                normal = blockNormal;
                blockId = block;
                interactivityData = null;
                if (Instance._buildPartManager != null && Instance._buildPartManager.TryGetInteractivityData(block, out InteractivityData data))
                {
                    interactivityData = data;
                }
                hitAnything = true;
            }

            // Check terrain
            if (Instance._heightfield != null &&
                Instance._heightfield.RaycastRay(origin, rayDir, closest, out float heightfieldDistance, out Vector3 heightfieldNormal) &&
                heightfieldDistance < closest)
            {
                closest = heightfieldDistance;
                normal = heightfieldNormal;
                blockId = null;
                rigidId = null;
                boxId = null;
                interactivityData = null;
                cpuCollisionType = null;
                hitAnything = true;
            }

            // Check Box3D-backed CPU collision shapes.
            if (Instance._box3DManager != null && Instance._box3DManager.TryRaycast(origin, rayDir * closest, cpuCollisionMask, out Box3DManager.Hit boxHit))
            {
                float unscaledDistance = closest * boxHit.fraction;
                if (unscaledDistance <= closest)
                {
                    closest = unscaledDistance;
                    normal = boxHit.normal;
                    rigidId = (boxHit.entity as RigidTransform)?.id;
                    blockId = null;
                    boxId = boxHit.boxId;
                    cpuCollisionType = boxHit.type;
                    interactivityData = null;
                    if (Instance._buildPartManager != null && Instance._buildPartManager.TryGetCpuInteractivityData(boxHit.boxId, out InteractivityData data))
                    {
                        interactivityData = data;
                    }
                    hitAnything = true;
                }
            }

            if (hitAnything)
            {
                hitInfo.point = origin + rayDir * closest;
                hitInfo.normal = normal;
                hitInfo.blockId = blockId;
                hitInfo.interactivityData = interactivityData;
                hitInfo.rigidId = rigidId;
                hitInfo.boxId = boxId;
                hitInfo.cpuCollisionType = cpuCollisionType;
                hitInfo.distance = closest;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Collects hits from all three systems and sorts them by distance. The block and
        /// heightfield queries give at most one hit each, while Box3D contributes every hit it
        /// reports. Box3D always uses the default mask here. The returned list is the instance's
        /// reused buffer, so the next call clears and overwrites it, and callers must copy it to
        /// keep it.
        /// </summary>
        public static bool RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, out IReadOnlyList<HitInfo> hitInfos)
        {
            if (Instance == null)
            {
                hitInfos = Array.Empty<HitInfo>();
                return false;
            }

            float dirMag = direction.magnitude;
            if (dirMag < 1e-6f)
            {
                hitInfos = Array.Empty<HitInfo>();
                return false;
            }

            Vector3 rayDir = direction / dirMag;
            // Clearing here drops the previous call's results, which callers may still be holding.
            Instance._raycastAllBuffer.Clear();

            if (Instance._blockManager != null &&
                Instance._blockManager.Raycast(origin, rayDir, maxDistance, out int block, out float blockDistance, out Vector3 blockNormal))
            {
                InteractivityData interactivityData = null;
                if (Instance._buildPartManager != null)
                {
                    Instance._buildPartManager.TryGetInteractivityData(block, out interactivityData);
                }
                Instance._raycastAllBuffer.Add(new HitInfo
                {
                    point = origin + rayDir * blockDistance,
                    normal = blockNormal,
                    blockId = block,
                    interactivityData = interactivityData,
                    distance = blockDistance
                });
            }

            if (Instance._box3DManager != null)
            {
                Instance._boxRaycastAllBuffer.Clear();
                Instance._box3DManager.RaycastAll(origin, rayDir * maxDistance, CPUCollisionMask.DEFAULT, Instance._boxRaycastAllBuffer);
                for (int i = 0; i < Instance._boxRaycastAllBuffer.Count; i++)
                {
                    Box3DManager.Hit boxHit = Instance._boxRaycastAllBuffer[i];
                    InteractivityData interactivityData = null;
                    if (Instance._buildPartManager != null)
                    {
                        Instance._buildPartManager.TryGetCpuInteractivityData(boxHit.boxId, out interactivityData);
                    }
                    Instance._raycastAllBuffer.Add(new HitInfo
                    {
                        point = boxHit.point,
                        normal = boxHit.normal,
                        interactivityData = interactivityData,
                        rigidId = (boxHit.entity as RigidTransform)?.id,
                        boxId = boxHit.boxId,
                        cpuCollisionType = boxHit.type,
                        distance = maxDistance * boxHit.fraction
                    });
                }
            }

            if (Instance._heightfield != null &&
                Instance._heightfield.RaycastRay(origin, rayDir, maxDistance, out float heightfieldDistance, out Vector3 heightfieldNormal))
            {
                Instance._raycastAllBuffer.Add(new HitInfo
                {
                    point = origin + rayDir * heightfieldDistance,
                    normal = heightfieldNormal,
                    distance = heightfieldDistance
                });
            }

            // List.Sort is not stable, so hits at equal distance may come back in any order.
            Instance._raycastAllBuffer.Sort((left, right) => left.distance.CompareTo(right.distance));
            hitInfos = Instance._raycastAllBuffer;
            return Instance._raycastAllBuffer.Count > 0;
        }

        readonly List<HitInfo> _raycastAllBuffer = new List<HitInfo>();
        readonly List<Box3DManager.Hit> _boxRaycastAllBuffer = new List<Box3DManager.Hit>();
        readonly List<LORRIVEXInstanceRaycastRequest> _lorrivexInstanceRaycastRequests = new List<LORRIVEXInstanceRaycastRequest>();
        readonly List<LORRIVEXInstanceRaycastRequest> _lorrivexInstanceRaycastRequestPool = new List<LORRIVEXInstanceRaycastRequest>();
        /// <summary>
        /// Shared pools keyed by stride and buffer type. Ray cells are plain uint buffers.
        /// Candidates use the Append type that the kernel appends to and CopyCount reads. The count
        /// target is Raw so CopyCount can write into it.
        /// </summary>
        readonly ComputeBufferPool _lorrivexInstanceRaycastRayCellsPool = ComputeBufferPool.GetShared(sizeof(uint), ComputeBufferType.Default);
        readonly ComputeBufferPool _lorrivexInstanceRaycastCandidatesPool = ComputeBufferPool.GetShared(LORRIVEXInstanceRaycastCandidateStrideBytes, ComputeBufferType.Append);
        readonly ComputeBufferPool _lorrivexInstanceRaycastCountPool = ComputeBufferPool.GetShared(sizeof(uint), ComputeBufferType.Raw);
        /// <summary>
        /// -1 means no kernel was found, and the GPU raycast is refused.
        /// </summary>
        int _lorrivexInstanceRaycastKernel = -1;

        /// <summary>
        /// Built in Awake from particlePools and keyed by the entry's type string.
        /// </summary>
        Dictionary<string, InstancePool> _particlePoolMap;

        /// <summary>
        /// One inspector row pairing a particle type name with the pool that spawns it.
        /// </summary>
        [Serializable]
        class ParticlePoolEntry
        {
            public string type;
            public InstancePool pool;
        }
    }
}
