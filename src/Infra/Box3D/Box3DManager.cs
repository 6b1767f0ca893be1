/*
 * Keeps a registry of box-shaped physics bodies in a Box3d world under integer ids and answers ray
 * queries in terms of those ids. Each box is one body with one hull shape whose UserData holds its
 * id; a ray result is mapped from shape to id to Box record, which supplies the collision type and
 * attached entity for a Hit. Each CPUCollisionType becomes a single-bit mask used as both the
 * category and mask bits of shape and query filters alike. Entities of three kinds are also
 * indexed by id in their own dictionaries, which RemoveBox keeps in step with boxesById.
 * Operations on an unknown id or an invalid body do nothing or return false.
 */
using Box3d;
using Box3d.Hybrid;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace LORRIVEX
{
    public partial class Box3DManager : MonoBehaviour
    {
        /// <summary>
        /// Result of a ray query: the id of the box hit, its collision type and entity as given at
        /// creation, and the point, normal and fraction reported by the cast.
        /// </summary>
        public readonly struct Hit
        {
            public readonly int boxId;
            public readonly CPUCollisionType type;
            public readonly object entity;
            public readonly Vector3 point;
            public readonly Vector3 normal;
            public readonly float fraction;

            public Hit(int boxId, CPUCollisionType type, object entity, Vector3 point, Vector3 normal, float fraction)
            {
                this.boxId = boxId;
                this.type = type;
                this.entity = entity;
                this.point = point;
                this.normal = normal;
                this.fraction = fraction;
            }
        }

        /// <summary>
        /// Per-id record tying the Box3d body and shape to the collision type and entity the box
        /// was created with.
        /// </summary>
        private sealed class Box
        {
            public Body body;
            public Shape shape;
            public CPUCollisionType type;
            public object entity;
        }

        /// <summary>
        /// Starts at 1 and only increases, so a valid id is positive and -1 can mark failure.
        /// </summary>
        private int nextBoxId = 1;
        private readonly Dictionary<int, Box> boxesById = new Dictionary<int, Box>();
        private readonly Dictionary<int, RigidTransform> rigidsByBoxId = new Dictionary<int, RigidTransform>();
        private readonly Dictionary<int, GhostBuildPartManager.GhostBuildPart> ghostsByBoxId = new Dictionary<int, GhostBuildPartManager.GhostBuildPart>();
        private readonly Dictionary<int, LORRIVEXStation> stationsByBoxId = new Dictionary<int, LORRIVEXStation>();
        /// <summary>
        /// Reused across RaycastAll calls; it grows when the box count does and is not shrunk.
        /// </summary>
        private RayHit[] raycastHitBuffer = Array.Empty<RayHit>();

        public static ulong GetMaskBits(CPUCollisionMask mask)
        {
            return (ulong)mask;
        }

        public static CPUCollisionMask GetMask(CPUCollisionType type)
        {
            // Each type selects one bit by its integer value: a type with value 3 gives mask 8
            // (binary 1000).
            return (CPUCollisionMask)((ulong)1 << (int)type);
        }

        public bool TryGetRigid(int boxId, out RigidTransform rigid)
        {
            return rigidsByBoxId.TryGetValue(boxId, out rigid);
        }

        public bool HasBox(int boxId)
        {
            return boxesById.ContainsKey(boxId);
        }

        public bool TryGetStation(int boxId, out LORRIVEXStation station)
        {
            return stationsByBoxId.TryGetValue(boxId, out station);
        }

        /// <summary>
        /// Results are cleared first. One station may be registered under several boxes, so the
        /// list is deduplicated, and null entries are left out.
        /// </summary>
        public void GetStations(List<LORRIVEXStation> results)
        {
            results.Clear();
            foreach (LORRIVEXStation station in stationsByBoxId.Values)
            {
                if (station != null && !results.Contains(station))
                {
                    results.Add(station);
                }
            }
        }

        public int CreateStaticBox(Vector3 position, Quaternion rotation, Vector3 size, CPUCollisionType type, object entity = null)
        {
            return CreateBox(position, rotation, size, Vector3.zero, BodyType.Static, type, entity);
        }

        public int CreateKinematicBox(Vector3 position, Quaternion rotation, Vector3 size, CPUCollisionType type, object entity = null)
        {
            return CreateBox(position, rotation, size, Vector3.zero, BodyType.Kinematic, type, entity);
        }

        /// <summary>
        /// Dynamic boxes always use the DEFAULT type, so the RigidTransform entity lands in
        /// rigidsByBoxId and can be found with TryGetRigid.
        /// </summary>
        public int CreateDynamicBox(Vector3 position, Quaternion rotation, Vector3 size, Vector3 localCenter, RigidTransform rigid)
        {
            return CreateBox(position, rotation, size, localCenter, BodyType.Dynamic, CPUCollisionType.DEFAULT, rigid);
        }

        public void RemoveBox(int boxId)
        {
            if (!boxesById.TryGetValue(boxId, out Box box))
            {
                return;
            }

            // Every index drops the id before the body is handled, so lookups stop finding the box
            // even when its body is no longer valid.
            rigidsByBoxId.Remove(boxId);
            ghostsByBoxId.Remove(boxId);
            stationsByBoxId.Remove(boxId);
            boxesById.Remove(boxId);

            if (box.body.IsValid)
            {
                box.body.Destroy();
            }
        }

        public bool TryRaycast(Vector3 origin, Vector3 displacement, CPUCollisionMask mask, out Hit hit)
        {
            hit = default;

            // Displacements shorter than 0.001 (squared length under 0.000001) count as no ray and
            // return false, as does having no world.
            if (!TryGetWorld(out Box3dWorld worldRef) || displacement.sqrMagnitude < 0.000001f)
            {
                return false;
            }

            RayResult result = worldRef.World.CastRayClosest(origin, displacement, CreateFilter(mask));
            // A hit on a shape not created here, or on a box already removed, is reported as no
            // hit.
            if (!result.Hit || !TryGetBox(result.ShapeId, out int boxId, out Box box))
            {
                return false;
            }

            hit = new Hit(boxId, box.type, box.entity, result.Point, result.Normal, result.Fraction);
            return true;
        }

        public void RaycastAll(Vector3 origin, Vector3 displacement, CPUCollisionMask mask, List<Hit> hits)
        {
            hits.Clear();

            if (!TryGetWorld(out Box3dWorld worldRef) || displacement.sqrMagnitude < 0.000001f)
            {
                return;
            }

            // Sized to the number of boxes, with a minimum of 1, so the buffer has room for one
            // result per box created here.
            int capacity = Mathf.Max(1, boxesById.Count);
            if (raycastHitBuffer.Length < capacity)
            {
                raycastHitBuffer = new RayHit[capacity];
            }

            int count = worldRef.World.CastRay(origin, displacement, CreateFilter(mask), new Span<RayHit>(raycastHitBuffer, 0, capacity));
            for (int i = 0; i < count; i++)
            {
                RayHit result = raycastHitBuffer[i];
                // Results whose shape is not found in boxesById are dropped, so hits can end up
                // shorter than count.
                if (TryGetBox(result.ShapeId, out int boxId, out Box box))
                {
                    hits.Add(new Hit(boxId, box.type, box.entity, result.Point, result.Normal, result.Fraction));
                }
            }
        }

        public bool TryRaycastEntity<T>(Vector3 origin, Vector3 displacement, CPUCollisionMask mask, out T entity, out Hit hit) where T : class
        {
            entity = default;
            if (!TryRaycast(origin, displacement, mask, out hit))
            {
                return false;
            }

            // A hit on an entity of another type, or with no entity, returns false while hit still
            // holds the closest result.
            entity = hit.entity as T;
            return entity != null;
        }

        public void SetBoxTransform(int boxId, Vector3 position, Quaternion rotation)
        {
            if (boxesById.TryGetValue(boxId, out Box box) && box.body.IsValid)
            {
                box.body.SetTransform(position, rotation);
            }
        }

        public bool TryGetBoxTransform(int boxId, out Vector3 position, out Quaternion rotation)
        {
            position = default;
            rotation = default;

            if (!boxesById.TryGetValue(boxId, out Box box) || !box.body.IsValid)
            {
                return false;
            }

            position = box.body.Position;
            rotation = box.body.Rotation;
            return true;
        }

        public bool TryGetBoxVelocity(int boxId, out Vector3 velocity)
        {
            velocity = default;
            if (!boxesById.TryGetValue(boxId, out Box box) || !box.body.IsValid)
            {
                return false;
            }

            velocity = box.body.LinearVelocity;
            return true;
        }

        /// <summary>
        /// True makes the body kinematic and false makes it dynamic, whatever type it was created
        /// with.
        /// </summary>
        public void SetBoxType(int boxId, bool frozen)
        {
            if (boxesById.TryGetValue(boxId, out Box box) && box.body.IsValid)
            {
                box.body.SetType(frozen ? BodyType.Kinematic : BodyType.Dynamic);
            }
        }

        public void SetBoxVelocity(int boxId, Vector3 velocity)
        {
            if (!boxesById.TryGetValue(boxId, out Box box) || !box.body.IsValid)
            {
                return;
            }

            box.body.LinearVelocity = velocity;
            // The body is woken as well as given the new velocity.
            box.body.SetAwake(true);
        }

        public void ZeroBoxVelocities(int boxId)
        {
            if (!boxesById.TryGetValue(boxId, out Box box) || !box.body.IsValid)
            {
                return;
            }

            // Linear and angular velocity are both cleared; the body's awake state is left as it
            // is.
            box.body.LinearVelocity = Vector3.zero;
            box.body.AngularVelocity = Vector3.zero;
        }

        public void SetBoxFilter(int boxId, ulong categoryBits, ulong maskBits)
        {
            if (!boxesById.TryGetValue(boxId, out Box box) || !box.shape.IsValid)
            {
                return;
            }

            // Starts from the shape's current filter, so only the category and mask bits change.
            CollisionFilter filter = box.shape.GetFilter();
            filter.CategoryBits = categoryBits;
            filter.MaskBits = maskBits;
            box.shape.SetFilter(filter, true);
        }

        private int CreateBox(Vector3 position, Quaternion rotation, Vector3 size, Vector3 localCenter, BodyType bodyType, CPUCollisionType type, object entity)
        {
            if (!TryGetWorld(out Box3dWorld worldRef))
            {
                return -1;
            }

            // This case is refused before any body exists, so a rejected station box creates
            // nothing in the world and returns -1, as a missing world does.
            if (type == CPUCollisionType.LORRIVEX_STATION && !(entity is LORRIVEXStation))
            {
                Debug.LogError("[Box3DManager] LORRIVEX_STATION boxes require a LORRIVEXStation entity.");
                return -1;
            }

            int boxId = nextBoxId++;
            BodyDef bodyDef = BodyDef.Default;
            bodyDef.Type = bodyType;
            bodyDef.Position = position;
            bodyDef.Rotation = rotation;

            Body body = worldRef.World.CreateBody(ref bodyDef);
            // Negative sizes are taken by magnitude, and each half extent is at least 0.001; size
            // (2, -4, 0) gives half extents (1, 2, 0.001).
            Vector3 halfExtents = new Vector3(
                Mathf.Max(0.001f, Mathf.Abs(size.x) * 0.5f),
                Mathf.Max(0.001f, Mathf.Abs(size.y) * 0.5f),
                Mathf.Max(0.001f, Mathf.Abs(size.z) * 0.5f));

            // localCenter offsets the hull from the body origin; static and kinematic boxes pass
            // zero.
            BoxHull hull = BoxHull.CreateOffset(halfExtents.x, halfExtents.y, halfExtents.z, localCenter);
            ShapeDef shapeDef = ShapeDef.Default;
            Shape shape = body.CreateHullShape(ref shapeDef, ref hull);
            // The id stored here is how TryGetBox maps a ray result back to this box.
            shape.UserData = (IntPtr)boxId;
            shape.SetFilter(CreateCollisionFilter(GetMask(type)), true);

            boxesById.Add(boxId, new Box
            {
                body = body,
                shape = shape,
                type = type,
                entity = entity
            });

            // Runs after boxesById holds the record; since each id comes from incrementing
            // nextBoxId, the Add calls in RegisterEntity receive a new key.
            RegisterEntity(boxId, type, entity);
            return boxId;
        }

        private void RegisterEntity(int boxId, CPUCollisionType type, object entity)
        {
            // Only a matching entity type is indexed; a box whose entity does not match its
            // collision type stays in boxesById but in none of the entity dictionaries.
            switch (type)
            {
                case CPUCollisionType.DEFAULT:
                    if (entity is RigidTransform rigid)
                    {
                        rigidsByBoxId.Add(boxId, rigid);
                    }
                    break;

                case CPUCollisionType.GHOST_BUILD_PART:
                    if (entity is GhostBuildPartManager.GhostBuildPart ghost)
                    {
                        ghostsByBoxId.Add(boxId, ghost);
                    }
                    break;

                case CPUCollisionType.LORRIVEX_STATION:
                    if (entity is LORRIVEXStation station)
                    {
                        stationsByBoxId.Add(boxId, station);
                    }
                    break;
            }
        }

        private static QueryFilter CreateFilter(CPUCollisionMask mask)
        {
            // Category and mask bits are both the requested mask, in the same way CreateBox sets
            // each shape's filter.
            ulong bits = GetMaskBits(mask);
            QueryFilter filter = QueryFilter.Default;
            filter.CategoryBits = bits;
            filter.MaskBits = bits;
            return filter;
        }

        private static CollisionFilter CreateCollisionFilter(CPUCollisionMask mask)
        {
            ulong bits = GetMaskBits(mask);
            CollisionFilter filter = CollisionFilter.Default;
            filter.CategoryBits = bits;
            filter.MaskBits = bits;
            return filter;
        }

        private bool TryGetBox(ShapeId shapeId, out int boxId, out Box box)
        {
            boxId = -1;
            box = null;

            if (shapeId.IsNull)
            {
                return false;
            }

            // Wraps the id in a Shape handle so its validity and UserData can be read.
            Shape shape = new Shape { Id = shapeId };
            if (!shape.IsValid)
            {
                return false;
            }

            // Reads back the id that CreateBox wrote into UserData.
            boxId = ((IntPtr)shape.UserData).ToInt32();
            return boxesById.TryGetValue(boxId, out box);
        }

        private void OnDestroy()
        {
            // Ids are copied out first because RemoveBox removes from boxesById, and changing a
            // Dictionary while enumerating its keys throws.
            int[] ids = new int[boxesById.Count];
            boxesById.Keys.CopyTo(ids, 0);
            for (int i = 0; i < ids.Length; i++)
            {
                RemoveBox(ids[i]);
            }
        }
    }
}
