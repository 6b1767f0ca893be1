using System.Runtime.InteropServices;
using UnityEngine;

namespace LORRIVEX
{
    /// <summary>
    /// An animation event appended by the animation kernel when an instance passes an event frame.
    /// eventAndSource: event id (low 16 bits), source stable index (high 16 bits);
    /// lookTarget: stable index of the source's look target (low 16 bits, 0xFFFF = none).
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct TriggeredAnimationEventGPU
    {
        public uint eventAndSource;
        public uint lookTarget;
        public Vector3 instancePosition;

        public ushort EventIndex => (ushort)(eventAndSource & 0xFFFFu);
        public Handle SourceStableHandle => new Handle { stableIndex = (ushort)(eventAndSource >> 16) };
        public Handle LookTargetStableHandle => new Handle { stableIndex = (ushort)(lookTarget & 0xFFFFu) };
    }
}
