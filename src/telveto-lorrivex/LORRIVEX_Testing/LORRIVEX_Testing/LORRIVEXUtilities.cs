/*
 * Reads the whole instance info buffer into a CPU array, edits bit fields for the requested
 * handles and writes the range back, all synchronously in the calling frame. Callbacks passed to
 * the public methods are queued and run on this component's next LateUpdate, each inside its own
 * try/catch so one callback that throws does not stop the rest. The buffer used is the one bound
 * through BindShaderData, falling back to the world's instance info buffer. Handles are resolved
 * to physical indices through the world, and any index at or past the read count is ignored.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace LORRIVEX
{
    /// <summary>
    /// Edits the per-instance info (flow field index, screen icon, hunger, health) of creatures by
    /// handle, and extracts instances by flow field. Works on the instance info buffer bound by the
    /// creature store; completion callbacks run on the next LateUpdate, like a GPU batch would.
    /// </summary>
    public class LORRIVEXUtilities : MonoBehaviour
    {
        public struct InfoDeltaResult
        {
            public Handle handle;
            public Faction faction;
            public bool requestSucceeded;
            public int effectiveDelta;
            public int currentValue;
            public Vector3 headPos;
        }

        /// <summary>
        /// Largest value a 4-bit field can hold, used for both hunger and health.
        /// </summary>
        private const int MaxInfoValue = 15;

        public event Action<InfoDeltaResult> onHungerChanged;

        private ComputeBuffer _instanceInfoBuffer;
        /// <summary>
        /// Grows to the next power of two of the count and never shrinks: 100 instances give a
        /// 128-entry array that later reads reuse.
        /// </summary>
        private LORRIVEXInstanceInfo[] _infoScratch = Array.Empty<LORRIVEXInstanceInfo>();
        private readonly List<Action> _pendingCallbacks = new List<Action>();

        public void BindShaderData(ComputeBuffer instanceInfoBuffer)
        {
            _instanceInfoBuffer = instanceInfoBuffer;
        }

        private void LateUpdate()
        {
            if (_pendingCallbacks.Count == 0) return;
            // The queue is copied and cleared first, so callbacks that queue new callbacks have
            // them run on the next LateUpdate, not in this loop.
            Action[] callbacks = _pendingCallbacks.ToArray();
            _pendingCallbacks.Clear();
            for (int i = 0; i < callbacks.Length; i++)
            {
                try
                {
                    callbacks[i]();
                }
                catch (Exception ex)
                {
                    Debug.LogException(ex);
                }
            }
        }

        private void Complete(Action callback)
        {
            if (callback != null) _pendingCallbacks.Add(callback);
        }

        // Reads the info of all live instances into _infoScratch; returns the count, or -1 without data.
        private int ReadInfos()
        {
            LORRIVEX lorrivex = World.lorrivex;
            ComputeBuffer buffer = _instanceInfoBuffer ?? lorrivex?.GetInstanceInfoBuffer();
            // -1 separates unavailable data from zero instances; GetInstancesByFlowFieldIndex
            // reports null only for -1.
            if (lorrivex == null || buffer == null) return -1;
            // The count is limited by both the live instance count and the buffer length.
            int count = Mathf.Min(lorrivex.instanceCount, buffer.count);
            if (_infoScratch.Length < count) _infoScratch = new LORRIVEXInstanceInfo[Mathf.NextPowerOfTwo(count)];
            if (count > 0) buffer.GetData(_infoScratch, 0, 0, count);
            return count;
        }

        private void WriteInfos(int count)
        {
            ComputeBuffer buffer = _instanceInfoBuffer ?? World.lorrivex?.GetInstanceInfoBuffer();
            if (buffer != null && count > 0) buffer.SetData(_infoScratch, 0, 0, count);
        }

        private static int ResolvePhysical(Handle handle, int count)
        {
            ushort physical = World.lorrivex.ResolveHandle(handle);
            // A physical index past the read range becomes -1, which callers skip.
            return physical < count ? physical : -1;
        }

        // Sets the bits at shift/mask of each handle's info to value (only where they hold match, if given).
        private void SetInfoBits(IReadOnlyList<Handle> handles, int shift, uint mask, uint value, uint? match)
        {
            if (handles == null || handles.Count == 0) return;
            int count = ReadInfos();
            if (count <= 0) return;
            bool changed = false;
            for (int i = 0; i < handles.Count; i++)
            {
                int physical = ResolvePhysical(handles[i], count);
                if (physical < 0) continue;
                // With a match value, only instances whose field currently equals it change; for
                // example, moving instances from flow field 3 to 5 leaves those no longer on 3
                // untouched.
                if (match.HasValue && _infoScratch[physical].GetBits(shift, mask) != match.Value) continue;
                _infoScratch[physical].SetBits(shift, mask, value);
                changed = true;
            }
            // The buffer is written back only when something changed, and then the whole 0..count
            // range is written.
            if (changed) WriteInfos(count);
        }

        public void SetInstancesScreenIconIndex(IReadOnlyList<Handle> handles, ScreenIcon screenIcon)
        {
            // The icon is stored plus one, so 0 keeps meaning no icon.
            SetInfoBits(handles, LORRIVEXInstanceInfo.ScreenIconShift, 0x7u, (uint)((int)screenIcon + 1), null);
        }

        public void SetInstancesFlowFieldIndex(IReadOnlyList<Handle> handles, byte flowFieldIndex, Action onComplete = null)
        {
            SetInfoBits(handles, LORRIVEXInstanceInfo.FlowFieldShift, 0xFFu, flowFieldIndex, null);
            // The callback is queued even when nothing changed or no data could be read.
            Complete(onComplete);
        }

        public void SetInstancesFlowFieldIndexIfMatches(IReadOnlyList<Handle> handles, byte matchFlowFieldIndex, byte flowFieldIndex, Action onComplete)
        {
            SetInfoBits(handles, LORRIVEXInstanceInfo.FlowFieldShift, 0xFFu, flowFieldIndex, matchFlowFieldIndex);
            Complete(onComplete);
        }

        public void ClearAllFlowFieldIndices()
        {
            // When ReadInfos returns -1, the loop does not run and WriteInfos writes nothing.
            int count = ReadInfos();
            for (int i = 0; i < count; i++)
                _infoScratch[i].SetBits(LORRIVEXInstanceInfo.FlowFieldShift, 0xFFu, LORRIVEX.nullFlowFieldIndex);
            WriteInfos(count);
        }

        /// Hands the callback every instance following the flow field (null when the data is unavailable).
        public void GetInstancesByFlowFieldIndex(byte flowFieldIndex, Action<IReadOnlyList<InstanceDataExtraction>> onResult)
        {
            if (onResult == null) return;
            int count = ReadInfos();
            ComputeBuffer matricesBuffer = World.lorrivex?.GetInstanceMatricesBuffer();
            if (count < 0 || matricesBuffer == null)
            {
                Complete(() => onResult(null));
                return;
            }

            var matrices = new Matrix4x4[count];
            // Matrices are read for the same count as the infos; the translation column (m03, m13,
            // m23) is floored to a cell coordinate below.
            if (count > 0) matricesBuffer.GetData(matrices, 0, 0, count);
            var result = new List<InstanceDataExtraction>();
            for (int i = 0; i < count; i++)
            {
                LORRIVEXInstanceInfo info = _infoScratch[i];
                if (info.flowFieldIndex != flowFieldIndex) continue;
                Handle handle = World.lorrivex.GetHandle((ushort)i);
                Vector3Int cell = Vector3Int.FloorToInt(new Vector3(matrices[i].m03, matrices[i].m13, matrices[i].m23));
                // Null handles and positions outside the cell bounds are left out of the result.
                if (handle.isNull || !Cell.IsCellCoordInBounds(cell)) continue;
                // Bits 0-7 hold the flow field, 8-15 the faction and 16 and up the stable index;
                // flow field 2, faction 1 and stable index 5 give 2 + 256 + 327680 = 327938.
                uint stableAndFlowFieldIndex = flowFieldIndex | ((uint)info.faction << 8) | ((uint)handle.stableIndex << 16);
                result.Add(new InstanceDataExtraction(stableAndFlowFieldIndex, Cell.Pack(cell)));
            }
            Complete(() => onResult(result));
        }

        public void ApplyHealthDelta(Vector3 headPos, Handle handle, int delta, Action<InfoDeltaResult> onResult = null)
        {
            InfoDeltaResult result = ApplyInfoDelta(handle, LORRIVEXInstanceInfo.HealthShift, delta, headPos);
            // The health result is queued only when onResult is given, while the hunger path below
            // always queues one so onHungerChanged fires.
            if (onResult != null) Complete(() => onResult(result));
        }

        public void ApplyHungerDelta(Handle handle, int delta, Action<InfoDeltaResult> onResult = null)
        {
            InfoDeltaResult result = ApplyInfoDelta(handle, LORRIVEXInstanceInfo.HungerShift, delta, Vector3.zero);
            Complete(() =>
            {
                onHungerChanged?.Invoke(result);
                onResult?.Invoke(result);
            });
        }

        // Adds delta to a 4-bit value (hunger or health), clamped to 0..15.
        private InfoDeltaResult ApplyInfoDelta(Handle handle, int shift, int delta, Vector3 headPos)
        {
            var result = new InfoDeltaResult { handle = handle, headPos = headPos };
            int count = ReadInfos();
            // If the handle cannot be resolved, the result keeps requestSucceeded false, zero
            // delta and value, and the headPos passed in.
            int physical = count > 0 ? ResolvePhysical(handle, count) : -1;
            if (physical < 0) return result;

            int oldValue = (int)_infoScratch[physical].GetBits(shift, 0xFu);
            // Example: health 13 with delta +5 becomes 15 with effectiveDelta 2; hunger 4 with
            // delta -20 becomes 0 with effectiveDelta -4.
            int newValue = Mathf.Clamp(oldValue + delta, 0, MaxInfoValue);
            _infoScratch[physical].SetBits(shift, 0xFu, (uint)newValue);
            // The whole range is written back even when the clamped value equals the old one.
            WriteInfos(count);

            result.faction = _infoScratch[physical].faction;
            result.requestSucceeded = true;
            result.effectiveDelta = newValue - oldValue;
            result.currentValue = newValue;
            return result;
        }

        /// Spawns each group's template instances scattered around position.
        public void CreateTemplateSpawnGroups(Template.SpawnGroup[] spawnGroups, Vector3 position)
        {
            if (spawnGroups == null || World.lorrivex == null) return;
            for (int g = 0; g < spawnGroups.Length; g++)
            {
                Template.SpawnGroup group = spawnGroups[g];
                int templateIndex = group != null && group.template != null ? World.lorrivex.GetTemplateIndex(group.template) : -1;
                if (templateIndex < 0 || group.count <= 0) continue;
                var matrices = new Matrix4x4[group.count];
                for (int i = 0; i < group.count; i++)
                {
                    // insideUnitCircle scaled by radius places each instance within radius of
                    // position on the XZ plane, and each instance also gets a random yaw.
                    Vector2 offset = UnityEngine.Random.insideUnitCircle * group.radius;
                    Quaternion rotation = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f);
                    matrices[i] = Matrix4x4.TRS(position + new Vector3(offset.x, 0f, offset.y), rotation, Vector3.one);
                }
                // Each group's instances are created in a single CreateInstances call.
                World.lorrivex.CreateInstances(matrices, templateIndex, null);
            }
        }
    }
}
