// Small working replacement for the Box3d physics binding: exact ray and sphere tests against
// oriented boxes (box hulls with an offset center) and height fields (two triangles per grid cell,
// split along the (x, z) -> (x + 1, z + 1) diagonal), in the frame of the shape's body.
using System;
using UnityEngine;

namespace Box3d
{
    internal static class ShapeGeometry
    {
        // t is the fraction of the translation at the hit; a ray starting inside a box does not hit it.
        public static bool CastRay(ShapeData shape, Vector3 origin, Vector3 translation, out float t, out Vector3 normal)
        {
            BodyData body = shape.Body;
            Quaternion inverse = Quaternion.Inverse(body.Rotation);
            Vector3 localOrigin = inverse * (origin - body.Position);
            Vector3 localDir = inverse * translation;
            bool hit = shape.IsHull
                ? RayBox(localOrigin - shape.Hull.Center, localDir, shape.Hull.HalfExtents, out t, out normal)
                : RayHeightField(shape.HeightField, localOrigin, localDir, out t, out normal);
            normal = body.Rotation * normal;
            return hit;
        }

        public static bool OverlapSphere(ShapeData shape, Vector3 center, float radius)
        {
            BodyData body = shape.Body;
            Vector3 local = Quaternion.Inverse(body.Rotation) * (center - body.Position);
            if (shape.IsHull)
            {
                Vector3 p = local - shape.Hull.Center;
                Vector3 h = shape.Hull.HalfExtents;
                Vector3 d = p - new Vector3(Math.Clamp(p.x, -h.x, h.x), Math.Clamp(p.y, -h.y, h.y), Math.Clamp(p.z, -h.z, h.z));
                return d.sqrMagnitude <= radius * radius;
            }

            HeightFieldData field = shape.HeightField;
            if (local.y - radius > field.MaxHeight || local.y + radius < field.MinHeight)
            {
                return false;
            }
            int x0 = Math.Max(0, (int)Math.Floor((local.x - radius) / field.Scale.x));
            int x1 = Math.Min(field.CountX - 2, (int)Math.Floor((local.x + radius) / field.Scale.x));
            int z0 = Math.Max(0, (int)Math.Floor((local.z - radius) / field.Scale.z));
            int z1 = Math.Min(field.CountZ - 2, (int)Math.Floor((local.z + radius) / field.Scale.z));
            for (int z = z0; z <= z1; z++)
            {
                for (int x = x0; x <= x1; x++)
                {
                    Vector3 a = Vertex(field, x, z), b = Vertex(field, x + 1, z), c = Vertex(field, x + 1, z + 1), d = Vertex(field, x, z + 1);
                    if ((ClosestOnTriangle(local, a, b, c) - local).sqrMagnitude <= radius * radius
                        || (ClosestOnTriangle(local, a, c, d) - local).sqrMagnitude <= radius * radius)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        private static bool RayBox(Vector3 o, Vector3 d, Vector3 h, out float t, out Vector3 normal)
        {
            t = 0f;
            normal = Vector3.zero;
            Span<float> os = stackalloc float[] { o.x, o.y, o.z };
            Span<float> ds = stackalloc float[] { d.x, d.y, d.z };
            Span<float> hs = stackalloc float[] { h.x, h.y, h.z };
            float enter = float.NegativeInfinity, exit = float.PositiveInfinity;
            int axis = -1;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(ds[i]) < 1e-12f)
                {
                    if (os[i] < -hs[i] || os[i] > hs[i])
                    {
                        return false;
                    }
                    continue;
                }
                float t1 = (-hs[i] - os[i]) / ds[i];
                float t2 = (hs[i] - os[i]) / ds[i];
                if (t1 > t2)
                {
                    (t1, t2) = (t2, t1);
                }
                if (t1 > enter)
                {
                    enter = t1;
                    axis = i;
                }
                exit = Math.Min(exit, t2);
            }
            if (axis < 0 || enter > exit || enter < 0f || enter > 1f)
            {
                return false;
            }
            t = enter;
            float sign = ds[axis] > 0f ? -1f : 1f;
            normal = axis == 0 ? new Vector3(sign, 0f, 0f) : axis == 1 ? new Vector3(0f, sign, 0f) : new Vector3(0f, 0f, sign);
            return true;
        }

        // Clips the ray to the field's bounds, then walks the grid cells it crosses in order.
        private static bool RayHeightField(HeightFieldData field, Vector3 o, Vector3 d, out float t, out Vector3 normal)
        {
            t = 0f;
            normal = Vector3.zero;
            if (field == null || field.CountX < 2 || field.CountZ < 2)
            {
                return false;
            }

            Vector3 sizeMax = new Vector3((field.CountX - 1) * field.Scale.x, field.MaxHeight, (field.CountZ - 1) * field.Scale.z);
            Vector3 sizeMin = new Vector3(0f, field.MinHeight, 0f);
            float t0 = 0f, t1 = 1f;
            if (!Clip(o.x, d.x, sizeMin.x, sizeMax.x, ref t0, ref t1)
                || !Clip(o.y, d.y, sizeMin.y, sizeMax.y, ref t0, ref t1)
                || !Clip(o.z, d.z, sizeMin.z, sizeMax.z, ref t0, ref t1))
            {
                return false;
            }

            float gx = o.x / field.Scale.x, gz = o.z / field.Scale.z;
            float gdx = d.x / field.Scale.x, gdz = d.z / field.Scale.z;
            int x = Math.Clamp((int)Math.Floor(gx + gdx * t0), 0, field.CountX - 2);
            int z = Math.Clamp((int)Math.Floor(gz + gdz * t0), 0, field.CountZ - 2);
            int stepX = Math.Sign(gdx), stepZ = Math.Sign(gdz);
            float nextX = gdx > 0f ? (x + 1 - gx) / gdx : gdx < 0f ? (x - gx) / gdx : float.PositiveInfinity;
            float nextZ = gdz > 0f ? (z + 1 - gz) / gdz : gdz < 0f ? (z - gz) / gdz : float.PositiveInfinity;
            float deltaX = gdx != 0f ? 1f / Math.Abs(gdx) : float.PositiveInfinity;
            float deltaZ = gdz != 0f ? 1f / Math.Abs(gdz) : float.PositiveInfinity;

            while (true)
            {
                Vector3 a = Vertex(field, x, z), b = Vertex(field, x + 1, z), c = Vertex(field, x + 1, z + 1), e = Vertex(field, x, z + 1);
                bool hit = false;
                float best = float.MaxValue;
                if (RayTriangle(o, d, a, b, c, out float ta, out Vector3 na) && ta < best)
                {
                    hit = true;
                    best = ta;
                    normal = na;
                }
                if (RayTriangle(o, d, a, c, e, out float tb, out Vector3 nb) && tb < best)
                {
                    hit = true;
                    best = tb;
                    normal = nb;
                }
                if (hit)
                {
                    t = best;
                    return true;
                }

                if (nextX < nextZ)
                {
                    if (nextX > t1)
                    {
                        return false;
                    }
                    x += stepX;
                    nextX += deltaX;
                }
                else
                {
                    if (nextZ > t1)
                    {
                        return false;
                    }
                    z += stepZ;
                    nextZ += deltaZ;
                }
                if (x < 0 || z < 0 || x > field.CountX - 2 || z > field.CountZ - 2)
                {
                    return false;
                }
            }
        }

        private static bool Clip(float o, float d, float min, float max, ref float t0, ref float t1)
        {
            if (Math.Abs(d) < 1e-12f)
            {
                return o >= min && o <= max;
            }
            float a = (min - o) / d, b = (max - o) / d;
            t0 = Math.Max(t0, Math.Min(a, b));
            t1 = Math.Min(t1, Math.Max(a, b));
            return t0 <= t1;
        }

        private static Vector3 Vertex(HeightFieldData field, int x, int z)
        {
            return new Vector3(x * field.Scale.x, field.Heights[z * field.CountX + x] * field.Scale.y, z * field.Scale.z);
        }

        // Two-sided; the normal faces the ray.
        private static bool RayTriangle(Vector3 o, Vector3 d, Vector3 a, Vector3 b, Vector3 c, out float t, out Vector3 normal)
        {
            t = 0f;
            normal = Vector3.zero;
            Vector3 e1 = b - a, e2 = c - a;
            Vector3 p = Vector3.Cross(d, e2);
            float det = Vector3.Dot(e1, p);
            if (Math.Abs(det) < 1e-12f)
            {
                return false;
            }
            float inv = 1f / det;
            Vector3 s = o - a;
            float u = Vector3.Dot(s, p) * inv;
            if (u < 0f || u > 1f)
            {
                return false;
            }
            Vector3 q = Vector3.Cross(s, e1);
            float v = Vector3.Dot(d, q) * inv;
            if (v < 0f || u + v > 1f)
            {
                return false;
            }
            t = Vector3.Dot(e2, q) * inv;
            if (t < 0f || t > 1f)
            {
                return false;
            }
            normal = Vector3.Cross(e1, e2).normalized;
            if (Vector3.Dot(normal, d) > 0f)
            {
                normal = -normal;
            }
            return true;
        }

        private static Vector3 ClosestOnTriangle(Vector3 p, Vector3 a, Vector3 b, Vector3 c)
        {
            Vector3 ab = b - a, ac = c - a, ap = p - a;
            float d1 = Vector3.Dot(ab, ap), d2 = Vector3.Dot(ac, ap);
            if (d1 <= 0f && d2 <= 0f)
            {
                return a;
            }
            Vector3 bp = p - b;
            float d3 = Vector3.Dot(ab, bp), d4 = Vector3.Dot(ac, bp);
            if (d3 >= 0f && d4 <= d3)
            {
                return b;
            }
            float vc = d1 * d4 - d3 * d2;
            if (vc <= 0f && d1 >= 0f && d3 <= 0f)
            {
                return a + ab * (d1 / (d1 - d3));
            }
            Vector3 cp = p - c;
            float d5 = Vector3.Dot(ab, cp), d6 = Vector3.Dot(ac, cp);
            if (d6 >= 0f && d5 <= d6)
            {
                return c;
            }
            float vb = d5 * d2 - d1 * d6;
            if (vb <= 0f && d2 >= 0f && d6 <= 0f)
            {
                return a + ac * (d2 / (d2 - d6));
            }
            float va = d3 * d6 - d5 * d4;
            if (va <= 0f && d4 - d3 >= 0f && d5 - d6 >= 0f)
            {
                return b + (c - b) * ((d4 - d3) / (d4 - d3 + d5 - d6));
            }
            float denom = 1f / (va + vb + vc);
            return a + ab * (vb * denom) + ac * (vc * denom);
        }
    }
}
