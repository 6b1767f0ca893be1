using System.Collections.Generic;

namespace LORRIVEX
{
    /// <summary>
    /// One command's claim on a set of LORRIVEX, handed out and kept current by a CommandOwnershipLedger.
    /// </summary>
    public sealed class CommandOwnershipToken
    {
        internal readonly List<ushort> StableIndicesInternal = new();

        internal CommandOwnershipToken(CommandOwnershipLedger ledger, CommandOwnershipKind kind)
        {
            Ledger = ledger;
            Kind = kind;
        }

        public CommandOwnershipLedger Ledger { get; }
        public CommandOwnershipKind Kind { get; }
        public bool IsActive { get; internal set; } = true;
        public ushort CommandSlotIndex { get; internal set; }
        public int ActiveListIndex { get; internal set; } = -1;
        public int AgentCount => StableIndicesInternal.Count;
        public IReadOnlyList<ushort> StableIndices => StableIndicesInternal;
    }
}
