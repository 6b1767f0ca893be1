using System;
using UnityEngine;
using UnityEngine.VFX;

namespace LORRIVEX
{
    /// <summary>
    /// Attached to pooled VFX Graph GameObjects. An Update poller drives the
    /// return sequence.
    ///
    /// Sequence:
    ///   1. Effect starts burning — set effectStarted when aliveParticleCount > 0.
    ///   2. Effect burns out     — when effectStarted and aliveParticleCount == 0,
    ///      call returnToPool to return the GameObject.
    /// </summary>
    [RequireComponent(typeof(VisualEffect))]
    internal class VFXInstanceTracker : MonoBehaviour, IPoolable
    {
        private Action        _returnToPool;
        private VisualEffect  _vfx;
        private bool          _effectStarted;   // guard against instant-dead check

        void IPoolable.OnPoolInit(Action returnToPool)
        {
            _returnToPool = returnToPool;
            _vfx          = GetComponent<VisualEffect>();
        }

        private void OnEnable()
        {
            _effectStarted = false;
        }

        private void Update()
        {
            if (_vfx == null || _returnToPool == null) return;

            int alive = _vfx.aliveParticleCount;

            if (!_effectStarted)
            {
                if (alive > 0) _effectStarted = true;
                return;
            }

            if (alive == 0)
            {
                _returnToPool();
            }
        }
    }
}
