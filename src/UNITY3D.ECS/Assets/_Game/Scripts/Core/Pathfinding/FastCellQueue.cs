/*
 * A double-ended queue of uint2 cells held in a ring buffer. A hash set keyed on each cell's x
 * component keeps the same x from being queued twice. Items can join at either end but leave only
 * from the front.
 */
using System;
using System.Collections.Generic;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Assertions;

namespace LORRIVEX
{
    public class FastCellQueue
    {
        public int Count => _deque.Count;

        private readonly RingBuffer<uint2> _deque = new(4096);
        private readonly HashSet<uint> _inQueue = new(4096);

        public void Clear()
        {
            _deque.Clear();
            _inQueue.Clear();
        }

        public void AddToFront(uint2 item)
        {
            // HashSet.Add returns false when x is already queued, so the item is dropped silently,
            // even if its y differs.
            if (_inQueue.Add(item.x))
                _deque.AddToFront(item);
        }

        public void AddToBack(uint2 item)
        {
            if (_inQueue.Add(item.x))
                _deque.AddToBack(item);
        }

        public uint2 RemoveFromFront()
        {
            if (_deque.Count == 0)
                throw new InvalidOperationException("FastCellQueue is empty");

            var item = _deque.RemoveFromFront();
            // Releasing x lets that cell be queued again later.
            _inQueue.Remove(item.x);
            return item;
        }

        public bool Contains(uint cellPacked) => _inQueue.Contains(cellPacked);
    }
}
