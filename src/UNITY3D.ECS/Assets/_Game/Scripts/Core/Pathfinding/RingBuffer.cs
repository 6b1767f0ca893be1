/*
 * Keeps items in a circular array: _head is the front slot and Count items follow it, with indices
 * wrapping modulo the array length. Both ends accept adds, but only the front removes. When the
 * array is full, EnsureRoom copies the items in logical order into an array of double the length
 * and resets the head to 0.
 */
using System;

namespace LORRIVEX
{
    /// <summary>
    /// Double-ended queue over a circular array; doubles its capacity when full.
    /// </summary>
    public class RingBuffer<T>
    {
        private T[] _items;
        private int _head;

        public int Count { get; private set; }

        public RingBuffer(int capacity)
        {
            // A capacity of at least 1 keeps the modulo and the doubling away from a zero-length
            // array.
            _items = new T[Math.Max(1, capacity)];
        }

        public void Clear()
        {
            Array.Clear(_items, 0, _items.Length);
            _head = 0;
            Count = 0;
        }

        public void AddToFront(T item)
        {
            EnsureRoom();
            // The length is added before the modulo so the index never goes negative: head 0 in an
            // array of length 4 becomes 3.
            _head = (_head - 1 + _items.Length) % _items.Length;
            _items[_head] = item;
            Count++;
        }

        public void AddToBack(T item)
        {
            EnsureRoom();
            _items[(_head + Count) % _items.Length] = item;
            Count++;
        }

        public T RemoveFromFront()
        {
            if (Count == 0)
            {
                throw new InvalidOperationException("RingBuffer is empty");
            }

            T item = _items[_head];
            // The slot is reset so the array stops referencing the removed item.
            _items[_head] = default;
            _head = (_head + 1) % _items.Length;
            Count--;
            return item;
        }

        private void EnsureRoom()
        {
            if (Count < _items.Length)
            {
                return;
            }

            var grown = new T[_items.Length * 2];
            for (int i = 0; i < Count; i++)
            {
                grown[i] = _items[(_head + i) % _items.Length];
            }

            _items = grown;
            _head = 0;
        }
    }
}
