/*
 * Plain data types shared across the project: an oriented box with a step field, a template index
 * range, a grid cell paired with a block index, a pooling hook that receives a return-to-pool
 * action, and a per-cell callback.
 */
using System;
using Unity.Mathematics;
using UnityEngine;

namespace LORRIVEX
{
    public struct Block
    {
        public Vector3 center;
        public Quaternion rotation;
        public Vector3 halfExtents;
        public uint stepInfo;
    }

    public struct LORRIVEXTemplateModifiedRange
    {
        public int templateIndex;
        public int rangeStart;
        public int rangeLength;
    }

    public struct GridPair
    {
        public int3 cellCoord;
        public int blockIndex;
    }

    public interface IPoolable
    {
        void OnPoolInit(Action returnToPool);
    }

    public delegate bool Int3Callback(int3 cellCoord);
}
