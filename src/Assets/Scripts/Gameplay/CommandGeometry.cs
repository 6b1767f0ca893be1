/*
 * Builds a matrix that moves points to a given position, without rotating or scaling them.
 */
using UnityEngine;

namespace LORRIVEX
    {
    internal static class CommandGeometry
        {
        public static Matrix4x4 CreateTargetMatrix(Vector3 position)
            {
            return Matrix4x4.TRS(position, Quaternion.identity, Vector3.one);
            }
        }
    }
