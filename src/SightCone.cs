/*
 * Holds a fixed set of points inside a horizontal wedge: the wedge opens fov degrees around local
 * +z and reaches out to radius. The editor fills the set by random sampling, snaps each point to
 * whole x and z units, drops duplicates and orders the result nearest first, then draws the points
 * as gizmos.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using System.Linq;

namespace LORRIVEX
{
    [CreateAssetMenu(fileName = "SightCone", menuName = "LORRIVEX/SightCone")]
    public class SightCone : ScriptableObject
    {
        private const float POINT_DENSITY = 8f;

        [SerializeField]
        public Vector3[] samplePoints = Array.Empty<Vector3>();
        
        [SerializeField]
        [Range(0, 360)]
        private float fov = 80f;

        [SerializeField]
        [Range(0, 24)]
        private float radius = 10f;

        public float Radius => radius;
        /// <summary>
        /// For fov 80 this is cos 40° ≈ 0.766.
        /// </summary>
        public float CosHalfFov => Mathf.Cos(fov * Mathf.Deg2Rad * 0.5f);
        
        public void RebuildSamplePoints()
        {
            if (Application.isPlaying)
            {
                Debug.LogError("RebuildSamplePoints should only be called in the editor, not at runtime.");
                return;
            }

            float areaApprox = (fov / 360f) * Mathf.PI * radius * radius;
            // For fov 80 and radius 10: 80/360 · π · 100 ≈ 69.8, times 8 gives 559 samples.
            int idealPointCount = Mathf.Max(1, Mathf.RoundToInt(POINT_DENSITY * areaApprox));

            HashSet<Vector3> uniquePoints = new HashSet<Vector3>();
            System.Random random = new System.Random(DateTime.Now.GetHashCode());

            for (int i = 0; i < idealPointCount; i++)
            {
                float angle = (float)(random.NextDouble() * fov - fov * 0.5f) * Mathf.Deg2Rad;
                // The square root spreads samples evenly by area, so they don't cluster near the
                // origin.
                float distance = (float)Math.Sqrt(random.NextDouble()) * radius;

                float x = Mathf.Sin(angle) * distance;
                float z = Mathf.Cos(angle) * distance;

                // Round to nearest whole number
                x = Mathf.Round(x);
                z = Mathf.Round(z);

                uniquePoints.Add(new Vector3(x, 0f, z));
            }

            samplePoints = uniquePoints.ToArray();
            
            // Squared length gives the same order as true distance without a square root.
            Array.Sort(samplePoints, (a, b) => 
            {
                float da = a.sqrMagnitude;
                float db = b.sqrMagnitude;
                return da.CompareTo(db);
            });
        }

        public void DrawGizmos(Vector3 center)
        {
            if (samplePoints == null)
                return;

            Gizmos.color = Color.cyan;
            foreach (var p in samplePoints)
            {
                Gizmos.DrawCube(center + p, Vector3.one * 0.25f);
            }
        }
    }
}
