/*
 * Walks the cells on the surface of a box or on one face of a chunk, clamping each walk to the
 * world cell limits in Cell. Each cell is handed to a caller callback, and the walk ends as soon
 * as that callback returns false. LoopFaces covers the top and the four walls of an arbitrary
 * inclusive box in a fixed order. LoopChunkFace covers a single face of one chunkSize cube. The
 * file also holds a lower-bound binary search for lists kept sorted by an integer key.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using Unity.Mathematics;
using UnityEngine;
using Vector3 = UnityEngine.Vector3;
using Quaternion = UnityEngine.Quaternion;

namespace LORRIVEX
{
    public static class CubeFace
    {
        /// <summary>
        /// Callback for LoopChunkFace; returning true continues the walk, false stops it at once.
        /// </summary>
        public delegate bool CubeFaceCell(Vector3Int cell);

        /// <summary>
        /// Same contract as CubeFaceCell, plus the face the cell is visited for, so one callback
        /// can handle every face of a box.
        /// </summary>
        public delegate bool CubeFaceCellSided(Vector3Int cell, Side side);

        /// <summary>
        /// Visits the shell of the inclusive box minBounds..maxBounds in the order top, RIGHT,
        /// LEFT, FRONT, BACK, and any false return ends the whole walk. For (0,0,0)..(2,1,2) with
        /// no clipY, it visits 9 top cells at y=1, then wall rows only at y=0: 3 RIGHT at x=2, 3
        /// LEFT at x=0, and 1 FRONT and 1 BACK at x=1, which is 17 calls in all.
        /// </summary>
        public static void LoopFaces(CubeFaceCellSided onCell, Vector3Int minBounds,
            Vector3Int maxBounds, int? clipY)
        {
            if (onCell == null) return;

            // X and Z ranges are cut to the world limits, so a box reaching past the world edge
            // visits only in-world columns.
            var xMin = Mathf.Max(minBounds.x, Cell.minX);
            var xMax = Mathf.Min(maxBounds.x, Cell.maxX);
            var zFullMin = Mathf.Max(minBounds.z, Cell.minZ);
            var zFullMax = Mathf.Min(maxBounds.z, Cell.maxZ);

            // The top row is skipped when clipY is set and the box top reaches it; for example,
            // maxBounds.y 10 with clipY 10 gives no top face, and the walls then run up through
            // maxBounds.y.
            var drawTop = !clipY.HasValue || maxBounds.y < clipY.Value;
            var drawBottom = false;

            if (drawTop)
            {
                var topY = maxBounds.y;
                for (var x = xMin; x <= xMax; x++)
                {
                    for (var z = zFullMin; z <= zFullMax; z++)
                    {
                        if (!onCell(new Vector3Int(x, topY, z), Side.UP)) return;
                    }
                }
            }

            if (drawBottom)
            {
                var bottomY = minBounds.y;
                for (var x = xMin; x <= xMax; x++)
                {
                    for (var z = zFullMin; z <= zFullMax; z++)
                    {
                        if (!onCell(new Vector3Int(x, bottomY, z), Side.DOWN)) return;
                    }
                }
            }
            
            var sideYMin = drawBottom ? minBounds.y + 1 : minBounds.y;
            // When the top row was already visited, the walls stop one row below it, so the cells
            // on the top edge are not handed over a second time.
            var sideYMax = drawTop ? maxBounds.y - 1 : maxBounds.y;
            
            sideYMin = Mathf.Max(sideYMin, Cell.minY);
            sideYMax = Mathf.Min(sideYMax, Cell.maxY);
            // Set inside the lambdas when onCell returns false, because a return there only leaves
            // the lambda; the checks after each lambda call carry the stop out of LoopFaces.
            var stopped = false;

            // Fills the wall at one x across the full clamped z range, corners included; a wall
            // whose x lies outside the world is skipped whole. If minBounds.x equals maxBounds.x,
            // the same column is visited twice, as RIGHT and then as LEFT.
            Action<int, Side> xLoop = (fixedX, side) =>
            {
                if (fixedX < Cell.minX || fixedX > Cell.maxX) 
                    return;

                if (sideYMin > sideYMax || zFullMin > zFullMax) return;

                for (var y = sideYMin; y <= sideYMax; y++)
                {
                    for (var z = zFullMin; z <= zFullMax; z++)
                    {
                        if (!onCell(new Vector3Int(fixedX, y, z), side)) { stopped = true; return; }
                    }
                }
            };

            xLoop(maxBounds.x, Side.RIGHT);
            if (stopped) return;
            xLoop(minBounds.x, Side.LEFT);
            if (stopped) return;

            Action<int, Side> zLoop = (fixedZ, side) =>
            {
                if (fixedZ < Cell.minZ || fixedZ > Cell.maxZ) return;

                // Z walls leave out the two end x columns, which the x walls already covered, so
                // with x running 0..2 only x=1 is visited here.
                var xStart = Mathf.Max(minBounds.x + 1, Cell.minX);
                var xEnd = Mathf.Min(maxBounds.x - 1, Cell.maxX);

                if (sideYMin > sideYMax || xStart > xEnd) return;

                for (var y = sideYMin; y <= sideYMax; y++)
                {
                    for (var x = xStart; x <= xEnd; x++)
                    {
                        if (!onCell(new Vector3Int(x, y, fixedZ), side)) { stopped = true; return; }
                    }
                }
            };

            zLoop(maxBounds.z, Side.FRONT);
            if (stopped) return;
            zLoop(minBounds.z, Side.BACK);
        }
        
        /// <summary>
        /// Visits the outermost layer of one chunk on the given side, clamped to the world limits,
        /// and stops when onCell returns false. Chunk (1,0,-1) covers x 8..15, y 0..7 and z -8..-1,
        /// so UP visits the 64 cells at y=7. A side that matches no case visits nothing.
        /// </summary>
        public static void LoopChunkFace(Vector3Int chunkCoord, Side side, CubeFaceCell onCell)
        {
            if (onCell == null) return;

            // Chunk coordinates scale by chunkSize to give the chunk's lowest cell; the inclusive
            // maximum lies chunkSize-1 further along each axis.
            var minX = chunkCoord.x * Cell.chunkSize;
            var minY = chunkCoord.y * Cell.chunkSize;
            var minZ = chunkCoord.z * Cell.chunkSize;

            var maxX = minX + Cell.chunkSize - 1;
            var maxY = minY + Cell.chunkSize - 1;
            var maxZ = minZ + Cell.chunkSize - 1;

            switch (side)
            {
                case Side.UP:
                {
                    var fixedY = maxY;
                    // A face whose fixed row lies outside the world has no cells to visit, so the
                    // walk ends before looping.
                    if (fixedY < Cell.minY || fixedY > Cell.maxY) 
                        return;
        
                    var xStart = Mathf.Max(minX, Cell.minX);
                    var xEnd   = Mathf.Min(maxX, Cell.maxX);
                    var zStart = Mathf.Max(minZ, Cell.minZ);
                    var zEnd   = Mathf.Min(maxZ, Cell.maxZ);

                    if (xStart > xEnd || zStart > zEnd) 
                        return;

                    for (var x = xStart; x <= xEnd; x++)
                    {
                        for (var z = zStart; z <= zEnd; z++)
                        {
                            if (!onCell(new Vector3Int(x, fixedY, z))) 
                                return;
                        }
                    }

                    break;
                }

                case Side.DOWN:
                {
                    var fixedY = minY;
                    if (fixedY < Cell.minY || fixedY > Cell.maxY) 
                        return;
        
                    var xStart = Mathf.Max(minX, Cell.minX);
                    var xEnd   = Mathf.Min(maxX, Cell.maxX);
                    var zStart = Mathf.Max(minZ, Cell.minZ);
                    var zEnd   = Mathf.Min(maxZ, Cell.maxZ);

                    if (xStart > xEnd || zStart > zEnd) return;

                    for (var x = xStart; x <= xEnd; x++)
                    {
                        for (var z = zStart; z <= zEnd; z++)
                        {
                            if (!onCell(new Vector3Int(x, fixedY, z))) return;
                        }
                    }

                    break;
                }

                case Side.FRONT:
                {
                    var fixedZ = maxZ;
                    if (fixedZ < Cell.minZ || fixedZ > Cell.maxZ) return;

                    var xStart = Mathf.Max(minX, Cell.minX);
                    var xEnd   = Mathf.Min(maxX, Cell.maxX);
                    var yStart = Mathf.Max(minY, Cell.minY);
                    var yEnd   = Mathf.Min(maxY, Cell.maxY);
                    
                    if (xStart > xEnd || yStart > yEnd) return;

                    for (var y = yStart; y <= yEnd; y++)
                    {
                        for (var x = xStart; x <= xEnd; x++)
                        {
                            if (!onCell(new Vector3Int(x, y, fixedZ))) 
                                return;
                        }
                    }

                    break;
                }

                case Side.BACK:
                {
                    var fixedZ = minZ;
                    if (fixedZ < Cell.minZ || fixedZ > Cell.maxZ) return;

                    var xStart = Mathf.Max(minX, Cell.minX);
                    var xEnd   = Mathf.Min(maxX, Cell.maxX);
                    var yStart = Mathf.Max(minY, Cell.minY);
                    var yEnd   = Mathf.Min(maxY, Cell.maxY);
                        
                    if (xStart > xEnd || yStart > yEnd) return;

                    for (var y = yStart; y <= yEnd; y++)
                    {
                        for (var x = xStart; x <= xEnd; x++)
                        {
                            if (!onCell(new Vector3Int(x, y, fixedZ))) 
                                return;
                        }
                    }

                    break;
                }

                case Side.RIGHT:
                {
                    var fixedX = maxX;
                    if (fixedX < Cell.minX || fixedX > Cell.maxX) 
                        return;

                    var zStart = Mathf.Max(minZ, Cell.minZ);
                    var zEnd   = Mathf.Min(maxZ, Cell.maxZ);
                    var yStart = Mathf.Max(minY, Cell.minY);
                    var yEnd   = Mathf.Min(maxY, Cell.maxY);
                        
                    if (zStart > zEnd || yStart > yEnd) 
                        return;

                    for (var y = yStart; y <= yEnd; y++)
                    {
                        for (var z = zStart; z <= zEnd; z++)
                        {
                            if (!onCell(new Vector3Int(fixedX, y, z))) 
                                return;
                        }
                    }

                    break;
                }

                case Side.LEFT:
                {
                    var fixedX = minX;
                    if (fixedX < Cell.minX || fixedX > Cell.maxX) return;

                    var zStart = Mathf.Max(minZ, Cell.minZ);
                    var zEnd   = Mathf.Min(maxZ, Cell.maxZ);
                    var yStart = Mathf.Max(minY, Cell.minY);
                    var yEnd   = Mathf.Min(maxY, Cell.maxY);
                    
                    if (zStart > zEnd || yStart > yEnd) 
                        return;

                    for (var y = yStart; y <= yEnd; y++)
                    {
                        for (var z = zStart; z <= zEnd; z++)
                        {
                            if (!onCell(new Vector3Int(fixedX, y, z))) 
                                return;
                        }
                    }

                    break;
                }
            }
        }
    }

    public interface ISortComparison
    {
        int sortValue { get; }

        /// <summary>
        /// Lower-bound search: returns the first index whose sortValue is not below key, or
        /// list.Count if there is none, so inserting at that index keeps the list in ascending
        /// order. The list must already be sorted ascending by sortValue. For values [1,3,3,5] and
        /// key 3, mid 2 (value 3) sets right to 2, mid 1 (value 3) sets right to 1, and mid 0
        /// (value 1) sets left to 1, giving 1. Key 6 gives 4, and an empty list gives 0.
        /// </summary>
        public static int GetBinaryInsertionIndex<T>(List<T> list, int key) where T : ISortComparison
        {
            var left = 0;
            var right = list.Count;

            while (left < right)
            {
                var mid = (left + right) / 2;
                var midValue = list[mid].sortValue;

                if (midValue < key)
                    left = mid + 1;
                else
                    right = mid;
            }

            return left;
        }
    }
}
