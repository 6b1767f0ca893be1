using System.Collections.Generic;
using UnityEngine;

namespace LORRIVEX
{
    /// <summary>Helpers shared by the player's tools and world queries.</summary>
    public static class ToolUtil
    {
        private const float RayCellStep = 0.25f;

        /// Collects the packed cells crossed by two parallel rays, origin -/+ right * sideOffset,
        /// up to maxDistance. cells keeps the order of first crossing; cellSet holds the same cells.
        public static void BuildDualRayCells(
            Vector3 origin,
            Vector3 direction,
            Vector3 right,
            float maxDistance,
            float sideOffset,
            List<uint> cells,
            HashSet<uint> cellSet)
        {
            cells.Clear();
            cellSet.Clear();
            if (direction.sqrMagnitude < 1e-12f || maxDistance <= 0f)
                return;

            direction.Normalize();
            Vector3 side = right.sqrMagnitude > 1e-12f ? right.normalized * sideOffset : Vector3.zero;
            int steps = Mathf.CeilToInt(maxDistance / RayCellStep);
            for (int i = 0; i <= steps; i++)
            {
                Vector3 point = origin + direction * Mathf.Min(i * RayCellStep, maxDistance);
                AddCell(point - side, cells, cellSet);
                AddCell(point + side, cells, cellSet);
            }
        }

        private static void AddCell(Vector3 position, List<uint> cells, HashSet<uint> cellSet)
        {
            Vector3Int cell = Vector3Int.FloorToInt(position);
            if (!Cell.IsCellCoordInBounds(cell))
                return;
            uint packed = Cell.Pack(cell);
            if (cellSet.Add(packed))
                cells.Add(packed);
        }

        public static void DrawPackedCellsGizmo(IEnumerable<uint> cells, Color color)
        {
            if (cells == null)
                return;
            Gizmos.color = color;
            foreach (uint packed in cells)
                Gizmos.DrawWireCube((Vector3)Cell.Unpack(packed) + Vector3.one * 0.5f, Vector3.one);
        }

        /// Squared distance from point to the segment a-b; t is where the closest point lies (0 at a, 1 at b).
        public static float DistanceSqPointToSegment(Vector3 point, Vector3 a, Vector3 b, out float t)
        {
            Vector3 ab = b - a;
            float lengthSq = ab.sqrMagnitude;
            t = lengthSq > 1e-12f ? Mathf.Clamp01(Vector3.Dot(point - a, ab) / lengthSq) : 0f;
            return (a + ab * t - point).sqrMagnitude;
        }

        /// A per-frame damping factor given for 60 fps, adjusted to this frame's length.
        public static float GetFrameDamping(float dampingPerFrameAt60)
        {
            return Mathf.Pow(dampingPerFrameAt60, Time.deltaTime * 60f);
        }

        /// A per-frame lerp amount given for 60 fps, adjusted to this frame's length.
        public static float GetFrameLerp(float lerpPerFrameAt60)
        {
            return 1f - Mathf.Pow(1f - Mathf.Clamp01(lerpPerFrameAt60), Time.deltaTime * 60f);
        }
    }
}
