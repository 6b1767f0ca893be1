/*
 * A priority queue of chunk search nodes. Insert puts each node into a list at a position found by
 * binary search on a heuristic value, and RemoveFromFront takes the node at index 0. A hash set of
 * packed chunk coordinates answers Contains without scanning the list.
 */
using System;
using System.Collections.Generic;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Assertions;

namespace LORRIVEX
{
    /// <summary>
    /// An immutable search node. The parent and parentSide fields link it back to an earlier node,
    /// and sortValue exposes heuristic so ISortComparison can order nodes by it.
    /// </summary>
    public class ChunkSearch : ISortComparison
    {
        public readonly uint chunkCoordPacked;
        public readonly uint cost;
        public readonly uint floodGroup;
        public readonly ChunkSearch parent;
        public readonly Side parentSide;
        public readonly int heuristic;
        public readonly uint floodGroupCellPacked;

        public ChunkSearch(uint _chunkCoordPacked, uint _cost, uint _floodGroup, ChunkSearch _parent, Side _parentSide,
            int _heuristic, uint _floodGroupCellPacked)
        {
            chunkCoordPacked = _chunkCoordPacked;
            cost = _cost;
            floodGroup = _floodGroup;
            parent = _parent;
            parentSide = _parentSide;
            heuristic = _heuristic;
            floodGroupCellPacked = _floodGroupCellPacked;
        }

        public int sortValue => heuristic;
    }

    public class FastChunkQueue
    {
        public int Count => _deque.Count;

        private readonly List<ChunkSearch> _deque = new(4096);
        private readonly HashSet<uint> _inQueue = new(4096);

        public void Clear()
        {
            _deque.Clear();
            _inQueue.Clear();
        }

        public void Insert(ChunkSearch item, int heuristic)
        {
            // The position comes from the heuristic argument, not from item.heuristic.
            var index = ISortComparison.GetBinaryInsertionIndex(_deque, heuristic);
            _deque.Insert(index, item);
            // The set holds one entry per packed coordinate, even when the same coordinate is
            // inserted twice.
            _inQueue.Add(item.chunkCoordPacked);
        }

        public ChunkSearch RemoveFromFront()
        {
            // An empty queue throws instead of returning null.
            if (_deque.Count == 0)
                throw new InvalidOperationException("FastCellQueue is empty");

            var item = _deque[0];
            // Removing index 0 shifts every later element down one slot.
            _deque.RemoveAt(0);
            _inQueue.Remove(item.chunkCoordPacked);
            return item;
        }

        /// <summary>
        /// The set is keyed by chunkCoordPacked, so the argument is a packed chunk coordinate.
        /// </summary>
        public bool Contains(uint cellPacked) => _inQueue.Contains(cellPacked);
    }
}
