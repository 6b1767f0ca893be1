// Small working replacement for the Box3d physics binding: the world. It keeps the bodies,
// answers ray casts and sphere overlaps against their shapes (with the category/mask filter rule),
// and steps dynamic bodies: gravity and velocity move them and they come to rest on the static or
// kinematic shapes below them. There is no full contact solver.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Box3d
{
    public sealed class PhysicsWorld
    {
        public Vector3 Gravity = new Vector3(0f, -9.81f, 0f);

        private readonly List<BodyData> bodies = new List<BodyData>();
        private readonly List<RayHit> hitScratch = new List<RayHit>();

        public Body CreateBody(ref BodyDef def)
        {
            var data = new BodyData { World = this, Type = def.Type, Position = def.Position, Rotation = def.Rotation };
            bodies.Add(data);
            return new Body { Data = data };
        }

        internal void RemoveBody(BodyData body)
        {
            bodies.Remove(body);
        }

        public RayResult CastRayClosest(Vector3 origin, Vector3 translation, QueryFilter filter)
        {
            var result = new RayResult { Fraction = 1f };
            foreach (BodyData body in bodies)
            {
                foreach (ShapeData shape in body.Shapes)
                {
                    if (Accepts(shape.Filter, filter)
                        && ShapeGeometry.CastRay(shape, origin, translation, out float t, out Vector3 normal)
                        && (!result.Hit || t < result.Fraction))
                    {
                        result = new RayResult { Hit = true, ShapeId = new ShapeId { Data = shape }, Point = origin + translation * t, Normal = normal, Fraction = t };
                    }
                }
            }
            return result;
        }

        // One hit per shape (its closest), nearest first; returns how many were written.
        public int CastRay(Vector3 origin, Vector3 translation, QueryFilter filter, Span<RayHit> results)
        {
            hitScratch.Clear();
            foreach (BodyData body in bodies)
            {
                foreach (ShapeData shape in body.Shapes)
                {
                    if (Accepts(shape.Filter, filter) && ShapeGeometry.CastRay(shape, origin, translation, out float t, out Vector3 normal))
                    {
                        hitScratch.Add(new RayHit { ShapeId = new ShapeId { Data = shape }, Point = origin + translation * t, Normal = normal, Fraction = t });
                    }
                }
            }
            hitScratch.Sort((a, b) => a.Fraction.CompareTo(b.Fraction));
            int count = Math.Min(hitScratch.Count, results.Length);
            for (int i = 0; i < count; i++)
            {
                results[i] = hitScratch[i];
            }
            return count;
        }

        // Adds every shape that the sphere touches or contains.
        public void OverlapSphere(Vector3 center, float radius, QueryFilter filter, List<ShapeId> results)
        {
            foreach (BodyData body in bodies)
            {
                foreach (ShapeData shape in body.Shapes)
                {
                    if (Accepts(shape.Filter, filter) && ShapeGeometry.OverlapSphere(shape, center, radius))
                    {
                        results.Add(new ShapeId { Data = shape });
                    }
                }
            }
        }

        public void Step(float dt)
        {
            if (dt <= 0f)
            {
                return;
            }

            foreach (BodyData body in bodies)
            {
                if (body.Type == BodyType.Kinematic)
                {
                    body.Position += body.LinearVelocity * dt;
                }
                if (body.Type != BodyType.Dynamic)
                {
                    continue;
                }

                Vector3 velocity = body.LinearVelocity + Gravity * dt;
                Vector3 oldPosition = body.Position;
                Vector3 newPosition = oldPosition + velocity * dt;
                bool grounded = false;
                float lift = 0f;
                foreach (ShapeData shape in body.Shapes)
                {
                    if (shape.IsHull && GroundLift(body, shape, oldPosition, newPosition, out float shapeLift))
                    {
                        grounded = true;
                        lift = Math.Max(lift, shapeLift);
                    }
                }

                if (grounded)
                {
                    newPosition.y += lift;
                    float keep = Math.Max(0f, 1f - 10f * dt); // ground friction
                    velocity = new Vector3(velocity.x * keep, Math.Max(0f, velocity.y), velocity.z * keep);
                    if (velocity.sqrMagnitude < 0.0001f)
                    {
                        velocity = Vector3.zero;
                    }
                    body.AngularVelocity = Vector3.zero;
                }

                body.Position = newPosition;
                body.LinearVelocity = velocity;
            }
        }

        internal static bool Accepts(CollisionFilter shape, QueryFilter query)
        {
            return (shape.CategoryBits & query.MaskBits) != 0 && (query.CategoryBits & shape.MaskBits) != 0;
        }

        // Casts down from the box's center height (before or after the move) through its lower corners
        // and bottom center at the new position; lift is how far the box must rise to sit on the ground.
        private bool GroundLift(BodyData body, ShapeData shape, Vector3 oldPosition, Vector3 newPosition, out float lift)
        {
            lift = 0f;
            bool hit = false;
            Vector3 center = body.Rotation * shape.Hull.Center;
            Vector3 h = shape.Hull.HalfExtents;
            float top = Math.Max(oldPosition.y, newPosition.y) + center.y;
            float lowest = 0f;
            for (int i = 0; i <= 8; i++)
            {
                Vector3 corner;
                if (i < 8)
                {
                    corner = body.Rotation * new Vector3((i & 1) != 0 ? h.x : -h.x, (i & 2) != 0 ? h.y : -h.y, (i & 4) != 0 ? h.z : -h.z);
                    lowest = Math.Min(lowest, corner.y);
                    if (corner.y >= 0f)
                    {
                        continue;
                    }
                }
                else
                {
                    corner = new Vector3(0f, lowest, 0f);
                }

                Vector3 end = newPosition + center + corner;
                if (end.y >= top)
                {
                    continue;
                }

                Vector3 origin = new Vector3(end.x, top, end.z);
                if (CastDown(body, shape.Filter, origin, end.y - top, out float groundY))
                {
                    hit = true;
                    lift = Math.Max(lift, groundY - end.y);
                }
            }
            return hit;
        }

        private bool CastDown(BodyData self, CollisionFilter filter, Vector3 origin, float dy, out float groundY)
        {
            float best = float.MaxValue;
            foreach (BodyData other in bodies)
            {
                if (other == self || other.Type == BodyType.Dynamic)
                {
                    continue;
                }
                foreach (ShapeData shape in other.Shapes)
                {
                    bool pairCollides = (filter.CategoryBits & shape.Filter.MaskBits) != 0 && (shape.Filter.CategoryBits & filter.MaskBits) != 0;
                    if (pairCollides && ShapeGeometry.CastRay(shape, origin, new Vector3(0f, dy, 0f), out float t, out _))
                    {
                        best = Math.Min(best, t);
                    }
                }
            }
            groundY = origin.y + dy * Math.Min(best, 1f);
            return best <= 1f;
        }
    }
}
