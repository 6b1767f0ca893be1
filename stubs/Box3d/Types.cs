// Small working replacement for the Box3d physics binding: the plain value types
// (body and shape definitions, filters, box hulls, height fields, ids and query results).
using System;
using Unity.Mathematics;
using UnityEngine;

namespace Box3d
{
    public enum BodyType
    {
        Static,
        Kinematic,
        Dynamic,
    }

    public struct BodyDef
    {
        public BodyType Type;
        public Vector3 Position;
        public Quaternion Rotation;

        public static BodyDef Default => new BodyDef { Type = BodyType.Static, Position = Vector3.zero, Rotation = Quaternion.identity };
    }

    // A shape is hit by a query / touches another shape when each one's category meets the other's mask.
    public struct CollisionFilter
    {
        public ulong CategoryBits;
        public ulong MaskBits;

        public static CollisionFilter Default => new CollisionFilter { CategoryBits = 1, MaskBits = ulong.MaxValue };
    }

    public struct QueryFilter
    {
        public ulong CategoryBits;
        public ulong MaskBits;

        public static QueryFilter Default => new QueryFilter { CategoryBits = 1, MaskBits = ulong.MaxValue };
    }

    public struct ShapeDef
    {
        public CollisionFilter Filter;

        public static ShapeDef Default => new ShapeDef { Filter = CollisionFilter.Default };
    }

    public struct BoxHull
    {
        public Vector3 HalfExtents;
        public Vector3 Center;

        public static BoxHull CreateOffset(float hx, float hy, float hz, Vector3 center)
        {
            return new BoxHull { HalfExtents = new Vector3(hx, hy, hz), Center = center };
        }
    }

    internal sealed class HeightFieldData
    {
        public float[] Heights; // row-major: index z * CountX + x
        public int CountX;
        public int CountZ;
        public Vector3 Scale;
        public float MinHeight;
        public float MaxHeight;
        public bool Destroyed;
    }

    public struct HeightField
    {
        internal HeightFieldData Data;

        public bool IsCreated => Data != null && !Data.Destroyed;

        // Heights are copied; vertex (x, z) sits at (x * scale.x, height * scale.y, z * scale.z) in the body's frame.
        public static HeightField Create(ReadOnlySpan<float> heights, int countX, int countZ, float3 scale, float minHeight, float maxHeight, bool clockwise)
        {
            var data = new HeightFieldData
            {
                Heights = heights.Slice(0, countX * countZ).ToArray(),
                CountX = countX,
                CountZ = countZ,
                Scale = new Vector3(scale.x, scale.y, scale.z),
                MinHeight = float.MaxValue,
                MaxHeight = float.MinValue,
            };
            foreach (float h in data.Heights)
            {
                data.MinHeight = Math.Min(data.MinHeight, h * data.Scale.y);
                data.MaxHeight = Math.Max(data.MaxHeight, h * data.Scale.y);
            }
            return new HeightField { Data = data };
        }

        public void Destroy()
        {
            if (Data != null)
            {
                Data.Destroyed = true;
            }
        }
    }

    public struct ShapeId
    {
        internal ShapeData Data;

        public bool IsNull => Data == null;
    }

    public struct RayResult
    {
        public bool Hit;
        public ShapeId ShapeId;
        public Vector3 Point;
        public Vector3 Normal;
        public float Fraction;
    }

    public struct RayHit
    {
        public ShapeId ShapeId;
        public Vector3 Point;
        public Vector3 Normal;
        public float Fraction;
    }
}
