using System.Collections.Generic;
using UnityEngine;

namespace LORRIVEX
{
    /// <summary>
    /// Makes creatures run around in random directions for a while (e.g. in pain after being hit).
    /// Usage: call Add(Handle[]); every <see cref="turnInterval"/> seconds each tracked creature gets a
    /// new random horizontal velocity, until <see cref="duration"/> seconds after it was last added.
    /// </summary>
    public class LORRIVEXRunRandomlyBehavior : MonoBehaviour
    {
        [SerializeField] private float duration = 3f;
        [SerializeField] private float speed = 4f;
        [SerializeField] private float turnInterval = 0.5f;

        private readonly Dictionary<Handle, float> _endTimes = new Dictionary<Handle, float>();
        private readonly List<Handle> _scratch = new List<Handle>();
        private float _turnTimer;

        public void Add(Handle[] handles)
        {
            if (handles == null)
                return;

            foreach (Handle handle in handles)
                _endTimes[handle] = Time.time + duration;
            _turnTimer = turnInterval;
        }

        private void Update()
        {
            if (_endTimes.Count == 0 || World.lorrivex == null)
                return;

            _turnTimer += Time.deltaTime;
            if (_turnTimer < turnInterval)
                return;
            _turnTimer = 0f;

            _scratch.Clear();
            _scratch.AddRange(_endTimes.Keys);
            foreach (Handle handle in _scratch)
            {
                if (Time.time > _endTimes[handle] || !World.lorrivex.IsHandleValid(handle))
                {
                    _endTimes.Remove(handle);
                    continue;
                }

                float angle = Random.value * Mathf.PI * 2f;
                World.lorrivex.SetInstanceVelocity(handle, new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * speed);
            }
        }
    }
}
