/*
 * Unit tests for core rules that run without a scene: cell packing and chunk arithmetic, limit
 * groups that combine values from several sources, a double-ended queue of cell records keyed by
 * their x component, and a ledger that gives each agent handle at most one command owner. Each
 * test builds its own objects, so no state is shared between tests. Each assertion pins one case
 * by exact values, including boundary, duplicate and empty inputs.
 */
using System;
using System.Collections.Generic;
using LORRIVEX;
using Unity.Mathematics;
using UnityEngine;
using Xunit;

namespace LORRIVEX.Tests
{
    public class CellTests
    {
        [Fact]
        public void PackUnpackRoundTripsAtTheBoundsOfTheGrid()
        {
            // The two extreme corners check both ends of the packed range, and the negative
            // interior cell checks sign handling.
            var corners = new[]
            {
                new Vector3Int(Cell.minX, Cell.minY, Cell.minZ),
                new Vector3Int(Cell.maxX, Cell.maxY, Cell.maxZ),
                new Vector3Int(-1, 7, 3),
            };
            foreach (var v in corners)
            {
                Assert.Equal(v, Cell.Unpack(Cell.Pack(v)));
            }
            // One step along z must add exactly zRowOffset to the packed value, so z is packed
            // linearly with that stride.
            Assert.Equal(Cell.Pack(new Vector3Int(0, 0, 0)) + Cell.zRowOffset, Cell.Pack(new Vector3Int(0, 0, 1)));
        }

        [Fact]
        public void ChunkMathRoundsNegativeCellsDownAndFindsBorderSides()
        {
            // Chunks are 8 cells on each axis, so x = -1 rounds down to chunk -1 instead of
            // truncating to 0, and z = 8 starts chunk 1, while y = 7 is still in chunk 0.
            Assert.Equal(new Vector3Int(-1, 0, 1), Cell.GetChunkCoord(new Vector3Int(-1, 7, 8)));
            // Converting back gives the chunk's lowest cell: chunk (-1, 0, 1) times 8 is (-8, 0,
            // 8).
            Assert.Equal(new Vector3Int(-8, 0, 8), Cell.ToCellCoord(new Vector3Int(-1, 0, 1)));
            Assert.True(Cell.IsChunkCoordInBounds(new Vector3Int(Cell.chunkMinX, 0, Cell.chunkMaxZ)));
            // The cell range includes maxX and nothing past it.
            Assert.False(Cell.IsCellCoordInBounds(new Vector3Int(Cell.maxX + 1, 0, 0)));

            // x = 0 and z = 7 put the cell on two horizontal chunk faces, and exactly FRONT then
            // LEFT is expected, in that order; y = 0 is the bottom of chunk row 0, yet no DOWN is
            // expected here.
            var sides = Cell.GetChunkInteriorBorderSides(new Vector3Int(0, 0, 0), new Vector3Int(0, 0, 7));
            Assert.Equal(new[] { Side.FRONT, Side.LEFT }, sides);
            // Cell (3, 8, 3) is the bottom layer of chunk row 1 and away from every horizontal
            // face, so only DOWN is expected.
            var upper = Cell.GetChunkInteriorBorderSides(new Vector3Int(0, 1, 0), new Vector3Int(3, 8, 3));
            Assert.Equal(new[] { Side.DOWN }, upper);
        }
    }

    public class LimitGroupTests
    {
        private enum Source { A, B, C }

        [Fact]
        public void MinAndMaxGroupsFollowTheirSourcesAndFallBackToTheDefault()
        {
            // A MIN group reports the smallest source value and a MAX group the largest, with 1 as
            // the default for both.
            var min = new LimitGroup<Source>(1f, LimitGroup<Source>.LimitType.MIN);
            var max = new LimitGroup<Source>(1f, LimitGroup<Source>.LimitType.MAX);
            foreach (var g in new[] { min, max })
            {
                g.Add(Source.A, 0.5f);
                g.Add(Source.B, 3f);
            }
            // The minimum of 0.5 and 3 is 0.5, and the maximum is 3.
            Assert.Equal(0.5f, min.value);
            Assert.Equal(3f, max.value);

            min.Set(Source.A, 0.25f);
            // Setting C to 0 leaves no entry for C, so the minimum stays at A's 0.25 instead of
            // dropping to 0.
            min.Set(Source.C, 0f);
            Assert.Equal(0.25f, min.value);
            Assert.Null(min.Get(Source.C));

            // Only A = 0.5 remains, yet the group reports 1, so the default also takes part in the
            // maximum.
            max.Remove(Source.B);
            Assert.Equal(1f, max.value);
            // Reset clears every source, and the value falls back to the default 1.
            min.Reset();
            Assert.True(min.empty);
            Assert.Equal(1f, min.value);
        }

        [Fact]
        public void BoolGroupFlipsWhileAnySourceHoldsItAndReportsOnlyChanges()
        {
            int updates = 0;
            // The callback counts changes of the combined value, not calls to Add or Remove.
            var group = new BoolLimitGroup<Source>(false, () => updates++);
            group.Add(Source.A);
            group.Add(Source.C);
            // Adding C a second time triggers no extra update, and a single Remove of C later
            // clears it.
            group.Add(Source.C);
            Assert.True(group.value);
            Assert.Equal(1, updates);
            // With A and C held, C is expected as the highest entry.
            Assert.Equal(Source.C, group.GetHighestEntry());

            group.Remove(Source.C);
            Assert.True(group.value);
            group.Remove(Source.A);
            Assert.False(group.value);
            // Two updates in all: false to true on the first Add, and true to false when the last
            // source goes.
            Assert.Equal(2, updates);
            Assert.Null(group.GetHighestEntry());
        }
    }

    public class FastCellQueueTests
    {
        [Fact]
        public void KeepsDequeOrderAndSkipsCellsAlreadyQueued()
        {
            var queue = new FastCellQueue();
            queue.AddToBack(new uint2(1, 10));
            queue.AddToBack(new uint2(2, 20));
            queue.AddToFront(new uint2(3, 30));
            // Key 1 is already queued, so (1, 99) is dropped: the count stays 3, and the later
            // dequeue still yields (1, 10).
            queue.AddToBack(new uint2(1, 99));
            Assert.Equal(3, queue.Count);
            // Contains looks a record up by its x component alone.
            Assert.True(queue.Contains(2));

            Assert.Equal(new uint2(3, 30), queue.RemoveFromFront());
            Assert.Equal(new uint2(1, 10), queue.RemoveFromFront());
            // Once dequeued, key 1 is no longer tracked and can be queued again.
            Assert.False(queue.Contains(1));
            queue.AddToBack(new uint2(1, 11));
            Assert.Equal(new uint2(2, 20), queue.RemoveFromFront());
            Assert.Equal(new uint2(1, 11), queue.RemoveFromFront());
            // Removing from an empty queue throws InvalidOperationException.
            Assert.Throws<InvalidOperationException>(() => queue.RemoveFromFront());
        }

        [Fact]
        public void GrowsPastItsFirstCapacityWithoutLosingOrder()
        {
            var queue = new FastCellQueue();
            // One add and remove before the loop means the queue grows from a used state, not from
            // a fresh one.
            queue.AddToBack(new uint2(0, 0));
            queue.RemoveFromFront();
            // Odd keys go to the front and even keys to the back, so the order becomes 4999, 4997,
            // ..., 1, 2, 4, ..., 5000: the first removal is 4999 and the last is 5000.
            for (uint i = 1; i <= 5000; i++)
            {
                if (i % 2 == 0) queue.AddToBack(new uint2(i, i));
                else queue.AddToFront(new uint2(i, i));
            }
            Assert.Equal(5000, queue.Count);
            Assert.Equal(4999u, queue.RemoveFromFront().x);
            uint last = 0;
            while (queue.Count > 0) last = queue.RemoveFromFront().x;
            Assert.Equal(5000u, last);
        }
    }

    public class CommandOwnershipLedgerTests
    {
        /// <summary>
        /// Builds handles that have only stableIndex set, in argument order and keeping duplicates.
        /// </summary>
        private static Handle[] H(params ushort[] indices)
        {
            var handles = new Handle[indices.Length];
            for (int i = 0; i < indices.Length; i++) handles[i] = new Handle { stableIndex = indices[i] };
            return handles;
        }

        [Fact]
        public void AcquireIsAllOrNothingAndReleaseFreesTheHandles()
        {
            var ledger = new CommandOwnershipLedger();
            // The duplicate index 2 is counted once, so the owner holds two agents.
            Assert.True(ledger.TryAcquire(CommandOwnershipKind.Follow, H(1, 2, 2), out var follow));
            Assert.Equal(2, follow.AgentCount);
            // Handle 2 already belongs to the follow owner, so the whole acquire fails: the out
            // value is null and handle 3 is not taken either.
            Assert.False(ledger.TryAcquire(CommandOwnershipKind.Attack, H(3, 2), out var attack));
            Assert.Null(attack);
            Assert.False(ledger.IsOwned(H(3)[0]));
            // A null handle also makes the acquire fail.
            Assert.False(ledger.TryAcquire(CommandOwnershipKind.Attack, new[] { Handle.Null }, out _));

            Assert.True(ledger.TryRelease(follow));
            Assert.False(follow.IsActive);
            // Release deactivates the owner, and a second release of it returns false.
            Assert.False(ledger.TryRelease(follow));
            Assert.True(ledger.TryAcquire(CommandOwnershipKind.Attack, H(3, 2), out attack));
            // An inactive owner cannot take new handles.
            Assert.False(ledger.TryAdd(follow, H(4)));
        }

        [Fact]
        public void TransferMovesOnlyHandlesTheSourceOwns()
        {
            var ledger = new CommandOwnershipLedger();
            ledger.TryAcquire(CommandOwnershipKind.Follow, H(1, 2), out var follow);
            ledger.TryAcquire(CommandOwnershipKind.PickupWorker, H(5), out var pickup);

            // Handle 5 belongs to pickup, not follow, so the whole transfer fails and handle 1
            // stays put.
            Assert.False(ledger.TryTransfer(follow, pickup, H(1, 5)));
            Assert.True(ledger.TryTransfer(follow, pickup, H(1)));
            Assert.Equal(new ushort[] { 2 }, follow.StableIndices);
            // Transferred handles are appended after the target's own: pickup now lists 5, then 1.
            Assert.Equal(new ushort[] { 5, 1 }, pickup.StableIndices);

            // Follow no longer owns 1, so removing it through follow fails.
            Assert.False(ledger.TryRemove(follow, H(1)));
            // TryRemoveHandle finds the owner from the handle alone and returns it through the out
            // parameter.
            Assert.True(ledger.TryRemoveHandle(H(1)[0], out var owner));
            Assert.Same(pickup, owner);
            // Handle 1 is free again, so follow can take it back and holds two agents.
            Assert.True(ledger.TryAdd(follow, H(1)));
            Assert.Equal(2, follow.AgentCount);
        }
    }
}
