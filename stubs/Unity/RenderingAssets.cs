// Stand-in for the Unity engine's render assets (UnityEngine.Texture, Texture2D, RenderTexture, Mesh, Material,
// MaterialPropertyBlock, Shader): they keep what is set on them; Texture2D keeps its pixels, RenderTexture has no
// CPU-side contents (reads back as zeros) because only the GPU writes it.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Unity.Collections;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum TextureFormat
    {
        Alpha8 = 1, ARGB4444 = 2, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGB565 = 7, R16 = 9, DXT1 = 10, DXT5 = 12,
        RGBA4444 = 13, BGRA32 = 14, RHalf = 15, RGHalf = 16, RGBAHalf = 17, RFloat = 18, RGFloat = 19, RGBAFloat = 20,
        R8 = 63, RG16 = 62
    }

    public enum RenderTextureFormat
    {
        ARGB32 = 0, Depth = 1, ARGBHalf = 2, Shadowmap = 3, RGB565 = 4, ARGB4444 = 5, ARGB1555 = 6, Default = 7,
        ARGB2101010 = 8, DefaultHDR = 9, ARGB64 = 10, ARGBFloat = 11, RGFloat = 12, RGHalf = 13, RFloat = 14, RHalf = 15,
        R8 = 16, ARGBInt = 17, RGInt = 18, RInt = 19, BGRA32 = 20, RG16 = 25, R16 = 28
    }

    public enum RenderTextureReadWrite { Default, Linear, sRGB }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum MeshTopology { Triangles = 0, Quads = 2, Lines = 3, LineStrip = 4, Points = 5 }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
        public int anisoLevel { get; set; } = 1;
        public int mipmapCount { get; protected set; } = 1;
        public bool isReadable { get; protected set; } = true;
        public virtual TextureFormat format => TextureFormat.RGBA32;

        // The texture's pixels converted to dstFormat, rows bottom-up (the readback's view).
        internal virtual byte[] ReadBytes(TextureFormat dstFormat) => new byte[width * height * TextureFormats.BytesPerPixel(dstFormat)];
    }

    internal static class TextureFormats
    {
        public static int BytesPerPixel(TextureFormat f) => f switch
        {
            TextureFormat.Alpha8 or TextureFormat.R8 => 1,
            TextureFormat.RGB24 => 3,
            TextureFormat.R16 or TextureFormat.RHalf or TextureFormat.RG16 or TextureFormat.RGB565 or TextureFormat.ARGB4444 or TextureFormat.RGBA4444 => 2,
            TextureFormat.RGHalf or TextureFormat.RFloat => 4,
            TextureFormat.RGBAHalf or TextureFormat.RGFloat => 8,
            TextureFormat.RGBAFloat => 16,
            _ => 4,
        };

        public static TextureFormat FromRenderTextureFormat(RenderTextureFormat f) => f switch
        {
            RenderTextureFormat.R8 => TextureFormat.R8,
            RenderTextureFormat.RFloat or RenderTextureFormat.Depth or RenderTextureFormat.Shadowmap => TextureFormat.RFloat,
            RenderTextureFormat.RGFloat => TextureFormat.RGFloat,
            RenderTextureFormat.RHalf => TextureFormat.RHalf,
            RenderTextureFormat.RGHalf => TextureFormat.RGHalf,
            RenderTextureFormat.ARGBHalf or RenderTextureFormat.DefaultHDR => TextureFormat.RGBAHalf,
            RenderTextureFormat.ARGBFloat => TextureFormat.RGBAFloat,
            RenderTextureFormat.R16 => TextureFormat.R16,
            RenderTextureFormat.RG16 => TextureFormat.RG16,
            _ => TextureFormat.RGBA32,
        };

        private static float B(byte b) => b / 255f;
        private static byte ToB(float v) => (byte)Math.Round(Math.Clamp(v, 0f, 1f) * 255f);

        public static Color Decode(TextureFormat f, ReadOnlySpan<byte> p) => f switch
        {
            TextureFormat.Alpha8 => new Color(1f, 1f, 1f, B(p[0])),
            TextureFormat.R8 => new Color(B(p[0]), 0f, 0f, 1f),
            TextureFormat.RG16 => new Color(B(p[0]), B(p[1]), 0f, 1f),
            TextureFormat.RGB24 => new Color(B(p[0]), B(p[1]), B(p[2]), 1f),
            TextureFormat.ARGB32 => new Color(B(p[1]), B(p[2]), B(p[3]), B(p[0])),
            TextureFormat.BGRA32 => new Color(B(p[2]), B(p[1]), B(p[0]), B(p[3])),
            TextureFormat.R16 => new Color(BitConverter.ToUInt16(p) / 65535f, 0f, 0f, 1f),
            TextureFormat.RHalf => new Color((float)BitConverter.ToHalf(p), 0f, 0f, 1f),
            TextureFormat.RGHalf => new Color((float)BitConverter.ToHalf(p), (float)BitConverter.ToHalf(p.Slice(2)), 0f, 1f),
            TextureFormat.RGBAHalf => new Color((float)BitConverter.ToHalf(p), (float)BitConverter.ToHalf(p.Slice(2)), (float)BitConverter.ToHalf(p.Slice(4)), (float)BitConverter.ToHalf(p.Slice(6))),
            TextureFormat.RFloat => new Color(BitConverter.ToSingle(p), 0f, 0f, 1f),
            TextureFormat.RGFloat => new Color(BitConverter.ToSingle(p), BitConverter.ToSingle(p.Slice(4)), 0f, 1f),
            TextureFormat.RGBAFloat => new Color(BitConverter.ToSingle(p), BitConverter.ToSingle(p.Slice(4)), BitConverter.ToSingle(p.Slice(8)), BitConverter.ToSingle(p.Slice(12))),
            _ => new Color(B(p[0]), B(p[1]), B(p[2]), B(p[3])),
        };

        public static void Encode(TextureFormat f, Color c, Span<byte> p)
        {
            switch (f)
            {
                case TextureFormat.Alpha8: p[0] = ToB(c.a); break;
                case TextureFormat.R8: p[0] = ToB(c.r); break;
                case TextureFormat.RG16: p[0] = ToB(c.r); p[1] = ToB(c.g); break;
                case TextureFormat.RGB24: p[0] = ToB(c.r); p[1] = ToB(c.g); p[2] = ToB(c.b); break;
                case TextureFormat.ARGB32: p[0] = ToB(c.a); p[1] = ToB(c.r); p[2] = ToB(c.g); p[3] = ToB(c.b); break;
                case TextureFormat.BGRA32: p[0] = ToB(c.b); p[1] = ToB(c.g); p[2] = ToB(c.r); p[3] = ToB(c.a); break;
                case TextureFormat.R16: BitConverter.TryWriteBytes(p, (ushort)Math.Round(Math.Clamp(c.r, 0f, 1f) * 65535f)); break;
                case TextureFormat.RHalf: BitConverter.TryWriteBytes(p, (Half)c.r); break;
                case TextureFormat.RGHalf: BitConverter.TryWriteBytes(p, (Half)c.r); BitConverter.TryWriteBytes(p.Slice(2), (Half)c.g); break;
                case TextureFormat.RGBAHalf:
                    BitConverter.TryWriteBytes(p, (Half)c.r); BitConverter.TryWriteBytes(p.Slice(2), (Half)c.g);
                    BitConverter.TryWriteBytes(p.Slice(4), (Half)c.b); BitConverter.TryWriteBytes(p.Slice(6), (Half)c.a); break;
                case TextureFormat.RFloat: BitConverter.TryWriteBytes(p, c.r); break;
                case TextureFormat.RGFloat: BitConverter.TryWriteBytes(p, c.r); BitConverter.TryWriteBytes(p.Slice(4), c.g); break;
                case TextureFormat.RGBAFloat:
                    BitConverter.TryWriteBytes(p, c.r); BitConverter.TryWriteBytes(p.Slice(4), c.g);
                    BitConverter.TryWriteBytes(p.Slice(8), c.b); BitConverter.TryWriteBytes(p.Slice(12), c.a); break;
                default: p[0] = ToB(c.r); p[1] = ToB(c.g); p[2] = ToB(c.b); p[3] = ToB(c.a); break;
            }
        }

        public static byte[] Convert(byte[] src, TextureFormat from, TextureFormat to)
        {
            if (from == to) return (byte[])src.Clone();
            int sb = BytesPerPixel(from), db = BytesPerPixel(to), n = src.Length / sb;
            var dst = new byte[n * db];
            for (int i = 0; i < n; i++) Encode(to, Decode(from, src.AsSpan(i * sb, sb)), dst.AsSpan(i * db, db));
            return dst;
        }
    }

    public class Texture2D : Texture
    {
        private readonly TextureFormat textureFormat;
        private byte[] pixels; // mip 0, rows bottom-up, in textureFormat

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        /// <summary>
        /// linear is ignored here. In Unity it chooses linear rather than sRGB color space for the
        /// texture.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            base.width = width;
            base.height = height;
            this.textureFormat = textureFormat;
            mipmapCount = mipChain ? 1 + (int)Math.Floor(Math.Log2(Math.Max(1, Math.Max(width, height)))) : 1;
            pixels = new byte[width * height * TextureFormats.BytesPerPixel(textureFormat)];
        }

        public override TextureFormat format => textureFormat;
        public override int width { get => base.width; set => throw new NotSupportedException("Texture2D width is fixed"); }
        public override int height { get => base.height; set => throw new NotSupportedException("Texture2D height is fixed"); }

        private int Bpp => TextureFormats.BytesPerPixel(textureFormat);

        private int Index(int x, int y)
        {
            if (wrapMode == TextureWrapMode.Repeat)
            {
                x = ((x % width) + width) % width;
                y = ((y % height) + height) % height;
            }
            else
            {
                x = Math.Clamp(x, 0, width - 1);
                y = Math.Clamp(y, 0, height - 1);
            }
            return (y * width + x) * Bpp;
        }

        public Color GetPixel(int x, int y) => TextureFormats.Decode(textureFormat, pixels.AsSpan(Index(x, y), Bpp));
        /// <summary>
        /// The mip level is ignored, so every read comes from the full-size level; Unity reads the
        /// requested mip.
        /// </summary>
        public Color GetPixel(int x, int y, int mipLevel) => GetPixel(x, y);
        public void SetPixel(int x, int y, Color color)
        {
            if (x < 0 || y < 0 || x >= width || y >= height) return;
            TextureFormats.Encode(textureFormat, color, pixels.AsSpan(Index(x, y), Bpp));
        }
        /// <summary>
        /// mipLevel is ignored and the write lands in the full-size level; Unity writes the given
        /// mip.
        /// </summary>
        public void SetPixel(int x, int y, Color color, int mipLevel) => SetPixel(x, y, color);

        public Color GetPixelBilinear(float u, float v)
        {
            float fx = u * width - 0.5f, fy = v * height - 0.5f;
            int x0 = (int)Math.Floor(fx), y0 = (int)Math.Floor(fy);
            float tx = fx - x0, ty = fy - y0;
            Color a = Color.Lerp(GetPixel(x0, y0), GetPixel(x0 + 1, y0), tx);
            Color b = Color.Lerp(GetPixel(x0, y0 + 1), GetPixel(x0 + 1, y0 + 1), tx);
            return Color.Lerp(a, b, ty);
        }

        public Color[] GetPixels() => GetPixels(0, 0, width, height);
        /// <summary>
        /// miplevel is ignored, so the full-size pixels come back for any level; Unity returns that
        /// mip's smaller array.
        /// </summary>
        public Color[] GetPixels(int miplevel) => GetPixels();
        public Color[] GetPixels(int x, int y, int blockWidth, int blockHeight)
        {
            var result = new Color[blockWidth * blockHeight];
            for (int j = 0; j < blockHeight; j++)
                for (int i = 0; i < blockWidth; i++)
                    result[j * blockWidth + i] = GetPixel(x + i, y + j);
            return result;
        }

        public void SetPixels(Color[] colors) => SetPixels(0, 0, width, height, colors);
        /// <summary>
        /// miplevel is ignored and the colors go to the full-size level; Unity writes the given
        /// mip.
        /// </summary>
        public void SetPixels(Color[] colors, int miplevel) => SetPixels(colors);
        public void SetPixels(int x, int y, int blockWidth, int blockHeight, Color[] colors)
        {
            for (int j = 0; j < blockHeight; j++)
                for (int i = 0; i < blockWidth; i++)
                    SetPixel(x + i, y + j, colors[j * blockWidth + i]);
        }

        public Color32[] GetPixels32()
        {
            if (textureFormat == TextureFormat.RGBA32) return MemoryMarshal.Cast<byte, Color32>(pixels).ToArray();
            var colors = GetPixels();
            var result = new Color32[colors.Length];
            for (int i = 0; i < colors.Length; i++)
            {
                Color c = colors[i];
                result[i] = new Color32((byte)Math.Round(Math.Clamp(c.r, 0f, 1f) * 255f), (byte)Math.Round(Math.Clamp(c.g, 0f, 1f) * 255f),
                    (byte)Math.Round(Math.Clamp(c.b, 0f, 1f) * 255f), (byte)Math.Round(Math.Clamp(c.a, 0f, 1f) * 255f));
            }
            return result;
        }

        public void SetPixels32(Color32[] colors)
        {
            if (textureFormat == TextureFormat.RGBA32)
            {
                MemoryMarshal.AsBytes(colors.AsSpan(0, Math.Min(colors.Length, width * height))).CopyTo(pixels);
                return;
            }
            for (int i = 0; i < colors.Length && i < width * height; i++)
            {
                Color32 c = colors[i];
                SetPixel(i % width, i / width, new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f));
            }
        }

        // Raw pixel bytes in the texture's own format.
        public void SetPixelData<T>(T[] data, int mipLevel, int sourceDataStartIndex = 0) where T : struct
            => SetRaw(MemoryMarshal.AsBytes(data.AsSpan(sourceDataStartIndex)));
        /// <summary>
        /// Both SetPixelData overloads ignore mipLevel and fill the full-size level; Unity writes
        /// the level asked for.
        /// </summary>
        public void SetPixelData<T>(NativeArray<T> data, int mipLevel, int sourceDataStartIndex = 0) where T : struct
            => SetRaw(MemoryMarshal.AsBytes(data.AsReadOnlySpan().Slice(sourceDataStartIndex)));
        private void SetRaw(ReadOnlySpan<byte> raw)
        {
            if (raw.Length < pixels.Length) throw new ArgumentException($"Texture2D.SetPixelData: not enough data provided (got {raw.Length} bytes, need {pixels.Length})");
            raw.Slice(0, pixels.Length).CopyTo(pixels);
        }

        /// <summary>
        /// mipLevel is ignored, and the result is a copy, so writing to the array leaves the
        /// texture unchanged. In Unity the array points into the texture's own memory, and writes
        /// change the texture.
        /// </summary>
        public NativeArray<T> GetPixelData<T>(int mipLevel) where T : struct
        {
            var result = new NativeArray<T>(pixels.Length / Unsafe.SizeOf<T>(), Allocator.None);
            pixels.AsSpan(0, result.Length * Unsafe.SizeOf<T>()).CopyTo(MemoryMarshal.AsBytes(result.AsSpan()));
            return result;
        }

        public void Apply() => Apply(true, false);
        public void Apply(bool updateMipmaps) => Apply(updateMipmaps, false);
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
            // Only the readable flag changes here. The pixels stay, mipmaps are not rebuilt, and
            // later GetPixel and SetPixel calls still work. Unity uploads the pixels to the GPU,
            // regenerates mips when asked, and refuses CPU access once the texture is made
            // unreadable.
            if (makeNoLongerReadable) isReadable = false;
        }

        // Compression keeps the pixels as they are (nothing uploads them anywhere).
        public void Compress(bool highQuality) { }

        internal override byte[] ReadBytes(TextureFormat dstFormat) => TextureFormats.Convert(pixels, textureFormat, dstFormat);
    }

    public struct RenderTextureDescriptor
    {
        public RenderTextureDescriptor(int width, int height) : this(width, height, RenderTextureFormat.Default, 0) { }
        public RenderTextureDescriptor(int width, int height, RenderTextureFormat colorFormat, int depthBufferBits) : this()
        {
            this.width = width;
            this.height = height;
            this.colorFormat = colorFormat;
            this.depthBufferBits = depthBufferBits;
            sRGB = true;
        }

        public int width { get; set; }
        public int height { get; set; }
        public RenderTextureFormat colorFormat { get; set; }
        public int depthBufferBits { get; set; }
        public bool sRGB { get; set; }
        public bool useMipMap { get; set; }
        public bool autoGenerateMips { get; set; }
        public bool enableRandomWrite { get; set; }
    }

    public class RenderTexture : Texture
    {
        private RenderTextureDescriptor desc;
        private bool created;

        public RenderTexture(RenderTextureDescriptor desc)
        {
            this.desc = desc;
            base.width = desc.width;
            base.height = desc.height;
        }

        public RenderTexture(int width, int height, int depth) : this(new RenderTextureDescriptor(width, height, RenderTextureFormat.Default, depth)) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) : this(new RenderTextureDescriptor(width, height, format, depth)) { }

        public static RenderTexture active { get; set; }

        public RenderTextureDescriptor descriptor => desc;
        public override int width { get => base.width; set { base.width = value; desc.width = value; } }
        public override int height { get => base.height; set { base.height = value; desc.height = value; } }
        public override TextureFormat format => TextureFormats.FromRenderTextureFormat(desc.colorFormat);
        public bool enableRandomWrite { get => desc.enableRandomWrite; set => desc.enableRandomWrite = value; }
        public bool useMipMap { get => desc.useMipMap; set => desc.useMipMap = value; }
        public bool autoGenerateMips { get => desc.autoGenerateMips; set => desc.autoGenerateMips = value; }

        public bool Create() => created = true;
        public void Release() => created = false;
        public bool IsCreated() => created;
    }

    public class Mesh : Object
    {
        private Vector3[] m_Vertices = Array.Empty<Vector3>();
        private Vector3[] m_Normals = Array.Empty<Vector3>();
        private Vector2[] m_UV = Array.Empty<Vector2>();
        private List<int[]> m_SubMeshes = new List<int[]> { Array.Empty<int>() };
        private readonly List<(string name, List<(float weight, Vector3[] dv, Vector3[] dn, Vector3[] dt)> frames)> m_BlendShapes
            = new List<(string, List<(float, Vector3[], Vector3[], Vector3[])>)>();

        public Bounds bounds { get; set; }
        /// <summary>
        /// This is always true here. In Unity it is false for a mesh imported without read/write
        /// access.
        /// </summary>
        public bool isReadable => true;
        public int vertexCount => m_Vertices.Length;

        public Vector3[] vertices
        {
            get => (Vector3[])m_Vertices.Clone();
            set
            {
                m_Vertices = (Vector3[])(value ?? Array.Empty<Vector3>()).Clone();
                RecalculateBounds();
            }
        }
        public Vector3[] normals { get => (Vector3[])m_Normals.Clone(); set => m_Normals = (Vector3[])(value ?? Array.Empty<Vector3>()).Clone(); }
        public Vector2[] uv { get => (Vector2[])m_UV.Clone(); set => m_UV = (Vector2[])(value ?? Array.Empty<Vector2>()).Clone(); }

        public int[] triangles
        {
            get
            {
                var all = new List<int>();
                foreach (var s in m_SubMeshes) all.AddRange(s);
                return all.ToArray();
            }
            set
            {
                m_SubMeshes = new List<int[]> { (int[])(value ?? Array.Empty<int>()).Clone() };
                RecalculateBounds();
            }
        }

        public int subMeshCount
        {
            get => m_SubMeshes.Count;
            set
            {
                while (m_SubMeshes.Count < value) m_SubMeshes.Add(Array.Empty<int>());
                if (m_SubMeshes.Count > value) m_SubMeshes.RemoveRange(value, m_SubMeshes.Count - value);
            }
        }

        public void Clear()
        {
            m_Vertices = Array.Empty<Vector3>();
            m_Normals = Array.Empty<Vector3>();
            m_UV = Array.Empty<Vector2>();
            m_SubMeshes = new List<int[]> { Array.Empty<int>() };
            m_BlendShapes.Clear();
            bounds = default;
        }

        public void SetVertices(Vector3[] inVertices) => vertices = inVertices;
        public void SetVertices(List<Vector3> inVertices) => vertices = inVertices.ToArray();
        public void SetNormals(Vector3[] inNormals) => normals = inNormals;
        public void SetNormals(List<Vector3> inNormals) => normals = inNormals.ToArray();
        /// <summary>
        /// Only channel 0 is kept, and other channels are dropped silently; Unity keeps UVs in up
        /// to eight channels.
        /// </summary>
        public void SetUVs(int channel, Vector2[] uvs) { if (channel == 0) uv = uvs; }
        public void SetUVs(int channel, List<Vector2> uvs) { if (channel == 0) uv = uvs.ToArray(); }

        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds = true)
        {
            // A submesh index at or past subMeshCount grows the submesh list here. Unity rejects
            // such an index with an out-of-bounds error.
            subMeshCount = Math.Max(subMeshCount, submesh + 1);
            m_SubMeshes[submesh] = (int[])triangles.Clone();
            if (calculateBounds) RecalculateBounds();
        }
        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds = true) => SetTriangles(triangles.ToArray(), submesh, calculateBounds);
        public int[] GetTriangles(int submesh) => (int[])m_SubMeshes[submesh].Clone();

        public void RecalculateBounds()
        {
            if (m_Vertices.Length == 0)
            {
                bounds = default;
                return;
            }
            Vector3 min = m_Vertices[0], max = m_Vertices[0];
            foreach (var v in m_Vertices)
            {
                min = Vector3.Min(min, v);
                max = Vector3.Max(max, v);
            }
            bounds = new Bounds((min + max) * 0.5f, max - min);
        }

        // Area-weighted face normals summed per vertex.
        public void RecalculateNormals()
        {
            var n = new Vector3[m_Vertices.Length];
            foreach (var tris in m_SubMeshes)
                for (int i = 0; i + 2 < tris.Length; i += 3)
                {
                    Vector3 a = m_Vertices[tris[i]], b = m_Vertices[tris[i + 1]], c = m_Vertices[tris[i + 2]];
                    Vector3 face = Vector3.Cross(b - a, c - a);
                    n[tris[i]] += face;
                    n[tris[i + 1]] += face;
                    n[tris[i + 2]] += face;
                }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            m_Normals = n;
        }

        public int blendShapeCount => m_BlendShapes.Count;
        public string GetBlendShapeName(int shapeIndex) => m_BlendShapes[shapeIndex].name;
        public int GetBlendShapeIndex(string blendShapeName) => m_BlendShapes.FindIndex(s => s.name == blendShapeName);

        public void AddBlendShapeFrame(string shapeName, float frameWeight, Vector3[] deltaVertices, Vector3[] deltaNormals, Vector3[] deltaTangents)
        {
            if (deltaVertices == null || deltaVertices.Length != m_Vertices.Length)
                throw new ArgumentException("Mesh.AddBlendShapeFrame: deltaVertices must have one entry per vertex");
            // Frames of one shape are not checked for rising weights here. Unity refuses a frame
            // whose weight is not greater than the shape's previous frame.
            int index = GetBlendShapeIndex(shapeName);
            if (index < 0)
            {
                m_BlendShapes.Add((shapeName, new List<(float, Vector3[], Vector3[], Vector3[])>()));
                index = m_BlendShapes.Count - 1;
            }
            m_BlendShapes[index].frames.Add((frameWeight, (Vector3[])deltaVertices.Clone(), (Vector3[])deltaNormals?.Clone(), (Vector3[])deltaTangents?.Clone()));
        }

        public void GetBlendShapeFrameVertices(int shapeIndex, int frameIndex, Vector3[] deltaVertices, Vector3[] deltaNormals, Vector3[] deltaTangents)
        {
            var frame = m_BlendShapes[shapeIndex].frames[frameIndex];
            if (deltaVertices != null) Array.Copy(frame.dv, deltaVertices, Math.Min(frame.dv.Length, deltaVertices.Length));
            if (deltaNormals != null && frame.dn != null) Array.Copy(frame.dn, deltaNormals, Math.Min(frame.dn.Length, deltaNormals.Length));
            if (deltaTangents != null && frame.dt != null) Array.Copy(frame.dt, deltaTangents, Math.Min(frame.dt.Length, deltaTangents.Length));
        }
    }

    // The values that Material and MaterialPropertyBlock keep, by property id.
    public abstract class ShaderPropertyStore
    {
        internal readonly Dictionary<int, object> values = new Dictionary<int, object>();

        /// <summary>
        /// A value is read back only as the type it was stored with, so GetFloat after SetInt gives
        /// 0 here. Unity stores SetInt values as floats, so both getters return the number.
        /// </summary>
        private T Get<T>(int id, T fallback) => values.TryGetValue(id, out var v) && v is T t ? t : fallback;
        private void Set(string name, object value) => values[Shader.PropertyToID(name)] = value;

        public bool HasProperty(int nameID) => values.ContainsKey(nameID);
        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));

        public void SetFloat(int nameID, float value) => values[nameID] = value;
        public void SetFloat(string name, float value) => Set(name, value);
        public float GetFloat(int nameID) => Get(nameID, 0f);
        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
        public void SetInt(int nameID, int value) => values[nameID] = value;
        public void SetInt(string name, int value) => Set(name, value);
        public int GetInt(int nameID) => Get(nameID, 0);
        public int GetInt(string name) => GetInt(Shader.PropertyToID(name));
        public void SetColor(int nameID, Color value) => values[nameID] = value;
        public void SetColor(string name, Color value) => Set(name, value);
        public Color GetColor(int nameID) => Get(nameID, new Color(0f, 0f, 0f, 0f));
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public void SetVector(int nameID, Vector4 value) => values[nameID] = value;
        public void SetVector(string name, Vector4 value) => Set(name, value);
        public Vector4 GetVector(int nameID) => Get(nameID, default(Vector4));
        public Vector4 GetVector(string name) => GetVector(Shader.PropertyToID(name));
        public void SetMatrix(int nameID, Matrix4x4 value) => values[nameID] = value;
        public void SetMatrix(string name, Matrix4x4 value) => Set(name, value);
        public void SetTexture(int nameID, Texture value) => values[nameID] = value;
        public void SetTexture(string name, Texture value) => Set(name, value);
        public Texture GetTexture(int nameID) => Get<Texture>(nameID, null);
        public Texture GetTexture(string name) => GetTexture(Shader.PropertyToID(name));
        public void SetBuffer(int nameID, ComputeBuffer value) => values[nameID] = value;
        public void SetBuffer(string name, ComputeBuffer value) => Set(name, value);
        public void SetBuffer(int nameID, GraphicsBuffer value) => values[nameID] = value;
        public void SetBuffer(string name, GraphicsBuffer value) => Set(name, value);
        public object GetValue(int nameID) => values.TryGetValue(nameID, out var v) ? v : null;
    }

    public sealed class MaterialPropertyBlock : ShaderPropertyStore
    {
        public void Clear() => values.Clear();
    }

    public class Material : Object
    {
        private readonly ShaderPropertyStore props = new MaterialPropertyBlock();
        private readonly HashSet<string> keywords = new HashSet<string>();
        private readonly Dictionary<int, (Vector2 offset, Vector2 scale)> textureTransforms = new Dictionary<int, (Vector2, Vector2)>();
        private static readonly int MainTexId = Shader.PropertyToID("_MainTex");
        private static readonly int ColorId = Shader.PropertyToID("_Color");

        public Material(Shader shader) { this.shader = shader; }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            foreach (var kv in source.props.values) props.values[kv.Key] = kv.Value;
            keywords.UnionWith(source.keywords);
            foreach (var kv in source.textureTransforms) textureTransforms[kv.Key] = kv.Value;
            enableInstancing = source.enableInstancing;
        }

        public Shader shader { get; set; }
        public bool enableInstancing { get; set; }

        public Color color { get => props.HasProperty(ColorId) ? props.GetColor(ColorId) : Color.white; set => props.SetColor(ColorId, value); }
        public Texture mainTexture { get => props.GetTexture(MainTexId); set => props.SetTexture(MainTexId, value); }
        public Vector2 mainTextureOffset { get => GetTextureOffset(MainTexId); set => SetTextureOffset(MainTexId, value); }
        public Vector2 mainTextureScale { get => GetTextureScale(MainTexId); set => SetTextureScale(MainTexId, value); }

        // The stand-in shader has no passes.
        public int FindPass(string passName) => -1;

        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public void DisableKeyword(string keyword) => keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => keywords.Contains(keyword);

        /// <summary>
        /// True only once a value has been set on this material. Unity answers from the properties
        /// the shader declares, set or not.
        /// </summary>
        public bool HasProperty(int nameID) => props.HasProperty(nameID);
        public bool HasProperty(string name) => props.HasProperty(name);
        public void SetFloat(int nameID, float value) => props.SetFloat(nameID, value);
        public void SetFloat(string name, float value) => props.SetFloat(name, value);
        public float GetFloat(int nameID) => props.GetFloat(nameID);
        public float GetFloat(string name) => props.GetFloat(name);
        public void SetInt(int nameID, int value) => props.SetInt(nameID, value);
        public void SetInt(string name, int value) => props.SetInt(name, value);
        public int GetInt(int nameID) => props.GetInt(nameID);
        public int GetInt(string name) => props.GetInt(name);
        public void SetColor(int nameID, Color value) => props.SetColor(nameID, value);
        public void SetColor(string name, Color value) => props.SetColor(name, value);
        public Color GetColor(int nameID) => props.GetColor(nameID);
        public Color GetColor(string name) => props.GetColor(name);
        public void SetVector(int nameID, Vector4 value) => props.SetVector(nameID, value);
        public void SetVector(string name, Vector4 value) => props.SetVector(name, value);
        public Vector4 GetVector(int nameID) => props.GetVector(nameID);
        public Vector4 GetVector(string name) => props.GetVector(name);
        public void SetMatrix(int nameID, Matrix4x4 value) => props.SetMatrix(nameID, value);
        public void SetMatrix(string name, Matrix4x4 value) => props.SetMatrix(name, value);
        public void SetTexture(int nameID, Texture value) => props.SetTexture(nameID, value);
        public void SetTexture(string name, Texture value) => props.SetTexture(name, value);
        public Texture GetTexture(int nameID) => props.GetTexture(nameID);
        public Texture GetTexture(string name) => props.GetTexture(name);
        public void SetBuffer(int nameID, ComputeBuffer value) => props.SetBuffer(nameID, value);
        public void SetBuffer(string name, ComputeBuffer value) => props.SetBuffer(name, value);
        public void SetBuffer(int nameID, GraphicsBuffer value) => props.SetBuffer(nameID, value);
        public void SetBuffer(string name, GraphicsBuffer value) => props.SetBuffer(name, value);
        public object GetValue(int nameID) => props.GetValue(nameID);

        public void SetTextureOffset(int nameID, Vector2 value) => textureTransforms[nameID] = (value, GetTextureScale(nameID));
        public void SetTextureOffset(string name, Vector2 value) => SetTextureOffset(Shader.PropertyToID(name), value);
        public void SetTextureScale(int nameID, Vector2 value) => textureTransforms[nameID] = (GetTextureOffset(nameID), value);
        public void SetTextureScale(string name, Vector2 value) => SetTextureScale(Shader.PropertyToID(name), value);
        public Vector2 GetTextureOffset(int nameID) => textureTransforms.TryGetValue(nameID, out var t) ? t.offset : Vector2.zero;
        public Vector2 GetTextureOffset(string name) => GetTextureOffset(Shader.PropertyToID(name));
        public Vector2 GetTextureScale(int nameID) => textureTransforms.TryGetValue(nameID, out var t) ? t.scale : Vector2.one;
        public Vector2 GetTextureScale(string name) => GetTextureScale(Shader.PropertyToID(name));
    }

    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        private static readonly Dictionary<string, Shader> byName = new Dictionary<string, Shader>();
        private static readonly Dictionary<int, object> globals = new Dictionary<int, object>();
        private static readonly HashSet<string> globalKeywords = new HashSet<string>();

        public Shader() { }
        private Shader(string shaderName) { name = shaderName; }

        // Every name the stand-in is asked for gets a shader object (the same one for the same name).
        public static Shader Find(string name)
        {
            // Unity returns null for a shader name it does not know, rather than creating a shader
            // object.
            if (!byName.TryGetValue(name, out var shader) || shader == null) byName[name] = shader = new Shader(name);
            return shader;
        }

        // Stable ids: the same name always gives the same id.
        public static int PropertyToID(string name)
        {
            lock (ids)
            {
                if (!ids.TryGetValue(name, out int id)) ids.Add(name, id = ids.Count + 1);
                return id;
            }
        }

        private static T Get<T>(int id) => globals.TryGetValue(id, out var v) && v is T t ? t : default;

        public static void SetGlobalFloat(int nameID, float value) => globals[nameID] = value;
        public static void SetGlobalFloat(string name, float value) => SetGlobalFloat(PropertyToID(name), value);
        public static void SetGlobalInt(int nameID, int value) => globals[nameID] = value;
        public static void SetGlobalInt(string name, int value) => SetGlobalInt(PropertyToID(name), value);
        public static void SetGlobalInteger(int nameID, int value) => globals[nameID] = value;
        public static void SetGlobalInteger(string name, int value) => SetGlobalInteger(PropertyToID(name), value);
        public static void SetGlobalColor(int nameID, Color value) => globals[nameID] = value;
        public static void SetGlobalColor(string name, Color value) => SetGlobalColor(PropertyToID(name), value);
        public static void SetGlobalVector(int nameID, Vector4 value) => globals[nameID] = value;
        public static void SetGlobalVector(string name, Vector4 value) => SetGlobalVector(PropertyToID(name), value);
        public static void SetGlobalTexture(int nameID, Texture value) => globals[nameID] = value;
        public static void SetGlobalTexture(string name, Texture value) => SetGlobalTexture(PropertyToID(name), value);
        public static void SetGlobalTexture(int nameID, RenderTargetIdentifier value) => globals[nameID] = value;
        public static void SetGlobalBuffer(int nameID, ComputeBuffer value) => globals[nameID] = value;
        public static void SetGlobalBuffer(string name, ComputeBuffer value) => SetGlobalBuffer(PropertyToID(name), value);
        public static void SetGlobalBuffer(int nameID, GraphicsBuffer value) => globals[nameID] = value;
        public static void SetGlobalBuffer(string name, GraphicsBuffer value) => SetGlobalBuffer(PropertyToID(name), value);
        public static object GetGlobalValue(int nameID) => globals.TryGetValue(nameID, out var v) ? v : null;

        public static void EnableKeyword(string keyword) => globalKeywords.Add(keyword);
        public static void DisableKeyword(string keyword) => globalKeywords.Remove(keyword);
        public static bool IsKeywordEnabled(string keyword) => globalKeywords.Contains(keyword);

        // Drops the global values (the engine loop's reset); ids stay stable.
        internal static void ResetGlobals()
        {
            globals.Clear();
            globalKeywords.Clear();
            byName.Clear();
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16, UInt32 }
}
