// Stand-in for the Unity engine's rendering components (UnityEngine.Camera, Renderer, MeshRenderer, SkinnedMeshRenderer,
// MeshFilter, LineRenderer, Light) and the immediate draw calls (Graphics, GL, RenderParams): the components keep their
// values, the camera does real projection maths (Unity conventions: it looks down its +Z, view space looks down -Z),
// and nothing is drawn.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum LightType { Spot = 0, Directional = 1, Point = 2, Rectangle = 3, Disc = 4 }

    [Flags]
    public enum DepthTextureMode { None = 0, Depth = 1, DepthNormals = 2, MotionVectors = 4 }

    public class Renderer : Component
    {
        private Material[] m_Materials = Array.Empty<Material>();
        private bool m_Enabled = true;

        public bool enabled { get => m_Enabled; set => m_Enabled = value; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public Bounds localBounds { get; set; }

        // World-space box around localBounds under the current transform.
        public virtual Bounds bounds
        {
            get
            {
                Bounds local = localBounds;
                Matrix4x4 m = transform.localToWorldMatrix;
                Vector3 center = m.MultiplyPoint3x4(local.center);
                Vector3 e = local.extents, ext = Vector3.zero;
                for (int axis = 0; axis < 3; axis++)
                {
                    Vector3 col = m.GetColumn(axis);
                    ext += new Vector3(Math.Abs(col.x), Math.Abs(col.y), Math.Abs(col.z)) * e[axis];
                }
                return new Bounds(center, ext * 2f);
            }
        }

        public Material sharedMaterial { get => m_Materials.Length > 0 ? m_Materials[0] : null; set => m_Materials = new[] { value }; }
        public Material[] sharedMaterials { get => (Material[])m_Materials.Clone(); set => m_Materials = (Material[])(value ?? Array.Empty<Material>()).Clone(); }

        // Like Unity: the first access gives this renderer its own copies of the shared materials.
        private bool instanced;
        public Material material
        {
            get
            {
                Instance();
                return m_Materials.Length > 0 ? m_Materials[0] : null;
            }
            set { m_Materials = new[] { value }; instanced = true; }
        }
        public Material[] materials
        {
            get
            {
                Instance();
                return (Material[])m_Materials.Clone();
            }
            set { m_Materials = (Material[])(value ?? Array.Empty<Material>()).Clone(); instanced = true; }
        }

        private void Instance()
        {
            if (instanced) return;
            instanced = true;
            for (int i = 0; i < m_Materials.Length; i++)
                if (m_Materials[i] != null) m_Materials[i] = new Material(m_Materials[i]) { name = m_Materials[i].name + " (Instance)" };
        }

        private MaterialPropertyBlock m_Block;
        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            if (properties == null) { m_Block = null; return; }
            m_Block = new MaterialPropertyBlock();
            foreach (var kv in properties.values) m_Block.values[kv.Key] = kv.Value;
        }
        public void GetPropertyBlock(MaterialPropertyBlock dest)
        {
            dest.Clear();
            if (m_Block != null) foreach (var kv in m_Block.values) dest.values[kv.Key] = kv.Value;
        }
    }

    public class MeshRenderer : Renderer
    {
        public override Bounds bounds
        {
            get
            {
                var filter = GetComponent<MeshFilter>();
                if (filter != null && filter.sharedMesh != null) localBounds = filter.sharedMesh.bounds;
                return base.bounds;
            }
        }
    }

    public class MeshFilter : Component
    {
        private Mesh m_Mesh;
        public Mesh sharedMesh { get => m_Mesh; set => m_Mesh = value; }
        /// <summary>
        /// mesh hands out the same object as sharedMesh here; in Unity, reading mesh first gives
        /// this filter its own copy of the shared mesh, so edits to it do not reach other users of
        /// that mesh.
        /// </summary>
        public Mesh mesh { get => m_Mesh; set => m_Mesh = value; }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        private readonly Dictionary<int, float> weights = new Dictionary<int, float>();
        private Mesh m_Mesh;

        public Mesh sharedMesh
        {
            get => m_Mesh;
            set
            {
                m_Mesh = value;
                if (value != null) localBounds = value.bounds;
            }
        }

        /// <summary>
        /// Weights are only stored here and change neither the mesh nor the bounds, unlike Unity,
        /// where they deform the skinned mesh.
        /// </summary>
        public void SetBlendShapeWeight(int index, float value) => weights[index] = value;
    }

    public class LineRenderer : Renderer
    {
        private Vector3[] m_Positions = new Vector3[2];

        public int positionCount
        {
            get => m_Positions.Length;
            set => Array.Resize(ref m_Positions, Math.Max(0, value));
        }

        public void SetPosition(int index, Vector3 position) => m_Positions[index] = position;
    }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
    }

    public class Camera : Behaviour
    {
        public enum MonoOrStereoscopicEye { Left, Right, Mono }

        private static readonly List<Camera> all = new List<Camera>();

        public Camera() { lock (all) all.Add(this); }

        // The first enabled camera, on an active object, tagged "MainCamera".
        public static Camera main
        {
            get
            {
                lock (all)
                {
                    all.RemoveAll(c => c == null);
                    foreach (var c in all)
                        if (c.isActiveAndEnabled && c.CompareTag("MainCamera")) return c;
                }
                return null;
            }
        }

        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public int cullingMask { get; set; } = -1;
        public DepthTextureMode depthTextureMode { get; set; }
        public RenderTexture targetTexture { get; set; }
        public Rect rect { get; set; } = new Rect(0f, 0f, 1f, 1f);

        public int pixelWidth => targetTexture != null ? targetTexture.width : Math.Max(1, (int)(Screen.width * rect.width));
        public int pixelHeight => targetTexture != null ? targetTexture.height : Math.Max(1, (int)(Screen.height * rect.height));

        private float? m_Aspect;
        public float aspect { get => m_Aspect ?? (float)pixelWidth / pixelHeight; set => m_Aspect = value; }

        private Matrix4x4? m_Projection;
        public Matrix4x4 projectionMatrix
        {
            get => m_Projection ?? Perspective();
            set => m_Projection = value;
        }

        private Matrix4x4 Perspective()
        {
            float f = 1f / (float)Math.Tan(fieldOfView * Math.PI / 360.0), n = nearClipPlane, fa = farClipPlane;
            var m = new Matrix4x4();
            m.m00 = f / aspect;
            m.m11 = f;
            m.m22 = -(fa + n) / (fa - n);
            m.m23 = -2f * fa * n / (fa - n);
            m.m32 = -1f;
            return m;
        }

        private Matrix4x4? m_WorldToCamera;
        // View matrix: the inverse of the camera's position and rotation, with z flipped (view space looks down -Z).
        public Matrix4x4 worldToCameraMatrix
        {
            get => m_WorldToCamera ?? Matrix4x4.Scale(new Vector3(1f, 1f, -1f)) * Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one).inverse;
            set => m_WorldToCamera = value;
        }

        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 view = worldToCameraMatrix.MultiplyPoint3x4(position);
            Vector4 clip = projectionMatrix * new Vector4(view.x, view.y, view.z, 1f);
            float w = clip.w == 0f ? 1e-7f : clip.w;
            return new Vector3((clip.x / w + 1f) * 0.5f, (clip.y / w + 1f) * 0.5f, -view.z);
        }

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 v = WorldToViewportPoint(position);
            return new Vector3(v.x * pixelWidth, v.y * pixelHeight, v.z);
        }

        /// <summary>
        /// The eye is ignored here and the mono matrices are used; Unity uses that eye's view and
        /// projection when stereo rendering is on.
        /// </summary>
        public Vector3 WorldToScreenPoint(Vector3 position, MonoOrStereoscopicEye eye) => WorldToScreenPoint(position);

        public Vector3 ScreenToViewportPoint(Vector3 position) => new Vector3(position.x / pixelWidth, position.y / pixelHeight, position.z);

        // The point at viewport (x, y) and distance z in front of the camera.
        public Vector3 ViewportToWorldPoint(Vector3 position)
        {
            Matrix4x4 inv = (projectionMatrix * worldToCameraMatrix).inverse;
            Vector3 near = inv.MultiplyPoint(new Vector3(position.x * 2f - 1f, position.y * 2f - 1f, -1f));
            Vector3 far = inv.MultiplyPoint(new Vector3(position.x * 2f - 1f, position.y * 2f - 1f, 1f));
            Vector3 fwd = transform.forward;
            float dn = Vector3.Dot(near - transform.position, fwd), df = Vector3.Dot(far - transform.position, fwd);
            float t = Math.Abs(df - dn) < 1e-12f ? 0f : (position.z - dn) / (df - dn);
            return near + (far - near) * t;
        }


        // The ray starts on the near plane and goes through the viewport point.
        public Ray ViewportPointToRay(Vector3 position)
        {
            Matrix4x4 inv = (projectionMatrix * worldToCameraMatrix).inverse;
            Vector3 near = inv.MultiplyPoint(new Vector3(position.x * 2f - 1f, position.y * 2f - 1f, -1f));
            Vector3 far = inv.MultiplyPoint(new Vector3(position.x * 2f - 1f, position.y * 2f - 1f, 1f));
            return new Ray(near, (far - near).normalized);
        }

        /// <summary>
        /// As with WorldToScreenPoint, the eye argument has no effect here, while Unity casts the
        /// ray from that eye in stereo.
        /// </summary>
        public Ray ViewportPointToRay(Vector3 position, MonoOrStereoscopicEye eye) => ViewportPointToRay(position);
        public Ray ScreenPointToRay(Vector3 position) => ViewportPointToRay(ScreenToViewportPoint(position));
        public Ray ScreenPointToRay(Vector3 position, MonoOrStereoscopicEye eye) => ScreenPointToRay(position);

        // Corners of the viewport rectangle at distance z, in camera space (+Z forward):
        // bottom-left, top-left, top-right, bottom-right.
        public void CalculateFrustumCorners(Rect viewport, float z, MonoOrStereoscopicEye eye, Vector3[] outCorners)
        {
            if (outCorners == null || outCorners.Length < 4) throw new ArgumentException("outCorners must hold at least 4 points");
            float halfH = z * (float)Math.Tan(fieldOfView * Math.PI / 360.0);
            float halfW = halfH * aspect;
            float x0 = (viewport.xMin * 2f - 1f) * halfW, x1 = (viewport.xMax * 2f - 1f) * halfW;
            float y0 = (viewport.yMin * 2f - 1f) * halfH, y1 = (viewport.yMax * 2f - 1f) * halfH;
            outCorners[0] = new Vector3(x0, y0, z);
            outCorners[1] = new Vector3(x0, y1, z);
            outCorners[2] = new Vector3(x1, y1, z);
            outCorners[3] = new Vector3(x1, y0, z);
        }

    }

    public struct RenderParams
    {
        public RenderParams(Material mat) : this()
        {
            material = mat;
            layer = 0;
            shadowCastingMode = ShadowCastingMode.On;
            worldBounds = new Bounds(Vector3.zero, Vector3.zero);
        }

        public Material material { get; set; }
        public MaterialPropertyBlock matProps { get; set; }
        public Camera camera { get; set; }
        public int layer { get; set; }
        public Bounds worldBounds { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; }
    }

    // Draw calls record nothing and draw nothing.
    public static class Graphics
    {
        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer) { }
        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer, Camera camera) { }
        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer, Camera camera, int submeshIndex) { }
        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer, Camera camera, int submeshIndex, MaterialPropertyBlock properties) { }
        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer, Camera camera, int submeshIndex, MaterialPropertyBlock properties,
            ShadowCastingMode castShadows, bool receiveShadows = true, Transform probeAnchor = null, LightProbeUsage lightProbeUsage = LightProbeUsage.BlendProbes) { }
        public static void DrawMesh(Mesh mesh, Vector3 position, Quaternion rotation, Material material, int layer, Camera camera = null, int submeshIndex = 0,
            MaterialPropertyBlock properties = null, ShadowCastingMode castShadows = ShadowCastingMode.On, bool receiveShadows = true) { }
        public static void DrawMeshInstanced(Mesh mesh, int submeshIndex, Material material, Matrix4x4[] matrices, int count = -1,
            MaterialPropertyBlock properties = null, ShadowCastingMode castShadows = ShadowCastingMode.On, bool receiveShadows = true, int layer = 0, Camera camera = null) { }
        public static void DrawMeshInstancedProcedural(Mesh mesh, int submeshIndex, Material material, Bounds bounds, int count,
            MaterialPropertyBlock properties = null, ShadowCastingMode castShadows = ShadowCastingMode.On, bool receiveShadows = true, int layer = 0,
            Camera camera = null, LightProbeUsage lightProbeUsage = LightProbeUsage.BlendProbes, LightProbeProxyVolume lightProbeProxyVolume = null) { }
        public static void DrawMeshInstancedIndirect(Mesh mesh, int submeshIndex, Material material, Bounds bounds, ComputeBuffer bufferWithArgs, int argsOffset = 0,
            MaterialPropertyBlock properties = null, ShadowCastingMode castShadows = ShadowCastingMode.On, bool receiveShadows = true, int layer = 0, Camera camera = null) { }
        public static void DrawMeshInstancedIndirect(Mesh mesh, int submeshIndex, Material material, Bounds bounds, GraphicsBuffer bufferWithArgs, int argsOffset = 0,
            MaterialPropertyBlock properties = null, ShadowCastingMode castShadows = ShadowCastingMode.On, bool receiveShadows = true, int layer = 0, Camera camera = null) { }
        public static void RenderPrimitives(in RenderParams rparams, MeshTopology topology, int vertexCount, int instanceCount = 1) { }
        /// <summary>
        /// dest keeps its old contents here, whereas Unity copies source into dest, through the
        /// material's pass when one is given.
        /// </summary>
        public static void Blit(Texture source, RenderTexture dest) { }
        public static void Blit(Texture source, RenderTexture dest, Material mat, int pass = -1) { }
        public static void Blit(Texture source, Material mat, int pass = -1) { }

        public static GraphicsFence CreateGraphicsFence(GraphicsFenceType fenceType, SynchronisationStageFlags stage) => new GraphicsFence();
        public static void WaitOnAsyncGraphicsFence(GraphicsFence fence) { }
        public static void WaitOnAsyncGraphicsFence(GraphicsFence fence, SynchronisationStageFlags stage) { }
    }

    public sealed class LightProbeProxyVolume : Behaviour { }

    public static class GL
    {
        /// <summary>
        /// The active render target is not touched here, unlike Unity, which clears its depth,
        /// colour or both.
        /// </summary>
        public static void Clear(bool clearDepth, bool clearColor, Color backgroundColor, float depth = 1f) { }

        // The stand-in device uses the OpenGL clip-space convention, so the projection passes through unchanged.
        public static Matrix4x4 GetGPUProjectionMatrix(Matrix4x4 proj, bool renderIntoTexture) => proj;
    }

    public static class QualitySettings
    {
        public static float shadowDistance { get; set; } = 150f;
    }

    public static class SystemInfo
    {
        /// <summary>
        /// Both values are fixed here; Unity reports them from the running graphics device, and
        /// graphicsUVStartsAtTop is true on Direct3D.
        /// </summary>
        public static int maxTextureSize => 16384;
        public static bool graphicsUVStartsAtTop => false;
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum LightProbeUsage { Off = 0, BlendProbes = 1, UseProxyVolume = 2, CustomProvided = 4 }
    public enum ComputeQueueType { Default, Background, Urgent }
}
