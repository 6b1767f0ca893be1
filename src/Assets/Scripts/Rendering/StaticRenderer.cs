/*
 * Draws many static mesh instances with a single procedural draw call by baking them into
 * world-space vertex and index arrays grouped into spatial chunks. Callers add and remove
 * instances by template and mesh slot through AddMesh and RemoveMesh. These record an entry in the
 * chunk that holds the instance's translation and mark that chunk dirty. Each LateUpdate culls
 * chunks against the camera's side planes, optionally keeping off-screen chunks whose shadows may
 * reach the view, rebuilds dirty visible chunks, and re-uploads the concatenated geometry to two
 * structured GraphicsBuffers only when a chunk or the visible set changed. Template meshes,
 * normals and UVs are cached once on first use; with atlasing enabled, a compute shader copies one
 * template texture per frame into an atlas tile, which is then read back, compressed and swapped
 * onto the material.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using Object = UnityEngine.Object;

namespace LORRIVEX
{
    /// <summary>
    /// Buffers and the atlas texture are bound on renderMaterial itself, so every draw through that
    /// material uses whatever this component uploaded last.
    /// </summary>
    public class StaticRenderer : MonoBehaviour
    {
        [SerializeField] private Material renderMaterial;
        [SerializeField] private ComputeShader atlasCopyComputeShader;
        /// <summary>
        /// Edge length in world units of one chunk cell; LateUpdate also uses it as the distance
        /// the camera is pulled back before the frustum planes are taken.
        /// </summary>
        [SerializeField] private float chunkSize = 16f;
        /// <summary>
        /// Only takes effect with an enabled directional light; then chunks outside the view are
        /// still drawn when their shadow may fall inside it.
        /// </summary>
        [SerializeField] private bool highQualityShadows = false;
        [SerializeField] private Light directionalLight;

        [Header("Debug")] [SerializeField] private bool showShadowRays = false;


        /// <summary>
        /// Keyed by the floored cell coordinate of each instance's translation; a chunk leaves this
        /// map as soon as its last entry is removed.
        /// </summary>
        private Dictionary<Vector3Int, Chunk> chunks = new Dictionary<Vector3Int, Chunk>();
        /// <summary>
        /// Maps every live id returned by AddMesh to its chunk, so RemoveMesh only has to scan one
        /// chunk's entries.
        /// </summary>
        private Dictionary<int, Chunk> idToChunk = new Dictionary<int, Chunk>();
        private GraphicsBuffer vertexBuffer;
        private GraphicsBuffer indicesBuffer;
        /// <summary>
        /// Initial element count of the vertex buffer (the index buffer starts at three times this)
        /// and the smallest size ResizeBuffer will ever allocate.
        /// </summary>
        private const int maxVertices = 100000;
        /// <summary>
        /// Bytes per vertex element in vertexBuffer; the PackedVertex arrays built in RebuildChunk
        /// are uploaded into buffers created with this stride.
        /// </summary>
        private const int vertexStride = 32;

        /// <summary>
        /// When false, raw mesh UVs are kept, no textures are required and no atlas or compute work
        /// happens.
        /// </summary>
        [SerializeField] private bool generateTextureAtlas = true;
        /// <summary>
        /// Every source texture must be exactly this size on both axes, and each atlas tile is this
        /// many pixels square.
        /// </summary>
        [SerializeField, Range(1, maxMeshTextureResolution)] private int meshTextureResolution = 512;
        private const int atlasCopyThreadGroupSize = 8;
        private const int maxMeshTextureResolution = 4096;
        /// <summary>
        /// Tolerance for UVs just outside 0..1; for example 1.0005 is accepted and later clamped,
        /// while 1.002 rejects the mesh.
        /// </summary>
        private const float uvRangeEpsilon = 0.001f;
        /// <summary>
        /// Ids start at 1 and only grow, so the -1 returned by AddMesh on failure never names a
        /// real instance.
        /// </summary>
        private int nextId = 1;
        private int nextChunkId = 1;
        /// <summary>
        /// Indexed as [templateIndex][meshIndex]; invalid infos stay in place so the indices keep
        /// lining up with the build-part templates.
        /// </summary>
        private List<TemplateRenderInfo>[] templateRenderInfos = System.Array.Empty<List<TemplateRenderInfo>>();
        /// <summary>
        /// Holds the same objects as templateRenderInfos, valid ones only; their order decides each
        /// atlas tile position and the per-frame copy order.
        /// </summary>
        private List<TemplateRenderInfo> validTemplateRenderInfos = new List<TemplateRenderInfo>();
        /// <summary>
        /// Last uploaded visible-set hash; it changes only when LateUpdate actually re-uploads the
        /// buffers.
        /// </summary>
        private int lastFrameChunkHash;
        /// <summary>
        /// Stored squared so the shadow test can compare against Vector3.SqrMagnitude without a
        /// square root.
        /// </summary>
        private float sqMaxShadowDistance;
        private RenderTexture atlasRenderTexture;
        private Texture2D compressedAtlasTexture;
        /// <summary>
        /// Next position in validTemplateRenderInfos whose texture still needs copying into the
        /// atlas.
        /// </summary>
        private int atlasCopyQueueIndex;
        /// <summary>
        /// Stays -1 when atlasing is off, which makes ProcessOneAtlasCopyPerFrame return straight
        /// away.
        /// </summary>
        private int atlasCopyKernel = -1;
        private int atlasSize;
        /// <summary>
        /// Together with atlasInitSucceeded, makes initialization run only once; after a failure,
        /// AddMesh and LateUpdate keep bailing out without retrying.
        /// </summary>
        private bool atlasInitAttempted;
        private bool atlasInitSucceeded;
        /// <summary>
        /// Set when the GPU readback is requested so the request is issued at most once, even while
        /// it is still pending.
        /// </summary>
        private bool atlasCompressionRequested;
        /// <summary>
        /// Set once the compressed texture has replaced the render texture; after that no further
        /// atlas work runs.
        /// </summary>
        private bool atlasCompressionFinished;

        /// <summary>
        /// Shares the showShadowRays switch: draws each chunk's current bounds as a grey wire box
        /// in the scene view.
        /// </summary>
        private void OnDrawGizmos()
        {
            if (showShadowRays)
            {
                Gizmos.color = Color.grey;
                foreach (KeyValuePair<Vector3Int, Chunk> kvp in chunks)
                {
                    Chunk chunk = kvp.Value;
                    Gizmos.DrawWireCube(chunk.bounds.center, chunk.bounds.size);
                }
            }
        }

        void Awake()
        {
            // Preallocated at maxVertices so small scenes never resize; ResizeBuffer replaces it
            // only when a frame needs more.
            vertexBuffer = new GraphicsBuffer(GraphicsBuffer.Target.Structured, maxVertices, vertexStride);
            // Holds 300000 ints (maxVertices * 3), enough for triangles referencing the
            // preallocated vertex count.
            indicesBuffer = new GraphicsBuffer(GraphicsBuffer.Target.Structured, maxVertices * 3, sizeof(int));

            // The shadow distance is read only here, so a later change to the pipeline asset or
            // quality settings is not seen by the culling.
            RefreshShadowParameters();

            // Enable structured buffer path in the material.
            // Matches the _USE_STRUCTURED_BUFFERS keyword used by the given shader.
            // If your material was created from this shader, consider enabling this in the material inspector too.
            if (renderMaterial)
            {
                renderMaterial.EnableKeyword("_USE_STRUCTURED_BUFFERS");
            }
        }

        /// <summary>
        /// AddMesh may be called before Start from another component; EnsureAtlasInitialized is
        /// one-shot, so whichever call comes first does the work.
        /// </summary>
        private void Start()
        {
            EnsureAtlasInitialized();
        }

        /// <summary>
        /// Squares the distance once; for example a shadow distance of 50 is stored as 2500.
        /// </summary>
        private void RefreshShadowParameters()
        {
            sqMaxShadowDistance = GetURPMaxShadowDistance();
            sqMaxShadowDistance *= sqMaxShadowDistance;
        }

        /// <summary>
        /// Releases the GPU buffers and whichever atlas textures still exist; the render texture
        /// may already be gone if compression finished.
        /// </summary>
        private void OnDestroy()
        {
            vertexBuffer?.Dispose();
            vertexBuffer = null;
            indicesBuffer?.Dispose();
            indicesBuffer = null;

            if (atlasRenderTexture != null)
            {
                atlasRenderTexture.Release();
                Object.Destroy(atlasRenderTexture);
                atlasRenderTexture = null;
            }

            if (compressedAtlasTexture != null)
            {
                Object.Destroy(compressedAtlasTexture);
                compressedAtlasTexture = null;
            }
        }

        /// <summary>
        /// Reads URP's private shadow-distance field by reflection; when the active pipeline is not
        /// URP or the field is not found, it returns the quality-settings value instead.
        /// </summary>
        float GetURPMaxShadowDistance()
        {
            if (GraphicsSettings.currentRenderPipeline is UniversalRenderPipelineAsset urp)
            {
                // Attempt to use reflection to access the private field if needed
                System.Reflection.FieldInfo shadowDistanceField = typeof(UniversalRenderPipelineAsset).GetField("m_ShadowDistance",
                    System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);

                if (shadowDistanceField != null)
                {
                    return (float)shadowDistanceField.GetValue(urp);
                }
            }

            // Fallback to Unity's built-in shadow distance if reflection fails
            return QualitySettings.shadowDistance;
        }

        /// <summary>
        /// Returns the new instance id, or -1 when initialization failed, an index is out of range,
        /// or the mesh slot was marked invalid during caching; geometry is not baked here, only on
        /// the chunk's next rebuild.
        /// </summary>
        public int AddMesh(int templateIndex, int meshIndex, Matrix4x4 matrix)
        {
            if (!EnsureAtlasInitialized())
            {
                return -1;
            }

            if (templateIndex < 0 || templateIndex >= templateRenderInfos.Length)
            {
                Debug.LogError($"[{nameof(StaticRenderer)}] AddMesh: template index {templateIndex} is out of range.");
                return -1;
            }

            List<TemplateRenderInfo> meshInfos = templateRenderInfos[templateIndex];
            if (meshInfos == null || meshIndex < 0 || meshIndex >= meshInfos.Count)
            {
                Debug.LogError($"[{nameof(StaticRenderer)}] AddMesh: mesh index {meshIndex} is out of range for template {templateIndex}.");
                return -1;
            }

            TemplateRenderInfo templateInfo = meshInfos[meshIndex];
            Mesh templateMesh = templateInfo != null ? templateInfo.mesh : null;
            // Also catches infos that were invalidated later by a failed UV remap, since those
            // share the same object with the list indexed here.
            if (templateInfo == null || !templateInfo.isValid || templateMesh == null || !templateMesh.isReadable)
            {
                return -1;
            }

            // The chunk is picked from the matrix translation column only, so a large mesh may
            // extend past its cell; the chunk bounds still cover it.
            Vector3 position = new Vector3(matrix.m03, matrix.m13, matrix.m23);
            Vector3Int coord = CalculateChunkCoord(position);
            // A new chunk gets a fresh id even if a chunk at the same coordinate existed and was
            // removed earlier.
            if (!chunks.TryGetValue(coord, out Chunk chunk))
            {
                chunk = new Chunk
                {
                    coord = coord,
                    id = nextChunkId++
                };
                chunks[coord] = chunk;
            }


            int id = nextId++;
            Entry entry = new Entry
            {
                templateIndex = templateIndex,
                meshIndex = meshIndex,
                matrix = matrix,
                id = id
            };



            chunk.entries.Add(entry);
            // Dirty makes LateUpdate re-bake this chunk the next time it is visible and forces a
            // buffer re-upload that frame.
            chunk.dirty = true;

            idToChunk[id] = chunk;

            Bounds transformedBounds = GetTransformedBounds(templateInfo.localBounds, matrix);
            // A new chunk's default bounds is a zero box at the origin; replacing it for the first
            // entry keeps the box from stretching back to the world origin.
            if (chunk.entries.Count == 1)
            {
                chunk.bounds = transformedBounds;
            }
            else
            {
                // This is the conservative box from transformed corners; RebuildChunk later
                // replaces it with a tight box from the baked vertices.
                chunk.bounds.Encapsulate(transformedBounds);
            }

            return id;
        }

        /// <summary>
        /// Unknown or already removed ids are ignored; the chunk's bounds are not shrunk here but
        /// are recomputed on its next rebuild.
        /// </summary>
        public void RemoveMesh(int id)
        {
            if (!idToChunk.TryGetValue(id, out Chunk chunk))
                return;

            bool removed = false;
            // Scans from the end and stops at the first match; ids are unique, so at most one
            // entry is removed.
            for (int i = chunk.entries.Count - 1; i >= 0; i--)
            {
                if (chunk.entries[i].id == id)
                {
                    chunk.entries.RemoveAt(i);
                    removed = true;
                    break;
                }
            }

            if (removed)
            {
                chunk.dirty = true;
                idToChunk.Remove(id);
                // An emptied chunk is dropped from the map, so it stops being culled, rebuilt or
                // drawn.
                if (chunk.entries.Count == 0)
                {
                    chunks.Remove(chunk.coord);
                }
            }
        }

        /// <summary>
        /// Does nothing until initialization has succeeded and both a main camera and a material
        /// exist.
        /// </summary>
        void LateUpdate()
        {
            if (!EnsureAtlasInitialized() || Camera.main == null || renderMaterial == null)
                return;

            // Spreads the atlas fill over frames, one tile per call; tiles not yet copied stay the
            // black they were cleared to.
            ProcessOneAtlasCopyPerFrame();



            // Push the camera back by one chunk because some objects are right on the edge and they vanish when you rotate the camera slightly.
            Vector3 originalCameraPosition = Camera.main.transform.position;
            Camera.main.transform.position -= Camera.main.transform.forward * chunkSize;

            // Get camera frustum
            Plane[] planes = GeometryUtility.CalculateFrustumPlanes(Camera.main);

            //Restore the camera position.
            Camera.main.transform.position = originalCameraPosition;

            // 1. Calculate Shadow Mode (TAA State)
            bool cacheShadows = highQualityShadows
                                && directionalLight != null
                                && directionalLight.type == LightType.Directional
                                && directionalLight.enabled;

            // Optimization: Use Shader.SetGlobalVector instead of per-material call.
            // This avoids rebinding individual materials in the loop.
            Shader.SetGlobalVector(Constants.mainLightForwardID, directionalLight ? directionalLight.transform.forward : Vector3.down);

            // Only the first four planes are kept, which in Unity's order are left, right, bottom
            // and top; near and far are dropped, so chunks are never culled by depth.
            _mainFrustumPlanesScratch[0] = planes[0];
            _mainFrustumPlanesScratch[1] = planes[1];
            _mainFrustumPlanesScratch[2] = planes[2];
            _mainFrustumPlanesScratch[3] = planes[3];

            _toRenderScratch.Clear();

            foreach (KeyValuePair<Vector3Int, Chunk> kvp in chunks)
            {
                Chunk chunk = kvp.Value;
                // Uses the chunk's stored bounds, which may still be the conservative AddMesh box
                // until the chunk is rebuilt.
                bool visible = GeometryUtility.TestPlanesAABB(_mainFrustumPlanesScratch, chunk.bounds);

                if (visible)
                {
                    _toRenderScratch.Add(chunk);
                }
                else if (cacheShadows) // If the camera doesn't see it, does the sun?
                {
                    // Shadow pass sees slightly further (margin).
                    // The off-screen Directional shadow caster sits at center - Forward * Distance.
                    // We must check if the ray from center (moving opposite to light forward)
                    // hits any of the camera's frustum planes at a valid distance.
                    if (RayIntersectsFrustumForShadows(chunk.bounds.center, directionalLight.transform.forward, _mainFrustumPlanesScratch,
                                                       Camera.main.transform.position))
                    {
                        _toRenderScratch.Add(chunk);
                        if (showShadowRays)
                        {
                            // Show the chunks that aren't in the camera but are visible in a shadow.
                            Debug.DrawLine(chunk.bounds.center, chunk.bounds.center + directionalLight.transform.forward * 100f, Color.yellow,
                                           Time.deltaTime);
                        }
                    }
                    else
                    {
                        // The chunk is rendered neither by the camera nor the shadow caster.
                        if (showShadowRays)
                        {
                            Debug.DrawLine(chunk.bounds.center,
                                           chunk.bounds.center + directionalLight.transform.forward * 100f, Color.red, Time.deltaTime);
                        }
                    }
                }
            }

            // With nothing visible, the previous buffers and hash are left as they are and nothing
            // is drawn.
            if (_toRenderScratch.Count == 0) return;

            // Sort the existing list in place by chunk id.
            _toRenderScratch.Sort((a, b) => a.id.CompareTo(b.id));

            bool anyDirtyChunk = false;
            // Calculate needed capacity and handle dirty chunk rebuild
            int totalVertices = 0, totalIndices = 0;
            // Only visible dirty chunks are rebuilt; dirty chunks out of view keep their flag
            // until they come into view.
            foreach (Chunk otherChunk in _toRenderScratch)
            {
                if (otherChunk.dirty)
                {
                    RebuildChunk(otherChunk);
                    anyDirtyChunk = true;
                }

                totalVertices += otherChunk.cachedVertices?.Length ?? 0;
                totalIndices += otherChunk.cachedIndices?.Length ?? 0;
            }

            // Covers visible chunks that baked to no geometry, such as ones whose entries all
            // refer to invalid infos.
            if (totalIndices == 0)
            {
                return;
            }

            // Hash of the chunk count and chunk ids to detect a different visibility set
            int currentHash = _toRenderScratch.Count;
            // Multiply happens before the xor; for visible ids 1 and 2 the hash goes 2, then 794 ^
            // 1 = 795, then 315615 ^ 2 = 315613.
            foreach (Chunk c in _toRenderScratch) currentHash = currentHash * 397 ^ c.id;

            // Only re-upload if something changed (dirty chunk or different visibility set)
            if (anyDirtyChunk || currentHash != lastFrameChunkHash)
            {
                // Resize buffers before uploading
                ResizeBuffer(ref vertexBuffer, totalVertices, vertexStride);
                ResizeBuffer(ref indicesBuffer, totalIndices, sizeof(int));

                PackedVertex[] finalVertices = new PackedVertex[totalVertices];
                int[] finalIndices = new int[totalIndices];

                int vOffset = 0, tOffset = 0;
                foreach (Chunk chunk in _toRenderScratch)
                {
                    PackedVertex[] cachedVertices = chunk.cachedVertices;
                    int[] cachedIndices = chunk.cachedIndices;
                    if (cachedVertices == null || cachedVertices.Length == 0)
                    {
                        continue;
                    }

                    System.Array.Copy(cachedVertices, 0, finalVertices, vOffset, cachedVertices.Length);
                    for (int i = 0; i < cachedIndices.Length; i++)
                    {
                        // Each chunk's cached indices are relative to its own vertices; for
                        // example if the first chunk has 24 vertices, index 0 of the second chunk
                        // becomes 24.
                        finalIndices[tOffset + i] = cachedIndices[i] + vOffset;
                    }

                    vOffset += cachedVertices.Length;
                    tOffset += cachedIndices.Length;
                }

                // Writes from element 0; elements beyond this frame's totals are left from earlier
                // uploads and are not reached by the draw count.
                vertexBuffer.SetData(finalVertices);
                indicesBuffer.SetData(finalIndices);

                // Bind to material (only once per change)
                renderMaterial.SetBuffer(Constants.verticesID, vertexBuffer);
                renderMaterial.SetBuffer(Constants.trianglesID, indicesBuffer);

                // Updated only here, so a frame that skips the upload keeps comparing against the
                // last uploaded set.
                lastFrameChunkHash = currentHash;
            }


            // IMPORTANT: RenderParams is a struct. DO NOT cache it across frames if you change its values.
            RenderParams rp = new RenderParams(renderMaterial);
            // A huge box around the camera keeps Unity's own culling from discarding the
            // procedural draw; culling is done per chunk above.
            rp.worldBounds = new Bounds(Camera.main.transform.position, Vector3.one * 100000f);
            rp.shadowCastingMode = ShadowCastingMode.On;

            // The renderMaterial is global and binds its buffers above. We just draw!
            Graphics.RenderPrimitives(rp, MeshTopology.Triangles, totalIndices, 1);
        }

        /// <summary>
        /// Returns true when a ray from origin along dir crosses one of the given planes at a point
        /// within the shadow distance of the camera and on the inner side of all the other planes.
        /// </summary>
        private bool RayIntersectsFrustumForShadows(Vector3 origin, Vector3 dir, Plane[] frustumPlanes, Vector3 cameraPosition)
        {
            for (int pIndex = 0; pIndex < frustumPlanes.Length; pIndex++)
            {
                Plane plane = frustumPlanes[pIndex];

                // Plane.Raycast reports false for rays parallel to the plane or hitting behind the
                // origin, so only hits ahead along the light direction count.
                if (plane.Raycast(new Ray(origin, dir), out float hitDist))
                {
                    // Optimization: Allow a 0.2f penetration margin. 
                    // We don't need an exact 0.0f intersection to safely draw a shadow; 
                    // we just need it to render fractionally earlier so it's fully contained.
                    hitDist += 0.2f;

                    // Calculate theoretical intersection on this frustum boundary
                    Vector3 hitPoint = origin + dir * hitDist;

                    // URP strips shadows outside Directional Light shadow distance!
                    // If the hit point exceeds the shadow render distance from the camera, we drop it mathematically!
                    if (Vector3.SqrMagnitude(hitPoint - cameraPosition) > sqMaxShadowDistance)
                    {
                        continue;
                    }

                    // The ray hit the infinite mathematical plane. 
                    // We MUST ensure this hit point actually exists within the other 3 camera planes (1 and 2 and 3),
                    // to counter fake intersections with mathematically infinite far-away planes.

                    bool containedByOtherPlanes = true;
                    for (int otherPIndex = 0; otherPIndex < frustumPlanes.Length; otherPIndex++)
                    {
                        if (pIndex == otherPIndex) continue;

                        Plane otherPlane = frustumPlanes[otherPIndex];
                        // Unity's frustum planes face inward, so GetSide is true for points
                        // inside; the 0.2 push past the hit plane keeps the point from sitting
                        // exactly on it.
                        if (!otherPlane.GetSide(hitPoint))
                        {
                            containedByOtherPlanes = false;
                            break;
                        }
                    }

                    if (containedByOtherPlanes)
                    {
                        return true;
                    }
                    // If it didn't exist inside the camera frustum, it's a fake intersect on a far-away plane.
                    // We continue testing 1 and 2 and 3 to see if the intersection hit them instead!
                }
            }

            // No plane produced a usable crossing inside the view and shadow distance.
            return false;
        }

        /// <summary>
        /// Grows the buffer to at least maxVertices, rounded up to a power of two; for example
        /// 150000 needed gives 262144 and 120000 gives 131072; old contents are discarded, so
        /// callers must upload afterwards.
        /// </summary>
        private void ResizeBuffer(ref GraphicsBuffer buffer, int neededCount, int stride)
        {
            // Reuse the existing buffer if it is large enough
            if (buffer != null && neededCount <= buffer.count)
                return;

            buffer?.Dispose();

            int newSize = Mathf.Max(neededCount, maxVertices);
            newSize = Mathf.NextPowerOfTwo(newSize);

            buffer = new GraphicsBuffer(GraphicsBuffer.Target.Structured, newSize, stride);
        }

        /// <summary>
        /// The first call builds the caches and atlas; later calls return the stored result without
        /// retrying a failed attempt.
        /// </summary>
        private bool EnsureAtlasInitialized()
        {
            if (atlasInitSucceeded)
            {
                return true;
            }

            if (atlasInitAttempted)
            {
                return false;
            }

            atlasInitAttempted = true;
            atlasInitSucceeded = InitializeAtlas();
            return atlasInitSucceeded;
        }

        /// <summary>
        /// Builds per-template mesh caches, then, when atlasing, lays out a square grid of tiles,
        /// remaps UVs into them and assigns the empty render texture to the material; returns false
        /// on any fatal setup problem.
        /// </summary>
        private bool InitializeAtlas()
        {
            if (generateTextureAtlas && atlasCopyComputeShader == null)
            {
                Debug.LogError($"[{nameof(StaticRenderer)}] Atlas copy compute shader is not assigned.");
                return false;
            }

            if (World.buildPartManager == null)
            {
                Debug.LogError($"[{nameof(StaticRenderer)}] BuildPartManager is not available for atlas initialization.");
                return false;
            }

            if (generateTextureAtlas)
            {
                // Keeps the value legal even if it was set outside the inspector range.
                meshTextureResolution = Mathf.Clamp(meshTextureResolution, 1, maxMeshTextureResolution);
            }

            IReadOnlyList<BuildPart> templates = World.buildPartManager.BuildPartTemplates;
            if (templates == null || templates.Count == 0)
            {
                Debug.LogError($"[{nameof(StaticRenderer)}] BuildPartManager has no templates to atlas.");
                return false;
            }

            templateRenderInfos = new List<TemplateRenderInfo>[templates.Count];
            validTemplateRenderInfos.Clear();
            for (int templateIndex = 0; templateIndex < templates.Count; templateIndex++)
            {
                BuildPart template = templates[templateIndex];
                // A null template yields an empty list, so any meshIndex for it is rejected by
                // AddMesh.
                List<TemplateRenderInfo> meshInfos = new List<TemplateRenderInfo>(template != null ? template.MeshMaterialCount : 0);
                int meshCount = template != null ? template.MeshMaterialCount : 0;
                for (int meshIndex = 0; meshIndex < meshCount; meshIndex++)
                {
                    TemplateRenderInfo info = CreateTemplateRenderInfo(template, templateIndex, meshIndex);
                    meshInfos.Add(info);
                    if (info.isValid)
                    {
                        validTemplateRenderInfos.Add(info);
                    }
                }

                templateRenderInfos[templateIndex] = meshInfos;
            }

            if (validTemplateRenderInfos.Count == 0)
            {
                Debug.LogError($"[{nameof(StaticRenderer)}] No valid build-part templates were eligible for atlas rendering.");
                return false;
            }

            // In textureless mode atlasSize stays 0 and the material's texture is left untouched.
            if (!generateTextureAtlas)
            {
                Debug.Log($"[{nameof(StaticRenderer)}] Initialized textureless rendering with {validTemplateRenderInfos.Count} mesh/material pairs.");
                return true;
            }

            // Tiles per side, rounded to a power of two; for 10 infos sqrt gives 3.16, ceiling 4,
            // so 4; for 17 infos it is 5, then 8.
            int gridSize = Mathf.NextPowerOfTwo(Mathf.CeilToInt(Mathf.Sqrt(validTemplateRenderInfos.Count)));
            // With 4 tiles of 512 px this is 2048; a resolution of 300 would give 1200, rounded up
            // to 2048.
            atlasSize = Mathf.NextPowerOfTwo(gridSize * meshTextureResolution);
            if (atlasSize > SystemInfo.maxTextureSize)
            {
                Debug.LogError($"[{nameof(StaticRenderer)}] Atlas size {atlasSize} exceeds system max texture size {SystemInfo.maxTextureSize}.");
                return false;
            }

            atlasCopyKernel = atlasCopyComputeShader.FindKernel("CopyTextureToAtlas");
            CreateAtlasRenderTexture(atlasSize);

            for (int infoIndex = 0; infoIndex < validTemplateRenderInfos.Count; infoIndex++)
            {
                TemplateRenderInfo info = validTemplateRenderInfos[infoIndex];
                // Row-major layout from the bottom-left; with gridSize 4 and 512 px tiles, info 5
                // lands at x 512, y 512.
                int x = (infoIndex % gridSize) * meshTextureResolution;
                int y = (infoIndex / gridSize) * meshTextureResolution;
                info.atlasPixels = new RectInt(x, y, meshTextureResolution, meshTextureResolution);
                info.remappedUvs = RemapUvsToAtlas(info.mesh, info.atlasPixels, info.templateIndex);

                // An empty array from RemapUvsToAtlas signals a failed remap.
                if (info.remappedUvs.Length != info.vertices.Length)
                {
                    info.isValid = false;
                    info.invalidReason = "UV remap failed.";
                    Debug.LogError($"[{nameof(StaticRenderer)}] Template '{info.template.name}' failed UV remapping and will be excluded.");
                }
            }

            // Removed infos keep their tile rectangles unused; the remaining infos keep the tiles
            // already assigned to them.
            validTemplateRenderInfos.RemoveAll(info => !info.isValid);
            if (validTemplateRenderInfos.Count == 0)
            {
                Debug.LogError($"[{nameof(StaticRenderer)}] Atlas initialization lost all valid templates during UV remapping.");
                return false;
            }

            // The material samples the render texture while it is being filled, until compression
            // swaps in the final texture.
            AssignAtlasTexture(atlasRenderTexture);
            atlasCopyQueueIndex = 0;
            atlasCompressionRequested = false;
            atlasCompressionFinished = false;

            Debug.Log($"[{nameof(StaticRenderer)}] Atlas initialized with {validTemplateRenderInfos.Count} mesh/material pairs at {atlasSize}x{atlasSize} using {meshTextureResolution}px source textures.");
            return true;
        }

        /// <summary>
        /// Applies the checks in a fixed order and returns at the first failure with isValid false
        /// and a reason; texture checks are skipped in textureless mode.
        /// </summary>
        private TemplateRenderInfo CreateTemplateRenderInfo(BuildPart template, int templateIndex, int meshIndex)
        {
            TemplateRenderInfo info = new TemplateRenderInfo
            {
                template = template,
                templateIndex = templateIndex,
                isValid = false,
            };

            if (template == null)
            {
                info.invalidReason = "Template is null.";
                Debug.LogError($"[{nameof(StaticRenderer)}] BuildPart template at index {templateIndex} is null.");
                return info;
            }

            Mesh mesh = template.GetMesh(meshIndex);
            Material templateMaterial = template.GetMaterial(meshIndex);
            if (mesh == null || !mesh.isReadable)
            {
                info.invalidReason = "Template mesh is null or not readable.";
                Debug.LogError($"[{nameof(StaticRenderer)}] Template '{template.name}' mesh slot {meshIndex} has no readable mesh and will be excluded from atlas rendering.");
                return info;
            }

            if (generateTextureAtlas && templateMaterial == null)
            {
                info.invalidReason = "Template material is null.";
                Debug.LogError($"[{nameof(StaticRenderer)}] Template '{template.name}' mesh slot {meshIndex} has no material and will be excluded from atlas rendering.");
                return info;
            }

            Texture sourceTexture = generateTextureAtlas ? GetMainTexture(templateMaterial) : null;
            if (generateTextureAtlas && sourceTexture == null)
            {
                info.invalidReason = "Template material has no main texture.";
                Debug.LogError($"[{nameof(StaticRenderer)}] Template '{template.name}' mesh slot {meshIndex} material has no _BaseMap/_MainTex texture and will be excluded from atlas rendering.");
                return info;
            }

            // The texture must match meshTextureResolution exactly; for example a 1024 texture
            // with a 512 setting is excluded rather than scaled.
            if (generateTextureAtlas && (sourceTexture.width != meshTextureResolution || sourceTexture.height != meshTextureResolution || sourceTexture.width != sourceTexture.height))
            {
                info.invalidReason = "Texture resolution mismatch.";
                Debug.LogError($"[{nameof(StaticRenderer)}] Template '{template.name}' texture '{sourceTexture.name}' must be square {meshTextureResolution}x{meshTextureResolution} and will be excluded.");
                return info;
            }

            info.mesh = mesh;
            info.sourceTexture = sourceTexture;
            // These mesh arrays are cached once so chunk rebuilds never read from the Mesh again.
            info.vertices = mesh.vertices;
            info.normals = mesh.normals;
            info.indices = mesh.triangles;
            info.localBounds = mesh.bounds;
            // In atlas mode this stays empty until RemapUvsToAtlas fills it; in textureless mode
            // the raw UVs are used directly.
            info.remappedUvs = generateTextureAtlas ? System.Array.Empty<Vector2>() : mesh.uv;

            if (generateTextureAtlas && !MeshUvsAreAtlasSafe(mesh))
            {
                info.invalidReason = "Mesh UVs extend outside the 0..1 range.";
                Debug.LogError($"[{nameof(StaticRenderer)}] Template '{template.name}' mesh slot {meshIndex} has UVs outside the 0..1 range and will be excluded from atlas rendering.");
                return info;
            }

            info.isValid = true;
            return info;
        }

        /// <summary>
        /// An empty UV array passes; RemapUvsToAtlas then gives every vertex the tile's lower-left
        /// corner.
        /// </summary>
        private bool MeshUvsAreAtlasSafe(Mesh mesh)
        {
            Vector2[] uvs = mesh.uv;
            foreach (Vector2 uv in uvs)
            {
                if (uv.x < -uvRangeEpsilon || uv.x > 1f + uvRangeEpsilon || uv.y < -uvRangeEpsilon || uv.y > 1f + uvRangeEpsilon)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Maps 0..1 UVs into the tile inset by half a texel; for atlasSize 2048 and a tile at x
        /// 512, u 0 becomes 512.5/2048 ≈ 0.25024, u 1 becomes 1023.5/2048 ≈ 0.49976, and u 0.5
        /// becomes 0.375. It reads atlasSize, so it must run after that is set.
        /// </summary>
        private Vector2[] RemapUvsToAtlas(Mesh mesh, RectInt atlasRect, int templateIndex)
        {
            Vector3[] vertices = mesh.vertices;
            Vector2[] uvs = mesh.uv;
            Vector2[] remappedUvs = new Vector2[vertices.Length];
            float left = (atlasRect.x + 0.5f) / atlasSize;
            float right = (atlasRect.x + atlasRect.width - 0.5f) / atlasSize;
            float low = (atlasRect.y + 0.5f) / atlasSize;
            float high = (atlasRect.y + atlasRect.height - 0.5f) / atlasSize;

            for (int i = 0; i < vertices.Length; i++)
            {
                // Vertices without a UV entry map to the tile corner.
                Vector2 uv = i < uvs.Length ? uvs[i] : Vector2.zero;
                if (uv.x < -uvRangeEpsilon || uv.x > 1f + uvRangeEpsilon || uv.y < -uvRangeEpsilon || uv.y > 1f + uvRangeEpsilon)
                {
                    Debug.LogError($"[{nameof(StaticRenderer)}] Template index {templateIndex} has an out-of-range UV at vertex {i}; atlas remap aborted.");
                    return System.Array.Empty<Vector2>();
                }

                // Clamping absorbs the values the epsilon let through, so no remapped UV leaves
                // the inset tile.
                remappedUvs[i] = new Vector2(
                    Mathf.Lerp(left, right, Mathf.Clamp01(uv.x)),
                    Mathf.Lerp(low, high, Mathf.Clamp01(uv.y)));
            }

            return remappedUvs;
        }

        /// <summary>
        /// Recreates the atlas as a linear ARGB32 texture without mipmaps; random write is enabled
        /// so the compute kernel can write into it.
        /// </summary>
        private void CreateAtlasRenderTexture(int size)
        {
            if (atlasRenderTexture != null)
            {
                atlasRenderTexture.Release();
                Destroy(atlasRenderTexture);
            }

            RenderTextureDescriptor descriptor = new RenderTextureDescriptor(size, size, RenderTextureFormat.ARGB32, 0)
            {
                enableRandomWrite = true,
                sRGB = false,
                useMipMap = false,
                autoGenerateMips = false
            };

            atlasRenderTexture = new RenderTexture(descriptor)
            {
                name = "StaticRenderer_Atlas",
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp
            };
            atlasRenderTexture.Create();

            // Clears through RenderTexture.active and restores the previous target so other
            // rendering is not redirected.
            RenderTexture previousRenderTexture = RenderTexture.active;
            RenderTexture.active = atlasRenderTexture;
            GL.Clear(false, true, Color.black);
            RenderTexture.active = previousRenderTexture;
        }

        /// <summary>
        /// Offset and scale are reset to identity because the remapped UVs already address atlas
        /// space directly; any other transform would shift every tile.
        /// </summary>
        private void AssignAtlasTexture(Texture texture)
        {
            renderMaterial.mainTexture = texture;
            renderMaterial.mainTextureOffset = Vector2.zero;
            renderMaterial.mainTextureScale = Vector2.one;

            if (renderMaterial.HasProperty("_BaseMap"))
            {
                renderMaterial.SetTexture("_BaseMap", texture);
                renderMaterial.SetTextureOffset("_BaseMap", Vector2.zero);
                renderMaterial.SetTextureScale("_BaseMap", Vector2.one);
            }

            if (renderMaterial.HasProperty("_MainTex"))
            {
                renderMaterial.SetTexture("_MainTex", texture);
                renderMaterial.SetTextureOffset("_MainTex", Vector2.zero);
                renderMaterial.SetTextureScale("_MainTex", Vector2.one);
            }
        }

        /// <summary>
        /// Prefers _BaseMap, then _MainTex, and falls back to the material's main texture if
        /// neither property exists.
        /// </summary>
        private Texture GetMainTexture(Material mat)
        {
            if (mat == null)
            {
                return null;
            }

            string textureProperty = mat.HasProperty("_BaseMap") ? "_BaseMap" : (mat.HasProperty("_MainTex") ? "_MainTex" : null);
            return textureProperty != null ? mat.GetTexture(textureProperty) : mat.mainTexture;
        }

        /// <summary>
        /// Each call either dispatches one tile copy or, once all tiles are queued, issues the
        /// single readback request; it stops for good after compression.
        /// </summary>
        private void ProcessOneAtlasCopyPerFrame()
        {
            if (!generateTextureAtlas || atlasCompressionFinished || atlasRenderTexture == null || atlasCopyKernel < 0)
            {
                return;
            }

            if (atlasCopyQueueIndex < validTemplateRenderInfos.Count)
            {
                TemplateRenderInfo info = validTemplateRenderInfos[atlasCopyQueueIndex];
                atlasCopyQueueIndex++;
                DispatchAtlasCopy(info);
                return;
            }

            // The readback is queued after the last dispatch on the GPU, so it captures every
            // copied tile.
            if (!atlasCompressionRequested)
            {
                atlasCompressionRequested = true;
                AsyncGPUReadback.Request(atlasRenderTexture, 0, TextureFormat.RGBA32, OnAtlasReadbackCompleted);
            }
        }

        /// <summary>
        /// Passes the tile size, the tile origin and both textures to the kernel, then dispatches
        /// enough groups to cover one tile.
        /// </summary>
        private void DispatchAtlasCopy(TemplateRenderInfo info)
        {
            if (info == null || !info.isValid || info.sourceTexture == null)
            {
                return;
            }

            atlasCopyComputeShader.SetInt(Constants.textureResolutionID, meshTextureResolution);
            atlasCopyComputeShader.SetInts(Constants.atlasOriginID, info.atlasPixels.x, info.atlasPixels.y);
            atlasCopyComputeShader.SetTexture(atlasCopyKernel, Constants.atlasSourceTextureID, info.sourceTexture);
            atlasCopyComputeShader.SetTexture(atlasCopyKernel, Constants.atlasTargetTextureID, atlasRenderTexture);

            // At 8 threads per axis a 512 px tile needs 64 groups per axis; 100 px would round up
            // to 13.
            int groups = Mathf.CeilToInt(meshTextureResolution / (float)atlasCopyThreadGroupSize);
            atlasCopyComputeShader.Dispatch(atlasCopyKernel, groups, groups, 1);
        }

        /// <summary>
        /// On error the render texture stays bound, and since the request flag remains set, no new
        /// readback is tried.
        /// </summary>
        private void OnAtlasReadbackCompleted(AsyncGPUReadbackRequest request)
        {
            if (request.hasError)
            {
                Debug.LogError($"[{nameof(StaticRenderer)}] Atlas readback failed; keeping the render texture atlas uncompressed.");
                return;
            }

            if (compressedAtlasTexture != null)
            {
                Destroy(compressedAtlasTexture);
                compressedAtlasTexture = null;
            }

            compressedAtlasTexture = new Texture2D(atlasSize, atlasSize, TextureFormat.RGBA32, true, true)
            {
                name = "StaticRenderer_Atlas_Compressed",
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp
            };
            compressedAtlasTexture.SetPixelData(request.GetData<Color32>(), 0, 0);
            // Generates mipmaps while keeping CPU data readable, which Compress needs.
            compressedAtlasTexture.Apply(true, false);
            // Compresses in high-quality mode; the resulting format depends on the platform.
            compressedAtlasTexture.Compress(true);
            // The second true drops the CPU copy once the compressed data is on the GPU.
            compressedAtlasTexture.Apply(true, true);

            AssignAtlasTexture(compressedAtlasTexture);
            atlasCompressionFinished = true;

            // Released only after the material points at the compressed texture, so no frame
            // samples a destroyed texture.
            if (atlasRenderTexture != null)
            {
                atlasRenderTexture.Release();
                Destroy(atlasRenderTexture);
                atlasRenderTexture = null;
            }

            Debug.Log($"[{nameof(StaticRenderer)}] Atlas copy finished and compressed to {compressedAtlasTexture.format}.");
        }

        /// <summary>
        /// Bakes every entry into world-space vertices and chunk-relative indices, replaces the
        /// cached arrays, recomputes tight bounds and clears the dirty flag.
        /// </summary>
        private void RebuildChunk(Chunk chunk)
        {
            List<PackedVertex> verts = new List<PackedVertex>();
            List<int> tris = new List<int>();
            int vertOffset = 0;

            Vector3 minPos = Vector3.positiveInfinity;
            Vector3 maxPos = Vector3.negativeInfinity;

            foreach (Entry entry in chunk.entries)
            {
                // Entries are rechecked because infos can have been invalidated after the entry
                // was added.
                if (entry.templateIndex < 0 || entry.templateIndex >= templateRenderInfos.Length)
                {
                    continue;
                }

                List<TemplateRenderInfo> meshInfos = templateRenderInfos[entry.templateIndex];
                if (meshInfos == null || entry.meshIndex < 0 || entry.meshIndex >= meshInfos.Count)
                {
                    continue;
                }

                TemplateRenderInfo info = meshInfos[entry.meshIndex];
                if (info == null || !info.isValid)
                {
                    continue;
                }

                Vector3[] vertices = info.vertices;
                Vector3[] normals = info.normals;
                Vector2[] remappedUvs = info.remappedUvs;
                int[] indices = info.indices;

                Matrix4x4 matrix = entry.matrix;
                // The inverse transpose keeps normals perpendicular under non-uniform scale; they
                // are normalized after transforming.
                Matrix4x4 normalMatrix = matrix.inverse.transpose;

                for (int i = 0; i < vertices.Length; i++)
                {
                    Vector3 worldPos = matrix.MultiplyPoint3x4(vertices[i]);
                    // Meshes without normals get an up normal for every vertex.
                    Vector3 normal = i < normals.Length ? normals[i] : Vector3.up;
                    Vector3 worldNormal = normalMatrix.MultiplyVector(normal).normalized;
                    Vector2 uv = i < remappedUvs.Length ? remappedUvs[i] : Vector2.zero;
                    verts.Add(new PackedVertex(worldPos, worldNormal, uv));
                    minPos = Vector3.Min(minPos, worldPos);
                    maxPos = Vector3.Max(maxPos, worldPos);
                }

                for (int i = 0; i < indices.Length; i++)
                {
                    // Shifts each entry's indices past the vertices of earlier entries; for
                    // example after a 24-vertex entry, index 3 of the next becomes 27.
                    tris.Add(indices[i] + vertOffset);
                }

                vertOffset += vertices.Length;
            }

            chunk.cachedVertices = verts.ToArray();
            chunk.cachedIndices = tris.ToArray();

            // Bounds come from the baked positions, so they are tighter than the corner-based box
            // built in AddMesh.
            if (verts.Count > 0)
            {
                Vector3 center = (minPos + maxPos) * 0.5f;
                Vector3 size = maxPos - minPos;
                chunk.bounds = new Bounds(center, size);
            }
            else
            {
                // A chunk with no valid geometry gets a zero box at the origin.
                chunk.bounds = new Bounds(Vector3.zero, Vector3.zero);
            }
                chunk.dirty = false;
            }

        /// <summary>
        /// Floors so negative positions fall into negative cells; with size 16, x -0.5 gives cell
        /// -1, x 15.9 gives 0 and x 16 gives 1.
        /// </summary>
        Vector3Int CalculateChunkCoord(Vector3 position)
        {
            return new Vector3Int(
                Mathf.FloorToInt(position.x / chunkSize),
                Mathf.FloorToInt(position.y / chunkSize),
                Mathf.FloorToInt(position.z / chunkSize));
        }

        /// <summary>
        /// Transforms all eight corners and takes their min and max, so a rotated box still fits; a
        /// unit cube turned 45 degrees about y becomes about 1.414 wide in x and z.
        /// </summary>
        Bounds GetTransformedBounds(Bounds local, Matrix4x4 matrix)
        {
            Vector3 center = local.center;
            Vector3 extents = local.extents;

            Vector3[] corners = new[]
            {
                matrix.MultiplyPoint3x4(center + new Vector3(extents.x, extents.y, extents.z)),
                matrix.MultiplyPoint3x4(center + new Vector3(extents.x, extents.y, -extents.z)),
                matrix.MultiplyPoint3x4(center + new Vector3(extents.x, -extents.y, extents.z)),
                matrix.MultiplyPoint3x4(center + new Vector3(extents.x, -extents.y, -extents.z)),
                matrix.MultiplyPoint3x4(center + new Vector3(-extents.x, extents.y, extents.z)),
                matrix.MultiplyPoint3x4(center + new Vector3(-extents.x, extents.y, -extents.z)),
                matrix.MultiplyPoint3x4(center + new Vector3(-extents.x, -extents.y, extents.z)),
                matrix.MultiplyPoint3x4(center + new Vector3(-extents.x, -extents.y, -extents.z))
            };

            Vector3 min = corners[0];
            Vector3 max = corners[0];
            for (int i = 1; i < 8; i++)
            {
                min = Vector3.Min(min, corners[i]);
                max = Vector3.Max(max, corners[i]);
            }

            return new Bounds((min + max) * 0.5f, max - min);
        }

        // Entries are copyable value objects; Chunks own their copy list.
        struct Entry
        {
            public int templateIndex;
            public int meshIndex;
            public Matrix4x4 matrix;
            /// <summary>
            /// Unique across all chunks; used by RemoveMesh to find the entry inside its chunk.
            /// </summary>
            public int id;
        }

        /// <summary>
        /// One cached mesh slot of a build-part template; invalid instances keep their reason and
        /// are skipped everywhere geometry is built.
        /// </summary>
        class TemplateRenderInfo
        {
            public BuildPart template;
            public int templateIndex;
            public Mesh mesh;
            public Texture sourceTexture;
            public Bounds localBounds;
            /// <summary>
            /// Arrays default to empty so an invalid info still has safe zero-length data.
            /// </summary>
            public Vector3[] vertices = System.Array.Empty<Vector3>();
            public Vector3[] normals = System.Array.Empty<Vector3>();
            public Vector2[] remappedUvs = System.Array.Empty<Vector2>();
            public int[] indices = System.Array.Empty<int>();
            /// <summary>
            /// Pixel rectangle of this slot's tile in the atlas; unset in textureless mode.
            /// </summary>
            public RectInt atlasPixels;
            public bool isValid;
            public string invalidReason;
        }

        /// <summary>
        /// A cell of instances that is baked, culled and uploaded as one unit.
        /// </summary>
        class Chunk
        {
            public Vector3Int coord;
            public int id;
            public List<Entry> entries = new List<Entry>();
            /// <summary>
            /// Null until the first rebuild; LateUpdate treats null as zero vertices.
            /// </summary>
            public PackedVertex[] cachedVertices;
            public int[] cachedIndices;
            /// <summary>
            /// Starts as a zero box so AddMesh can tell a first entry apart and replace it.
            /// </summary>
            public Bounds bounds = new Bounds(Vector3.zero, Vector3.zero);
            /// <summary>
            /// Starts dirty so a new chunk is baked the first time it is visible.
            /// </summary>
            public bool dirty = true;
        }

        /// <summary>
        /// Reused each frame so building the visible list does not allocate a new list.
        /// </summary>
        private readonly List<Chunk> _toRenderScratch = new List<Chunk>();
        /// <summary>
        /// Holds the four side planes copied each frame for the chunk and shadow tests.
        /// </summary>
        private readonly Plane[] _mainFrustumPlanesScratch = new Plane[4];
    }
}
