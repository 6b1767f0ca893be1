using System.Runtime.InteropServices;
using UnityEngine;

namespace LORRIVEX
{
    /// <summary>One vertex of the static renderer's merged chunk meshes (32 bytes).</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct PackedVertex
    {
        public Vector3 position;
        public Vector3 normal;
        public Vector2 uv;

        public PackedVertex(Vector3 position, Vector3 normal, Vector2 uv)
        {
            this.position = position;
            this.normal = normal;
            this.uv = uv;
        }
    }
}
