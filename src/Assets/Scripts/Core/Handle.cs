/*
 * Wraps an index into the stable handle table. ushort.MaxValue is reserved for Null, and equality,
 * hashing and == all compare the index alone.
 */
using System;

namespace LORRIVEX
{
    /// <summary>
    /// Stable handle of one LORRIVEX instance: its index in the stable handle table.
    /// </summary>
    public struct Handle : IEquatable<Handle>
    {
        public const ushort INVALID_INDEX = ushort.MaxValue;
        /// <summary>
        /// default(Handle) has index 0, which is a real index and not Null, so an empty handle must
        /// be set to Null explicitly.
        /// </summary>
        public static readonly Handle Null = new Handle { stableIndex = INVALID_INDEX };

        public ushort stableIndex;

        public bool isNull => stableIndex == INVALID_INDEX;

        public bool Equals(Handle other) => stableIndex == other.stableIndex;
        public override bool Equals(object obj) => obj is Handle other && Equals(other);
        public override int GetHashCode() => stableIndex;
        public static bool operator ==(Handle a, Handle b) => a.stableIndex == b.stableIndex;
        public static bool operator !=(Handle a, Handle b) => a.stableIndex != b.stableIndex;
        public override string ToString() => isNull ? "Handle(null)" : $"Handle({stableIndex})";
    }
}
