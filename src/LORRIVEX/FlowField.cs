using System;

namespace LORRIVEX
{
    /// <summary>
    /// A flow field slot on the GPU, handed out by NavManager once a FloodPathRequest has uploaded
    /// its cells. Disposing it raises <see cref="OnDisposed"/> (once) so NavManager frees the slot.
    /// </summary>
    public class FlowField : IDisposable
    {
        public readonly byte id;
        public readonly int count;
        private bool isDisposed;

        public event Action<FlowField> OnDisposed;

        public FlowField(byte id, int count)
        {
            this.id = id;
            this.count = count;
        }

        public void Dispose()
        {
            if (isDisposed)
                return;

            isDisposed = true;
            OnDisposed?.Invoke(this);
            OnDisposed = null;
        }
    }
}
