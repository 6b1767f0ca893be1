// Stand-in for the Unity.Mathematics package (float3, int2/3/4, uint2, bool3, math): real maths, component-wise
// operators; == on vectors gives a bool vector, as in the package.
using System;
using UnityEngine;

namespace Unity.Mathematics
{
    [Serializable]
    public struct bool3
    {
        public bool x, y, z;
        public bool3(bool x, bool y, bool z) { this.x = x; this.y = y; this.z = z; }
    }

    [Serializable]
    public struct float3 : IEquatable<float3>
    {
        public float x, y, z;
        public float3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public float3(float v) : this(v, v, v) { }
        public static readonly float3 zero;
        public static float3 operator +(float3 a, float3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static float3 operator -(float3 a, float3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
        public static float3 operator -(float3 a) => new(-a.x, -a.y, -a.z);
        public static float3 operator *(float3 a, float3 b) => new(a.x * b.x, a.y * b.y, a.z * b.z);
        public static float3 operator *(float3 a, float d) => new(a.x * d, a.y * d, a.z * d);
        public static float3 operator *(float d, float3 a) => a * d;
        public static float3 operator /(float3 a, float d) => new(a.x / d, a.y / d, a.z / d);
        public static bool3 operator ==(float3 a, float3 b) => new(a.x == b.x, a.y == b.y, a.z == b.z);
        public static bool3 operator !=(float3 a, float3 b) => new(a.x != b.x, a.y != b.y, a.z != b.z);
        public static implicit operator float3(Vector3 v) => new(v.x, v.y, v.z);
        public static implicit operator Vector3(float3 v) => new(v.x, v.y, v.z);
        /// <summary>
        /// Uses float.Equals, so NaN components compare equal here; the package's Equals compares
        /// with ==, where NaN never equals itself.
        /// </summary>
        public bool Equals(float3 o) => x.Equals(o.x) && y.Equals(o.y) && z.Equals(o.z);
        public override bool Equals(object o) => o is float3 v && Equals(v);
        /// <summary>
        /// HashCode.Combine gives values that change from one process to the next, unlike the
        /// package, which hashes with math.hash.
        /// </summary>
        public override int GetHashCode() => HashCode.Combine(x, y, z);
        public override string ToString() => $"float3({x}f, {y}f, {z}f)";
    }

    [Serializable]
    public struct int2 : IEquatable<int2>
    {
        public int x, y;
        public int2(int x, int y) { this.x = x; this.y = y; }
        public static int2 operator +(int2 a, int2 b) => new(a.x + b.x, a.y + b.y);
        public static int2 operator -(int2 a, int2 b) => new(a.x - b.x, a.y - b.y);
        public bool Equals(int2 o) => x == o.x && y == o.y;
        public override bool Equals(object o) => o is int2 v && Equals(v);
        public override int GetHashCode() => HashCode.Combine(x, y);
        public override string ToString() => $"int2({x}, {y})";
    }

    [Serializable]
    public struct int3 : IEquatable<int3>
    {
        public int x, y, z;
        public int3(int x, int y, int z) { this.x = x; this.y = y; this.z = z; }
        public static int3 operator +(int3 a, int3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static int3 operator -(int3 a, int3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
        public static int3 operator *(int3 a, int d) => new(a.x * d, a.y * d, a.z * d);
        public static bool3 operator ==(int3 a, int3 b) => new(a.x == b.x, a.y == b.y, a.z == b.z);
        public static bool3 operator !=(int3 a, int3 b) => new(a.x != b.x, a.y != b.y, a.z != b.z);
        public bool Equals(int3 o) => x == o.x && y == o.y && z == o.z;
        public override bool Equals(object o) => o is int3 v && Equals(v);
        public override int GetHashCode() => HashCode.Combine(x, y, z);
        public override string ToString() => $"int3({x}, {y}, {z})";
    }

    [Serializable]
    public struct int4 : IEquatable<int4>
    {
        public int x, y, z, w;
        public int4(int x, int y, int z, int w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public int3 xyz => new(x, y, z);
        public bool Equals(int4 o) => x == o.x && y == o.y && z == o.z && w == o.w;
        public override bool Equals(object o) => o is int4 v && Equals(v);
        public override int GetHashCode() => HashCode.Combine(x, y, z, w);
        public override string ToString() => $"int4({x}, {y}, {z}, {w})";
    }

    [Serializable]
    public struct uint2 : IEquatable<uint2>
    {
        public uint x, y;
        public uint2(uint x, uint y) { this.x = x; this.y = y; }
        public bool Equals(uint2 o) => x == o.x && y == o.y;
        public override bool Equals(object o) => o is uint2 v && Equals(v);
        public override int GetHashCode() => HashCode.Combine(x, y);
        public override string ToString() => $"uint2({x}, {y})";
    }

    public static class math
    {
        public static float round(float f) => MathF.Round(f, MidpointRounding.ToEven);
        public static float log2(float f) => MathF.Log2(f);
        public static float dot(float3 a, float3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static bool any(bool3 b) => b.x || b.y || b.z;
    }
}
