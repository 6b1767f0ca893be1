/*
 * Gives each light id a slot in a fixed array and uploads the whole array at most once per frame.
 * UpdateLight writes the slot and sets a dirty flag, and LateUpdate pushes the array and the
 * global values only when that flag is set. Slots are never freed. Once maxLights distinct ids
 * have been seen, new ids are ignored, while ids already seen keep updating.
 */
using System.Collections.Generic;
using System.Runtime.InteropServices;
using UnityEngine;

namespace LORRIVEX
{
    /// <summary>
    /// Point lights for the custom shaders: each light (by id) has a position and color; the set is uploaded
    /// to the global "_LightsBuffer" (with "_LightCount" and "_MaxLightRadius") when it changed.
    /// </summary>
    public class LightManager : MonoBehaviour
    {
        [StructLayout(LayoutKind.Sequential)]
        private struct LightData
        {
            public Vector4 position;
            public Vector4 color;
        }

        [SerializeField] private int maxLights = 64;
        [SerializeField] private float maxLightRadius = 8f;

        private readonly Dictionary<int, int> _slotById = new Dictionary<int, int>();
        private LightData[] _lights;
        private ComputeBuffer _lightsBuffer;
        private bool _dirty;

        public void UpdateLight(int id, Vector3 position, Color color)
        {
            // The array is created on the first update and always has at least one slot, even when
            // maxLights is zero or negative, so the compute buffer below never gets a zero count.
            _lights ??= new LightData[Mathf.Max(1, maxLights)];
            if (!_slotById.TryGetValue(id, out int slot))
            {
                // Slots are handed out densely in first-seen order: the third new id gets slot 2.
                // This makes _slotById.Count both the next free slot and the number of filled
                // slots sent as _LightCount.
                if (_slotById.Count >= _lights.Length)
                    return;
                slot = _slotById.Count;
                _slotById[id] = slot;
            }

            // The Vector3 converts to a Vector4 with w = 0, and the Color converts to a Vector4
            // with alpha kept in w.
            _lights[slot] = new LightData { position = position, color = color };
            _dirty = true;
        }

        private void LateUpdate()
        {
            if (!_dirty)
                return;
            _dirty = false;

            // The buffer is sized to the whole array once. The array never grows after creation,
            // so one allocation covers every later upload.
            _lightsBuffer ??= new ComputeBuffer(_lights.Length, Marshal.SizeOf<LightData>());
            _lightsBuffer.SetData(_lights);
            Shader.SetGlobalBuffer(Constants._LightsBuffer, _lightsBuffer);
            // Only the first _LightCount entries hold lights; the rest of the uploaded array stays
            // at its zeroed default.
            Shader.SetGlobalInt(Constants._LightCount, _slotById.Count);
            Shader.SetGlobalFloat(Constants._MaxLightRadius, maxLightRadius);
        }

        private void OnDestroy()
        {
            _lightsBuffer?.Release();
        }
    }
}
