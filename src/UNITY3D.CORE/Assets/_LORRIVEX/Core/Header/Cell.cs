/*
 * Packs a world cell coordinate into one uint and holds the world limits, the chunk size and the
 * direction tables used to walk neighbours and chunk borders. X and Z use 12 bits each with an
 * offset of 2048, and Y uses 8 bits, so valid cells run from -2048 to 2047 in x and z and from 0
 * to 255 in y. The static tables are built once in the static constructor, and the chunk limits
 * come from the cell limits shifted by log2 of chunkSize. Equality and hashing use only the packed
 * value.
 */
using Unity.Mathematics;
using UnityEngine;

namespace LORRIVEX
{
    public struct Cell
    {
        public static readonly Side[][] chunkInteriorFaceLookup;
        public static readonly Unity.Mathematics.int4[] cellXZNeighbors;
        public static readonly Unity.Mathematics.int4[] cellNeighbors;
        public static readonly Quaternion[] dirRotations;
        public static readonly Vector3Int[] allSides;
        public static readonly Color[] allSidesColors;
        public static readonly Side[] oppositeSides;

        /// <summary>
        /// Packed coordinate: x+2048 in bits 0-11, y in bits 12-19, z+2048 in bits 20-31.
        /// </summary>
        public uint Value;

        private const int XOffset = 2048;
        private const int ZOffset = 2048;

        private const uint XMask = 0xFFF; // 12 bits for X
        private const uint YMask = 0xFF; // 8 bits for Y
        private const uint ZMask = 0xFFF; // 12 bits for Z

        private const int YShift = 12;
        private const int ZShift = 20;

        /// <summary>
        /// Adding one of these to a packed Value steps one cell along that axis, as long as the
        /// field stays in range; cellNeighbors carries them in its w component.
        /// </summary>
        public const int xRowOffset = 1;
        public const int yRowOffset = 1 << YShift;
        public const int zRowOffset = 1 << ZShift;

        public const int maxX = 2047;
        public const int minX = -2048;
        public const int minY = 0;
        public const int maxY = 255;
        public const int maxZ = 2047;
        public const int minZ = -2048;
        public const int chunkSize = 8;

        public static readonly int chunkShiftSize;
        public static readonly int chunkMinX, chunkMaxX;
        public static readonly int chunkMinZ, chunkMaxZ;
        public static readonly int chunkMinY, chunkMaxY;

        static Cell()
        {
            // Each entry holds a unit step in x, y and z, plus the matching change to a packed
            // Value in w, so a neighbour's packed value takes one addition.
            cellXZNeighbors = new int4[]
            {
                new (0, 0, 1, zRowOffset), // Down
                new (1, 0, 0, xRowOffset), // Right
                new (0, 0, -1, -zRowOffset), // Up
                new (-1, 0, 0, -xRowOffset), // Left
            };

            cellNeighbors = new int4[]
            {
                new (0, 0, 1, zRowOffset), // Down
                new (1, 0, 0, xRowOffset), // Right
                new (0, 0, -1, -zRowOffset), // Up
                new (-1, 0, 0, -xRowOffset), // Left
                new (0, 1, 0, yRowOffset), // Above
                new (0, -1, 0, -yRowOffset), // Below
            };

            // These tables and the three that follow are parallel arrays in the order of their
            // labels; GetSideDirection turns an allSides index straight into a Side, so that order
            // has to follow the Side values.
            dirRotations = new Quaternion[]
            {
                Quaternion.identity, // Front
                Quaternion.Euler(0, 90, 0), // Right
                Quaternion.Euler(0, 180, 0), // Back
                Quaternion.Euler(0, -90, 0), // Left
                Quaternion.Euler(-90, 0, 0), // Up
                Quaternion.Euler(90, 0, 0), // Down
            };

            allSides = new Vector3Int[] {
                new(0, 0, 1), // Front
                new(1, 0, 0), // Right
                new(0, 0, -1), // Back
                new(-1, 0, 0), // Left
                new(0, 1, 0), // Up
                new(0, -1, 0), // Down
            };

            allSidesColors = new Color[] {
                new(0f, 0f, 1f), // Front
                new(1f, 0f, 0f), // Right
                new(0f, 1f, 1f), // Back
                new(1f, 1f, 0f), // Left
                new(0f, 1f, 0f), // Up
                new(1f, 0f, 1f), // Down
            };

            oppositeSides = new Side[]
            {
                Side.BACK, Side.LEFT,
                Side.FRONT, Side.RIGHT,
                Side.DOWN, Side.UP
            };

            // log2(8) is 3, and an arithmetic right shift floors toward negative infinity. This
            // makes the chunk limits -256..255 in x and z and 0..31 in y, and cell -1 falls in
            // chunk -1.
            chunkShiftSize = (int)math.log2(chunkSize);
            chunkMinX = minX >> chunkShiftSize;
            chunkMaxX = maxX >> chunkShiftSize;
            chunkMinZ = minZ >> chunkShiftSize;
            chunkMaxZ = maxZ >> chunkShiftSize;
            chunkMinY = minY >> chunkShiftSize;
            chunkMaxY = maxY >> chunkShiftSize;

            // Generate lookup table
            chunkInteriorFaceLookup = new Side[1 << 6][];
            // For every 6-bit mask, lists the sides whose bit is set in ascending Side value, so
            // GetChunkInteriorBorderSides answers with one table lookup and no allocation; mask 0
            // maps to an empty array.
            for (var mask = 0; mask < (1 << 6); mask++)
            {
                var count = 0;
                for (var i = 0; i < 6; i++)
                    if ((mask & (1 << i)) != 0)
                        count++;
                var arr = new Side[count];
                var idx = 0;
                for (var i = 0; i < 6; i++)
                    if ((mask & (1 << i)) != 0)
                        arr[idx++] = (Side)i;
                chunkInteriorFaceLookup[mask] = arr;
            }
        }

        /// <summary>
        /// The shift floors negative coordinates, so cell (-1,0,9) lies in chunk (-1,0,1);
        /// ToCellCoord maps a chunk back to its lowest cell, not to the original cell.
        /// </summary>
        public static Vector3Int GetChunkCoord(Vector3Int cell)
        {
            return new Vector3Int(cell.x >> chunkShiftSize, cell.y >> chunkShiftSize, cell.z >> chunkShiftSize);
        }

        public static Vector3Int ToCellCoord(Vector3Int chunk)
        {
            return new Vector3Int(chunk.x << chunkShiftSize, chunk.y << chunkShiftSize, chunk.z << chunkShiftSize);
        }

        /// <summary>
        /// Returns the chunk faces that a cell inside the given chunk touches. Down and up are left
        /// out on the lowest and highest chunk rows of the world, where no chunk lies beyond; x and
        /// z faces are not cut at the world edge. Chunk (0,0,0) with cell (0,0,7) gives LEFT and
        /// FRONT but not DOWN. The returned array is shared from the table, so callers must not
        /// change it.
        /// </summary>
        public static Side[] GetChunkInteriorBorderSides(Vector3Int chunkCoord, Vector3Int cell)
        {
            var cellLocal = cell - ToCellCoord(chunkCoord);
            var mask = 0;
            if (cellLocal.x == 0) mask |= 1 << (int)Side.LEFT;
            if (cellLocal.x == chunkSize - 1) mask |= 1 << (int)Side.RIGHT;
            if (cellLocal.z == 0) mask |= 1 << (int)Side.BACK;
            if (cellLocal.z == chunkSize - 1) mask |= 1 << (int)Side.FRONT;
            if (cellLocal.y == 0 && chunkCoord.y != chunkMinY) mask |= 1 << (int)Side.DOWN;
            if (cellLocal.y == chunkSize - 1 && chunkCoord.y != chunkMaxY) mask |= 1 << (int)Side.UP;

            return chunkInteriorFaceLookup[mask];
        }

        /// <summary>
        /// Only chunks one step apart along a single axis match; the same chunk, a diagonal chunk
        /// or a farther chunk gives null.
        /// </summary>
        public static Side? GetSideDirection(Vector3Int chunkFrom, Vector3Int chunkTo)
        {
            var diff = chunkTo - chunkFrom;
            for (var i = 0; i < allSides.Length; i++)
                if (allSides[i] == diff)
                    return (Side)i;
            return null;
        }

        /// <summary>
        /// Uses the same bit per side as the masks behind chunkInteriorFaceLookup.
        /// </summary>
        public static uint NeighborSideToBitmask(Side side)
        {
            return (uint)(1 << (int)side);
        }

        public Cell(uint value)
        {
            Value = value;
        }

        public Cell(Vector3Int pos)
        {
            Value = Pack(pos);
        }

        public static bool IsChunkCoordInBounds(Vector3Int chunkCoord)
        {
            return chunkCoord.x >= chunkMinX && chunkCoord.x <= chunkMaxX &&
                   chunkCoord.y >= chunkMinY && chunkCoord.y <= chunkMaxY &&
                   chunkCoord.z >= chunkMinZ && chunkCoord.z <= chunkMaxZ;
        }

        public static bool IsCellCoordInBounds(Vector3Int cellCoord)
        {
            return cellCoord.x >= minX && cellCoord.x <= maxX
                   && cellCoord.y >= minY && cellCoord.y <= maxY
                   && cellCoord.z >= minZ && cellCoord.z <= maxZ;
        }

        /// <summary>
        /// Has no range check: values outside the limits spill into the next field or wrap, so
        /// callers keep v in bounds, as IsCellCoordInBounds tests. For example, (1,2,3) packs to
        /// 2049 | 2&lt;&lt;12 | 2051&lt;&lt;20.
        /// </summary>
        public static uint Pack(Vector3Int v)
        {
            var tempX = (uint)(v.x + XOffset); // 0-4095
            var tempY = (uint)(v.y); // 0-255
            var tempZ = (uint)(v.z + ZOffset); // 0-4095

            return tempX | (tempY << YShift) | (tempZ << ZShift);
        }

        public static Vector3Int Unpack(uint packed)
        {
            // The subtraction is done in uint and wraps, and the cast to int turns it back into a
            // signed value: an x field of 0 gives 0 - 2048, which casts to -2048.
            var x = (int)((packed & XMask) - XOffset);
            var y = (int)((packed >> YShift) & YMask);
            var z = (int)(((packed >> ZShift) & ZMask) - ZOffset);

            return new Vector3Int(x, y, z);
        }

        public Vector3Int ToVector3Int() => Unpack(Value);

        /// <summary>
        /// Within bounds each coordinate has exactly one packed Value, so hashing and equality on
        /// Value alone agree with coordinate equality.
        /// </summary>
        public override int GetHashCode()
        {
            return Value.GetHashCode();
        }

        public override bool Equals(object obj) =>
            obj is Cell other && Value == other.Value;

        public static bool operator ==(Cell a, Cell b) => a.Value == b.Value;
        public static bool operator !=(Cell a, Cell b) => a.Value != b.Value;
    }
}
