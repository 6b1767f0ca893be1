/*
 * Finds which stations a sphere touches by asking the physics world for overlapping shapes and
 * mapping each shape back to a station through its box id. TryGetWorld reads the shared world
 * instance, and every call to SphereOverlapEntities reuses the same shape buffer on this manager.
 */
using Box3d;
using Box3d.Hybrid;
using System.Collections.Generic;
using UnityEngine;

namespace LORRIVEX
{
    public partial class Box3DManager
    {
        private readonly List<ShapeId> overlapShapeBuffer = new List<ShapeId>();

        public bool TryGetWorld(out Box3dWorld world)
        {
            world = Box3dWorld.Instance;
            return world != null;
        }

        public void SphereOverlapEntities(Vector3 center, float radius, CPUCollisionMask mask, List<LORRIVEXStation> results)
        {
            // results is cleared first, so it ends up empty rather than stale when no world
            // exists.
            results.Clear();

            if (!TryGetWorld(out Box3dWorld worldRef))
            {
                return;
            }

            overlapShapeBuffer.Clear();
            worldRef.World.OverlapSphere(center, radius, CreateFilter(mask), overlapShapeBuffer);
            for (int i = 0; i < overlapShapeBuffer.Count; i++)
            {
                // Several shapes can lead to the same station, and the Contains check adds each
                // station only once.
                if (TryGetBox(overlapShapeBuffer[i], out int boxId, out _)
                    && stationsByBoxId.TryGetValue(boxId, out LORRIVEXStation station)
                    && station != null
                    && !results.Contains(station))
                {
                    results.Add(station);
                }
            }
        }
    }
}
