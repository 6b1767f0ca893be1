/*
 * Tracks which command exclusively owns each agent, keyed by the handle's stable index. Each owner
 * table entry holds a command slot number, and that slot maps to the live token, so looking up an
 * owner is two array reads. Operations that take handles first collect the distinct non-null
 * stable indices into shared scratch collections, which makes the class non-reentrant. They then
 * check every index before changing any, so a call either succeeds in full or leaves everything
 * unchanged. Tokens stay valid only while their list position and slot both point back to them;
 * Release and Reset break that link.
 */
using System;
using System.Collections.Generic;

namespace LORRIVEX
{
    /// <summary>
    /// Governor-owned registry for exclusive LORRIVEX command ownership.
    /// This class is intentionally plain so contention/topology tests can exercise it without MonoBehaviours.
    /// </summary>
    public sealed class CommandOwnershipLedger
    {
        /// <summary>
        /// Covers every possible ushort stable index, so the owner table can be indexed directly
        /// without a bounds check.
        /// </summary>
        public const int StableHandleCapacity = 65536;
        /// <summary>
        /// Marks an unowned entry in the owner table and an unassigned token slot. Because it uses
        /// this value, slot numbers stop at 65534.
        /// </summary>
        private const ushort NoOwner = ushort.MaxValue;

        /// <summary>
        /// Maps a stable index to the command slot that owns it, or NoOwner.
        /// </summary>
        private readonly ushort[] _ownerByStableIndex = CreateOwnerTable();
        /// <summary>
        /// Dense list of live tokens. Each token's ActiveListIndex records its position here, and
        /// removal swaps the last token into the gap.
        /// </summary>
        private readonly List<CommandOwnershipToken> _activeCommands = new();
        /// <summary>
        /// Maps a slot to its token. A freed slot holds null until it is handed out again from
        /// _freeCommandSlots.
        /// </summary>
        private readonly List<CommandOwnershipToken> _commandsBySlot = new();
        private readonly Stack<ushort> _freeCommandSlots = new();
        /// <summary>
        /// Scratch set and ordered list filled by CollectUniqueIndices and read by the caller
        /// straight afterwards; each call overwrites them.
        /// </summary>
        private readonly HashSet<ushort> _inputSet = new();
        private readonly List<ushort> _inputIndices = new();

        public bool TryAcquire(CommandOwnershipKind kind, Handle[] handles, out CommandOwnershipToken token)
        {
            token = null;
            // Fails for null or empty input, or when every handle is null.
            if (!CollectUniqueIndices(handles))
            {
                return false;
            }

            return TryAcquireCollected(kind, out token);
        }

        /// <summary>
        /// Creates an active token that owns no handles yet, so handles can be added or transferred
        /// into it later. Clearing the scratch makes the ownership check below pass at once.
        /// </summary>
        internal bool TryAcquireEmpty(CommandOwnershipKind kind, out CommandOwnershipToken token)
        {
            _inputSet.Clear();
            _inputIndices.Clear();
            return TryAcquireCollected(kind, out token);
        }

        private bool TryAcquireCollected(CommandOwnershipKind kind, out CommandOwnershipToken token)
        {
            token = null;
            // Checks everything before writing anything, so one already-owned index rejects the
            // whole request and no slot is used.
            for (int i = 0; i < _inputIndices.Count; i++)
            {
                if (GetOwner(_inputIndices[i]) != null)
                {
                    return false;
                }
            }

            token = new CommandOwnershipToken(this, kind);
            // A slot is taken only after the check passes. Allocation fails only when all 65535
            // slots are live.
            if (!TryAllocateCommandSlot(token, out ushort commandSlot))
            {
                token = null;
                return false;
            }

            token.CommandSlotIndex = commandSlot;
            token.ActiveListIndex = _activeCommands.Count;
            _activeCommands.Add(token);
            for (int i = 0; i < _inputIndices.Count; i++)
            {
                ushort stableIndex = _inputIndices[i];
                _ownerByStableIndex[stableIndex] = commandSlot;
                token.StableIndicesInternal.Add(stableIndex);
            }

            return true;
        }

        public bool TryAdd(CommandOwnershipToken token, Handle[] handles)
        {
            if (!IsCurrent(token) || !CollectUniqueIndices(handles))
            {
                return false;
            }

            // Handles this token already owns are allowed again; only handles owned by a different
            // command reject the call.
            for (int i = 0; i < _inputIndices.Count; i++)
            {
                CommandOwnershipToken owner = GetOwner(_inputIndices[i]);
                if (owner != null && !ReferenceEquals(owner, token))
                {
                    return false;
                }
            }

            for (int i = 0; i < _inputIndices.Count; i++)
            {
                ushort stableIndex = _inputIndices[i];
                // Skips indices the token already holds, so its index list never holds duplicates.
                if (!ReferenceEquals(GetOwner(stableIndex), token))
                {
                    _ownerByStableIndex[stableIndex] = token.CommandSlotIndex;
                    token.StableIndicesInternal.Add(stableIndex);
                }
            }

            return true;
        }

        public bool TryRemove(CommandOwnershipToken token, Handle[] handles)
        {
            if (!IsCurrent(token) || !CollectUniqueIndices(handles))
            {
                return false;
            }

            for (int i = 0; i < _inputIndices.Count; i++)
            {
                if (!ReferenceEquals(GetOwner(_inputIndices[i]), token))
                {
                    return false;
                }
            }

            for (int i = 0; i < _inputIndices.Count; i++)
            {
                _ownerByStableIndex[_inputIndices[i]] = NoOwner;
            }

            // The token's own list is pruned with _inputSet, which still holds exactly the indices
            // just cleared.
            RemoveStableIndices(token, _inputSet);
            return true;
        }

        public bool TryTransfer(CommandOwnershipToken source, CommandOwnershipToken destination, Handle[] handles)
        {
            if (!IsCurrent(source) || !IsCurrent(destination) || ReferenceEquals(source, destination) ||
                !CollectUniqueIndices(handles))
            {
                return false;
            }

            for (int i = 0; i < _inputIndices.Count; i++)
            {
                if (!ReferenceEquals(GetOwner(_inputIndices[i]), source))
                {
                    return false;
                }
            }

            for (int i = 0; i < _inputIndices.Count; i++)
            {
                ushort stableIndex = _inputIndices[i];
                _ownerByStableIndex[stableIndex] = destination.CommandSlotIndex;
                destination.StableIndicesInternal.Add(stableIndex);
            }

            RemoveStableIndices(source, _inputSet);
            return true;
        }

        internal bool TryTransferAll(CommandOwnershipToken source, CommandOwnershipToken destination)
        {
            // Fails with no change when the source owns nothing, so a successful call always moves
            // at least one handle.
            if (!IsCurrent(source) || !IsCurrent(destination) || ReferenceEquals(source, destination) ||
                source.StableIndicesInternal.Count == 0)
            {
                return false;
            }

            List<ushort> sourceIndices = source.StableIndicesInternal;
            for (int i = 0; i < sourceIndices.Count; i++)
            {
                // Aborts if any listed index has since been taken over, for example through
                // TryRemoveHandle, so partial moves cannot happen.
                if (!ReferenceEquals(GetOwner(sourceIndices[i]), source))
                {
                    return false;
                }
            }

            for (int i = 0; i < sourceIndices.Count; i++)
            {
                ushort stableIndex = sourceIndices[i];
                _ownerByStableIndex[stableIndex] = destination.CommandSlotIndex;
                destination.StableIndicesInternal.Add(stableIndex);
            }

            // The source stays active and current, with an empty list, until it is released.
            sourceIndices.Clear();
            return true;
        }

        public bool TryRelease(CommandOwnershipToken token)
        {
            if (!IsCurrent(token))
            {
                return false;
            }

            for (int i = 0; i < token.StableIndicesInternal.Count; i++)
            {
                ushort stableIndex = token.StableIndicesInternal[i];
                // Clears only entries still pointing at this token, so an index that has moved to
                // another owner keeps that owner.
                if (ReferenceEquals(GetOwner(stableIndex), token))
                {
                    _ownerByStableIndex[stableIndex] = NoOwner;
                }
            }

            token.StableIndicesInternal.Clear();
            Deactivate(token);
            return true;
        }

        /// <summary>
        /// Null handles count as unowned.
        /// </summary>
        public bool IsOwned(Handle handle)
            => !handle.isNull && GetOwner(handle.stableIndex) != null;

        /// <summary>
        /// Clears ownership of a single handle whatever token holds it and returns that token. The
        /// token's index list is pruned only if the token is still current.
        /// </summary>
        public bool TryRemoveHandle(Handle handle, out CommandOwnershipToken token)
        {
            token = null;
            if (handle.isNull)
            {
                return false;
            }

            ushort stableIndex = handle.stableIndex;
            token = GetOwner(stableIndex);
            if (token == null)
            {
                return false;
            }

            // The table entry is cleared before the IsCurrent check, so a handle never stays owned
            // through a stale token.
            _ownerByStableIndex[stableIndex] = NoOwner;
            if (IsCurrent(token))
            {
                RemoveStableIndex(token, stableIndex);
            }

            return true;
        }

        public void Reset()
        {
            // Strips every live token of its indices, list position and slot, so IsCurrent rejects
            // them all afterwards.
            for (int i = 0; i < _activeCommands.Count; i++)
            {
                CommandOwnershipToken token = _activeCommands[i];
                token.StableIndicesInternal.Clear();
                token.IsActive = false;
                token.ActiveListIndex = -1;
                token.CommandSlotIndex = NoOwner;
            }

            Array.Fill(_ownerByStableIndex, NoOwner);
            _activeCommands.Clear();
            // Clearing the slot list and the free stack makes slot numbering restart at 0 for the
            // next acquire.
            _commandsBySlot.Clear();
            _freeCommandSlots.Clear();
            _inputSet.Clear();
            _inputIndices.Clear();
        }

        private bool CollectUniqueIndices(Handle[] handles)
        {
            _inputSet.Clear();
            _inputIndices.Clear();
            if (handles == null || handles.Length == 0)
            {
                return false;
            }

            for (int i = 0; i < handles.Length; i++)
            {
                Handle handle = handles[i];
                // Duplicates are dropped by the set, and first-seen order is kept. For example,
                // stable indices [5, null, 5, 9] collect as [5, 9].
                if (!handle.isNull && _inputSet.Add(handle.stableIndex))
                {
                    _inputIndices.Add(handle.stableIndex);
                }
            }

            return _inputIndices.Count > 0;
        }

        /// <summary>
        /// Requires both back-references to match: the token sits at its recorded active position
        /// and in its recorded slot. A token released, reset or created by another ledger fails at
        /// least one check.
        /// </summary>
        private bool IsCurrent(CommandOwnershipToken token)
            => token != null &&
               token.IsActive &&
               ReferenceEquals(token.Ledger, this) &&
               token.ActiveListIndex >= 0 &&
               token.ActiveListIndex < _activeCommands.Count &&
               ReferenceEquals(_activeCommands[token.ActiveListIndex], token) &&
               token.CommandSlotIndex != NoOwner &&
               token.CommandSlotIndex < _commandsBySlot.Count &&
               ReferenceEquals(_commandsBySlot[token.CommandSlotIndex], token);

        private static ushort[] CreateOwnerTable()
        {
            var table = new ushort[StableHandleCapacity];
            Array.Fill(table, NoOwner);
            return table;
        }

        private CommandOwnershipToken GetOwner(ushort stableIndex)
        {
            ushort commandSlot = _ownerByStableIndex[stableIndex];
            // The range check guards against a slot number beyond the current slot list.
            if (commandSlot == NoOwner || commandSlot >= _commandsBySlot.Count)
            {
                return null;
            }

            return _commandsBySlot[commandSlot];
        }

        private bool TryAllocateCommandSlot(CommandOwnershipToken token, out ushort commandSlot)
        {
            // Freed slots are reused LIFO before the slot list grows.
            if (_freeCommandSlots.Count > 0)
            {
                commandSlot = _freeCommandSlots.Pop();
                _commandsBySlot[commandSlot] = token;
                return true;
            }

            // Stops at 65535 slots so a new slot number can never equal NoOwner.
            if (_commandsBySlot.Count >= NoOwner)
            {
                commandSlot = NoOwner;
                return false;
            }

            commandSlot = (ushort)_commandsBySlot.Count;
            _commandsBySlot.Add(token);
            return true;
        }

        private void RemoveStableIndices(CommandOwnershipToken token, HashSet<ushort> stableIndices)
        {
            List<ushort> tokenIndices = token.StableIndicesInternal;
            // Walks backwards so RemoveAt does not shift elements that have not been visited yet.
            for (int i = tokenIndices.Count - 1; i >= 0; i--)
            {
                if (stableIndices.Contains(tokenIndices[i]))
                {
                    tokenIndices.RemoveAt(i);
                }
            }
        }

        private static void RemoveStableIndex(CommandOwnershipToken token, ushort stableIndex)
        {
            List<ushort> tokenIndices = token.StableIndicesInternal;
            for (int i = tokenIndices.Count - 1; i >= 0; i--)
            {
                // Returns after the first match, which is enough because a token's list holds no
                // duplicates.
                if (tokenIndices[i] == stableIndex)
                {
                    tokenIndices.RemoveAt(i);
                    return;
                }
            }
        }

        private void Deactivate(CommandOwnershipToken token)
        {
            ushort commandSlot = token.CommandSlotIndex;
            int activeListIndex = token.ActiveListIndex;
            int lastActiveListIndex = _activeCommands.Count - 1;
            // Swap-remove in O(1). Example: active [T0, T1, T2]; deactivating T0 gives [T2, T1]
            // and sets T2.ActiveListIndex to 0.
            if (activeListIndex != lastActiveListIndex)
            {
                CommandOwnershipToken lastActiveCommand = _activeCommands[lastActiveListIndex];
                _activeCommands[activeListIndex] = lastActiveCommand;
                lastActiveCommand.ActiveListIndex = activeListIndex;
            }

            _activeCommands.RemoveAt(lastActiveListIndex);
            _commandsBySlot[commandSlot] = null;
            // The freed slot becomes the next slot handed out by TryAllocateCommandSlot.
            _freeCommandSlots.Push(commandSlot);
            token.ActiveListIndex = -1;
            token.CommandSlotIndex = NoOwner;
            token.IsActive = false;
        }
    }
}
