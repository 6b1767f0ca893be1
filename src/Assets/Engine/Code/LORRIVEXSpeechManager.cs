using System.Collections.Generic;
using System.Runtime.InteropServices;
using LORRIVEX;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Rendering;

namespace LORRIVEX
{
    /// <summary>
    /// Selects idle speakers on the GPU and drives per-instance mouth animation from baked phoneme
    /// data. The idle and cleanup pipelines each use a two-stage async readback guarded by its own
    /// in-flight flag.
    /// </summary>
    public class LORRIVEXSpeechManager : MonoBehaviour
    {
        // -------------------------------------------------------------------------
        // Inspector fields (existing)
        // -------------------------------------------------------------------------

        [Header("Shaders")]
        [SerializeField] ComputeShader speechFilterShader;
        [SerializeField] ComputeShader processSpeechShader;

        // -------------------------------------------------------------------------
        // Inspector fields (idle speech)
        // -------------------------------------------------------------------------

        [Header("Idle Speech")]
        [SerializeField] float idleAudioGroupFrequency = 0.5f;
        [SerializeField] float minLORRIVEXInstanceSqDistanceForSound = 400f;

        // -------------------------------------------------------------------------
        // Compile-time capacity constants
        // -------------------------------------------------------------------------

        // Maximum random-target array size per idle frame.
        const int SpeechFilterRandomCapacity = 256;

        // Maximum number of speakers the FilterSpeakers output buffer can hold per frame.
        const int SpeechFilterOutputCapacity = 128;

        // -------------------------------------------------------------------------
        // Global audio group data  (index built once in Awake)
        // -------------------------------------------------------------------------

        AudioGroup[] _globalAudioGroupList;           // flat list of all gathered AudioGroups
        Template[] _globalAudioGroupTemplates;        // parallel: owning Template for each group
        readonly Dictionary<AudioGroup, int> _audioGroupGlobalIndexLookup = new Dictionary<AudioGroup, int>();

        // -------------------------------------------------------------------------
        // Per-group phoneme lookup  (baked once)
        // -------------------------------------------------------------------------

        // One entry per global AudioGroup index (same length as _globalAudioGroupList).
        int[] _globalPhonemeDataStartIndices;   // start index into _audioGroupPhonemeDataBuffer
        int[] _globalPhonemeDataLengths;        // number of phoneme entries

        // Flat int buffer: one int per character in every audio group's phoneme string,
        // laid out back to back so the shader can do a single Load.
        // Each value is a packed blendshape index (see FindPhonemePackedIndex), or -1 for rest.
        ComputeBuffer _audioGroupPhonemeDataBuffer;

        // -------------------------------------------------------------------------
        // Idle-speech dispatch  (FilterSpeakers pass)
        // -------------------------------------------------------------------------

        readonly ComputeBufferPool _outputSpeakersCountPool = ComputeBufferPool.GetShared(
            sizeof(uint), ComputeBufferType.Raw);

        ComputeBuffer _randomTargetsBuffer;     // capacity: SpeechFilterRandomCapacity uints
        ComputeBuffer _outputSpeakersBuffer;    // capacity: SpeechFilterOutputCapacity Vector4 (AO-filled, compacted)
        // 1-dword counter buffer — filled by ComputeBuffer.CopyCount after dispatch.
        ComputeBuffer _outputSpeakersCountBuffer;
        bool _filterReadbackInFlight;
        int _filterKernel = -1;
        readonly uint[] _randomTargetsScratch = new uint[SpeechFilterRandomCapacity];

        // -------------------------------------------------------------------------
        // ProcessSpeech dispatch  (persistent per-instance speech entries)
        // -------------------------------------------------------------------------

        // Kernel indices
        int _processSpeechKernel = -1;
        int _countCompletedKernel = -1;

        // Persistent speech entry buffer — one element per active mouth-animation entry.
        // Entries persist across frames until the shader marks them done.
        // Layout per element: { float phonemeTime; uint startAndLength; uint instanceAndFramerate; }
        // See SpeechEntryGPU. The buffer is rebuilt only when the entry list changes.
        readonly ComputeBufferPool _completionCounterPool = ComputeBufferPool.GetShared(
            sizeof(uint), ComputeBufferType.Default);

        // Parallel CPU-side list of entries (mirrors the GPU buffer content).
        readonly List<SpeechEntryGPU> _speechEntries = new List<SpeechEntryGPU>();

        ComputeBuffer _processSpeechBuffer;
        ComputeBuffer _completionCounterBuffer;
        bool _processSpeechBufferDirty;

        // New instances queued for PLAY_SPEECH (LORRIVEXInstanceMouthAnimationInfo).
        readonly List<(int instanceData, int audioGroupGlobalIndex)> _pendingNewAnimateMouthInstances
            = new List<(int, int)>();

        // Cleanup tracking: reads back _completionCounterBuffer every ~1 s to decide
        // whether a compaction pass is worthwhile.
        float _cleanupTimer = 0f;
        const float CleanupInterval = 1f;
        bool _cleanupReadbackInFlight;
        void Awake()
        {
            InitializeSpeechShaders();
            BuildGlobalAudioGroupData();

            if (speechFilterShader != null)
            {
                _randomTargetsBuffer = new ComputeBuffer(SpeechFilterRandomCapacity, sizeof(uint));
                _outputSpeakersBuffer = new ComputeBuffer(SpeechFilterOutputCapacity,
                    System.Runtime.InteropServices.Marshal.SizeOf<Vector4>(),
                    ComputeBufferType.Append);
                _outputSpeakersCountBuffer = _outputSpeakersCountPool.Rent(1);
            }

            // Rented regardless of the filter shader, because the cleanup pass uses it
            // independently of idle speech.
            _completionCounterBuffer = _completionCounterPool.Rent(1);
        }

        void OnDestroy()
        {
            _randomTargetsBuffer?.Release();
            _outputSpeakersBuffer?.Release();
            _outputSpeakersCountPool.Release(_outputSpeakersCountBuffer);
            _processSpeechBuffer?.Release();
            _completionCounterPool.Release(_completionCounterBuffer);
            _audioGroupPhonemeDataBuffer?.Release();
        }

        void Update()
        {
            // Skip new-entry flush during cleanup: cleanup destroys _processSpeechBuffer
            // while this async readback is in-flight. The callback rebuilds the buffer with
            // the compacted results then flushes, so nothing is lost.
            //
            // Idle must NOT be gated by the cleanup flag — it has its own _filterReadbackInFlight
            // guard, and gating it here would let a long cleanup readback starve the Idle pipeline.
            if (!_cleanupReadbackInFlight) FlushPendingNewSpeechEntries();

            DispatchIdleAudioGroups();
            TryCleanupSpeechBuffer();
        }

        void LateUpdate()
        {
            // This runs in LateUpdate, so entries flushed in this frame's Update are included in
            // the same frame's pass.
            DispatchProcessSpeech();
        }

        // -------------------------------------------------------------------------
        // Global audio group data — built once in Awake
        // -------------------------------------------------------------------------

        void BuildGlobalAudioGroupData()
        {
            // Returning here leaves the index lookup empty, so PlaySpeech never queues mouth
            // animation.
            if (World.lorrivex == null) return;

            IReadOnlyList<LORRIVEXTemplateEntry> entries = World.lorrivex.GetTemplateEntries();
            if (entries == null) return;

            List<AudioGroup> audioGroups = new List<AudioGroup>();
            List<Template> templates = new List<Template>();
            _audioGroupGlobalIndexLookup.Clear();

            for (int i = 0; i < entries.Count; i++)
            {
                Template template = entries[i].template;
                if (template == null) continue;

                template.EnsureAudioGroups();

                for (int g = 0; g < Template.AudioGroupCount; g++)
                {
                    AudioGroup ag = template.audioGroups[g];
                    if (ag == null) continue;
                    // An AudioGroup shared by several templates gets one global index. Its
                    // phonemes are baked with the blendshape indices of the first template that
                    // lists it.
                    if (_audioGroupGlobalIndexLookup.TryGetValue(ag, out int _)) continue;

                    _audioGroupGlobalIndexLookup[ag] = audioGroups.Count;
                    audioGroups.Add(ag);
                    templates.Add(template);
                }
            }

            _globalAudioGroupList = audioGroups.ToArray();
            _globalAudioGroupTemplates = templates.ToArray();

            // Build phoneme lookup buffer and offset table.
            List<int> phonemeAllData = new List<int>();
            _globalPhonemeDataStartIndices = new int[_globalAudioGroupList.Length];
            _globalPhonemeDataLengths = new int[_globalAudioGroupList.Length];

            for (int i = 0; i < _globalAudioGroupList.Length; i++)
            {
                _globalPhonemeDataStartIndices[i] = phonemeAllData.Count;
                int[] data = BakePhonemeData(_globalAudioGroupList[i], _globalAudioGroupTemplates[i]);
                _globalPhonemeDataLengths[i] = data.Length;
                phonemeAllData.AddRange(data);
            }

            // A zero-sized ComputeBuffer is not allowed, so an empty phoneme table still gets one
            // dummy element.
            int capacity = Mathf.Max(1, phonemeAllData.Count);
            int[] arr = new int[capacity];
            if (phonemeAllData.Count > 0) phonemeAllData.CopyTo(arr);
            _audioGroupPhonemeDataBuffer = new ComputeBuffer(capacity, sizeof(int));
            _audioGroupPhonemeDataBuffer.SetData(arr);
        }

        /// <summary>
        /// Converts an AudioGroup's phoneme string into a flat int array so the shader
        /// can do a single Load without any character comparisons.
        /// </summary>
        int[] BakePhonemeData(AudioGroup audioGroup, Template template)
        {
            if (audioGroup == null || string.IsNullOrEmpty(audioGroup.phonemes))
                return System.Array.Empty<int>();

            int idxA = FindPhonemePackedIndex(template, template.blendshapePhonemeA);
            int idxE = FindPhonemePackedIndex(template, template.blendshapePhonemeE);
            int idxO = FindPhonemePackedIndex(template, template.blendshapePhonemeO);

            string phonemes = audioGroup.phonemes;
            int[] d = new int[phonemes.Length];
            for (int i = 0; i < phonemes.Length; i++)
            {
                // Characters other than a, e or o (in either case) become rest (-1). A vowel whose
                // blendshape name is not found in the template also becomes -1.
                switch (char.ToLowerInvariant(phonemes[i]))
                {
                    case 'a': d[i] = idxA; break;
                    case 'e': d[i] = idxE; break;
                    case 'o': d[i] = idxO; break;
                    default:  d[i] = -1;   break;
                }
            }
            return d;
        }

        /// <summary>
        /// Returns the packed index (3 bits per set, up to 4 sets) for the given blendshape name.
        /// Per set: 0 = rest, 1-7 = blendshapeNames[0..6].
        /// Packed: (nameIndex + 1) << (setIndex * 3).  Returns -1 if not found in any set.
        /// </summary>
        static int FindPhonemePackedIndex(Template template, string blendshapeName)
        {
            if (template?.blendshapeSets == null || string.IsNullOrEmpty(blendshapeName))
                return -1;

            // At most 4 sets of 3 bits and 7 names per set keep the result within 12 bits. Per-set
            // value 0 is reserved for rest. For example, name index 2 in set 1 gives (2 + 1) << 3
            // = 24. The first match wins, so exactly one set field is non-zero.
            for (int setIndex = 0; setIndex < template.blendshapeSets.Length && setIndex < 4; setIndex++)
            {
                Template.BlendshapeSet set = template.blendshapeSets[setIndex];
                if (set?.blendshapeNames == null) continue;
                for (int nameIndex = 0; nameIndex < set.blendshapeNames.Length && nameIndex < 7; nameIndex++)
                {
                    if (set.blendshapeNames[nameIndex] == blendshapeName)
                        return (nameIndex + 1) << (setIndex * 3);
                }
            }
            return -1;
        }

        // -------------------------------------------------------------------------
        // Initialization
        // -------------------------------------------------------------------------

        void InitializeSpeechShaders()
        {
            if (speechFilterShader != null && _filterKernel < 0)
                _filterKernel = speechFilterShader.FindKernel("FilterSpeakers");

            if (processSpeechShader != null)
            {
                if (_processSpeechKernel < 0) _processSpeechKernel = processSpeechShader.FindKernel("ProcessSpeech");
                if (_countCompletedKernel < 0) _countCompletedKernel = processSpeechShader.FindKernel("CountCompletedEntries");
            }
        }

        // -------------------------------------------------------------------------
        // Idle speech dispatch
        // -------------------------------------------------------------------------

        /// <summary>
        /// Per-frame idle sound check: estimates how many instances of each template should
        /// play their Idle audio group this frame, generates random targets on the CPU, then
        /// dispatches the GPU FilterSpeakers pass.
        /// </summary>
        void DispatchIdleAudioGroups()
        {
            // Only one filter readback chain runs at a time. A new dispatch would reset the shared
            // append counter before the previous result was read.
            if (_filterReadbackInFlight) return;
            if (World.lorrivex == null || speechFilterShader == null || _filterKernel < 0) return;
            if (_outputSpeakersBuffer == null || _randomTargetsBuffer == null) return;

            ComputeBuffer animBuf = World.lorrivexAnimationManager?.GetAnimationInfosBuffer();
            ComputeBuffer matricesBuf = World.lorrivex.GetInstanceMatricesBuffer();
            if (animBuf == null || matricesBuf == null) return;

            IReadOnlyList<LORRIVEXTemplateEntry> entries = World.lorrivex.GetTemplateEntries();
            if (entries == null) return;

            Camera mainCam = Camera.main;
            // Without a main camera, distances are measured from the world origin.
            Vector3 cameraPosition = mainCam != null ? mainCam.transform.position : Vector3.zero;

            // Reset output count before dispatch so AO appends start from 0.
            _outputSpeakersBuffer.SetCounterValue(0);

            bool anyDispatched = false;

            for (int entryIdx = 0; entryIdx < entries.Count; entryIdx++)
            {
                LORRIVEXTemplateEntry entry = entries[entryIdx];
                int entryCount = entry.count;
                if (entryCount <= 0) continue;

                Template template = entry.template;
                if (template == null || template.isItem) continue;   // items never speak

                AudioGroup idleGroup = template.GetAudioGroup(AudioGroupEnum.IDLE);
                if (idleGroup == null) continue;

                // Expected number of idle-speech samples for this frame (the fractional part
                // becomes one extra sample with matching probability).
                float expectedCount = entryCount * Time.deltaTime * idleAudioGroupFrequency;
                int expectedCountInt = Mathf.FloorToInt(expectedCount);
                // The fractional remainder becomes one extra sample with that probability. For
                // example, 10 instances × 0.016 s × 0.5 = 0.08, so there is an 8% chance of one
                // sample and otherwise none.
                if (Random.value < expectedCount - expectedCountInt) expectedCountInt++;

                if (expectedCountInt <= 0) continue;
                // Capped to the scratch and GPU target array size of 256.
                expectedCountInt = Mathf.Min(expectedCountInt, SpeechFilterRandomCapacity);

                // Generate random targets directly from the CPU entry — no GPU hop needed.
                for (int i = 0; i < expectedCountInt; i++)
                    _randomTargetsScratch[i] = (uint)Random.Range(entry.startIndex, entry.startIndex + entryCount);
                // The target buffer is refilled for each template, and each dispatch is issued
                // right after its own upload.
                _randomTargetsBuffer.SetData(_randomTargetsScratch, 0, 0, expectedCountInt);

                // -----------------------------------------------------------------
                // Set shader properties
                // -----------------------------------------------------------------
                speechFilterShader.SetBuffer(_filterKernel, Constants.lorrivexInstanceMatricesID, matricesBuf);
                speechFilterShader.SetBuffer(_filterKernel, Constants.lorrivexAnimationInfosID, animBuf);
                speechFilterShader.SetBuffer(_filterKernel, Constants.randomTargetsID, _randomTargetsBuffer);
                speechFilterShader.SetBuffer(_filterKernel, Constants.outputSpeakersID, _outputSpeakersBuffer);
                speechFilterShader.SetInt("_SpeakerCount", expectedCountInt);
                speechFilterShader.SetFloat("_MinLORRIVEXInstanceSqDistanceForSound", minLORRIVEXInstanceSqDistanceForSound);
                speechFilterShader.SetVector("_CameraPosition", cameraPosition);
                // Early-rejection and look-at parameters.
                speechFilterShader.SetInt("_IdleAnimationCount", template.idleAnimationCount);
                speechFilterShader.SetVector("_LookAtBoneBindPos", template.lookAtBoneBindPos);

                int dispatchGroups = (expectedCountInt + 63) / 64;
                speechFilterShader.Dispatch(_filterKernel, dispatchGroups, 1, 1);
                anyDispatched = true;
            }

            // With nothing dispatched, no readback is requested and the in-flight flag stays
            // false.
            if (!anyDispatched) return;

            // GPU fills this after the dispatch; async GPU readback follows.
            ComputeBuffer.CopyCount(_outputSpeakersBuffer, _outputSpeakersCountBuffer, 0);

            _filterReadbackInFlight = true;
            AsyncGPUReadback.Request(_outputSpeakersCountBuffer, OnSpeakersCountReadback);
        }

        /// <summary>First readback: reads the atomic speaker count, then requests only the
        /// valid region of the output buffer.</summary>
        void OnSpeakersCountReadback(AsyncGPUReadbackRequest req)
        {
            // The flag must be cleared on every exit here; otherwise idle dispatch would stop for
            // good.
            if (req.hasError || World.isShuttingDown) { _filterReadbackInFlight = false; return; }

            NativeArray<uint> countData = req.GetData<uint>(0);
            int count = (int)countData[0];
            if (count <= 0) { _filterReadbackInFlight = false; return; }

            int readCount = Mathf.Min(count, SpeechFilterOutputCapacity);
            // The read is clamped to the 128-element buffer capacity. Each Vector4 is 16 bytes, so
            // the largest read is 128 × 16 = 2048 bytes.
            AsyncGPUReadback.Request(_outputSpeakersBuffer, readCount * 16, 0,
                req2 => OnSpeakersDataReadback(req2, readCount));
        }

        void OnSpeakersDataReadback(AsyncGPUReadbackRequest req, int count)
        {
            // The flag is cleared before any early return, so the idle pipeline can always
            // restart.
            _filterReadbackInFlight = false;
            if (req.hasError || World.isShuttingDown) return;

            NativeArray<Vector4> data = req.GetData<Vector4>(0);
            for (int i = 0; i < count && i < data.Length; i++)
            {
                Vector3 position = new Vector3(data[i].x, data[i].y, data[i].z);
                // The shader stores the instance index in w as raw bits, not as a numeric float,
                // so the bytes are reinterpreted rather than converted. Only the low 16 bits are
                // kept, which matches the 16-bit range PlaySpeech accepts.
                ushort lorrivexIdx = (ushort)System.BitConverter.ToUInt32(
                    System.BitConverter.GetBytes(data[i].w), 0);
                PlaySpeech(position, AudioGroupEnum.IDLE, lorrivexIdx);
            }
        }

        // -------------------------------------------------------------------------
        // ProcessSpeech dispatch
        // -------------------------------------------------------------------------

        /// <summary>
        /// Plays the template's audio group at the head position and, if that group has
        /// phoneme data, queues a mouth-animation entry for the next flush.
        /// </summary>
        public void PlaySpeech(Vector3 headPosition, AudioGroupEnum audioGroupEnum, int lorrivexPhysicalIndex)
        {
            if (lorrivexPhysicalIndex < 0 || lorrivexPhysicalIndex > 65535) return;  // physicalIds are 16-bit; past this means the LORRIVEX is far too large
            if (World.lorrivex == null || World.soundManager == null) return;

            ushort physId = (ushort)lorrivexPhysicalIndex;
            int templateIndex = World.lorrivex.GetTemplateIndexFromPhysical(physId);
            if (templateIndex < 0) return;

            IReadOnlyList<LORRIVEXTemplateEntry> entries = World.lorrivex.GetTemplateEntries();
            if (entries == null || templateIndex >= entries.Count) return;

            Template template = entries[templateIndex].template;
            if (template == null) return;

            AudioGroup audioGroup = template.GetAudioGroup(audioGroupEnum);
            if (audioGroup == null) return;
            // A mouth entry is only queued if the sound actually started.
            if (!World.soundManager.PlayAudioGroupAt(headPosition, audioGroup, false)) return;

            if (!_audioGroupGlobalIndexLookup.TryGetValue(audioGroup, out int globalIdx)) return;
            // Groups with no phoneme data play audio but get no mouth-animation entry.
            if (_globalPhonemeDataLengths[globalIdx] > 0)
                _pendingNewAnimateMouthInstances.Add((lorrivexPhysicalIndex, globalIdx));
        }

        /// <summary>
        /// Appends newly queued speech entries to the CPU-side list and marks the
        /// GPU buffer for rebuilding.
        /// </summary>
        void FlushPendingNewSpeechEntries()
        {
            if (_pendingNewAnimateMouthInstances.Count == 0) return;

            foreach ((int instanceData, int audioGroupGlobalIdx) in _pendingNewAnimateMouthInstances)
            {
                if (audioGroupGlobalIdx < 0 || audioGroupGlobalIdx >= _globalAudioGroupList.Length)
                    continue;

                // Each 32-bit word packs two 16-bit fields, with the low half first. For example,
                // start 300 and length 12 give 300 | (12 << 16) = 786732. Any value above 65535
                // loses its high bits, so phoneme offsets, lengths, instance indices and
                // framerates must each fit in 16 bits.
                _speechEntries.Add(new SpeechEntryGPU
                {
                    phonemeTime     = 0f,
                    startAndLength  = (uint)((ushort)_globalPhonemeDataStartIndices[audioGroupGlobalIdx]
                                        | (ushort)_globalPhonemeDataLengths[audioGroupGlobalIdx] << 16),
                    instanceAndFramerate = (uint)((ushort)instanceData
                                        | (ushort)_globalAudioGroupList[audioGroupGlobalIdx].phonemeFramerate << 16)
                });
            }

            _pendingNewAnimateMouthInstances.Clear();
            _processSpeechBufferDirty = true;
        }

        /// <summary>Releases and recreates the GPU buffer to match the current _speechEntries list.</summary>
        void RebuildProcessSpeechBuffer()
        {
            // The buffer is recreated at the exact entry count. With an empty list it stays null,
            // and DispatchProcessSpeech skips that case.
            _processSpeechBuffer?.Release();
            _processSpeechBuffer = null;

            if (_speechEntries.Count == 0) return;

            // SpeechEntryGPU = float + uint + uint = 4 + 4 + 4 = 12 bytes; stride must match HLSL.
            _processSpeechBuffer = new ComputeBuffer(_speechEntries.Count,
                Marshal.SizeOf<SpeechEntryGPU>());
            _processSpeechBuffer.SetData(_speechEntries);
            _processSpeechBufferDirty = false;
        }

        /// <summary>Runs the ProcessSpeech compute pass for the current speech entry buffer.</summary>
        void DispatchProcessSpeech()
        {
            // Rebuilding would release the buffer the cleanup readback is reading. While the
            // readback is in flight the rebuild waits, and the cleanup callback rebuilds instead.
            if (_processSpeechBufferDirty && !_cleanupReadbackInFlight) RebuildProcessSpeechBuffer();
            if (_processSpeechBuffer == null || _speechEntries.Count == 0) return;
            if (processSpeechShader == null || _processSpeechKernel < 0) return;
            if (_audioGroupPhonemeDataBuffer == null) return;

            ComputeBuffer subAnimBuf = World.lorrivexAnimationManager?.GetSubAnimationInfosBuffer();
            if (subAnimBuf == null) return;

            processSpeechShader.SetBuffer(_processSpeechKernel, Constants.processSpeechBufferID, _processSpeechBuffer);
            processSpeechShader.SetBuffer(_processSpeechKernel, Constants.audioGroupPhonemeDataID, _audioGroupPhonemeDataBuffer);
            processSpeechShader.SetBuffer(_processSpeechKernel, Constants.lorrivexSubAnimationInfosID, subAnimBuf);
            processSpeechShader.SetInt("_SpeechEntryCount", _speechEntries.Count);
            processSpeechShader.SetFloat(Constants.deltaTimeID, Time.deltaTime);

            // Rounds up to whole groups of 64. For example, 100 entries need 2 groups.
            int dispatchGroups = (_speechEntries.Count + 63) / 64;
            processSpeechShader.Dispatch(_processSpeechKernel, dispatchGroups, 1, 1);
        }

        // -------------------------------------------------------------------------
        // Speech buffer cleanup
        // -------------------------------------------------------------------------

        void TryCleanupSpeechBuffer()
        {
            // Cleanup never starts while the buffer is dirty, because the GPU buffer would not
            // match _speechEntries. With fewer than 2 entries, N would be 0.
            if (_cleanupReadbackInFlight || _processSpeechBufferDirty || _speechEntries.Count < 2) return;

            _cleanupTimer += Time.deltaTime;
            if (_cleanupTimer < CleanupInterval) return;
            _cleanupTimer = 0f;
            // N = half the entries: compaction only runs once the first N entries are all done.
            DispatchCleanupCheck(_speechEntries.Count / 2);
        }

        /// <summary>Resets the counter then dispatches the lightweight count pass.</summary>
        void DispatchCleanupCheck(int N)
        {
            if (_processSpeechBuffer == null || processSpeechShader == null || _countCompletedKernel < 0) return;
            if (_completionCounterBuffer == null) return;

            _completionCounterBuffer.SetData(new uint[] { 0 });  // CPU clear is safe before dispatch
            processSpeechShader.SetBuffer(_countCompletedKernel, Constants.processSpeechBufferID, _processSpeechBuffer);
            processSpeechShader.SetBuffer(_countCompletedKernel, Constants.completionCounterID, _completionCounterBuffer);
            processSpeechShader.SetInt("_SpeechEntryCount", N);
            int dispatchGroups = (N + 63) / 64;
            processSpeechShader.Dispatch(_countCompletedKernel, dispatchGroups, 1, 1);

            _cleanupReadbackInFlight = true;
            AsyncGPUReadback.Request(_completionCounterBuffer,
                req => OnCleanupCountReadback(req, N));
        }

        /// <summary>Decides whether to do a heavy compaction readback based on completed count.</summary>
        void OnCleanupCountReadback(AsyncGPUReadbackRequest req, int N)
        {
            if (req.hasError || World.isShuttingDown) { _cleanupReadbackInFlight = false; return; }

            uint completedCount = req.GetData<uint>(0)[0];
            // The count pass only looked at the first N entries, so reaching N means the whole
            // head is done and can be dropped as a block. Every early exit clears the flag;
            // otherwise flushes and rebuilds would stay blocked for good.
            if ((int)completedCount < N) { _cleanupReadbackInFlight = false; return; }   // below threshold — skip
            if (_processSpeechBuffer == null) { _cleanupReadbackInFlight = false; return; }   // already destroyed

            // Enough entries are done — request the full buffer for compaction.
            AsyncGPUReadback.Request(_processSpeechBuffer,
                req2 => OnSpeechBufferReadbackForCleanup(req2, N));
        }

        /// <summary>Compacts the CPU-side entry list: keeps only the un-done tail.</summary>
        void OnSpeechBufferReadbackForCleanup(AsyncGPUReadbackRequest req, int N)
        {
            _cleanupReadbackInFlight = false;
            if (req.hasError || World.isShuttingDown) return;

            NativeArray<SpeechEntryGPU> results = req.GetData<SpeechEntryGPU>(0);

            // Keep the tail [N .. end]; skip the completed head [0 .. N-1].
            _speechEntries.Clear();
            // The readback holds the GPU-advanced phonemeTime values, so the kept tail continues
            // from where it was instead of restarting. Entries are only ever appended, so the head
            // [0 .. N-1] is the oldest. The flush is blocked during cleanup, so the list length
            // still matches the buffer.
            for (int i = N; i < results.Length; i++)
                _speechEntries.Add(results[i]);

            RebuildProcessSpeechBuffer();
            // Entries queued while cleanup was in flight are appended now. The flush marks the
            // buffer dirty again, so LateUpdate rebuilds once more with them included.
            FlushPendingNewSpeechEntries();
        }

        // GPU layout: float + uint + uint = 12 bytes; must match the HLSL struct.
        struct SpeechEntryGPU
        {
            public float phonemeTime;
            public uint startAndLength;
            public uint instanceAndFramerate;
        }
    }
}
