/*
 * Keeps a 4096 × 4096 terrain whose world cells −2048..2047 map to indices 0..4095 on each axis. A
 * CPU float array of heights, each a byte times 0.5, is the source for the other copies: an R8 GPU
 * texture and lazily built Box3d static height-field bodies per chunk. A separate RGFloat texture
 * holds per-cell cull and mask values. SetRawHeight and SetEffectsTexturePixel only queue edits,
 * and Update applies them in one batch: it writes the CPU array, drops cached block height ranges,
 * marks physics chunks dirty, dispatches GPU edit kernels or a full upload, then raises change
 * events. The same data serves CPU height, normal and ray queries, GPU collision and placement
 * dispatches with asynchronous readback, world save and load, and camera-snapped terrain drawing.
 * Awake creates every store and kernel the other methods use, and OnDestroy frees them.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Unity.Collections;
using Unity.Jobs;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Rendering;
using Box3d;
using Box3d.Hybrid;
using Unity.Collections.LowLevel.Unsafe;

namespace LORRIVEX
{
    /// <summary>
    /// Takes part in world serialization by handing the serializer a save coroutine and a load
    /// coroutine for its own section.
    /// </summary>
    public class Heightfield : MonoBehaviour, IWorldSerializationParticipant
    {
        /// <summary>
        /// The center meshes are drawn at the camera's rounded position each frame. The low-quality
        /// one is used unless useHighQualityMeshes is on and both the high-quality mesh and its
        /// material copy exist.
        /// </summary>
        [SerializeField] private Mesh centerMeshLowQuality;
        [SerializeField] private Mesh centerHighQualityMesh;
        [SerializeField] private Mesh centerRingHighQuality;
        /// <summary>
        /// Drawn once per LOD level, scaled by 2^level; see LateUpdate.
        /// </summary>
        [SerializeField] private Mesh lodMesh;
        [SerializeField] private Material material;
        [SerializeField] private bool useHighQualityMeshes;
        /// <summary>
        /// Exponent for the physics chunk grid, read only in Awake: 4, 5 or 6 gives 16, 32 or 64
        /// chunks per axis, so 256, 128 or 64 cells per chunk side on the 4096 map.
        /// </summary>
        [Range(4, 6)] [SerializeField] private int subdivisions = 4;

        /// <summary>
        /// Number of LOD copies drawn, each twice the scale of the one before.
        /// </summary>
        [Range(0, 4)] [SerializeField] private int lodCount = 4;
        [SerializeField] private ComputeShader collisionComputeShader;
        [SerializeField] private ComputeShader modifyComputeShader;
        [SerializeField] private ComputeShader heightfieldMeshQueryShader;

        /// <summary>
        /// Physics chunks keyed by GetChunkKey. A chunk is created only when EnsureHeightfieldChunk
        /// first asks for it and is kept until OnDestroy.
        /// </summary>
        private readonly Dictionary<int, Box3dChunk> box3dChunks = new Dictionary<int, Box3dChunk>();
        private RenderTexture heightfieldTexture;
        private RenderTexture effectsTexture;
        /// <summary>
        /// World-space height per cell in row-major order, with index = z × mapWidth + x in
        /// map-local cells. Every writer in this class stores a byte times heightMultiplier, so
        /// values are multiples of 0.5 from 0 to 127.5.
        /// </summary>
        private NativeArray<float> box3dHeightValues;
        private NativeArray<uint> flatStaging; // raw heights packed four per element, reused for upload

        /// <summary>
        /// Chunk size in cells and chunk count per axis, fixed in Awake from subdivisions.
        /// </summary>
        private int box3dChunkWidth;
        private int box3dChunkDepth;
        private int box3dChunkCountX;
        private int box3dChunkCountZ;

        /// <summary>
        /// Map size in cells; Awake sets both to 4096, and the map's first cell sits at world −2048
        /// on each axis.
        /// </summary>
        private int mapWidth;
        private int mapDepth;

        private int collisionKernel;
        private int modifyKernel;
        private int copyKernel;
        /// <summary>
        /// These kernel indices start at −1, and the code checks for a value below zero before
        /// using them.
        /// </summary>
        private int hfmCollisionKernel = -1;
        private int copyEffectsKernel = -1;
        private bool uploadPending; // set when full upload is pending e.g. after copying entire height texture
        private Material materialHighQuality;

        private ComputeBuffer editBuffer;
        private ComputeBuffer copyBuffer;
        /// <summary>
        /// Managed staging arrays for queued edits. When too small they are replaced by arrays
        /// twice the needed size and are then reused from frame to frame.
        /// </summary>
        private HeightEdit[] editArray = new HeightEdit[16];
        private EffectsEdit[] effectsEditArray = new EffectsEdit[16];

        private int effectsModifyKernel;
        private ComputeBuffer effectsEditBuffer;
        /// <summary>
        /// Queued effects writes in world coordinates; the next Update applies and clears them.
        /// </summary>
        private readonly List<(int x, int z, float cullValue, float maskValue)> pendingEffectsSets = new List<(int, int, float, float)>();

        private const int HeightfieldMeshCollisionInstanceGPUStrideBytes = 16; // Vector3 rootPos (12) + int templateIndex (4)

        private int heightfieldMeshQueryKernel = -1;
        /// <summary>
        /// True from dispatching a mesh-collision query until its last readback callback. While it
        /// is set, new queries get an empty result, so only one query uses the shared buffers at a
        /// time.
        /// </summary>
        private bool heightfieldMeshQueryReadbackPending;
        private ComputeBuffer heightfieldMeshQueryCellsBuffer;
        private ComputeBuffer heightfieldMeshQueryCandidatesBuffer;
        private readonly ComputeBufferPool _heightfieldMeshQueryCountPool = ComputeBufferPool.GetShared(4, ComputeBufferType.Raw);
        private ComputeBuffer heightfieldMeshQueryCountBuffer;
        /// <summary>
        /// Caller's callback for the query in flight; it is cleared just before it is invoked.
        /// </summary>
        private Action<HeightfieldMeshCollisionInstanceGPU[]> heightfieldMeshQueryCallback;
        /// <summary>
        /// Shared zero-length result used on every empty or failed path, so those paths allocate
        /// nothing.
        /// </summary>
        private static readonly HeightfieldMeshCollisionInstanceGPU[] EmptyHeightfieldMeshCollisionInstances = Array.Empty<HeightfieldMeshCollisionInstanceGPU>();

        /// <summary>
        /// Converts raw byte heights to world units. Raw 255 becomes 127.5, which is the max Y
        /// value given to the shaders.
        /// </summary>
        private const float heightMultiplier = 0.5f;
        /// <summary>
        /// Passed to HeightfieldJobData, where it scales raw bytes the same way heightMultiplier
        /// does.
        /// </summary>
        private const float heightScale = 0.5f;

        /// <summary>
        /// Cache of world-height min and max per rectangle, keyed by the packed minimum corner
        /// only. It is cleared whenever heights change or an upload is queued.
        /// </summary>
        private readonly Dictionary<uint, ChunkHeightRange> chunkHeightRanges = new Dictionary<uint, ChunkHeightRange>();
        /// <summary>
        /// Queued height writes in world coordinates with raw bytes. Update applies them in list
        /// order, so on the CPU side a later write to the same cell wins.
        /// </summary>
        private readonly List<(int x, int z, byte height)> pendingHeightSets = new List<(int x, int z, byte height)>();
        private int clearEffectsKernel;
        private int uploadEffectsKernel;
        /// <summary>
        /// Threads per group for the effects edit kernels, and the largest group count
        /// DispatchEffectsEdits puts on one dispatch axis.
        /// </summary>
        private const int EffectsEditThreadsPerGroup = 8;
        private const int MaxComputeDispatchGroups = 65535;
        private const string WorldSerializationSectionId = "heightfield";

        /// <summary>
        /// Example: raw 37 gives 18.5 world units.
        /// </summary>
        public static float RawHeightToWorldHeight(byte rawHeight)
        {
            return rawHeight * heightMultiplier;
        }

        /// <summary>
        /// Inverse of RawHeightToWorldHeight with rounding and clamping. For example, 10.3 becomes
        /// 20.6 and rounds to 21; negative inputs give 0, and inputs above about 127.75 give 255.
        /// </summary>
        public static byte WorldHeightToRawHeight(float worldHeight)
        {
            return (byte)Mathf.Clamp(Mathf.RoundToInt(worldHeight / heightMultiplier), 0, 255);
        }

        /// <summary>
        /// Two floats per cell: the cull value in red and the mask value in green, as written by
        /// Update and read back by save.
        /// </summary>
        public RenderTexture EffectsTexture { get { return effectsTexture; } }
        /// <summary>
        /// Raised at the end of UploadAllTiles, after the copy dispatch is issued.
        /// </summary>
        public event System.Action OnAllTilesUploaded;
        /// <summary>
        /// Raised from Update once per queued height write, after the CPU array is updated, with
        /// the world cell and raw height.
        /// </summary>
        public event System.Action<int2, byte> OnHeightfieldPointModified;
        /// <summary>
        /// Raised from Update once per queued effects write, after its dispatch is issued, with the
        /// world cell.
        /// </summary>
        public event System.Action<int2> OnEffectsTexturePixelChange;

        /// <summary>
        /// Sizes every CPU and GPU store from the fixed map size and binds them to shaders.
        /// QueueUpload at the end makes the first Update copy the initial zeroed heights into the
        /// texture.
        /// </summary>
        private void Awake()
        {
            mapWidth = 4096;
            mapDepth = 4096;

            // With subdivisions 4: 16 chunks per axis, each 4096 / 16 = 256 cells wide.
            int chunkDivisions = 1 << subdivisions;
            box3dChunkWidth = mapWidth / chunkDivisions;
            box3dChunkDepth = mapDepth / chunkDivisions;
            box3dChunkCountX = chunkDivisions;
            box3dChunkCountZ = chunkDivisions;

            box3dHeightValues = new NativeArray<float>(mapWidth * mapDepth, Allocator.Persistent);
            // One uint packs four raw height bytes, so 4096 × 4096 bytes need 4,194,304 uints; the
            // +3 rounds up when the cell count is not a multiple of four. copyBuffer has the same
            // element count.
            flatStaging = new NativeArray<uint>((mapWidth * mapDepth + 3) / 4, Allocator.Persistent);
            copyBuffer = new ComputeBuffer((mapWidth * mapDepth + 3) / 4, 4, ComputeBufferType.Raw);

            // A single 8-bit channel holding raw height / 255. Random write lets the compute
            // kernels edit it, and point filtering keeps each cell's value exact.
            var desc = new RenderTextureDescriptor(mapWidth, mapDepth, RenderTextureFormat.R8, 0)
            {
                enableRandomWrite = true,
                useMipMap = false,
                sRGB = false
            };

            heightfieldTexture = new RenderTexture(desc) { name = "HeightfieldTex" };
            heightfieldTexture.filterMode = FilterMode.Point;
            heightfieldTexture.wrapMode = TextureWrapMode.Clamp;
            heightfieldTexture.anisoLevel = 0;
            heightfieldTexture.Create();

            // Fixed at 4096 × 4096, the same as the map, so world cells map to its pixels with the
            // same 2048 offset.
            var effectsDesc = new RenderTextureDescriptor(4096, 4096, RenderTextureFormat.RGFloat, 0)
            {
                enableRandomWrite = true,
                useMipMap = false,
                sRGB = false
            };

            effectsTexture = new RenderTexture(effectsDesc) { name = "HeightfieldEffectsTex" };
            effectsTexture.filterMode = FilterMode.Bilinear;
            effectsTexture.wrapMode = TextureWrapMode.Clamp;
            effectsTexture.anisoLevel = 0;
            effectsTexture.Create();

            if (heightfieldMeshQueryShader != null)
            {
                heightfieldMeshQueryKernel = heightfieldMeshQueryShader.FindKernel("QueryCollisionInstances");
            }

            if (material != null)
            {
                // A private copy of the base material with the rounded-heightfield keyword on. It
                // is used only for the high-quality center mesh and is destroyed in OnDestroy.
                materialHighQuality = new Material(material);
                materialHighQuality.EnableKeyword("HEIGHTFIELD_ROUNDED");
            }

            if (collisionComputeShader)
            {
                // Both collision kernels get the height texture and map constants once here; the
                // per-call collision methods then set only per-call values.
                collisionKernel = collisionComputeShader.FindKernel("ApplyHeightfield");
                hfmCollisionKernel = collisionComputeShader.FindKernel("ApplyHeightfieldMeshCollisions");
                SetHeightfieldUniforms(collisionComputeShader, collisionKernel);
                SetHeightfieldUniforms(collisionComputeShader, hfmCollisionKernel);
            }

            if (modifyComputeShader)
            {
                modifyKernel = modifyComputeShader.FindKernel("ModifyHeightfield");
                copyKernel = modifyComputeShader.FindKernel("CopyToTexture");
                copyEffectsKernel = modifyComputeShader.FindKernel("CopyEffectsToTexture");
                effectsModifyKernel = modifyComputeShader.FindKernel("ModifyEffectsTexture");
                clearEffectsKernel = modifyComputeShader.FindKernel("ClearEffectsTexture");
                uploadEffectsKernel = modifyComputeShader.FindKernel("UploadEffectsTexture");
            }

            // Must come after the textures are created so the global bindings refer to them.
            SetGlobalHeightfieldUniforms();
            QueueUpload();

            // Gives each assigned mesh a box 2047 wide and deep and 256 tall around its origin, so
            // culling uses that box rather than the mesh's own extents.
            var bounds = new Bounds(Vector3.zero, new Vector3(2047, 256, 2047));
            if (centerMeshLowQuality != null) centerMeshLowQuality.bounds = bounds;
            if (centerHighQualityMesh != null) centerHighQualityMesh.bounds = bounds;
            if (centerRingHighQuality != null) centerRingHighQuality.bounds = bounds;
            if (lodMesh != null) lodMesh.bounds = bounds;
        }

        /// <summary>
        /// Ignores a null serializer; otherwise registers the save and load coroutines under the
        /// heightfield section id.
        /// </summary>
        public void RegisterWorldSerialization(WorldSerializer serializer)
        {
            if (serializer == null)
            {
                return;
            }

            serializer.Register(WorldSerializationSectionId, this, 50, SaveWorldSerialization, LoadWorldSerialization);
        }

        /// <summary>
        /// Coroutine that writes the section. Because it is an iterator, the stream and state
        /// checks run on the first MoveNext, not when the method is called. Heights are taken from
        /// the CPU array on that first step, while effects are whatever the GPU texture holds when
        /// the readback runs.
        /// </summary>
        private IEnumerator SaveWorldSerialization(MemoryStream stream)
        {
            var readback = new EffectsReadback();
            if (stream == null || !stream.CanWrite)
            {
                throw new ArgumentException("A writable stream is required.", nameof(stream));
            }
            if (!box3dHeightValues.IsCreated || effectsTexture == null)
            {
                throw new InvalidOperationException("Heightfield data is not initialized.");
            }

            var heights = new byte[box3dHeightValues.Length];
            // Example: a stored world height of 18.5 is written as byte 37.
            for (int i = 0; i < heights.Length; i++)
            {
                heights[i] = WorldHeightToRawHeight(box3dHeightValues[i]);
            }

            // Reads the whole 4096 × 4096 RGFloat texture, eight bytes per cell. OnReadback sets
            // complete even on failure, so this loop ends once the request finishes.
            AsyncGPUReadback.Request(effectsTexture, 0, TextureFormat.RGFloat, readback.OnReadback);
            while (!readback.complete)
            {
                yield return null;
            }

            if (readback.readbackError != null)
            {
                throw readback.readbackError;
            }
            // The readback must return exactly one Vector2 per texel; any other size is treated as
            // bad data.
            if (readback.effects == null || readback.effects.Length != effectsTexture.width * effectsTexture.height)
            {
                throw new InvalidDataException("Heightfield effects readback returned an unexpected size.");
            }

            // Cells are collected in row-major order. A mostly empty texture therefore costs a few
            // bytes in the file instead of its full 128 MiB.
            var edits = new List<EffectsEdit>();
            for (int z = 0; z < effectsTexture.height; z++)
            {
                for (int x = 0; x < effectsTexture.width; x++)
                {
                    var value = readback.effects[z * effectsTexture.width + x];
                    if (value.x != 0f || value.y != 0f)
                    {
                        edits.Add(new EffectsEdit
                        {
                            texX = x,
                            texZ = z,
                            cullValue = value.x,
                            maskValue = value.y
                        });
                    }
                }
            }

            // leaveOpen keeps the serializer's stream usable after the writer is disposed. The
            // layout, checked field by field in ReadWorldSnapshot, is: magic, width, depth, origin
            // X and Z, height count, raw height bytes, effects width and depth, edit count, then
            // 16 bytes per edit (x, z, cull, mask).
            using var writer = new BinaryWriter(stream, System.Text.Encoding.UTF8, true);
            Tools.WriteSerializationMagic(writer, 72, 70, 68);
            writer.Write(mapWidth);
            writer.Write(mapDepth);
            writer.Write(-2048);
            writer.Write(-2048);
            writer.Write(heights.Length);
            writer.Write(heights);
            writer.Write(effectsTexture.width);
            writer.Write(effectsTexture.height);
            // Store only non-zero effects cells.
            writer.Write(edits.Count);
            foreach (var edit in edits)
            {
                writer.Write(edit.texX);
                writer.Write(edit.texZ);
                writer.Write(edit.cullValue);
                writer.Write(edit.maskValue);
            }
        }

        /// <summary>
        /// Coroutine that replaces all height and effects data from a section. The snapshot is
        /// fully read and checked before any state changes, so bad data throws and leaves the
        /// terrain as it was. Edits queued before the load are discarded rather than applied on top
        /// of the loaded data.
        /// </summary>
        private IEnumerator LoadWorldSerialization(MemoryStream stream)
        {
            if (modifyComputeShader == null || effectsTexture == null || clearEffectsKernel < 0 || uploadEffectsKernel < 0)
            {
                throw new InvalidOperationException("Heightfield effects upload is not initialized.");
            }

            var snapshot = ReadWorldSnapshot(stream);
            pendingHeightSets.Clear();
            pendingEffectsSets.Clear();

            // Bytes become world units (raw × 0.5). The GPU texture and physics chunks catch up
            // through QueueUpload, whose full upload runs in the next Update.
            for (int i = 0; i < snapshot.heights.Length; i++)
            {
                box3dHeightValues[i] = snapshot.heights[i] * heightMultiplier;
            }
            chunkHeightRanges.Clear();
            QueueUpload();

            // The whole effects texture is zeroed first, in 512 × 512 groups of 8 × 8, because the
            // file lists only non-zero cells and every unlisted cell must end up zero.
            modifyComputeShader.SetTexture(clearEffectsKernel, "_EffectsModifyTex", effectsTexture);
            modifyComputeShader.SetInt("_EffectsTextureWidth", effectsTexture.width);
            modifyComputeShader.SetInt("_EffectsTextureDepth", effectsTexture.height);
            modifyComputeShader.Dispatch(clearEffectsKernel, (effectsTexture.width + 7) / 8, (effectsTexture.height + 7) / 8, 1);

            if (snapshot.effects.Length > 0)
            {
                // Grown, never shrunk. The 16-byte stride matches EffectsEdit's four 4-byte
                // fields, and at least 16 elements are allocated.
                if (effectsEditBuffer == null || effectsEditBuffer.count < snapshot.effects.Length)
                {
                    effectsEditBuffer?.Release();
                    effectsEditBuffer = new ComputeBuffer(
                        Mathf.Max(snapshot.effects.Length, HeightfieldMeshCollisionInstanceGPUStrideBytes),
                        HeightfieldMeshCollisionInstanceGPUStrideBytes);
                }
                effectsEditBuffer.SetData(snapshot.effects, 0, 0, snapshot.effects.Length);
                modifyComputeShader.SetBuffer(uploadEffectsKernel, Constants.effectsEditsID, effectsEditBuffer);
                modifyComputeShader.SetTexture(uploadEffectsKernel, "_EffectsModifyTex", effectsTexture);
                // Dispatches the upload kernel over the loaded edits; DispatchEffectsEdits spreads
                // the count across two axes when one is not enough.
                DispatchEffectsEdits(uploadEffectsKernel, snapshot.effects.Length);
            }
            yield return null;
        }

        /// <summary>
        /// Parses the layout written by SaveWorldSerialization and throws InvalidDataException on
        /// any mismatch. Dimensions and origin must equal this scene's exactly, since nothing is
        /// resampled, and the section must end right after the last edit.
        /// </summary>
        private HeightfieldWorldSnapshot ReadWorldSnapshot(Stream stream)
        {
            if (stream == null || !stream.CanRead)
            {
                throw new ArgumentException("A readable stream is required.", nameof(stream));
            }

            using var reader = new BinaryReader(stream, System.Text.Encoding.UTF8, true);
            Tools.ReadSerializationMagic(reader, stream, 72, 70, 68, "heightfield section");
            int width = reader.ReadInt32();
            int depth = reader.ReadInt32();
            int originX = reader.ReadInt32();
            int originZ = reader.ReadInt32();
            int heightCount = reader.ReadInt32();
            if (width != mapWidth || depth != mapDepth || originX != -2048 || originZ != -2048 || heightCount != mapWidth * mapDepth)
            {
                throw new InvalidDataException("Heightfield dimensions or origin do not match this scene.");
            }
            // ReadBytes returns fewer bytes at the end of the stream instead of throwing, so this
            // length check is what catches a cut-off section.
            byte[] heights = reader.ReadBytes(heightCount);
            if (heights.Length != heightCount)
            {
                throw new InvalidDataException("Heightfield section ended during height data.");
            }

            int effectsWidth = reader.ReadInt32();
            int effectsDepth = reader.ReadInt32();
            int expectedEffectsWidth = effectsTexture != null ? effectsTexture.width : 4096;
            int expectedEffectsDepth = effectsTexture != null ? effectsTexture.height : 4096;
            if (effectsWidth != expectedEffectsWidth || effectsDepth != expectedEffectsDepth)
            {
                throw new InvalidDataException("Heightfield effects dimensions do not match this scene.");
            }
            int editCount = reader.ReadInt32();
            // Computed in long so the product cannot overflow. A negative count, or one above the
            // total cell count, cannot be valid.
            long maxEditCount = (long)effectsWidth * effectsDepth;
            if (editCount < 0 || editCount > maxEditCount)
            {
                throw new InvalidDataException("Invalid heightfield effects count.");
            }
            var effects = new EffectsEdit[editCount];
            for (int i = 0; i < editCount; i++)
            {
                int x = reader.ReadInt32();
                int z = reader.ReadInt32();
                // Casting to uint turns negative coordinates into huge values, so one comparison
                // rejects both values below zero and values past the edge.
                if ((uint)x >= effectsWidth || (uint)z >= effectsDepth)
                {
                    throw new InvalidDataException("Heightfield effects coordinate is out of range.");
                }
                effects[i] = new EffectsEdit
                {
                    texX = x,
                    texZ = z,
                    cullValue = reader.ReadSingle(),
                    maskValue = reader.ReadSingle()
                };
            }
            if (stream.Position != stream.Length)
            {
                throw new InvalidDataException("Heightfield section contains trailing data.");
            }
            return new HeightfieldWorldSnapshot { heights = heights, effectsWidth = effectsWidth, effectsDepth = effectsDepth, effects = effects };
        }

        /// <summary>
        /// Requests a full CPU-to-GPU height copy at the end of the next Update. It also marks
        /// every existing physics chunk dirty, so each rebuilds on its next EnsureHeightfieldChunk.
        /// Needed after bulk changes to the height array that bypass SetRawHeight.
        /// </summary>
        public void QueueUpload()
        {
            uploadPending = true;
            chunkHeightRanges.Clear();
            MarkAllBox3dChunksDirty();
        }

        public void EnsureHeightfieldChunk(Vector2 xz)
        {
            EnsureHeightfieldChunk(xz.x, xz.y);
        }

        /// <summary>
        /// Floors the position to a cell and ignores positions outside the map. A chunk whose body
        /// is valid and not dirty is left alone. Example with 256-cell chunks: world (0.7, −2048)
        /// floors to cell (0, −2048), local (2048, 0), chunk (8, 0).
        /// </summary>
        public void EnsureHeightfieldChunk(float worldX, float worldZ)
        {
            int worldCellX = Mathf.FloorToInt(worldX);
            int worldCellZ = Mathf.FloorToInt(worldZ);
            if (!TryGetChunkCoordFromWorldCell(worldCellX, worldCellZ, out int chunkX, out int chunkZ))
            {
                return;
            }

            var chunk = GetOrCreateBox3dChunk(chunkX, chunkZ);
            if (!chunk.dirty && chunk.body.IsValid)
            {
                return;
            }

            RebuildBox3dChunk(chunk);
        }

        /// <summary>
        /// Offsets by 2048 to get map-local cells and casts to uint, so negative values fail the
        /// same range test as values that are too large. On failure both outputs are −1.
        /// </summary>
        private bool TryGetChunkCoordFromWorldCell(int worldX, int worldZ, out int chunkX, out int chunkZ)
        {
            int localX = worldX - -2048;
            int localZ = worldZ - -2048;
            if ((uint)localX >= (uint)mapWidth || (uint)localZ >= (uint)mapDepth)
            {
                chunkX = -1;
                chunkZ = -1;
                return false;
            }

            chunkX = localX / box3dChunkWidth;
            chunkZ = localZ / box3dChunkDepth;
            return true;
        }

        /// <summary>
        /// Row-major key: with 16 chunks per axis, chunk (3, 2) has key 2 × 16 + 3 = 35.
        /// </summary>
        private static int GetChunkKey(int chunkX, int chunkZ, int chunkCountX)
        {
            return chunkZ * chunkCountX + chunkX;
        }

        /// <summary>
        /// A new chunk has one extra row and column of samples, so it shares its far-edge heights
        /// with the next chunk; the last chunk on each axis is clamped to the map edge. Example
        /// with 256-cell chunks: chunk 0 spans samples 0..256 (257 wide), and chunk 15 spans
        /// 3840..4095 (256 wide).
        /// </summary>
        private Box3dChunk GetOrCreateBox3dChunk(int chunkX, int chunkZ)
        {
            int key = GetChunkKey(chunkX, chunkZ, box3dChunkCountX);
            if (box3dChunks.TryGetValue(key, out Box3dChunk chunk))
            {
                return chunk;
            }

            chunk = new Box3dChunk
            {
                startX = chunkX * box3dChunkWidth,
                startZ = chunkZ * box3dChunkDepth,
                width = Mathf.Min(box3dChunkWidth + 1, mapWidth - (chunkX * box3dChunkWidth)),
                depth = Mathf.Min(box3dChunkDepth + 1, mapDepth - (chunkZ * box3dChunkDepth)),
                dirty = true
            };

            box3dChunks[key] = chunk;
            return chunk;
        }

        /// <summary>
        /// Touches only chunks already created; chunks created later start dirty anyway.
        /// </summary>
        private void MarkAllBox3dChunksDirty()
        {
            foreach (var chunk in box3dChunks.Values)
            {
                chunk.dirty = true;
            }
        }

        /// <summary>
        /// Because chunks overlap by one sample, a cell on a chunk's first row or column is also
        /// the previous chunk's extra row or column, and a corner cell belongs to up to four
        /// chunks. Example with 256-cell chunks: local x 512 lies in chunk 2 and in chunk 1's last
        /// column, so both are marked.
        /// </summary>
        private void MarkBox3dChunkDirtyForCell(int worldX, int worldZ)
        {
            if (!TryGetChunkCoordFromWorldCell(worldX, worldZ, out int chunkX, out int chunkZ))
            {
                return;
            }

            MarkBox3dChunkDirty(chunkX, chunkZ);

            int localX = worldX - -2048;
            int localZ = worldZ - -2048;
            if (chunkX > 0 && localX % box3dChunkWidth == 0)
            {
                MarkBox3dChunkDirty(chunkX - 1, chunkZ);
            }
            if (chunkZ > 0 && localZ % box3dChunkDepth == 0)
            {
                MarkBox3dChunkDirty(chunkX, chunkZ - 1);
            }
            if (chunkX > 0 && chunkZ > 0 && localX % box3dChunkWidth == 0 && localZ % box3dChunkDepth == 0)
            {
                MarkBox3dChunkDirty(chunkX - 1, chunkZ - 1);
            }
        }

        /// <summary>
        /// Ignores chunks that were never created.
        /// </summary>
        private void MarkBox3dChunkDirty(int chunkX, int chunkZ)
        {
            int key = GetChunkKey(chunkX, chunkZ, box3dChunkCountX);
            if (box3dChunks.TryGetValue(key, out var chunk))
            {
                chunk.dirty = true;
            }
        }

        /// <summary>
        /// Replaces a chunk's physics body with one built from the current CPU heights. While the
        /// component is disabled, or before the height array exists, it does nothing and the chunk
        /// keeps its state. The old body and height field are destroyed first, and the per-chunk
        /// sample buffer is reused when its size still matches.
        /// </summary>
        private unsafe void RebuildBox3dChunk(Box3dChunk chunk)
        {
            if (!isActiveAndEnabled || !box3dHeightValues.IsCreated)
            {
                return;
            }

            if (chunk.body.IsValid)
            {
                chunk.body.Destroy();
                chunk.body = default;
                chunk.shape = default;
            }

            if (chunk.heightField.IsCreated)
            {
                chunk.heightField.Destroy();
            }

            int count = chunk.width * chunk.depth;
            if (!chunk.heights.IsCreated || chunk.heights.Length != count)
            {
                if (chunk.heights.IsCreated)
                {
                    chunk.heights.Dispose();
                }

                // Uninitialized memory is enough here because the loop below writes every element.
                chunk.heights = new NativeArray<float>(count, Allocator.Persistent, NativeArrayOptions.UninitializedMemory);
            }

            for (int z = 0; z < chunk.depth; z++)
            {
                // Each row copies width samples from the chunk's start in the map-wide array. With
                // the extra edge sample, this reads the next chunk's first row and column.
                int worldOffset = ((chunk.startZ + z) * mapWidth) + chunk.startX;
                int localOffset = z * chunk.width;
                for (int x = 0; x < chunk.width; x++)
                {
                    chunk.heights[localOffset + x] = box3dHeightValues[worldOffset + x];
                }
            }

            // The span views the chunk's own buffer, not the map-wide array, so later writes to
            // the map array do not reach this chunk until it is rebuilt.
            var src = (float*)NativeArrayUnsafeUtility.GetUnsafeReadOnlyPtr(chunk.heights);
            var span = new ReadOnlySpan<float>(src, count);
            // Unit spacing per sample. 255f / 2 equals the largest world height, raw 255 × 0.5.
            chunk.heightField = HeightField.Create(
                span,
                chunk.width,
                chunk.depth,
                new Unity.Mathematics.float3(1.0f, 1.0f, 1.0f),
                0.0f,
                255f / 2,
                false);

            var hybridWorld = Box3dWorld.Instance;
            var bodyDef = BodyDef.Default;
            bodyDef.Type = BodyType.Static;
            // Places the static body at the chunk's world-space minimum corner, so sample (0, 0)
            // lands on world cell (startX − 2048, startZ − 2048).
            bodyDef.Position = new float3(-2048 + chunk.startX, 0, -2048 + chunk.startZ);
            chunk.body = hybridWorld.World.CreateBody(ref bodyDef);
            {
                var shapeDef = ShapeDef.Default;
                chunk.shape = chunk.body.CreateHeightFieldShape(ref shapeDef, chunk.heightField);
                // Cleared only after the shape is created, so an exception above leaves the chunk
                // dirty and the next EnsureHeightfieldChunk rebuilds it.
                chunk.dirty = false;
            }
        }

        /// <summary>
        /// Publishes both textures and the map extents as global shader properties, with 127.5 as
        /// the top world height, and sets the effects texture on both terrain materials. Update
        /// calls it again after each full upload.
        /// </summary>
        private void SetGlobalHeightfieldUniforms()
        {
            Shader.SetGlobalTexture("_HeightfieldTex", heightfieldTexture);
            Shader.SetGlobalInteger("_HeightfieldMapWidth", mapWidth);
            Shader.SetGlobalInteger("_HeightfieldMapDepth", mapDepth);
            Shader.SetGlobalInteger("_HeightfieldMinX", -2048);
            Shader.SetGlobalInteger("_HeightfieldMinZ", -2048);
            Shader.SetGlobalFloat("_HeightfieldMaxY", 127.5f);
            Shader.SetGlobalTexture("_HeightfieldEffectsTex", effectsTexture);
            if (material != null)
                material.SetTexture("_HeightfieldEffectsTex", effectsTexture);
            if (materialHighQuality != null)
                materialHighQuality.SetTexture("_HeightfieldEffectsTex", effectsTexture);
        }

        /// <summary>
        /// Cells outside the map are dropped here. An accepted write reaches the texture during the
        /// next Update.
        /// </summary>
        public void SetEffectsTexturePixel(int worldX, int worldZ, float cullValue, float maskValue = 0f)
        {
            int texX = worldX - -2048;
            int texZ = worldZ - -2048;
            if ((uint)texX >= (uint)mapWidth || (uint)texZ >= (uint)mapDepth)
                return;
            pendingEffectsSets.Add((worldX, worldZ, cullValue, maskValue));
        }

        /// <summary>
        /// Each group runs 8 threads, and _EffectsDispatchWidth gives the kernel the thread count
        /// per row of groups. Example: 1,000,000 edits need 125,000 groups, more than 65,535, so
        /// the grid becomes 65,535 × 2 groups with 524,280 threads per row. 20 edits use 3 × 1
        /// groups.
        /// </summary>
        private void DispatchEffectsEdits(int kernel, int count)
        {
            if (count <= 0)
                return;

            // SV_GroupID.x is 16 bits wide. Increase y once the safe x limit is reached.
            int dispatchWidth = Mathf.Min(MaxComputeDispatchGroups, (count + EffectsEditThreadsPerGroup - 1) / EffectsEditThreadsPerGroup);
            int threadsPerDispatchRow = dispatchWidth * EffectsEditThreadsPerGroup;
            int dispatchHeight = (count - 1) / threadsPerDispatchRow + 1;

            modifyComputeShader.SetInt("_EffectsEditCount", count);
            modifyComputeShader.SetInt("_EffectsDispatchWidth", threadsPerDispatchRow);
            modifyComputeShader.Dispatch(kernel, dispatchWidth, dispatchHeight, 1);
        }

        /// <summary>
        /// Asks the GPU which collision-mesh instances stand in the given packed cells, and
        /// delivers them through onResult, normally a few frames later. A null onResult makes the
        /// call do nothing. Each early exit calls onResult at once with an empty array. If the
        /// component is destroyed while a query is pending, the callback is dropped without being
        /// called.
        /// </summary>
        public void GetHeightfieldMeshCollisionInstances(List<uint> cells, HeightfieldMesh[] collisionMeshes, Action<HeightfieldMeshCollisionInstanceGPU[]> onResult)
        {
            if (onResult == null)
            {
                return;
            }

            if (!isActiveAndEnabled || World.isShuttingDown || cells == null || collisionMeshes == null || cells.Count == 0 || collisionMeshes.Length == 0)
            {
                onResult(EmptyHeightfieldMeshCollisionInstances);
                return;
            }

            if (heightfieldMeshQueryShader == null || heightfieldMeshQueryKernel < 0)
            {
                onResult(EmptyHeightfieldMeshCollisionInstances);
                return;
            }

            // The query output is fixed-capacity and shared across dispatches. Concurrent
            // requests would race on its hidden append counter and overwrite each other's
            // result. Collision updates already skip while their readback is pending; if a
            // caller violates that contract, preserve existing mesh colliders instead.
            if (heightfieldMeshQueryReadbackPending)
            {
                onResult(EmptyHeightfieldMeshCollisionInstances);
                return;
            }

            // Counts only meshes that can collide, to size the output as cells × eligible meshes.
            // Example: 300 cells and 3 eligible meshes give room for 900 candidates. The readback
            // count is clamped to that figure.
            int collisionMeshCount = 0;
            for (int i = 0; i < collisionMeshes.Length; i++)
            {
                var collisionMesh = collisionMeshes[i];
                if (collisionMesh == null || !collisionMesh.collisions || collisionMesh.collisionRadius <= 0.0f || collisionMesh.collisionHeight <= 0.0f)
                {
                    continue;
                }

                collisionMeshCount++;
            }

            if (collisionMeshCount == 0)
            {
                onResult(EmptyHeightfieldMeshCollisionInstances);
                return;
            }

            int cellCount = cells.Count;
            int maxCandidateCount = cellCount * collisionMeshCount;
            EnsureHeightfieldMeshQueryBufferCapacity(cellCount, maxCandidateCount);

            heightfieldMeshQueryCellsBuffer.SetData(cells, 0, 0, cellCount);
            // Reset once, before all dispatches, so every mesh appends into the same buffer and
            // the final count covers them all.
            heightfieldMeshQueryCandidatesBuffer.SetCounterValue(0);

            heightfieldMeshQueryShader.SetInt("_QueryCellCount", cellCount);
            heightfieldMeshQueryShader.SetBuffer(heightfieldMeshQueryKernel, "_QueryCells", heightfieldMeshQueryCellsBuffer);
            heightfieldMeshQueryShader.SetBuffer(heightfieldMeshQueryKernel, "_CollisionQueryCandidates", heightfieldMeshQueryCandidatesBuffer);
            BindToComputeShader(heightfieldMeshQueryShader, heightfieldMeshQueryKernel);
            heightfieldMeshQueryShader.SetTexture(heightfieldMeshQueryKernel, "_HeightfieldEffectsTex", effectsTexture);

            var meshes = World.heightfieldMeshes;
            // One dispatch per eligible mesh with that mesh's parameters. The template index is
            // the mesh's position in collisionMeshes, counting skipped entries, so results index
            // straight back into the caller's array. With 64 threads per group, 300 cells need 5
            // groups.
            for (int meshIndex = 0; meshIndex < collisionMeshes.Length; meshIndex++)
            {
                var collisionMesh = collisionMeshes[meshIndex];
                if (collisionMesh == null || !collisionMesh.collisions || collisionMesh.collisionRadius <= 0.0f || collisionMesh.collisionHeight <= 0.0f)
                {
                    continue;
                }

                // The floor of 0.0001 keeps the cell size positive; without the shared mesh
                // registry it defaults to 1.
                float cellSize = meshes != null ? Mathf.Max(0.0001f, meshes.GetCellSizeForDef(collisionMesh)) : 1.0f;
                heightfieldMeshQueryShader.SetFloat("_CollisionMeshDensity", collisionMesh.collisionDensity);
                heightfieldMeshQueryShader.SetFloat("_CollisionMeshRandomness", collisionMesh.collisionRandomness);
                heightfieldMeshQueryShader.SetFloat("_CollisionMeshRadius", collisionMesh.collisionRadius);
                heightfieldMeshQueryShader.SetFloat("_CollisionMeshHeight", collisionMesh.collisionHeight);
                heightfieldMeshQueryShader.SetFloat("_CollisionMeshCellSize", cellSize);
                heightfieldMeshQueryShader.SetInt("_CollisionMeshTemplateIndex", meshIndex);
                heightfieldMeshQueryShader.Dispatch(heightfieldMeshQueryKernel, (cellCount + 63) / 64, 1, 1);
            }

            // Set before the readback is issued, so any second call in the meantime is turned
            // away.
            heightfieldMeshQueryReadbackPending = true;
            heightfieldMeshQueryCallback = onResult;

            // Copies the append counter into the count buffer. The first readback fetches that
            // 4-byte count, and OnHeightfieldMeshQueryCountReadback then reads back only that many
            // candidates.
            ComputeBuffer.CopyCount(heightfieldMeshQueryCandidatesBuffer, heightfieldMeshQueryCountBuffer, 0);
            AsyncGPUReadback.Request(heightfieldMeshQueryCountBuffer, sizeof(uint), 0, request => OnHeightfieldMeshQueryCountReadback(request, maxCandidateCount));
        }

        /// <summary>
        /// The texture binding is per kernel, so each kernel that samples the heightfield needs its
        /// own call; the integer and float constants are set on the shader as a whole.
        /// </summary>
        private void SetHeightfieldUniforms(ComputeShader cs, int kernel)
        {
            cs.SetTexture(kernel, "_HeightfieldTex", heightfieldTexture);
            cs.SetInt("_HeightfieldMapWidth", mapWidth);
            cs.SetInt("_HeightfieldMapDepth", mapDepth);
            cs.SetInt("_HeightfieldMinX", -2048);
            cs.SetInt("_HeightfieldMinZ", -2048);
            cs.SetFloat(Constants.heightfieldMaxYID, 127.5f);
        }

        // Called by external systems to mirror this heightfield to another compute shader.
        public void BindToComputeShader(ComputeShader cs, int kernel)
        {
            SetHeightfieldUniforms(cs, kernel);
        }

        /// <summary>
        /// Re-quantizes the stored float to a byte; cells outside the map read as 0.
        /// </summary>
        public byte GetRawHeight(int worldX, int worldZ)
        {
            int texX = worldX - -2048;
            int texZ = worldZ - -2048;
            if ((uint)texX >= (uint)mapWidth || (uint)texZ >= (uint)mapDepth)
                return 0;
            return WorldHeightToRawHeight(box3dHeightValues[texZ * mapWidth + texX]);
        }

        /// <summary>
        /// Interpolates the surface at any world position across the two triangles of its cell,
        /// split along the A–C diagonal, where A = (x, z), B = (x+1, z), C = (x+1, z+1) and D = (x,
        /// z+1). Points whose X fraction is at least their Z fraction use triangle ABC; the others
        /// use ACD. Example: corners A 0, B 2, C 4, D 1 at fractions (0.5, 0.25) use ABC and give 0
        /// + 2 × 0.5 + 2 × 0.25 = 1.5.
        /// </summary>
        public float GetWorldHeight(float worldX, float worldZ)
        {
            int worldCellX = Mathf.FloorToInt(worldX);
            int worldCellZ = Mathf.FloorToInt(worldZ);
            float fracX = worldX - worldCellX;
            float fracZ = worldZ - worldCellZ;

            int texX = worldCellX - -2048;
            int texZ = worldCellZ - -2048;

            float hA;
            float hB;
            float hC;
            float hD;
            // The fast path reads all four corners directly when x+1 and z+1 stay inside the map.
            // The last row and column, and anything outside, go through GetScaledHeight, which
            // returns 0 outside the map.
            if ((uint)texX < (uint)(mapWidth - 1) && (uint)texZ < (uint)(mapDepth - 1))
            {
                int idxA = texZ * mapWidth + texX;
                int idxC = idxA + mapWidth;
                hA = box3dHeightValues[idxA];
                hB = box3dHeightValues[idxA + 1];
                hC = box3dHeightValues[idxC + 1];
                hD = box3dHeightValues[idxC];
            }
            else
            {
                hA = GetScaledHeight(worldCellX, worldCellZ);
                hB = GetScaledHeight(worldCellX + 1, worldCellZ);
                hC = GetScaledHeight(worldCellX + 1, worldCellZ + 1);
                hD = GetScaledHeight(worldCellX, worldCellZ + 1);
            }

            return fracX >= fracZ
                ? hA + (hB - hA) * fracX + (hC - hB) * fracZ
                : hA + (hC - hD) * fracX + (hD - hA) * fracZ;
        }

        /// <summary>
        /// The cell middle lies on the A–C diagonal, so the result equals the mean of corners A and
        /// C.
        /// </summary>
        public float GetWorldHeightAtQuadCenter(int worldX, int worldZ)
        {
            return GetWorldHeight(worldX + 0.5f, worldZ + 0.5f);
        }

        /// <summary>
        /// centerHeight is the mean of A and C, which matches GetWorldHeight at the cell middle
        /// because both triangles share that diagonal. Example: corners 2, 3, 4 and 1 give min 1
        /// and center 3.
        /// </summary>
        public void GetCellHeights(int worldX, int worldZ, out float minCornerHeight, out float centerHeight)
        {
            float hA = GetRawHeight(worldX, worldZ) * heightMultiplier;
            float hB = GetRawHeight(worldX + 1, worldZ) * heightMultiplier;
            float hC = GetRawHeight(worldX + 1, worldZ + 1) * heightMultiplier;
            float hD = GetRawHeight(worldX, worldZ + 1) * heightMultiplier;
            minCornerHeight = Mathf.Min(Mathf.Min(hA, hB), Mathf.Min(hC, hD));
            centerHeight = (hA + hC) * 0.5f;
        }

        /// <summary>
        /// Each corner goes through the raw byte, so values are exact multiples of 0.5; corners
        /// outside the map are 0.
        /// </summary>
        public void GetCellCornerHeights(int worldX, int worldZ, out float hA, out float hB, out float hC, out float hD)
        {
            hA = GetRawHeight(worldX, worldZ) * heightMultiplier;
            hB = GetRawHeight(worldX + 1, worldZ) * heightMultiplier;
            hC = GetRawHeight(worldX + 1, worldZ + 1) * heightMultiplier;
            hD = GetRawHeight(worldX, worldZ + 1) * heightMultiplier;
        }

        /// <summary>
        /// Reads the float array directly without re-quantizing; returns 0 outside the map.
        /// </summary>
        public float GetScaledHeight(int worldX, int worldZ)
        {
            int texX = worldX - -2048;
            int texZ = worldZ - -2048;
            if ((uint)texX >= (uint)mapWidth || (uint)texZ >= (uint)mapDepth)
                return 0f;
            return box3dHeightValues[texZ * mapWidth + texX];
        }


  
  /// <summary>
  /// Tests whether an object's top face clears the terrain. Integer grid points spanning the
  /// rounded X and Z bounds are lifted to the top of the bounds plus 0.01, moved to world space by
  /// the matrix, and compared with GetWorldHeight. Any point more than leeway below the ground
  /// fails the test at once; otherwise the count of cells with two or more buried corners decides.
  /// </summary>
  public bool IsAboveSurface(Bounds localBounds, Matrix4x4 matrix, float leeway = 0.25f)
{
    Vector3 min = localBounds.min;
    Vector3 max = localBounds.max;

    int minX = Mathf.RoundToInt(min.x);
    int maxX = Mathf.RoundToInt(max.x);
    int minZ = Mathf.RoundToInt(min.z);
    int maxZ = Mathf.RoundToInt(max.z);

    max.y +=  0.01f;
int totalChecks = 0;
    int checksUnderground = 0;

    // Corners shared by neighbouring cells are transformed and sampled once for each cell that
    // uses them. If the rounded bounds span less than one unit on X or Z, no cell is checked and
    // the method returns true.
    for (int x = minX; x < maxX; x++)
    {
        for (int z = minZ; z < maxZ; z++)
        {
            totalChecks++;
            int cornersUnderground = 0;

            // Corner A (x, z)
            Vector3 cornerA = matrix.MultiplyPoint3x4(new Vector3(x, max.y, z));
            float heightA = GetWorldHeight(cornerA.x, cornerA.z);
            if (cornerA.y < (heightA - leeway)) return false;
            if (cornerA.y < heightA) cornersUnderground++;

            // Corner B (x + 1, z)
            Vector3 cornerB = matrix.MultiplyPoint3x4(new Vector3(x + 1, max.y, z));
            float heightB = GetWorldHeight(cornerB.x, cornerB.z);
            if (cornerB.y < (heightB - leeway)) return false;
            if (cornerB.y < heightB) cornersUnderground++;

            // Corner C (x + 1, z + 1)
            Vector3 cornerC = matrix.MultiplyPoint3x4(new Vector3(x + 1, max.y, z + 1));
            float heightC = GetWorldHeight(cornerC.x, cornerC.z);
            if (cornerC.y < (heightC - leeway)) return false;
            if (cornerC.y < heightC) cornersUnderground++;

            // Corner D (x, z + 1)
            Vector3 cornerD = matrix.MultiplyPoint3x4(new Vector3(x, max.y, z + 1));
            float heightD = GetWorldHeight(cornerD.x, cornerD.z);
            if (cornerD.y < (heightD - leeway)) return false;
            if (cornerD.y < heightD) cornersUnderground++;

            // If 2 or more corners are underground, we count this sample as "deeply intersecting"
            if (cornersUnderground >= 2)
            {
                checksUnderground++;
            }
        }
    }

    // Final Percentage Gate: If more than 25% of the grid samples are deeply intersecting, treat it as underground
    if (totalChecks > 0)
    {
        // Example: 5 of 16 cells deeply intersecting gives 0.3125 and fails; 4 of 16 gives exactly
        // 0.25 and passes.
        float undergroundRatio = (float)checksUnderground / (float)totalChecks;
        if (undergroundRatio > 0.25f) return false;
    }

    return true;
}


        /// <summary>
        /// The returned struct shares this component's native height array, which Update writes and
        /// OnDestroy disposes.
        /// </summary>
        public HeightfieldJobData CreateJobData()
        {
            return new HeightfieldJobData
            {
                heights = box3dHeightValues,
                mapWidth = mapWidth,
                mapDepth = mapDepth,
                heightScale = heightScale,
            };
        }

        /// <summary>
        /// Job-side reader. ReadOnly lets the job safety system allow parallel reads. Heights are
        /// re-quantized to bytes and scaled by 0.5, so results match GetRawHeight and
        /// GetCellCornerHeights on the main thread.
        /// </summary>
        public struct HeightfieldJobData
        {
            [ReadOnly] public NativeArray<float> heights;
            public int mapWidth;
            public int mapDepth;
            public float heightScale;

            public byte GetHeight(int worldX, int worldZ)
            {
                int texX = worldX - -2048;
                int texZ = worldZ - -2048;
                if ((uint)texX >= (uint)mapWidth || (uint)texZ >= (uint)mapDepth)
                    return 0;
                return Heightfield.WorldHeightToRawHeight(heights[texZ * mapWidth + texX]);
            }

            public float GetScaledHeight(int worldX, int worldZ)
            {
                return GetHeight(worldX, worldZ) * heightScale;
            }

            public void GetCellCornerHeights(int worldX, int worldZ, out float hA, out float hB, out float hC, out float hD)
            {
                hA = GetScaledHeight(worldX, worldZ);
                hB = GetScaledHeight(worldX + 1, worldZ);
                hC = GetScaledHeight(worldX + 1, worldZ + 1);
                hD = GetScaledHeight(worldX, worldZ + 1);
            }
        }

        /// <summary>
        /// True when the given Y is strictly below the lowest sample in the inclusive rectangle;
        /// cells outside the map count as height 0. Example: a lowest sample of 10 with ceiling 9
        /// gives true.
        /// </summary>
        public bool IsChunkUnderground(int chunkCeilingY, int chunkMinX, int chunkMinZ, int chunkMaxX, int chunkMaxZ)
        {
            var range = GetChunkHeightRange(chunkMinX, chunkMinZ, chunkMaxX, chunkMaxZ);
            return chunkCeilingY < range.minHeight;
        }

        /// <summary>
        /// Scans every cell in the inclusive rectangle and caches the result under the packed
        /// minimum corner only. A later call with the same minimum corner returns that cached range
        /// whatever its maximum; RaycastRay always asks for 8 × 8 blocks.
        /// </summary>
        public ChunkHeightRange GetChunkHeightRange(int minX, int minZ, int maxX, int maxZ)
        {
            uint chunkMinKey = Cell.Pack(new Vector3Int(minX, 0, minZ));
            if (chunkHeightRanges.TryGetValue(chunkMinKey, out var cached))
                return cached;

            // maxH starts at 0 because stored heights are never negative. minH falls back to 0
            // when the rectangle is empty (min above max).
            float minH = float.MaxValue;
            float maxH = 0f;
            for (int x = minX; x <= maxX; x++)
            {
                for (int z = minZ; z <= maxZ; z++)
                {
                    float h = GetRawHeight(x, z) * heightMultiplier;
                    if (h < minH) minH = h;
                    if (h > maxH) maxH = h;
                }
            }
            if (minH == float.MaxValue) minH = 0f;

            var result = new ChunkHeightRange { minHeight = minH, maxHeight = maxH };
            chunkHeightRanges[chunkMinKey] = result;
            return result;
        }

        /// <summary>
        /// Replaces all heights from the red channel of a texture of exactly the map's size, then
        /// queues a full upload. A size mismatch logs an error and leaves heights unchanged.
        /// Example: red 37 becomes world height 18.5.
        /// </summary>
        public void CopyHeightTexture(Texture2D texture)
        {
            if (texture.width != mapWidth || texture.height != mapDepth)
            {
                Debug.LogError($"Heightfield: texture size ({texture.width}x{texture.height}) must match map size ({mapWidth}x{mapDepth})");
                return;
            }

            var pixels = texture.GetPixels32();
            for (int z = 0; z < mapDepth; z++)
            {
                for (int x = 0; x < mapWidth; x++)
                {
                    int idx = z * mapWidth + x;
                    box3dHeightValues[idx] = pixels[idx].r * heightMultiplier;
                }
            }

            QueueUpload();
        }

        /// <summary>
        /// Copies a same-size texture into the effects texture entirely on the GPU, in 8 × 8 groups
        /// (512 × 512 groups for 4096). No change events are raised.
        /// </summary>
        public void CopyEffectsTexture(Texture2D texture)
        {
            if (texture == null)
            {
                Debug.LogError("Heightfield: effects source texture is null");
                return;
            }

            if (effectsTexture == null || texture.width != effectsTexture.width || texture.height != effectsTexture.height)
            {
                Debug.LogError($"Heightfield: effects texture size ({texture.width}x{texture.height}) must match effects map size ({effectsTexture?.width}x{effectsTexture?.height})");
                return;
            }

            if (modifyComputeShader == null || copyEffectsKernel < 0)
            {
                Debug.LogError("Heightfield: effects texture upload is not initialized");
                return;
            }

            modifyComputeShader.SetTexture(copyEffectsKernel, "_EffectsCopySource", texture);
            modifyComputeShader.SetTexture(copyEffectsKernel, "_EffectsModifyTex", effectsTexture);
            modifyComputeShader.SetInt("_CopyEffectsWidth", effectsTexture.width);
            modifyComputeShader.SetInt("_CopyEffectsDepth", effectsTexture.height);
            modifyComputeShader.Dispatch(copyEffectsKernel, (effectsTexture.width + 7) / 8, (effectsTexture.height + 7) / 8, 1);
        }

        /// <summary>
        /// Packs every height into one byte of flatStaging, four per uint, sends it to the GPU, and
        /// has the copy kernel write the R8 texture in 8 × 8 groups, 512 × 512 for the 4096 map.
        /// Because it rewrites the whole texture, it also covers per-edit dispatches that were
        /// skipped while an upload was pending.
        /// </summary>
        public unsafe void UploadAllTiles()
        {
            // Byte i of the staging buffer receives cell i; flatStaging holds mapWidth × mapDepth
            // bytes rounded up to whole uints.
            byte* arr = (byte*)flatStaging.GetUnsafePtr();
            for (int i = 0; i < box3dHeightValues.Length; i++)
            {
                arr[i] = WorldHeightToRawHeight(box3dHeightValues[i]);
            }

            if (modifyComputeShader == null)
            {
                Debug.LogError("Heightfield: modifyComputeShader not assigned");
                return;
            }

            copyBuffer.SetData(flatStaging);
            modifyComputeShader.SetBuffer(copyKernel, Constants.copySourceDataID, copyBuffer);
            modifyComputeShader.SetTexture(copyKernel, "_HeightfieldModifyTex", heightfieldTexture);
            modifyComputeShader.SetInt("_CopyMapWidth", mapWidth);
            modifyComputeShader.SetInt("_CopyMapDepth", mapDepth);
            modifyComputeShader.Dispatch(copyKernel, (mapWidth + 7) / 8, (mapDepth + 7) / 8, 1);
            OnAllTilesUploaded?.Invoke();
        }

        /// <summary>
        /// Only queues the write; heights, the GPU texture, physics and events change in the next
        /// Update. Out-of-map cells are accepted here and skipped when applied to the CPU array.
        /// </summary>
        public void SetRawHeight(int worldX, int worldZ, byte height)
        {
            pendingHeightSets.Add((worldX, worldZ, height));
        }

        /// <summary>
        /// Applies queued work once per frame in a fixed order: effects writes, then height writes,
        /// then a full upload if one was requested.
        /// </summary>
        private void Update()
        {
            if (pendingEffectsSets.Count > 0 && modifyComputeShader != null)
            {
                int effCount = pendingEffectsSets.Count;
                if (effectsEditBuffer == null || effectsEditBuffer.count < effCount)
                {
                    effectsEditBuffer?.Release();
                    effectsEditBuffer = new ComputeBuffer(
                        Mathf.Max(effCount, HeightfieldMeshCollisionInstanceGPUStrideBytes),
                        HeightfieldMeshCollisionInstanceGPUStrideBytes);
                }
                // Example: with a 16-slot array and 20 edits, the array is replaced by one with 40
                // slots.
                if (effectsEditArray.Length < effCount)
                    effectsEditArray = new EffectsEdit[effCount * 2];

                for (int i = 0; i < effCount; i++)
                {
                    var set = pendingEffectsSets[i];
                    // Adding 2048 turns world cells into texture pixel coordinates.
                    effectsEditArray[i] = new EffectsEdit
                    {
                        texX = set.x - -2048,
                        texZ = set.z - -2048,
                        cullValue = set.cullValue,
                        maskValue = set.maskValue
                    };
                }
                effectsEditBuffer.SetData(effectsEditArray, 0, 0, effCount);
                modifyComputeShader.SetBuffer(effectsModifyKernel, Constants.effectsEditsID, effectsEditBuffer);
                modifyComputeShader.SetTexture(effectsModifyKernel, "_EffectsModifyTex", effectsTexture);
                DispatchEffectsEdits(effectsModifyKernel, effCount);

                // Listeners are told only after the dispatch is issued and before the queue is
                // cleared.
                for (int i = 0; i < effCount; i++)
                {
                    var set = pendingEffectsSets[i];
                    OnEffectsTexturePixelChange?.Invoke(new int2(set.x, set.z));
                }
                pendingEffectsSets.Clear();
            }

            if (pendingHeightSets.Count > 0)
            {
                // The CPU array is written first, skipping out-of-map cells; the height-range
                // cache is then cleared in full.
                foreach ((int x, int z, byte h) in pendingHeightSets)
                {
                    int texX = x - -2048;
                    int texZ = z - -2048;
                    if ((uint)texX < (uint)mapWidth && (uint)texZ < (uint)mapDepth)
                    {
                        int idx = texZ * mapWidth + texX;
                        box3dHeightValues[idx] = h * heightMultiplier;
                    }
                }
                chunkHeightRanges.Clear();

                // Marks every chunk whose samples include an edited cell, including neighbours
                // that share an edge.
                for (int i = 0; i < pendingHeightSets.Count; i++)
                {
                    var edit = pendingHeightSets[i];
                    MarkBox3dChunkDirtyForCell(edit.x, edit.z);
                }

                // A pending full upload will copy the whole CPU array, edits included, so the
                // per-edit dispatch is skipped. Without the modify shader, a full upload is
                // requested instead.
                if (!uploadPending && modifyComputeShader != null)
                {
                    int editCount = pendingHeightSets.Count;
                    if (editBuffer == null || editBuffer.count < editCount)
                    {
                        editBuffer?.Release();
                        // A stride of three 4-byte values matches HeightEdit; at least 16 elements
                        // are allocated.
                        editBuffer = new ComputeBuffer(Mathf.Max(editCount, HeightfieldMeshCollisionInstanceGPUStrideBytes), sizeof(int) * 3);
                    }
                    if (editArray.Length < editCount)
                        editArray = new HeightEdit[editCount * 2];

                    for (int i = 0; i < editCount; i++)
                    {
                        var set = pendingHeightSets[i];
                        // The height is stored as raw / 255 for the 8-bit texture: raw 51 becomes
                        // 0.2, and raw 255 becomes 1.0.
                        editArray[i] = new HeightEdit
                        {
                            texX = set.x - -2048,
                            texZ = set.z - -2048,
                            height = set.height / 255.0f
                        };
                    }
                    editBuffer.SetData(editArray, 0, 0, editCount);
                    modifyComputeShader.SetBuffer(modifyKernel, Constants.editsID, editBuffer);
                    modifyComputeShader.SetTexture(modifyKernel, "_HeightfieldModifyTex", heightfieldTexture);
                    modifyComputeShader.SetInt("_EditCount", editCount);
                    // 64 threads per group: 100 edits need 2 groups.
                    modifyComputeShader.Dispatch(modifyKernel, (editCount + 63) / 64, 1, 1);
                }
                else if (!uploadPending)
                {
                    uploadPending = true;
                }

                for (int i = 0; i < pendingHeightSets.Count; i++)
                {
                    var set = pendingHeightSets[i];
                    OnHeightfieldPointModified?.Invoke(new int2(set.x, set.z), set.height);
                }
                pendingHeightSets.Clear();
            }

            if (uploadPending)
            {
                // Cleared before the upload, so a QueueUpload made by an OnAllTilesUploaded
                // listener runs on the next frame.
                uploadPending = false;
                UploadAllTiles();
                SetGlobalHeightfieldUniforms();
            }
        }

        /// <summary>
        /// Draws the terrain each frame with Graphics.DrawMesh on layer 0. The low-quality center
        /// mesh and base material must be assigned even when the high-quality path is used. The
        /// center follows the camera snapped to whole units, so camera X 13.6 places it at 14.
        /// </summary>
        private void LateUpdate()
        {
            if (centerMeshLowQuality == null || material == null)
                return;

            Camera cam = Camera.main;
            if (cam == null)
                return;

            Vector3 camPos = cam.transform.position;

            Matrix4x4 centerTranslation = Matrix4x4.TRS(
                new Vector3(
                    Mathf.Round(camPos.x),
                    0,
                    Mathf.Round(camPos.z)
                ),
                Quaternion.identity,
                Vector3.one
            );

            if (useHighQualityMeshes && centerHighQualityMesh != null && materialHighQuality != null)
            {
                Graphics.DrawMesh(
                    centerHighQualityMesh,
                    centerTranslation,
                    materialHighQuality,
                    0
                );

                if (centerRingHighQuality != null)
                {
                    Graphics.DrawMesh(
                        centerRingHighQuality,
                        centerTranslation,
                        material,
                        0
                    );
                }
            }
            else if (centerMeshLowQuality != null)
            {
                Graphics.DrawMesh(
                    centerMeshLowQuality,
                    centerTranslation,
                    material,
                    0
                );
            }

            if (lodMesh != null)
            {
                // LOD level n is scaled by 2^n and snapped to a grid of 2 × 2^n. Example: level 2
                // scales by 4 and snaps to 8, so camera X 13.2 gives 13.2 / 8 = 1.65, which rounds
                // to 2 and places the mesh at 16.
                for (int lodLevel = 0; lodLevel < lodCount; lodLevel++)
                {
                    float lodScale = (1 << lodLevel);
                    float lodGridSize = lodScale * 2;

                    Matrix4x4 lodTranslation = Matrix4x4.TRS(
                        new Vector3(
                            Mathf.Round(camPos.x / lodGridSize) * lodGridSize,
                            0,
                            Mathf.Round(camPos.z / lodGridSize) * lodGridSize
                        ),
                        Quaternion.identity,
                        new Vector3(lodScale, lodScale, lodScale)
                    );

                    Graphics.DrawMesh(
                        lodMesh,
                        lodTranslation,
                        material,
                        0
                    );
                }
            }
        }

        /// <summary>
        /// Dispatches the heightfield collision kernel over the instance buffers at 256 instances
        /// per group, so 1,000 instances need 4 groups. It does nothing without the shader, with
        /// zero instances, or while disabled.
        /// </summary>
        public void ApplyBlockCollisions(
            ComputeBuffer instanceMatrices,
            ComputeBuffer instanceVelocities,
            ComputeBuffer lastTimeOnGround,
            int instanceCount,
            float collisionMargin)
        {
            if (collisionComputeShader == null || instanceCount == 0 || !isActiveAndEnabled)
                return;

            collisionComputeShader.SetInt("_InstanceCount", instanceCount);
            collisionComputeShader.SetFloat(Constants.collisionMarginID, collisionMargin);
            collisionComputeShader.SetFloat(Constants.currentTimeID, Time.time);
            collisionComputeShader.SetFloat(Constants.maxAirNavTimeID, LORRIVEX.maxAirNavTime);

            collisionComputeShader.SetBuffer(collisionKernel, Constants.lorrivexInstanceMatricesID, instanceMatrices);
            collisionComputeShader.SetBuffer(collisionKernel, Constants.lorrivexInstanceVelocitiesID, instanceVelocities);
            collisionComputeShader.SetBuffer(collisionKernel, Constants.lorrivexLastTimeOnGroundID, lastTimeOnGround);

            int dispatchSize = (instanceCount + 255) / 256;
            collisionComputeShader.Dispatch(collisionKernel, dispatchSize, 1, 1);
        }

        /// <summary>
        /// Same dispatch shape as ApplyBlockCollisions, for one heightfield mesh type. It passes
        /// that type's collision settings and cell size, the agent capsule size, and the effects
        /// texture, and skips types with collisions off.
        /// </summary>
        public void ApplyHeightfieldMeshCollisions(
            HeightfieldMesh hfm,
            ComputeBuffer instanceMatrices,
            ComputeBuffer instanceVelocities,
            ComputeBuffer lastTimeOnGround,
            int instanceCount,
            float agentCapsuleRadius,
            float agentCapsuleHeight,
            float collisionMargin)
        {
            if (collisionComputeShader == null || hfmCollisionKernel < 0 || instanceCount == 0 || !isActiveAndEnabled)
                return;

            if (hfm == null || !hfm.collisions)
                return;

            collisionComputeShader.SetInt("_InstanceCount", instanceCount);
            collisionComputeShader.SetFloat(Constants.collisionMarginID, collisionMargin);
            collisionComputeShader.SetFloat(Constants.capsuleRadiusID, agentCapsuleRadius);
            collisionComputeShader.SetFloat(Constants.capsuleHeightID, agentCapsuleHeight);

            collisionComputeShader.SetFloat("_HFM_CollisionDensity", hfm.collisionDensity);
            collisionComputeShader.SetFloat("_HFM_CollisionRandomness", hfm.collisionRandomness);
            collisionComputeShader.SetFloat("_HFM_CollisionRadius", hfm.collisionRadius);
            collisionComputeShader.SetFloat("_HFM_CollisionHeight", hfm.collisionHeight);
            HeightfieldMeshes meshes = World.heightfieldMeshes;
            float cellSize = meshes != null ? meshes.GetCellSizeForDef(hfm) : 1.0f;
            collisionComputeShader.SetFloat("_HFM_CellSize", cellSize);

            collisionComputeShader.SetBuffer(hfmCollisionKernel, Constants.lorrivexInstanceMatricesID, instanceMatrices);
            collisionComputeShader.SetBuffer(hfmCollisionKernel, Constants.lorrivexInstanceVelocitiesID, instanceVelocities);
            collisionComputeShader.SetBuffer(hfmCollisionKernel, Constants.lorrivexLastTimeOnGroundID, lastTimeOnGround);
            collisionComputeShader.SetTexture(hfmCollisionKernel, "_HeightfieldEffectsTex", effectsTexture);

            int dispatchSize = (instanceCount + 255) / 256;
            collisionComputeShader.Dispatch(hfmCollisionKernel, dispatchSize, 1, 1);
        }

        /// <summary>
        /// Grows the cell and candidate buffers to the next power of two at or above the request
        /// and never shrinks them; for example 300 cells gives 512 and 900 candidates gives 1024.
        /// The count buffer is rented from the shared pool once and kept until release.
        /// </summary>
        private void EnsureHeightfieldMeshQueryBufferCapacity(int requiredCellCount, int requiredCandidateCount)
        {
            int cellCapacity = Mathf.NextPowerOfTwo(Mathf.Max(1, requiredCellCount));
            int candidateCapacity = Mathf.NextPowerOfTwo(Mathf.Max(1, requiredCandidateCount));

            if (heightfieldMeshQueryCellsBuffer == null || heightfieldMeshQueryCellsBuffer.count < cellCapacity)
            {
                heightfieldMeshQueryCellsBuffer?.Release();
                heightfieldMeshQueryCellsBuffer = new ComputeBuffer(cellCapacity, sizeof(uint), ComputeBufferType.Raw);
            }

            if (heightfieldMeshQueryCandidatesBuffer == null || heightfieldMeshQueryCandidatesBuffer.count < candidateCapacity)
            {
                heightfieldMeshQueryCandidatesBuffer?.Release();
                heightfieldMeshQueryCandidatesBuffer = new ComputeBuffer(candidateCapacity, HeightfieldMeshCollisionInstanceGPUStrideBytes, ComputeBufferType.Append);
            }

            if (heightfieldMeshQueryCountBuffer == null)
            {
                heightfieldMeshQueryCountBuffer = _heightfieldMeshQueryCountPool.Rent(1);
            }
        }

        /// <summary>
        /// First readback stage. Every exit before the second request clears the pending flag and
        /// delivers an empty result. The GPU count is clamped to the capacity the query was sized
        /// for, so the second readback never asks for more than that.
        /// </summary>
        private void OnHeightfieldMeshQueryCountReadback(AsyncGPUReadbackRequest request, int maxCandidateCount)
        {
            if (!isActiveAndEnabled || World.isShuttingDown)
            {
                heightfieldMeshQueryReadbackPending = false;
                InvokeAndClearHeightfieldMeshQueryCallback(EmptyHeightfieldMeshCollisionInstances);
                return;
            }

            if (request.hasError)
            {
                heightfieldMeshQueryReadbackPending = false;
                InvokeAndClearHeightfieldMeshQueryCallback(EmptyHeightfieldMeshCollisionInstances);
                return;
            }

            var counts = request.GetData<uint>();
            int candidateCount = counts.Length > 0 ? Mathf.Min((int)counts[0], maxCandidateCount) : 0;
            if (candidateCount <= 0)
            {
                heightfieldMeshQueryReadbackPending = false;
                InvokeAndClearHeightfieldMeshQueryCallback(EmptyHeightfieldMeshCollisionInstances);
                return;
            }

            // The pending flag stays set through this second request and is cleared when it
            // completes.
            AsyncGPUReadback.Request(heightfieldMeshQueryCandidatesBuffer, HeightfieldMeshCollisionInstanceGPUStrideBytes * candidateCount, 0, readback => OnHeightfieldMeshQueryCandidateReadback(readback, candidateCount));
        }

        /// <summary>
        /// Second stage. It clears the pending flag first, then copies up to expectedCount
        /// candidates into a managed array so the result outlives the readback request.
        /// </summary>
        private void OnHeightfieldMeshQueryCandidateReadback(AsyncGPUReadbackRequest request, int expectedCount)
        {
            heightfieldMeshQueryReadbackPending = false;

            if (!isActiveAndEnabled || World.isShuttingDown)
            {
                InvokeAndClearHeightfieldMeshQueryCallback(EmptyHeightfieldMeshCollisionInstances);
                return;
            }

            if (request.hasError)
            {
                InvokeAndClearHeightfieldMeshQueryCallback(EmptyHeightfieldMeshCollisionInstances);
                return;
            }

            var candidates = request.GetData<HeightfieldMeshCollisionInstanceGPU>();
            int validCount = Mathf.Min(expectedCount, candidates.Length);
            if (validCount <= 0)
            {
                InvokeAndClearHeightfieldMeshQueryCallback(EmptyHeightfieldMeshCollisionInstances);
                return;
            }

            var instances = new HeightfieldMeshCollisionInstanceGPU[validCount];
            for (int i = 0; i < validCount; i++)
            {
                instances[i] = candidates[i];
            }

            InvokeAndClearHeightfieldMeshQueryCallback(instances);
        }

        /// <summary>
        /// The field is cleared before the call, so the callback can start a new query whose
        /// callback is then not erased by this one.
        /// </summary>
        private void InvokeAndClearHeightfieldMeshQueryCallback(HeightfieldMeshCollisionInstanceGPU[] result)
        {
            var callback = heightfieldMeshQueryCallback;
            heightfieldMeshQueryCallback = null;
            callback?.Invoke(result ?? EmptyHeightfieldMeshCollisionInstances);
        }

        /// <summary>
        /// Drops any query in flight without calling its callback, and returns the count buffer to
        /// the shared pool.
        /// </summary>
        private void ReleaseHeightfieldMeshQueryBuffers()
        {
            heightfieldMeshQueryReadbackPending = false;
            heightfieldMeshQueryCallback = null;

            heightfieldMeshQueryCellsBuffer?.Release();
            heightfieldMeshQueryCellsBuffer = null;

            heightfieldMeshQueryCandidatesBuffer?.Release();
            heightfieldMeshQueryCandidatesBuffer = null;

            _heightfieldMeshQueryCountPool.Release(heightfieldMeshQueryCountBuffer);
            heightfieldMeshQueryCountBuffer = null;
        }

        /// <summary>
        /// Frees chunk bodies, height fields and sample buffers, then the textures, GPU buffers,
        /// native arrays and the material copy. Any job still reading the array from CreateJobData
        /// must be complete by now, because that array is disposed here.
        /// </summary>
        private void OnDestroy()
        {
            foreach (var chunk in box3dChunks.Values)
            {
                if (chunk.body.IsValid)
                {
                    chunk.body.Destroy();
                    chunk.body = default;
                    chunk.shape = default;
                }

                if (chunk.heightField.IsCreated)
                {
                    chunk.heightField.Destroy();
                }

                if (chunk.heights.IsCreated)
                {
                    chunk.heights.Dispose();
                }
            }

            box3dChunks.Clear();

            if (heightfieldTexture != null)
            {
                heightfieldTexture.Release();
                Destroy(heightfieldTexture);
            }
            if (effectsTexture != null)
            {
                effectsTexture.Release();
                Destroy(effectsTexture);
            }

            editBuffer?.Release();
            editBuffer = null;
            effectsEditBuffer?.Release();
            effectsEditBuffer = null;
            ReleaseHeightfieldMeshQueryBuffers();
            copyBuffer?.Release();
            copyBuffer = null;

            if (box3dHeightValues.IsCreated)
                box3dHeightValues.Dispose();
            if (flatStaging.IsCreated)
                flatStaging.Dispose();

            if (materialHighQuality != null)
                Destroy(materialHighQuality);
        }

        /// <summary>
        /// Marches the ray cell by cell in X and Z: tMaxX and tMaxZ hold the ray parameter at the
        /// next X or Z cell border, and tDeltaX and tDeltaZ the parameter step per cell. t counts
        /// multiples of dir, so maxDistance and tHit are true distances only when dir has unit
        /// length. It returns the first hit on either triangle of a cell, with an upward-facing
        /// normal.
        /// </summary>
        public bool RaycastRay(Vector3 origin, Vector3 dir, float maxDistance, out float tHit, out Vector3 normal)
        {
            tHit = 0;
            normal = Vector3.up;

            int x = Mathf.FloorToInt(origin.x);
            int z = Mathf.FloorToInt(origin.z);
            int stepX = dir.x > 0 ? 1 : (dir.x < 0 ? -1 : 0);
            int stepZ = dir.z > 0 ? 1 : (dir.z < 0 ? -1 : 0);

            // A ray with no horizontal part can meet the surface only straight above or below its
            // origin; it hits when that parameter lies between 0 and maxDistance.
            if (stepX == 0 && stepZ == 0)
            {
                if (Mathf.Abs(dir.y) < 1e-6f) return false;
                float tVert = (GetWorldHeight(origin.x, origin.z) - origin.y) / dir.y;
                if (tVert < 0 || tVert > maxDistance) return false;
                tHit = tVert;
                normal = ComputeCellNormal(origin.x, origin.z);
                return true;
            }

            float tDeltaX = stepX != 0 ? 1f / Mathf.Abs(dir.x) : float.PositiveInfinity;
            float tDeltaZ = stepZ != 0 ? 1f / Mathf.Abs(dir.z) : float.PositiveInfinity;
            // Example: origin x 10.25 moving +X with dir.x 0.5 gives tMaxX = (11 − 10.25) / 0.5 =
            // 1.5 and tDeltaX = 2.
            float tMaxX = stepX > 0 ? (x + 1 - origin.x) / dir.x : (stepX < 0 ? (x - origin.x) / dir.x : float.PositiveInfinity);
            float tMaxZ = stepZ > 0 ? (z + 1 - origin.z) / dir.z : (stepZ < 0 ? (z - origin.z) / dir.z : float.PositiveInfinity);
            float t = 0;

            // Blocks of 8 × 8 cells whose cached top height lets the march skip whole blocks the
            // ray passes over.
            const int chunkSize = 8;
            int prevChunkX = int.MinValue;
            int prevChunkZ = int.MinValue;
            float chunkTExit = 0f;
            float chunkMaxHeight = 0f;

            // Step budget: maxDistance 10 allows 36 iterations, and running out returns no hit.
            int maxSteps = Mathf.CeilToInt(maxDistance * 2.0f) + 16;
            for (int i = 0; i < maxSteps; i++)
            {
                if (t > maxDistance) return false;
                if (x < -2048 || x > 2047 || z < -2048 || z > 2047)
                    return false;

                // Floor division for negatives: x −1 and −8 fall in block −1, and x −9 in block
                // −2.
                int chunkX = x >= 0 ? x / chunkSize : -((-x - 1) / chunkSize) - 1;
                int chunkZ = z >= 0 ? z / chunkSize : -((-z - 1) / chunkSize) - 1;
                if (chunkX != prevChunkX || chunkZ != prevChunkZ)
                {
                    prevChunkX = chunkX;
                    prevChunkZ = chunkZ;
                    int chunkMinX = chunkX * chunkSize;
                    int chunkMinZ = chunkZ * chunkSize;
                    int chunkMaxX = chunkMinX + chunkSize - 1;
                    int chunkMaxZ = chunkMinZ + chunkSize - 1;
                    var range = GetChunkHeightRange(chunkMinX, chunkMinZ, chunkMaxX, chunkMaxZ);
                    chunkMaxHeight = range.maxHeight;
                    float chunkTExitX = stepX > 0 ? (chunkMinX + chunkSize - origin.x) / dir.x : (stepX < 0 ? (chunkMinX - origin.x) / dir.x : float.PositiveInfinity);
                    float chunkTExitZ = stepZ > 0 ? (chunkMinZ + chunkSize - origin.z) / dir.z : (stepZ < 0 ? (chunkMinZ - origin.z) / dir.z : float.PositiveInfinity);
                    chunkTExit = Mathf.Min(chunkTExitX, chunkTExitZ);

                    // The ray's lowest point over the block lies at one end of the span from t to
                    // the block exit, capped at maxDistance. If even that point is above the
                    // block's highest cell, nothing in the block can be hit.
                    float rayMinH = Mathf.Min(origin.y + dir.y * t, origin.y + dir.y * Mathf.Min(chunkTExit, maxDistance));
                    if (rayMinH > chunkMaxHeight + 1e-5f)
                    {
                        // Jumps just past the block exit and recomputes the cell and its next
                        // border crossings from that point.
                        float tSkip = chunkTExit + 1e-5f;
                        if (tSkip >= maxDistance) return false;
                        Vector3 p = origin + dir * tSkip;
                        x = Mathf.FloorToInt(p.x);
                        z = Mathf.FloorToInt(p.z);
                        tMaxX = stepX > 0 ? (x + 1 - origin.x) / dir.x : (stepX < 0 ? (x - origin.x) / dir.x : float.PositiveInfinity);
                        tMaxZ = stepZ > 0 ? (z + 1 - origin.z) / dir.z : (stepZ < 0 ? (z - origin.z) / dir.z : float.PositiveInfinity);
                        t = tSkip;
                        continue;
                    }
                }

                // The ray's span inside this cell ends at the nearer border or at maxDistance.
                float tNext = Mathf.Min(Mathf.Min(tMaxX, tMaxZ), maxDistance);

                GetCellCornerHeights(x, z, out float hA, out float hB, out float hC, out float hD);
                float cellMaxH = Mathf.Max(Mathf.Max(hA, hB), Mathf.Max(hC, hD));
                float cellMinH = Mathf.Min(Mathf.Min(hA, hB), Mathf.Min(hC, hD));
                float rayMin = origin.y + dir.y * t;
                float rayMax = origin.y + dir.y * tNext;
                float rayBoxMin = Mathf.Min(rayMin, rayMax);
                float rayBoxMax = Mathf.Max(rayMin, rayMax);

                // The triangles are tested only when the ray's height range over the cell overlaps
                // the cell's corner height range, within a 1e-5 tolerance.
                if (rayBoxMin <= cellMaxH + 1e-5f && rayBoxMax >= cellMinH - 1e-5f)
                {
                    // Same A–C diagonal split as GetWorldHeight, so a hit lies on the surface that
                    // method reports.
                    Vector3 A = new Vector3(x, hA, z);
                    Vector3 B = new Vector3(x + 1, hB, z);
                    Vector3 C = new Vector3(x + 1, hC, z + 1);
                    Vector3 D = new Vector3(x, hD, z + 1);

                    float closestT = float.MaxValue;
                    Vector3 bestNrm = Vector3.up;
                    bool hit = false;

                    // A triangle hit counts only inside this cell's t span; the closer of the two
                    // triangles wins.
                    if (RayTriangle(origin, dir, A, B, C, out float tAB) && tAB >= t - 1e-5f && tAB <= tNext + 1e-5f)
                    {
                        if (tAB < closestT)
                        {
                            closestT = tAB;
                            bestNrm = Vector3.Cross(B - A, C - A).normalized;
                            hit = true;
                        }
                    }
                    if (RayTriangle(origin, dir, A, C, D, out float tCD) && tCD >= t - 1e-5f && tCD <= tNext + 1e-5f)
                    {
                        if (tCD < closestT)
                        {
                            closestT = tCD;
                            bestNrm = Vector3.Cross(C - A, D - A).normalized;
                            hit = true;
                        }
                    }

                    if (hit)
                    {
                        tHit = Mathf.Max(0f, closestT);
                        // Both cross products, in the order taken here, point down for a typical
                        // surface, so a downward normal is negated.
                        normal = bestNrm.y < 0f ? -bestNrm : bestNrm;
                        return true;
                    }
                }

                // Steps across whichever border comes first; on a tie, Z is stepped.
                if (tMaxX < tMaxZ)
                {
                    x += stepX;
                    t = tMaxX;
                    tMaxX += tDeltaX;
                }
                else
                {
                    z += stepZ;
                    t = tMaxZ;
                    tMaxZ += tDeltaZ;
                }
            }
            return false;
        }

        /// <summary>
        /// Chooses the triangle with the same X-fraction against Z-fraction rule as GetWorldHeight.
        /// For triangle ABC the cross product is (hB − hA, −1, hC − hB), so a flat cell gives (0,
        /// −1, 0), which is flipped to straight up.
        /// </summary>
        public Vector3 ComputeCellNormal(float worldX, float worldZ)
        {
            int x = Mathf.FloorToInt(worldX);
            int z = Mathf.FloorToInt(worldZ);
            float u = worldX - x;
            float v = worldZ - z;
            GetCellCornerHeights(x, z, out float hA, out float hB, out float hC, out float hD);
            Vector3 A = new Vector3(x, hA, z);
            Vector3 B = new Vector3(x + 1, hB, z);
            Vector3 C = new Vector3(x + 1, hC, z + 1);
            Vector3 D = new Vector3(x, hD, z + 1);
            Vector3 n = (u >= v) ? Vector3.Cross(B - A, C - A) : Vector3.Cross(C - A, D - A);
            n.Normalize();
            return n.y >= 0f ? n : -n;
        }

        /// <summary>
        /// Möller–Trumbore ray–triangle test, solving for barycentric u, v and the parameter along
        /// dir. Both windings are accepted, determinants within 1e-7 of zero count as parallel, and
        /// hits behind the origin are rejected.
        /// </summary>
        public static bool RayTriangle(Vector3 origin, Vector3 dir, Vector3 v0, Vector3 v1, Vector3 v2, out float t)
        {
            t = 0f;
            Vector3 edge1 = v1 - v0;
            Vector3 edge2 = v2 - v0;
            Vector3 pvec = Vector3.Cross(dir, edge2);
            float det = Vector3.Dot(edge1, pvec);

            if (det > -1e-7f && det < 1e-7f)
                return false;

            float invDet = 1.0f / det;
            Vector3 tvec = origin - v0;
            float u = Vector3.Dot(tvec, pvec) * invDet;
            if (u < 0f || u > 1f)
                return false;

            Vector3 qvec = Vector3.Cross(tvec, edge1);
            float v = Vector3.Dot(dir, qvec) * invDet;
            if (v < 0f || u + v > 1f)
                return false;

            float dist = Vector3.Dot(edge2, qvec) * invDet;
            if (dist < 0f)
                return false;

            t = dist;
            return true;
        }

        /// <summary>
        /// Per-chunk physics state. startX and startZ are map-local cell offsets; width and depth
        /// are sample counts including the shared edge. heights belongs to the chunk and is
        /// disposed in OnDestroy.
        /// </summary>
        private sealed class Box3dChunk
        {
            public int startX;
            public int startZ;
            public int width;
            public int depth;
            public HeightField heightField;
            public Body body;
            public Shape shape;
            public NativeArray<float> heights;
            public bool dirty = true;
        }

        /// <summary>
        /// Links the readback callback to the save coroutine. The callback fills effects or
        /// readbackError and always sets complete in finally, and the coroutine polls that flag.
        /// </summary>
        private sealed class EffectsReadback
        {
            public Vector2[] effects;
            public Exception readbackError;
            public bool complete;

            internal void OnReadback(AsyncGPUReadbackRequest request)
            {
                try
                {
                    if (request.hasError)
                    {
                        throw new InvalidOperationException("Heightfield effects readback failed.");
                    }

                    var data = request.GetData<Vector2>();
                    effects = new Vector2[data.Length];
                    data.CopyTo(effects);
                }
                catch (Exception e)
                {
                    readbackError = e;
                }
                finally
                {
                    complete = true;
                }
            }
        }

        /// <summary>
        /// Must match the modify kernel's edit layout: 12 bytes holding map-local pixel coordinates
        /// and the normalized height.
        /// </summary>
        private struct HeightEdit
        {
            public int texX;
            public int texZ;
            public float height;
        }

        /// <summary>
        /// 16 bytes holding map-local pixel coordinates and both channel values; the same layout
        /// serves live edits and loaded snapshots.
        /// </summary>
        private struct EffectsEdit
        {
            public int texX;
            public int texZ;
            public float cullValue;
            public float maskValue;
        }

        /// <summary>
        /// Its size must equal HeightfieldMeshCollisionInstanceGPUStrideBytes, the stride of the
        /// candidate buffer it is read back from.
        /// </summary>
        public struct HeightfieldMeshCollisionInstanceGPU
        {
            public Vector3 rootPos;
            public int templateIndex;
        }

        /// <summary>
        /// Checked contents of a loaded section, held until LoadWorldSerialization applies them.
        /// </summary>
        private sealed class HeightfieldWorldSnapshot
        {
            public byte[] heights;
            public int effectsWidth;
            public int effectsDepth;
            public EffectsEdit[] effects;
        }

        /// <summary>
        /// Heights in world units. maxHeight is at least 0, and minHeight is 0 when no cells were
        /// scanned.
        /// </summary>
        public struct ChunkHeightRange
        {
            public float minHeight;
            public float maxHeight;
        }
    }
}
