/*
 * Raises and checks hunger for the instances of the configured templates on the GPU. A DayEvent at
 * lunchTime dispatches a kernel that adds hunger to those instances. A timer in Update checks one
 * slice of them at a time, reads the hungry ones back in two async stages and plays a sound and an
 * animation for them. Callers can also request a per-faction hungry count; these requests are
 * queued and served one at a time because they share a single count buffer and one active-request
 * slot. Threshold values are pushed as global shader ints in Awake and OnValidate.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Unity.Collections;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Rendering;

namespace LORRIVEX
{
    public class LORRIVEXHungerBehavior : MonoBehaviour
    {
        /// <summary>
        /// Sequential layout keeps the fields in declared order, because Marshal.SizeOf of this
        /// struct sets both the append buffer stride and the byte count of the data readback.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct HungryInstanceResult
        {
            public Vector3 headPos;
            public uint stableIndex;
        }

        [SerializeField]
        private List<Template> hungerTemplates = new List<Template>();

        [SerializeField]
        private int hungerIncrementAmount = 4;

        [SerializeField]
        private int hungerReactMin = 4;

        [SerializeField]
        private int hungerShowMin = 4;

        [SerializeField]
        private float checkHungerFrequency = 10f;

        [SerializeField]
        private int checkHungerPieces = 15;

        [SerializeField]
        private ComputeShader hungerShader;

        [SerializeField]
        private AudioGroup hungerStartAudioGroup;

        [SerializeField]
        private float lunchTime = 10f;

        /// <summary>
        /// Static copy of hungerReactMin, clamped to 0 or more; whichever component last runs
        /// ApplyHungerThreshold sets it.
        /// </summary>
        public static int HungerReactMin { get; private set; } = 4;

        private DayEvent lunchTimeEvent;

        private ComputeBuffer _hungryAppendBuffer;
        private ComputeBuffer _hungryAppendCountBuffer;
        private ComputeBuffer _hungryFactionCountBuffer;
        /// <summary>
        /// Both pools hand out one-element 4-byte buffers; the raw one is the destination for
        /// ComputeBuffer.CopyCount of the append counter.
        /// </summary>
        private readonly ComputeBufferPool _hungryAppendCountPool =
            ComputeBufferPool.GetShared(4, ComputeBufferType.Raw);
        private readonly ComputeBufferPool _hungryFactionCountPool =
            ComputeBufferPool.GetShared(4, ComputeBufferType.Default);
        /// <summary>
        /// Single zero written into the faction count buffer before each count dispatch, so the
        /// kernel starts counting from 0.
        /// </summary>
        private readonly uint[] _zeroCount = new uint[1];
        private readonly List<LORRIVEXTemplateEntry> _templateEntriesScratch = new List<LORRIVEXTemplateEntry>();
        /// <summary>
        /// Pending count requests; only _activeHungryCountRequest is in flight at any time.
        /// </summary>
        private readonly Queue<HungryCountRequest> _hungryCountRequests = new Queue<HungryCountRequest>();

        /// <summary>
        /// Kernel indices stay -1 when no shader is assigned, and every dispatch path checks for a
        /// negative index before use.
        /// </summary>
        private int _incrementKernel = -1;
        private int _checkKernel = -1;
        private int _countKernel = -1;
        private float _checkAccum;
        private bool _checkReadbackPending;
        private bool _hungryCountReadbackPending;
        /// <summary>
        /// Rotates through 0 to checkHungerPieces-1, choosing which slice of each template the next
        /// check covers.
        /// </summary>
        private int _nextCheckPiece;
        private HungryCountRequest _activeHungryCountRequest;

        public event Action onHungerIncreased;

        /// <summary>
        /// Kernels are looked up only when a shader is assigned; the lunch event is subscribed
        /// regardless.
        /// </summary>
        private void Awake()
        {
            if (hungerShader != null)
            {
                _incrementKernel = hungerShader.FindKernel("IncrementHunger");
                _checkKernel = hungerShader.FindKernel("CheckHunger");
                _countKernel = hungerShader.FindKernel("CountHungry");
            }

            lunchTimeEvent = new DayEvent(lunchTime);
            lunchTimeEvent.onTriggered += IncreaseHunger;

            ApplyHungerThreshold();
            Shader.SetGlobalInt(Constants.hungerShowMinID, hungerShowMin);
        }

        private void OnValidate()
        {
            ApplyHungerThreshold();
            Shader.SetGlobalInt(Constants.hungerShowMinID, hungerShowMin);
        }

        /// <summary>
        /// Negative inspector values become 0, e.g. -3 gives a react minimum of 0.
        /// </summary>
        private void ApplyHungerThreshold()
        {
            HungerReactMin = Mathf.Max(0, hungerReactMin);
            Shader.SetGlobalInt(Constants.hungerReactMinID, HungerReactMin);
        }

        private void OnDestroy()
        {
            _hungryAppendBuffer?.Release();
            _hungryAppendCountPool.Release(_hungryAppendCountBuffer);
            _hungryFactionCountPool.Release(_hungryFactionCountBuffer);
            // Queued requests are dropped here without their callbacks being invoked.
            _hungryCountRequests.Clear();
        }

        /// <summary>
        /// The lunch event is checked before the shader guard, so IncreaseHunger still runs (and
        /// logs) without a shader.
        /// </summary>
        private void Update()
        {
            var dayNight = World.dayManager;
            if (dayNight != null)
                lunchTimeEvent.CheckHasPassed(dayNight.CurrentTimeOfDay, dayNight.Day);

            if (hungerShader == null || World.lorrivex == null || _checkKernel < 0)
                return;

            _checkAccum += Time.deltaTime;
            // While a check readback is pending, time keeps accumulating, so the next check
            // dispatches on the first frame after it completes; the reset to 0 discards any
            // overshoot.
            if (_checkAccum >= checkHungerFrequency && !_checkReadbackPending)
            {
                _checkAccum = 0f;
                DispatchCheckHungerPiece();
            }
        }

        public void IncreaseHunger()
        {
            Debug.Log($"[LORRIVEXHungerBehavior] Increasing hunger by {hungerIncrementAmount} for {hungerTemplates.Count} template entries.");

            if (hungerShader == null || World.lorrivex == null || _incrementKernel < 0)
                return;

            // onHungerIncreased is raised even if the dispatch returned early because no template
            // entries matched.
            DispatchIncrementHunger();
            onHungerIncreased?.Invoke();
        }

        /// <summary>
        /// A null callback is ignored. Otherwise the callback may run synchronously inside this
        /// call with 0 when nothing can be counted, or later from a GPU readback.
        /// </summary>
        public void GetHungryInstanceCount(Faction faction, Action<uint> onResult)
        {
            if (onResult == null)
                return;

            _hungryCountRequests.Enqueue(new HungryCountRequest
            {
                faction = faction,
                onResult = onResult
            });
            DispatchNextHungryInstanceCount();
        }

        /// <summary>
        /// Returns the shared scratch list, so its contents are replaced by the next call. Null
        /// templates are skipped. Each template slot takes the first entry with that template that
        /// is not yet in the list, so a template listed twice picks two different entries if two
        /// exist.
        /// </summary>
        private IReadOnlyList<LORRIVEXTemplateEntry> GetConfiguredTemplateEntries()
        {
            _templateEntriesScratch.Clear();

            if (World.lorrivex == null || hungerTemplates == null || hungerTemplates.Count == 0)
                return _templateEntriesScratch;

            var entries = World.lorrivex.GetTemplateEntries();
            for (int i = 0; i < hungerTemplates.Count; i++)
            {
                var template = hungerTemplates[i];
                if (template == null)
                    continue;

                for (int j = 0; j < entries.Count; j++)
                {
                    var entry = entries[j];
                    if (entry == null || entry.template != template || _templateEntriesScratch.Contains(entry))
                        continue;

                    _templateEntriesScratch.Add(entry);
                    break;
                }
            }

            return _templateEntriesScratch;
        }

        /// <summary>
        /// The instance buffer is bound once, while the per-entry ints are set before each Dispatch
        /// because each dispatch uses the values current at that moment. Groups are 64 threads,
        /// e.g. 130 instances need 3 groups.
        /// </summary>
        private void DispatchIncrementHunger()
        {
            if (_incrementKernel < 0)
                return;

            var instanceInfo = World.lorrivex.GetInstanceInfoBuffer();
            var entries = GetConfiguredTemplateEntries();
            if (instanceInfo == null || entries.Count == 0)
                return;

            hungerShader.SetBuffer(_incrementKernel, Constants.lorrivexInstanceInfoID, instanceInfo);

            for (int i = 0; i < entries.Count; i++)
            {
                var entry = entries[i];
                if (entry.count <= 0)
                    continue;

                hungerShader.SetInt("_TemplateStart", entry.startIndex);
                hungerShader.SetInt("_TemplateCount", entry.count);
                hungerShader.SetInt("_HungerIncrementAmount", hungerIncrementAmount);
                hungerShader.Dispatch(_incrementKernel, (entry.count + 63) / 64, 1, 1);
            }
        }

        /// <summary>
        /// Runs only when no count readback is in flight. Each early exit completes with 0, and
        /// that completion calls back here, so the queue drains through the chain of completions.
        /// </summary>
        private void DispatchNextHungryInstanceCount()
        {
            if (_hungryCountReadbackPending || _hungryCountRequests.Count == 0)
                return;

            _activeHungryCountRequest = _hungryCountRequests.Dequeue();
            if (World.isShuttingDown || hungerShader == null || World.lorrivex == null || _countKernel < 0 || World.lorrivex.instanceCount == 0)
            {
                CompleteHungryInstanceCount(0);
                return;
            }

            var instanceInfo = World.lorrivex.GetInstanceInfoBuffer();
            if (instanceInfo == null)
            {
                CompleteHungryInstanceCount(0);
                return;
            }

            if (_hungryFactionCountBuffer == null)
                _hungryFactionCountBuffer = _hungryFactionCountPool.Rent(1);

            _zeroCount[0] = 0;
            _hungryFactionCountBuffer.SetData(_zeroCount);
            hungerShader.SetBuffer(_countKernel, Constants.lorrivexInstanceInfoID, instanceInfo);
            hungerShader.SetBuffer(_countKernel, Constants.hungryCountID, _hungryFactionCountBuffer);
            // The faction is passed to the kernel as its byte value.
            hungerShader.SetInt(Constants.factionFilterID, (byte)_activeHungryCountRequest.faction);
            hungerShader.SetInt(Constants.instanceCountID, World.lorrivex.instanceCount);
            hungerShader.Dispatch(_countKernel, (World.lorrivex.instanceCount + 63) / 64, 1, 1);

            _hungryCountReadbackPending = true;
            AsyncGPUReadback.Request(_hungryFactionCountBuffer, request =>
            {
                // On error or shutdown the caller receives 0. The pending flag is cleared before
                // completion so the next request can dispatch.
                uint count = 0;
                if (!request.hasError && !World.isShuttingDown)
                    count = request.GetData<uint>(0)[0];

                _hungryCountReadbackPending = false;
                CompleteHungryInstanceCount(count);
            });
        }

        /// <summary>
        /// The active slot is cleared before the callback so the callback can queue a new request.
        /// The finally block moves on to the next request even if the callback throws.
        /// </summary>
        private void CompleteHungryInstanceCount(uint count)
        {
            var onResult = _activeHungryCountRequest.onResult;
            _activeHungryCountRequest = default;

            try
            {
                onResult?.Invoke(count);
            }
            finally
            {
                DispatchNextHungryInstanceCount();
            }
        }

        /// <summary>
        /// Splits each template into min(checkHungerPieces, count) near-equal slices and checks one
        /// slice per call. With count 100 and 15 pieces, the first 10 slices hold 7 and the rest 6,
        /// so piece 3 starts at 3*6+3=21 and holds 7. A template of 5 uses 5 slices, so it cycles
        /// faster via the modulo.
        /// </summary>
        private void DispatchCheckHungerPiece()
        {
            var entries = GetConfiguredTemplateEntries();
            // This first pass only sums the slice sizes to size the append buffer, using the same
            // formula as the dispatch loop below.
            int totalPieces = Mathf.Max(1, checkHungerPieces);
            int estimatedDispatch = 0;

            for (int i = 0; i < entries.Count; i++)
            {
                int templateCount = entries[i].count;
                if (templateCount <= 0)
                    continue;

                int piecesForTemplate = Mathf.Clamp(checkHungerPieces, 1, templateCount);
                int pieceIndex = _nextCheckPiece % piecesForTemplate;
                int baseSize = templateCount / piecesForTemplate;
                int remainder = templateCount % piecesForTemplate;
                estimatedDispatch += baseSize + (pieceIndex < remainder ? 1 : 0);
            }

            // When nothing is checked, _nextCheckPiece does not advance and no readback is
            // started.
            if (estimatedDispatch == 0)
                return;

            var instanceInfo = World.lorrivex.GetInstanceInfoBuffer();
            var instanceMatrices = World.lorrivex.GetInstanceMatricesBuffer();
            if (instanceInfo == null || instanceMatrices == null)
                return;

            // The buffer only grows, rounded up to a power of two, e.g. 37 needed gives 64.
            int appendCapacity = Mathf.NextPowerOfTwo(Mathf.Max(1, estimatedDispatch));
            if (_hungryAppendBuffer == null || _hungryAppendBuffer.count < estimatedDispatch)
            {
                _hungryAppendBuffer?.Release();
                _hungryAppendBuffer = new ComputeBuffer(appendCapacity, Marshal.SizeOf<HungryInstanceResult>(), ComputeBufferType.Append);
            }

            if (_hungryAppendCountBuffer == null)
                _hungryAppendCountBuffer = _hungryAppendCountPool.Rent(1);

            // Every template's slice appends into the same buffer, so its counter is reset once
            // per check.
            _hungryAppendBuffer.SetCounterValue(0);
            hungerShader.SetBuffer(_checkKernel, Constants.lorrivexInstanceInfoID, instanceInfo);
            hungerShader.SetBuffer(_checkKernel, Constants.lorrivexInstanceMatricesID, instanceMatrices);
            hungerShader.SetBuffer(_checkKernel, Constants.appendHungryInstancesID, _hungryAppendBuffer);
            hungerShader.SetFloat(Constants.currentTimeID, Time.time);
            hungerShader.SetFloat(Constants.maxAirNavTimeID, LORRIVEX.maxAirNavTime);

            for (int i = 0; i < entries.Count; i++)
            {
                var entry = entries[i];
                int templateCount = entry.count;
                if (templateCount <= 0)
                    continue;

                int piecesForTemplate = Mathf.Clamp(checkHungerPieces, 1, templateCount);
                int pieceIndex = _nextCheckPiece % piecesForTemplate;
                int baseSize = templateCount / piecesForTemplate;
                int remainder = templateCount % piecesForTemplate;
                int startOffset = pieceIndex * baseSize + Mathf.Min(pieceIndex, remainder);
                int count = baseSize + (pieceIndex < remainder ? 1 : 0);

                hungerShader.SetInt("_TemplateStart", entry.startIndex + startOffset);
                hungerShader.SetInt("_TemplateCount", count);
                hungerShader.Dispatch(_checkKernel, (count + 63) / 64, 1, 1);
            }
            _nextCheckPiece = (_nextCheckPiece + 1) % totalPieces;

            // Two-stage readback: first the appended count, then only that many elements. Every
            // exit path clears _checkReadbackPending so Update can schedule the next check.
            ComputeBuffer.CopyCount(_hungryAppendBuffer, _hungryAppendCountBuffer, 0);
            _checkReadbackPending = true;
            AsyncGPUReadback.Request(_hungryAppendCountBuffer, countReq =>
            {
                if (countReq.hasError || World.isShuttingDown)
                {
                    _checkReadbackPending = false;
                    return;
                }

                int hungryCount = (int)countReq.GetData<uint>(0)[0];
                if (hungryCount <= 0)
                {
                    _checkReadbackPending = false;
                    return;
                }

                // Reads hungryCount elements of stride-sized bytes from offset 0 of the append
                // buffer.
                AsyncGPUReadback.Request(_hungryAppendBuffer, hungryCount * Marshal.SizeOf<HungryInstanceResult>(), 0, dataReq =>
                {
                    _checkReadbackPending = false;
                    if (dataReq.hasError || World.isShuttingDown)
                        return;

                    ProcessHungryInstances(dataReq.GetData<HungryInstanceResult>(0), hungryCount);
                });
            });
        }

        /// <summary>
        /// Builds one handle and plays one sound per hungry result, then starts the hunger
        /// animation once for the whole batch. stableIndex is narrowed to ushort for the handle.
        /// </summary>
        private void ProcessHungryInstances(NativeArray<HungryInstanceResult> raw, int count)
        {
            var hungryHandles = new Handle[count];

            for (int i = 0; i < count; i++)
            {
                hungryHandles[i] = new Handle { stableIndex = (ushort)raw[i].stableIndex };
                World.soundManager?.PlayAudioGroupAt(raw[i].headPos, hungerStartAudioGroup, false);
            }

            if (World.lorrivex != null && World.lorrivexAnimationManager != null)
                World.lorrivexAnimationManager.PlayAnimations(hungryHandles, AnimationEnum.HUNGER, 0, true);
        }

        /// <summary>
        /// Pairs the faction to filter on with the callback that receives its count.
        /// </summary>
        private struct HungryCountRequest
        {
            public Faction faction;
            public Action<uint> onResult;
        }
    }
}
