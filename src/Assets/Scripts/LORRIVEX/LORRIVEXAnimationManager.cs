/*
 * Drives GPU vertex animation for instanced characters. It uploads per-template clip tables, play
 * graphs and blendshape offsets, binds them to materials and compute shaders, and keeps
 * per-instance animation buffers sized to the instance layout. SetTargetMaterials or
 * ResetInstanceState builds the template data first. Each Update then advances timelines at a
 * capped rate, applies root motion and sub-animations per template range, and hands animation
 * events read back from the GPU to listeners registered by name. Relayout callbacks reallocate and
 * copy the instance buffers, and play or motion-set requests become small index command buffers
 * run as one-off kernel dispatches.
 */
using System;
using static LORRIVEX.LORRIVEX;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Object = UnityEngine.Object;
using UnityEngine;
using UnityEngine.Rendering;

namespace LORRIVEX {
	public partial class LORRIVEXAnimationManager : MonoBehaviour {
		/// <summary>
		/// animSpeed and animationFps are multiplied together into the frame step for both
		/// timelines and root motion, so 24 fps at speed 1 advances 24 texture frames per second of
		/// game time.
		/// </summary>
		[Header("Animation")]
		[SerializeField] public float animSpeed = 1f;
		[SerializeField] public float animationFps = 24f;
		/// <summary>
		/// Sent to the timeline kernel on every dispatch as the transition speed.
		/// </summary>
		[SerializeField] private float animationTransitionSpeed = 4f;
		/// <summary>
		/// Caps how many timeline dispatches run per second. Zero or negative makes the step 0, so
		/// the timeline dispatches on every Update.
		/// </summary>
		[SerializeField] private float updateFrequency = 60;
		/// <summary>
		/// Shared pool of one-uint raw buffers. The append-counter copy target is rented from it
		/// and must be returned with Release, not released directly.
		/// </summary>
		private readonly ComputeBufferPool _triggeredAnimationEventsCountPool =
			ComputeBufferPool.GetShared(sizeof(uint), ComputeBufferType.Raw);

		/// <summary>
		/// The sub-animation shader is always dispatched and bound on kernel 0. The other two
		/// shaders resolve their kernels by name in InitializeKernels.
		/// </summary>
		[SerializeField] private ComputeShader subAnimationComputeShader;
		[SerializeField] private ComputeShader rootMotionComputeShader;
		[SerializeField] private ComputeShader updateAnimFramesShader;

		/// <summary>
		/// Indexed [templateIndex][meshIndex]. An entry is null when that mesh has no blendshape
		/// data to upload.
		/// </summary>
		private ComputeBuffer[][] blendshapeOffsetsBuffers = Array.Empty<ComputeBuffer[]>();
		/// <summary>
		/// One clip table per template index, null for templates without animations. Shared by the
		/// timeline, set-animation and motion-set kernels.
		/// </summary>
		private ComputeBuffer[] animationClipsBuffers = Array.Empty<ComputeBuffer>();
		/// <summary>
		/// Per-instance sub-animation record size in floats, 72 bytes. It must match the stride
		/// used both when allocating and when relaying out subAnimationInfos.
		/// </summary>
		private const int SubAnimationInfoFloatStride = 18;
		/// <summary>
		/// Built by BuildPlayGraphs in template order. The timeline dispatch reads
		/// _playGraphRuntimes[t].buffer for every template it runs.
		/// </summary>
		private PlayGraphRuntime[] _playGraphRuntimes = Array.Empty<PlayGraphRuntime>();
		/// <summary>
		/// Packed walk/run/idle indices for each motion set of each template, cached by
		/// BuildPlayGraphs for GetTemplatePackedMotionSetIndices.
		/// </summary>
		private uint[][] _templateMotionIndices = Array.Empty<uint[]>();
		/// <summary>
		/// Instance ranges whose animation infos are written with default motion indices at the end
		/// of BuildPlayGraphs, after which the list is cleared.
		/// </summary>
		private readonly List<LORRIVEXTemplateModifiedRange> _pendingMotionInitRanges = new List<LORRIVEXTemplateModifiedRange>();
		/// <summary>
		/// Kernel indices stay -1 until InitializeKernels finds them. Every dispatch path checks
		/// for &gt;= 0 first.
		/// </summary>
		private int applyCurrentAnimationKernel = -1;
		private int setAnimationKernel = -1;
		private int setMotionIndicesKernel = -1;

		private int rootMotionKernel = -1;

		/// <summary>
		/// Game time gathered since the last timeline dispatch. It is converted into frames and
		/// reset when the dispatch runs.
		/// </summary>
		private float animUpdateAccum = 0f;

		/// <summary>
		/// The per-instance buffers below share _instanceBufferCapacity as their element count and
		/// are recreated together by EnsureInstanceBuffersCapacity.
		/// </summary>
		private ComputeBuffer lorrivexFramesBuffer;
		private ComputeBuffer subAnimationInfos;
		private ComputeBuffer animationInfosBuffer;
		private ComputeBuffer triggeredAnimationEventsAppend;
		private ComputeBuffer triggeredAnimationEventsCountBuffer;
		private ComputeBuffer instanceMatricesBuffer;
		/// <summary>
		/// Reusable index command buffers. Each grows to the next power of two when a request holds
		/// more indices than it can fit, and is never shrunk.
		/// </summary>
		private ComputeBuffer _setAnimationCommandBuffer;
		private ComputeBuffer _setMotionIndicesCommandBuffer;
		private int instanceCount = 0;
		private int _instanceBufferCapacity = 0;
		private bool _kernelsInitialized = false;
		/// <summary>
		/// dispatchEpoch numbers each timeline dispatch that requests event readbacks.
		/// nextProcessEpoch is the next number DrainEventQueue may deliver, which keeps event
		/// delivery in dispatch order.
		/// </summary>
		private uint dispatchEpoch = 0;
		private uint nextProcessEpoch = 0;
		/// <summary>
		/// Finished batches keyed by epoch, where both the count and the data readback for that
		/// epoch have arrived.
		/// </summary>
		private readonly SortedDictionary<uint, TriggeredAnimationEventGPU[]> pendingEventBatches =
			new SortedDictionary<uint, TriggeredAnimationEventGPU[]>();
		/// <summary>
		/// The two readback halves of an epoch wait here until CompleteEventBatch finds both and
		/// moves them into pendingEventBatches.
		/// </summary>
		private readonly Dictionary<uint, int> pendingEventCounts = new Dictionary<uint, int>();
		private readonly Dictionary<uint, TriggeredAnimationEventGPU[]> pendingEventData =
			new Dictionary<uint, TriggeredAnimationEventGPU[]>();
		/// <summary>
		/// Listeners keyed by event name, stored as combined multicast delegates. The by-id map
		/// mirrors the same delegate under the 16-bit id that the GPU events carry.
		/// </summary>
		private readonly Dictionary<string, Action<TriggeredAnimationEventGPU>> animationEventListenersByName =
			new Dictionary<string, Action<TriggeredAnimationEventGPU>>(StringComparer.Ordinal);
		private readonly Dictionary<ushort, Action<TriggeredAnimationEventGPU>> animationEventListenersById =
			new Dictionary<ushort, Action<TriggeredAnimationEventGPU>>();

		/// <summary>
		/// Hashes the name by XOR-ing each UTF-16 char into a 32-bit state and multiplying by a
		/// fixed prime. The result is then folded into 16 bits, and the same name always yields the
		/// same id on both the CPU and the clip table side.
		/// </summary>
		public static ushort GetAnimationEventId(string animationEventName) {
			uint hash = 2166136261u;
			for (int i = 0; i < animationEventName.Length; i++) {
				hash ^= animationEventName[i];
				hash *= 16777619u;
			}
			// XOR of the high half into the low half so every input bit affects the ushort. For
			// example, hash 0x12345678 gives 0x5678 ^ 0x1234 = 0x444C.
			ushort eventId = unchecked((ushort)(hash ^ (hash >> 16)));
			// Zero is never returned; a zero result is moved to 1, so a valid id is always
			// nonzero.
			return eventId != 0 ? eventId : (ushort)1;
		}

		/// <summary>
		/// Empty names and null listeners are ignored. Adding the same delegate twice makes it fire
		/// twice per event.
		/// </summary>
		public void AddEventListener(
			string animationEventName,
			Action<TriggeredAnimationEventGPU> listener
		) {
			if (string.IsNullOrEmpty(animationEventName) || listener == null) {
				return;
			}
			// Delegate + builds a new combined delegate, so it has to be stored back under the
			// name.
			if (animationEventListenersByName.TryGetValue(animationEventName, out var listeners)) {
				animationEventListenersByName[animationEventName] = listeners + listener;
			}
			else {
				animationEventListenersByName[animationEventName] = listener;
			}
			// The id entry is replaced with the name's full combined delegate, not just the new
			// listener.
			ushort eventId = GetAnimationEventId(animationEventName);
			animationEventListenersById[eventId] = animationEventListenersByName[animationEventName];
		}

		/// <summary>
		/// Delegate subtraction removes the last matching occurrence. When nothing is left, the
		/// name and id entries are both dropped so DrainEventQueue skips the id.
		/// </summary>
		public void RemoveEventListener(
			string animationEventName,
			Action<TriggeredAnimationEventGPU> listener
		) {
			if (string.IsNullOrEmpty(animationEventName) || listener == null) {
				return;
			}
			if (!animationEventListenersByName.TryGetValue(animationEventName, out var listeners)) {
				return;
			}
			listeners -= listener;
			if (listeners == null) {
				animationEventListenersByName.Remove(animationEventName);
			}
			else {
				animationEventListenersByName[animationEventName] = listeners;
			}
			ushort eventId = GetAnimationEventId(animationEventName);
			if (listeners == null) {
				animationEventListenersById.Remove(eventId);
			}
			else {
				animationEventListenersById[eventId] = listeners;
			}
		}

		/// <summary>
		/// Subscribes to layout changes only if the relayout utility already exists when the
		/// component is enabled; OnDisable unsubscribes the same way.
		/// </summary>
		private void OnEnable() {
			if (World.bufferRelayoutUtil != null) {
				World.bufferRelayoutUtil.onRelayout += OnRelayout;
			}
		}

		private void OnDisable() {
			if (World.bufferRelayoutUtil != null) {
				World.bufferRelayoutUtil.onRelayout -= OnRelayout;
			}
		}

		/// <summary>
		/// Full template setup. It pushes per-material constants, then rebuilds the blendshape
		/// offsets, clip tables and play graphs, and finally binds the buffers. The timeline
		/// dispatch needs the clip and graph data, and the material binding reads the rebuilt
		/// blendshape buffers, so this order must hold.
		/// </summary>
		public void SetTargetMaterials() {
			InitializeKernels();

			IReadOnlyList<LORRIVEXTemplateEntry> templateEntries = World.lorrivex?.GetTemplateEntries();
			if (templateEntries == null) return;

			for (int t = 0; t < templateEntries.Count; t++) {
				Template template = templateEntries[t].template;
				if (template == null || template.texture == null || template.templateMeshes == null) continue;

				for (int m = 0; m < template.templateMeshes.Count; m++) {
					// Material m pairs with templateMeshes[m]. Meshes without a matching runtime
					// material are skipped.
					Material mat = m < templateEntries[t].runtimeMaterials.Count ? templateEntries[t].runtimeMaterials[m] : null;
					if (mat == null) continue;

					mat.SetTexture("_LORRIVEXTex", template.texture);
					// Texture width in texels is derived from the bone count, e.g. 20 bones give
					// 41. The same formula is sent to every compute shader.
					mat.SetFloat(Constants.lorrivexWidthID, template.boneCount * 2 + 1);
					mat.SetFloat(Constants.lorrivexHeightID, template.frameCount);
					// Negative blendshape vertex counts are clamped to 0, and a null mesh entry
					// gives 0.
					mat.SetInt(Constants.lorrivexBlendshapeVertexCountID, Mathf.Max(0, template.templateMeshes[m]?.blendshapeVertexCount ?? 0));
					mat.SetInt("_LookAtBoneIndex", template.lookAtBoneIndex);
					mat.SetInt(Constants.lookAtBoneChildBoneEndIndexID, template.lookAtBoneChildBoneEndIndex);
					mat.SetVector(Constants.lookAtBonePosBindID, template.lookAtBoneBindPos);
					// Start offsets of each blendshape set inside the per-mesh offsets buffer,
					// with -1 for absent sets.
					mat.SetVector(Constants.lorrivexBlendshapeSetIndexOffsetsID, ComputeBlendshapeSetIndexOffsets(template));
				}
			}

			// Must run before UploadAnimationClips and BuildPlayGraphs? No ordering between those
			// three, but all must finish before BindAnimationBuffersToMaterials reads
			// blendshapeOffsetsBuffers.
			RebuildBlendshapeOffsetBuffers(templateEntries);
			UploadAnimationClips();
			BuildPlayGraphs();
			BindAnimationBuffersToMaterials();
		}

		/// <summary>
		/// Runs once. The flag is set even when a shader is unassigned, so kernels left at -1 are
		/// not looked up again on later calls.
		/// </summary>
		private void InitializeKernels() {
			if (_kernelsInitialized) return;
			if (updateAnimFramesShader != null) {
				applyCurrentAnimationKernel = updateAnimFramesShader.FindKernel("AdvanceAnimationGraph");
				setAnimationKernel = updateAnimFramesShader.FindKernel("SetInstanceAnimation");
				setMotionIndicesKernel = updateAnimFramesShader.FindKernel("SetAnimationMotionSet");
			}
			if (rootMotionComputeShader != null) {
				rootMotionKernel = rootMotionComputeShader.FindKernel("ApplyRootMotion");
			}
			_kernelsInitialized = true;
		}

		/// <summary>
		/// Rebinds the current per-instance buffers and blendshape offsets on every template
		/// material. It runs after setup and after each reallocation, because materials keep
		/// references to the old buffer objects.
		/// </summary>
		private void BindAnimationBuffersToMaterials() {
			IReadOnlyList<LORRIVEXTemplateEntry> templateEntries = World.lorrivex?.GetTemplateEntries();
			if (templateEntries == null) return;

			for (int t = 0; t < templateEntries.Count; t++) {
				LORRIVEXTemplateEntry entry = templateEntries[t];
				Template template = entry.template;
				if (template == null || template.templateMeshes == null) continue;
				for (int m = 0; m < template.templateMeshes.Count; m++) {
					Material mat = m < entry.runtimeMaterials.Count ? entry.runtimeMaterials[m] : null;
					if (mat == null) continue;

					if (lorrivexFramesBuffer != null) {
						mat.SetBuffer(Constants.lorrivexFramesID, lorrivexFramesBuffer);
					}
					if (subAnimationInfos != null) {
						mat.SetBuffer(Constants.lorrivexSubAnimationInfosID, subAnimationInfos);
					}
					// Guards every index so a template or mesh without a built offsets buffer
					// leaves the material's existing binding untouched.
					ComputeBuffer blendshapeTemplateOffsets = t < blendshapeOffsetsBuffers.Length &&
					                                         blendshapeOffsetsBuffers[t] != null &&
					                                         m < blendshapeOffsetsBuffers[t].Length
						? blendshapeOffsetsBuffers[t][m]
						: null;
					int meshBlendshapeVertexCount = template.templateMeshes[m]?.blendshapeVertexCount ?? 0;
					mat.SetInt(Constants.lorrivexBlendshapeVertexCountID, meshBlendshapeVertexCount);
					mat.SetVector(Constants.lorrivexBlendshapeSetIndexOffsetsID, ComputeBlendshapeSetIndexOffsets(template));
					if (blendshapeTemplateOffsets != null) {
						mat.SetBuffer(Constants.lorrivexBlendshapeOffsetsID, blendshapeTemplateOffsets);
					}
				}
			}
		}

		/// <summary>
		/// Rebuilds one offsets buffer per mesh of each template. Each buffer holds frame-0 vertex
		/// deltas for every blendshape name in sets 0–3, concatenated set by set.
		/// </summary>
		private void RebuildBlendshapeOffsetBuffers(IReadOnlyList<LORRIVEXTemplateEntry> entries) {
			int count = entries != null ? entries.Count : 0;
			// Entries past the current template count are released and nulled, but the array
			// itself is not shrunk.
			for (int i = count; i < blendshapeOffsetsBuffers.Length; i++) {
				if (blendshapeOffsetsBuffers[i] != null) {
					foreach (ComputeBuffer b in blendshapeOffsetsBuffers[i]) b?.Release();
				}
				blendshapeOffsetsBuffers[i] = null;
			}
			// Growing with Array.Resize keeps the existing entries and fills the new slots with
			// null.
			if (blendshapeOffsetsBuffers.Length < count) {
				Array.Resize(ref blendshapeOffsetsBuffers, count);
			}

			for (int t = 0; t < count; t++) {
				// Old buffers of this template are always released before the rebuild, even when
				// the template now yields nothing.
				if (blendshapeOffsetsBuffers[t] != null) {
					foreach (var b in blendshapeOffsetsBuffers[t]) b?.Release();
				}

				Template template = entries[t].template;
				if (template == null || template.templateMeshes == null || template.templateMeshes.Count == 0) {
					blendshapeOffsetsBuffers[t] = Array.Empty<ComputeBuffer>();
					continue;
				}

				int meshCount = template.templateMeshes.Count;
				blendshapeOffsetsBuffers[t] = new ComputeBuffer[meshCount];
				for (int m = 0; m < meshCount; m++) {
					Mesh mesh = template.templateMeshes[m]?.mesh;
					if (mesh == null) {
						blendshapeOffsetsBuffers[t][m] = null;
						continue;
					}

					int vertexCount = template.templateMeshes[m].blendshapeVertexCount;
					if (vertexCount <= 0) {
						blendshapeOffsetsBuffers[t][m] = null;
						continue;
					}
					Template.BlendshapeSet[] blendshapeSets = template.blendshapeSets;
					List<string> uniqueNames = new List<string>();
					// Names are collected in set order with no deduplication. The count per set
					// therefore matches ComputeBlendshapeSetIndexOffsets, which sums the same
					// array lengths.
					for (int setIdx = 0; setIdx < 4; setIdx++) {
						if (blendshapeSets == null || setIdx >= blendshapeSets.Length) continue;
						var names = blendshapeSets[setIdx]?.blendshapeNames;
						if (names != null && names.Length > 0) {
							foreach (var n in names) {
								uniqueNames.Add(n);
							}
						}
					}
					int blendshapeCount = uniqueNames.Count;

					if (blendshapeCount == 0) {
						blendshapeOffsetsBuffers[t][m] = null;
						continue;
					}

					// Layout is blendshape-major: entry bi*vertexCount + v. With 2 names and 100
					// vertices the buffer holds 200 float3 values, and name 1, vertex 5 sits at
					// 105.
					blendshapeOffsetsBuffers[t][m] = new ComputeBuffer(blendshapeCount * vertexCount, sizeof(float) * 3);
					Vector3[] all = new Vector3[blendshapeCount * vertexCount];
					for (int bi = 0; bi < blendshapeCount; bi++) {
						int found = FindBlendshapeByName(mesh, uniqueNames[bi]);
						var deltas = found >= 0 ? GetBlendshapeDeltas(mesh, found) : null;
						for (int v = 0; v < vertexCount; v++) {
							// A name missing from the mesh, or vertices beyond the deltas array,
							// are written as zero offsets so the layout stays fixed.
							all[bi * vertexCount + v] = (deltas != null && v < deltas.Length) ? deltas[v] : Vector3.zero;
						}
					}
					blendshapeOffsetsBuffers[t][m].SetData(all);
				}
			}
		}



		/// <summary>
		/// Reacts to a change in the instance layout. On reallocation it swaps in larger buffers
		/// and copies the old contents to their new positions. It then always updates instanceCount
		/// and initializes any newly added ranges.
		/// </summary>
		private void OnRelayout(StructuralDelta delta) {
			if (delta == null) return;

			BufferRelayoutUtil relayout = World.bufferRelayoutUtil;
			if (delta.reallocated) {
				// The old buffers are kept in locals and the fields nulled before
				// EnsureInstanceBuffersCapacity runs. This makes its Release calls skip them and
				// forces a fresh allocation, since the framebuffer field is null, so the old data
				// survives long enough to be copied.
				var oldLorrivexFrames = lorrivexFramesBuffer;
				var oldAnimInfos = animationInfosBuffer;
				var oldSubAnimInfos = subAnimationInfos;

				lorrivexFramesBuffer = null;
				animationInfosBuffer = null;
				subAnimationInfos = null;
				// This also recreates the event append buffer and the counter buffer, which are
				// not copied.
				EnsureInstanceBuffersCapacity(delta.newCapacity);

				// The copy uses the per-instance element size of each buffer. The frames and info
				// sizes come from Marshal.SizeOf of the matching GPU struct.
				if (delta.oldInstanceCount > 0 && delta.indexOffsets != null && relayout != null) {
					relayout.RelayoutStructuredBuffer(oldLorrivexFrames, lorrivexFramesBuffer, delta.indexOffsets,
					                                  delta.oldInstanceCount, Marshal.SizeOf<LORRIVEXAnimationTransitionInfoGPU>());
					relayout.RelayoutStructuredBuffer(oldAnimInfos, animationInfosBuffer, delta.indexOffsets,
					                                  delta.oldInstanceCount, Marshal.SizeOf<LORRIVEXAnimationInfoGPU>());
					relayout.RelayoutStructuredBuffer(oldSubAnimInfos, subAnimationInfos, delta.indexOffsets,
					                                  delta.oldInstanceCount, sizeof(float) * SubAnimationInfoFloatStride);
					// Sub-animation infos get an extra remapping pass after the structured copy.
					relayout.RemapLookInfoPhysical(subAnimationInfos, delta.newInstanceCount, delta.oldInstanceCount, delta.indexOffsets);
				}

				// Old buffers go to the relayout utility's scheduled release rather than being
				// released here, after the copies were issued.
				relayout?.ScheduleBufferRelease(oldLorrivexFrames);
				relayout?.ScheduleBufferRelease(oldAnimInfos);
				relayout?.ScheduleBufferRelease(oldSubAnimInfos);

				// Materials still point at the replaced buffers until they are rebound.
				BindAnimationBuffersToMaterials();
			}

			// Updated on every relayout, including ones that did not reallocate.
			instanceCount = delta.newInstanceCount;
			InitializeNewAnimationRanges(delta.newRanges);
		}

		/// <summary>
		/// Returns true only when it allocated. A request of 0 is treated as 1. Reallocation
		/// discards all contents, so callers that need the data must detach and copy it, as
		/// OnRelayout does.
		/// </summary>
		private bool EnsureInstanceBuffersCapacity(int newCapacity) {
			newCapacity = Mathf.Max(1, newCapacity);
			// Skips the work when the capacity already fits and the buffers exist.
			if (newCapacity <= _instanceBufferCapacity && lorrivexFramesBuffer != null)
				return false;

			lorrivexFramesBuffer?.Release();
			subAnimationInfos?.Release();
			animationInfosBuffer?.Release();
			triggeredAnimationEventsAppend?.Release();
			// The counter buffer goes back to the shared pool, and a fresh one is rented below.
			_triggeredAnimationEventsCountPool.Release(triggeredAnimationEventsCountBuffer);

			lorrivexFramesBuffer = new ComputeBuffer(newCapacity, Marshal.SizeOf<LORRIVEXAnimationTransitionInfoGPU>());
			subAnimationInfos = new ComputeBuffer(newCapacity, sizeof(float) * SubAnimationInfoFloatStride);
			animationInfosBuffer = new ComputeBuffer(newCapacity, Marshal.SizeOf<LORRIVEXAnimationInfoGPU>());
			triggeredAnimationEventsAppend = new ComputeBuffer(newCapacity, Marshal.SizeOf<TriggeredAnimationEventGPU>(), ComputeBufferType.Append);
			triggeredAnimationEventsCountBuffer = _triggeredAnimationEventsCountPool.Rent(1);
			_instanceBufferCapacity = newCapacity;
			return true;
		}

		public void SetInstanceCount(int count) {
			instanceCount = count;
		}

		/// <summary>
		/// Rebuilds everything from scratch for count instances. All per-instance state is
		/// discarded; a count of 0 or less leaves the buffers released and stops.
		/// </summary>
		public void ResetInstanceState(int count) {
			instanceCount = Mathf.Max(0, count);
			ReleaseInstanceBuffers();

			if (instanceCount <= 0) return;

			SetTargetMaterials();
			// Capacity is rounded up to a power of two, e.g. 300 instances allocate 512 slots,
			// leaving room before a relayout must reallocate.
			EnsureInstanceBuffersCapacity(Mathf.NextPowerOfTwo(Mathf.Max(1, instanceCount)));

			// One range per template with instances, covering that template's contiguous block
			// from startIndex.
			List<LORRIVEXTemplateModifiedRange> ranges = new List<LORRIVEXTemplateModifiedRange>();
			IReadOnlyList<LORRIVEXTemplateEntry> templateEntries = World.lorrivex?.GetTemplateEntries();
			if (templateEntries != null) {
				for (int t = 0; t < templateEntries.Count; t++) {
					LORRIVEXTemplateEntry entry = templateEntries[t];
					if (entry.count <= 0) continue;
					ranges.Add(new LORRIVEXTemplateModifiedRange {
						templateIndex = t,
						rangeStart = entry.startIndex,
						rangeLength = entry.count
					});
				}
			}
			// Ranges are handed over before binding so the new instances get their initial
			// animation state.
			InitializeNewAnimationRanges(ranges);
			BindShaderData(World.lorrivex.GetInstanceMatricesBuffer(),
			               World.lorrivex.GetInstanceVelocityBuffer(),
			               World.lorrivex.GetLastTimeOnGroundBuffer());
			BindAnimationBuffersToMaterials();
		}

		/// <summary>
		/// Releases the per-instance buffers, nulls them and resets the capacity to 0. The next
		/// EnsureInstanceBuffersCapacity call will therefore always allocate.
		/// </summary>
		private void ReleaseInstanceBuffers() {
			lorrivexFramesBuffer?.Release();
			subAnimationInfos?.Release();
			animationInfosBuffer?.Release();
			triggeredAnimationEventsAppend?.Release();
			_triggeredAnimationEventsCountPool.Release(triggeredAnimationEventsCountBuffer);

			lorrivexFramesBuffer = null;
			subAnimationInfos = null;
			animationInfosBuffer = null;
			triggeredAnimationEventsAppend = null;
			triggeredAnimationEventsCountBuffer = null;
			_instanceBufferCapacity = 0;
		}

		public ComputeBuffer GetAnimationInfosBuffer() {
			return animationInfosBuffer;
		}

		public ComputeBuffer GetSubAnimationInfosBuffer() {
			return subAnimationInfos;
		}

		public ComputeBuffer GetFramesBuffer() {
			return lorrivexFramesBuffer;
		}

		/// <summary>
		/// Binds per-instance buffers to the three per-frame kernels. Each block is skipped when
		/// its shader, kernel or required buffers are missing, and the optional velocity and
		/// ground-time buffers are bound only when given.
		/// </summary>
		public void BindShaderData(
			ComputeBuffer instanceMatricesBuffer,
			ComputeBuffer velocitiesBuffer,
			ComputeBuffer lastTimeOnGroundBuffer
		) {
			InitializeKernels();

			this.instanceMatricesBuffer = instanceMatricesBuffer;

			// The sub-animation shader binds on kernel 0 without a kernel lookup.
			if (subAnimationComputeShader != null && lorrivexFramesBuffer != null && subAnimationInfos != null) {
				subAnimationComputeShader.SetBuffer(0, Constants.lorrivexFramesID, lorrivexFramesBuffer);
				subAnimationComputeShader.SetBuffer(0, Constants.lorrivexSubAnimationInfosID, subAnimationInfos);
				subAnimationComputeShader.SetBuffer(0, Constants.lorrivexInstanceMatricesID, instanceMatricesBuffer);
			}
			if (rootMotionComputeShader != null && rootMotionKernel >= 0 && lorrivexFramesBuffer != null) {
				rootMotionComputeShader.SetBuffer(rootMotionKernel, Constants.lorrivexFramesID, lorrivexFramesBuffer);
				rootMotionComputeShader.SetBuffer(rootMotionKernel, Constants.lorrivexInstanceMatricesID, instanceMatricesBuffer);
			}
			if (updateAnimFramesShader != null && applyCurrentAnimationKernel >= 0 && lorrivexFramesBuffer != null && animationInfosBuffer != null) {
				updateAnimFramesShader.SetBuffer(applyCurrentAnimationKernel, Constants.lorrivexFramesID, lorrivexFramesBuffer);
				updateAnimFramesShader.SetBuffer(applyCurrentAnimationKernel, Constants.lorrivexAnimationInfosID, animationInfosBuffer);
				updateAnimFramesShader.SetBuffer(applyCurrentAnimationKernel, Constants.lorrivexInstanceMatricesID, instanceMatricesBuffer);
				if (triggeredAnimationEventsAppend != null) {
					updateAnimFramesShader.SetBuffer(applyCurrentAnimationKernel, Constants.lorrivexTriggeredAnimationEventsID, triggeredAnimationEventsAppend);
				}
				if (subAnimationInfos != null) {
					updateAnimFramesShader.SetBuffer(applyCurrentAnimationKernel, Constants.lorrivexSubAnimationInfosID, subAnimationInfos);
				}
				if (velocitiesBuffer != null) {
					updateAnimFramesShader.SetBuffer(applyCurrentAnimationKernel, Constants.lorrivexInstanceVelocitiesID, velocitiesBuffer);
				}
				if (lastTimeOnGroundBuffer != null) {
					updateAnimFramesShader.SetBuffer(applyCurrentAnimationKernel, Constants.lorrivexLastTimeOnGroundID, lastTimeOnGroundBuffer);
				}
			}
		}

		private void Update() {
			//Wait to deserialize before update anim
			if (World.worldSerializer?.isLoadingInProgress ?? false) return;

			// Nothing runs until instances exist and the frame buffer has been allocated.
			if (instanceCount <= 0 || lorrivexFramesBuffer == null) return;
			UpdateAnimationTimelines();
			UpdateRootMotion();

			UpdateSubAnimations();
			DrainEventQueue();
		}

		/// <summary>
		/// Dispatches the sub-animation kernel once per template over that template's instance
		/// block. Items, templates without a texture and empty blocks are skipped.
		/// </summary>
		private void UpdateSubAnimations() {
			IReadOnlyList<LORRIVEXTemplateEntry> templateEntries = World.lorrivex?.GetTemplateEntries();
			if (subAnimationComputeShader && templateEntries != null) {
				subAnimationComputeShader.SetFloat(Constants.deltaTimeID, Time.deltaTime);
				for (int t = 0; t < templateEntries.Count; t++) {
					LORRIVEXTemplateEntry entry = templateEntries[t];
					Template template = entry.template;
					if (template == null || template.texture == null || template.isItem) {
						continue;
					}
					int start = entry.startIndex;
					int count = entry.count;
					if (count <= 0) continue;

					subAnimationComputeShader.SetTexture(0, "_LORRIVEXTex", template.texture);
					subAnimationComputeShader.SetFloat(Constants.lorrivexWidthID, template.boneCount * 2 + 1);
					subAnimationComputeShader.SetFloat(Constants.lorrivexHeightID, template.frameCount);
					subAnimationComputeShader.SetInt("_LookAtBoneIndex", template.lookAtBoneIndex);
					subAnimationComputeShader.SetVector(Constants.lookAtBonePosBindID, template.lookAtBoneBindPos);
					subAnimationComputeShader.SetFloat(Constants.lookTargetLerpSpeedID, template.lookTargetLerpSpeed);
					subAnimationComputeShader.SetFloat(Constants.lookTargetStateSpeedID, template.lookTargetStateChangeSpeed);
					subAnimationComputeShader.SetInt("_StartIndex", start);
					subAnimationComputeShader.SetInt("_InstanceCount", count);

					// Ceiling division into groups of 64, e.g. 100 instances give 2 groups or 128
					// threads.
					int threadGroups = (count + 63) / 64;
					subAnimationComputeShader.Dispatch(0, threadGroups, 1, 1);
				}
			}
		}

		/// <summary>
		/// Dispatches root motion per template every Update, using this frame's deltaTime. Unlike
		/// the timeline, it does not accumulate time.
		/// </summary>
		private void UpdateRootMotion() {
			IReadOnlyList<LORRIVEXTemplateEntry> templateEntries = World.lorrivex?.GetTemplateEntries();
			if (rootMotionComputeShader && rootMotionKernel >= 0 && templateEntries != null) {
				// Frames advanced this Update, e.g. 24 fps × speed 1 × 1/60 s = 0.4 frames.
				float step = animationFps * animSpeed * Time.deltaTime;

				for (int t = 0; t < templateEntries.Count; t++) {
					LORRIVEXTemplateEntry entry = templateEntries[t];
					Template template = entry.template;
					if (template == null || template.texture == null || template.isItem) {
						continue;
					}
					int start = entry.startIndex;
					int count = entry.count;
					if (count <= 0) continue;

					rootMotionComputeShader.SetTexture(rootMotionKernel, "_LORRIVEXTex", template.texture);
					rootMotionComputeShader.SetFloat(Constants.lorrivexWidthID, template.boneCount * 2 + 1);
					rootMotionComputeShader.SetFloat(Constants.lorrivexHeightID, template.frameCount);
					rootMotionComputeShader.SetInt("_StartIndex", start);
					rootMotionComputeShader.SetInt("_InstanceCount", count);
					rootMotionComputeShader.SetFloat(Constants.frameStepID, step);

					int threadGroups = (count + 63) / 64;
					rootMotionComputeShader.Dispatch(rootMotionKernel, threadGroups, 1, 1);
				}
			}
		}

		/// <summary>
		/// Advances animation timelines for all templates in one tick once enough time has built
		/// up. It then requests asynchronous readbacks of the events the kernel appended during
		/// that tick.
		/// </summary>
		private void UpdateAnimationTimelines() {
			animUpdateAccum += Time.deltaTime;
			// Minimum seconds between ticks; updateFrequency 60 gives about 0.0167 s.
			float step = updateFrequency > 0f ? 1f / updateFrequency : 0f;

			if (updateAnimFramesShader != null && applyCurrentAnimationKernel >= 0 && animUpdateAccum >= step) {
				// The whole accumulated time is converted to frames. For example, three 144 Hz
				// frames give about 0.0208 s, and 24 × 1 × 0.0208 = 0.5 frames.
				float frameStep = animationFps * animSpeed * animUpdateAccum;
				animUpdateAccum = 0f;
				// Resetting the append counter before the template loop makes the buffer hold only
				// this tick's events, from all templates together.
				triggeredAnimationEventsAppend?.SetCounterValue(0);
				IReadOnlyList<LORRIVEXTemplateEntry> templateEntries = World.lorrivex?.GetTemplateEntries();
				if (templateEntries != null) {
					for (int t = 0; t < templateEntries.Count; t++) {
						LORRIVEXTemplateEntry entry = templateEntries[t];
						Template template = entry.template;
						if (template == null || template.animations == null || template.animations.Length == 0 ||
						    template.isItem) continue;
						if (t >= animationClipsBuffers.Length || animationClipsBuffers[t] == null) continue;
						int start = entry.startIndex;
						int count = entry.count;
						if (count <= 0) continue;

						updateAnimFramesShader.SetTexture(applyCurrentAnimationKernel, "_LORRIVEXTex", template.texture);
						updateAnimFramesShader.SetFloat(Constants.lorrivexWidthID, template.boneCount * 2 + 1);
						updateAnimFramesShader.SetFloat(Constants.lorrivexHeightID, template.frameCount);
						updateAnimFramesShader.SetBuffer(applyCurrentAnimationKernel, Constants.lorrivexAnimationClipsID, animationClipsBuffers[t]);
						updateAnimFramesShader.SetInt("_AnimCount", template.animations.Length);
						updateAnimFramesShader.SetInt("_StartIndex", start);
						updateAnimFramesShader.SetInt("_InstanceCount", count);
						updateAnimFramesShader.SetFloat(Constants.timeStepID, frameStep);
						// A new random seed is sent for each template dispatch.
						updateAnimFramesShader.SetInt("_FrameSeed", UnityEngine.Random.Range(int.MinValue, int.MaxValue));
						updateAnimFramesShader.SetFloat(Constants.minWalkSpeedSqID, template.minWalkSpeed * template.minWalkSpeed);
						updateAnimFramesShader.SetFloat(Constants.minRunSpeedSqID, template.minRunSpeed * template.minRunSpeed);
						updateAnimFramesShader.SetFloat(Constants.lorrivexTransitionSpeedID, animationTransitionSpeed);
						updateAnimFramesShader.SetFloat(Constants.currentTimeID, Time.time);
						updateAnimFramesShader.SetFloat(Constants.maxAirNavTimeID, LORRIVEX.maxAirNavTime);
						updateAnimFramesShader.SetInt("_IdleAnimationCount", template.idleAnimationCount);
						updateAnimFramesShader.SetBuffer(applyCurrentAnimationKernel, Constants.lorrivexPlayGraphID, _playGraphRuntimes[t].buffer);

						int threadGroups = (count + 63) / 64;
						updateAnimFramesShader.Dispatch(applyCurrentAnimationKernel, threadGroups, 1, 1);
					}
				}

				// Only ticks that request readbacks take an epoch number, so epochs stay
				// consecutive for DrainEventQueue.
				if (triggeredAnimationEventsAppend != null && triggeredAnimationEventsCountBuffer != null) {
					// The epoch is captured per callback so the two readbacks can be matched even
					// if they complete out of order.
					uint epoch = dispatchEpoch++;
					// Copies the append counter into the pooled uint buffer at byte offset 0; that
					// value is read back as the event count.
					ComputeBuffer.CopyCount(triggeredAnimationEventsAppend, triggeredAnimationEventsCountBuffer, 0);
					AsyncGPUReadback.Request(triggeredAnimationEventsCountBuffer,
					                         req => OnTriggeredEventCountReadback(req, epoch));
					AsyncGPUReadback.Request(triggeredAnimationEventsAppend,
					                         req => OnTriggeredEventReadback(req, epoch));
				}
			}
		}

		/// <summary>
		/// Stores the number of events for the epoch. On error, shutdown or a released append
		/// buffer it stores 0, so the epoch still completes and the queue does not stall.
		/// </summary>
		private void OnTriggeredEventCountReadback(AsyncGPUReadbackRequest request, uint epoch) {
			if (request.hasError || triggeredAnimationEventsAppend == null || World.isShuttingDown) {
				pendingEventCounts[epoch] = 0;
				CompleteEventBatch(epoch);
				return;
			}
			// Reads the single uint that CopyCount wrote.
			int count = (int)request.GetData<uint>(0)[0];
			pendingEventCounts[epoch] = count;
			CompleteEventBatch(epoch);
		}

		/// <summary>
		/// Joins the two halves of an epoch. Whichever callback arrives second finds both and
		/// produces the batch, while the first one returns early.
		/// </summary>
		private void CompleteEventBatch(uint epoch) {
			if (!pendingEventCounts.TryGetValue(epoch, out int count) ||
			    !pendingEventData.TryGetValue(epoch, out TriggeredAnimationEventGPU[] data)) {
				return;
			}
			pendingEventCounts.Remove(epoch);
			pendingEventData.Remove(epoch);
			// The data readback covers the whole append buffer, so it is cut to the counter value.
			// For example, capacity 64 with count 5 keeps 5 events.
			int n = Mathf.Min(count, data.Length);
			if (n <= 0) {
				pendingEventBatches[epoch] = Array.Empty<TriggeredAnimationEventGPU>();
				return;
			}
			if (n < data.Length) {
				Array.Resize(ref data, n);
			}
			pendingEventBatches[epoch] = data;
		}

		/// <summary>
		/// Copies the readback into a managed array because the NativeArray from GetData is only
		/// valid during the callback.
		/// </summary>
		private void OnTriggeredEventReadback(AsyncGPUReadbackRequest request, uint epoch) {
			if (request.hasError || World.isShuttingDown) {
				pendingEventData[epoch] = Array.Empty<TriggeredAnimationEventGPU>();
				CompleteEventBatch(epoch);
				return;
			}

			var data = request.GetData<TriggeredAnimationEventGPU>();
			pendingEventData[epoch] = data.ToArray();
			CompleteEventBatch(epoch);
		}

		/// <summary>
		/// Delivers batches strictly in epoch order and stops at the first epoch whose readbacks
		/// have not finished. Later batches wait even if they are already complete.
		/// </summary>
		private void DrainEventQueue() {
			while (pendingEventBatches.TryGetValue(nextProcessEpoch, out var batch)) {
				pendingEventBatches.Remove(nextProcessEpoch);
				nextProcessEpoch++;
				// Empty batches still advance nextProcessEpoch.
				if (batch.Length == 0) {
					continue;
				}
				for (int i = 0; i < batch.Length; i++) {
					TriggeredAnimationEventGPU evt = batch[i];
					if (!animationEventListenersById.TryGetValue(evt.EventIndex, out Action<TriggeredAnimationEventGPU> listeners) ||
					    listeners == null) {
						continue;
					}
					// A throwing listener is logged, and the remaining events and batches are
					// still delivered.
					try {
						listeners(evt);
					} catch (Exception ex) {
						Debug.LogException(ex);
					}
				}
			}
		}

		/// <summary>
		/// Resolves handles to physical indices and buckets them by template. Handles that resolve
		/// to ushort.MaxValue, lie at or past instanceCount, or have no template are dropped.
		/// </summary>
		private Dictionary<int, List<ushort>> GroupPhysicalIndicesByTemplate(Handle[] handles) {
			Dictionary<int, List<ushort>> indicesByTemplate = new Dictionary<int, List<ushort>>();
			if (handles == null || handles.Length == 0 || World.lorrivex == null) {
				return indicesByTemplate;
			}
			for (int i = 0; i < handles.Length; i++) {
				ushort instanceIndex = World.lorrivex.ResolveHandle(handles[i]);
				if (instanceIndex == ushort.MaxValue || instanceIndex >= instanceCount) {
					continue;
				}
				int templateIndex = World.lorrivex.GetTemplateIndexFromPhysical(instanceIndex);
				if (templateIndex < 0) {
					continue;
				}
				if (!indicesByTemplate.TryGetValue(templateIndex, out List<ushort> indices)) {
					indices = new List<ushort>();
					indicesByTemplate[templateIndex] = indices;
				}
				indices.Add(instanceIndex);
			}
			return indicesByTemplate;
		}

		/// <summary>
		/// Plays a logical animation type on many instances. Each template maps the enum to its own
		/// clip index, and templates with no mapping for that type are skipped.
		/// </summary>
		public void PlayAnimations(Handle[] handles, AnimationEnum animationType, int? motionSetFilterMatch = null, bool filterOnlyWhenIdling = false) {
			if (handles == null || handles.Length == 0 || World.lorrivex == null) {
				return;
			}
			Dictionary<int, List<ushort>> indicesByTemplate = GroupPhysicalIndicesByTemplate(handles);
			foreach (KeyValuePair<int, List<ushort>> kvp in indicesByTemplate) {
				int templateIndex = kvp.Key;
				int animationIndex = GetAnimationIndex(animationType, templateIndex);
				if (animationIndex < 0) {
					continue;
				}
				ExecuteSetInstancesAnimations(kvp.Value.ToArray(),
				                              animationIndex,
				                              templateIndex,
				                              motionSetFilterMatch,
				                              filterOnlyWhenIdling);
			}
		}

		/// <summary>
		/// The caller supplies the template and clip index directly. Handles are resolved but not
		/// grouped or filtered, and all of them are sent in one dispatch.
		/// </summary>
		public void PlayAnimationsSharedTemplate(Handle[] handles, int templateIndex, int animationIndex, int? motionSetFilterMatch = null, bool filterOnlyWhenIdling = false) {
			if (handles == null || handles.Length == 0 || World.lorrivex == null) {
				return;
			}
			ushort[] indices = new ushort[handles.Length];
			for (int i = 0; i < handles.Length; i++) {
				indices[i] = World.lorrivex.ResolveHandle(handles[i]);
			}
			ExecuteSetInstancesAnimations(indices,
			                              animationIndex,
			                              templateIndex,
			                              motionSetFilterMatch,
			                              filterOnlyWhenIdling);
		}

		/// <summary>
		/// Writes one animation change for a list of physical indices through the
		/// SetInstanceAnimation kernel. Nothing is dispatched for items, templates without
		/// animations, or before the kernel and frame buffer exist.
		/// </summary>
		private void ExecuteSetInstancesAnimations(ushort[] physicalIndices, int animationIndex, int templateIndex, int? motionSetFilterMatch = null, bool filterOnlyWhenIdling = false) {
			if (physicalIndices == null || physicalIndices.Length == 0) return;

			Template template = World.lorrivex?.GetTemplate(templateIndex);
			if (template == null || template.animations == null || template.animations.Length == 0 || template.isItem) {
				return;
			}

			// Out-of-range indices are clamped, e.g. 10 with 4 clips becomes 3.
			animationIndex = Mathf.Clamp(animationIndex, 0, template.animations.Length - 1);
			float animationStart = template.animations[animationIndex].start;
			// -1 when no motion-set filter was given; otherwise the packed walk/run/idle indices
			// of that motion set.
			int motionSetFilter = BuildMotionSetFilter(templateIndex, motionSetFilterMatch);
			int filterOnlyWhenIdlingInt = filterOnlyWhenIdling ? 1 : 0;

			var indices = new uint[physicalIndices.Length];
			for (int i = 0; i < physicalIndices.Length; i++) {
				indices[i] = physicalIndices[i];
			}

			if (updateAnimFramesShader != null && setAnimationKernel >= 0 && lorrivexFramesBuffer != null) {
				int count = indices.Length;
				// The command buffer may be larger than the request, so the real count is passed
				// separately as _SetAnimationCommandCount.
				if (_setAnimationCommandBuffer == null || _setAnimationCommandBuffer.count < count) {
					_setAnimationCommandBuffer?.Release();
					_setAnimationCommandBuffer = new ComputeBuffer(Mathf.NextPowerOfTwo(Mathf.Max(1, count)), sizeof(uint));
				}
				_setAnimationCommandBuffer.SetData(indices);

				updateAnimFramesShader.SetBuffer(setAnimationKernel, Constants.lorrivexFramesID, lorrivexFramesBuffer);
				updateAnimFramesShader.SetBuffer(setAnimationKernel, Constants.lorrivexAnimationInfosID, animationInfosBuffer);
				updateAnimFramesShader.SetBuffer(setAnimationKernel, Constants.lorrivexSetAnimationCommandsID, _setAnimationCommandBuffer);
				if (templateIndex < animationClipsBuffers.Length && animationClipsBuffers[templateIndex] != null) {
					updateAnimFramesShader.SetBuffer(setAnimationKernel, Constants.lorrivexAnimationClipsID, animationClipsBuffers[templateIndex]);
				}
				if (instanceMatricesBuffer != null) {
					updateAnimFramesShader.SetBuffer(setAnimationKernel, Constants.lorrivexInstanceMatricesID, instanceMatricesBuffer);
				}
				updateAnimFramesShader.SetInt("_SetAnimationAnimIndex", animationIndex);
				updateAnimFramesShader.SetFloat("_SetAnimationStartFrame", animationStart);
				updateAnimFramesShader.SetInt("_SetAnimationMotionSetFilterMatch", motionSetFilter);
				updateAnimFramesShader.SetInt("_SetAnimationFilterOnlyWhenIdling", filterOnlyWhenIdlingInt);
				updateAnimFramesShader.SetInt("_SetAnimationCommandCount", count);
				updateAnimFramesShader.SetInt("_AnimCount", template.animations.Length);
				updateAnimFramesShader.SetInt("_IdleAnimationCount", template.idleAnimationCount);
				// Here _InstanceCount is the total instance count, not the template block size
				// used by the per-frame dispatches.
				updateAnimFramesShader.SetInt("_InstanceCount", instanceCount);

				int threadGroups = (count + 63) / 64;
				updateAnimFramesShader.Dispatch(setAnimationKernel, threadGroups, 1, 1);
			}
		}

		/// <summary>
		/// Assigns a motion set to the given instances through the SetAnimationMotionSet kernel.
		/// Invalid handles are logged and skipped, and the valid indices are compacted to the front
		/// of the array.
		/// </summary>
		public void SetInstanceMotionSets(Handle[] handles, int motionSetIndex, int templateIndex, bool alsoAssignIdleAsAnimation) {
			if (handles == null || handles.Length == 0 || animationInfosBuffer == null || World.lorrivex == null) return;

			Template template = World.lorrivex.GetTemplate(templateIndex);
			if (template.isItem) {
				return;
			}

			// Packed walk/run/idle clip indices, one byte each, with the motion set index clamped
			// to the template's range.
			uint packedMotionSetIndices = GetTemplatePackedMotionSetIndices(templateIndex, motionSetIndex);
			uint[] tempIndices = new uint[handles.Length];
			int validCount = 0;
			for (int i = 0; i < handles.Length; i++) {
				ushort physicalIndex = World.lorrivex.ResolveHandle(handles[i]);
				if (physicalIndex >= instanceCount) {
					Debug.LogError($"Invalid handle at index {i} with physical index {physicalIndex}");
					continue;
				}
				tempIndices[validCount++] = physicalIndex;
			}
			if (validCount <= 0) {
				return;
			}

			if (updateAnimFramesShader != null && setMotionIndicesKernel >= 0) {
				if (_setMotionIndicesCommandBuffer == null || _setMotionIndicesCommandBuffer.count < validCount) {
					_setMotionIndicesCommandBuffer?.Release();
					_setMotionIndicesCommandBuffer = new ComputeBuffer(Mathf.NextPowerOfTwo(Mathf.Max(1, validCount)), sizeof(uint));
				}
				// Uploads only the validCount compacted indices, starting at element 0.
				_setMotionIndicesCommandBuffer.SetData(tempIndices, 0, 0, validCount);

				updateAnimFramesShader.SetBuffer(setMotionIndicesKernel, Constants.lorrivexAnimationInfosID, animationInfosBuffer);
				updateAnimFramesShader.SetBuffer(setMotionIndicesKernel, Constants.lorrivexSetMotionIndicesPhysicalIndicesID, _setMotionIndicesCommandBuffer);
				if (lorrivexFramesBuffer != null) {
					updateAnimFramesShader.SetBuffer(setMotionIndicesKernel, Constants.lorrivexFramesID, lorrivexFramesBuffer);
				}
				if (templateIndex < animationClipsBuffers.Length && animationClipsBuffers[templateIndex] != null) {
					updateAnimFramesShader.SetBuffer(setMotionIndicesKernel, Constants.lorrivexAnimationClipsID, animationClipsBuffers[templateIndex]);
				}
				if (instanceMatricesBuffer != null) {
					updateAnimFramesShader.SetBuffer(setMotionIndicesKernel, Constants.lorrivexInstanceMatricesID, instanceMatricesBuffer);
				}

				updateAnimFramesShader.SetInt("_SetMotionIndicesCommandCount", validCount);
				// The packed value is reinterpreted as int for SetInt, and its bits reach the
				// shader unchanged.
				updateAnimFramesShader.SetInt("_CommandAnimationMotionSet", (int)packedMotionSetIndices);
				updateAnimFramesShader.SetInt("_SetMotionIndicesAssignIdleAsAnimation", alsoAssignIdleAsAnimation ? 1 : 0);
				updateAnimFramesShader.SetInt("_AnimCount", template != null && template.animations != null ? template.animations.Length : 0);
				updateAnimFramesShader.SetInt("_InstanceCount", instanceCount);

				int threadGroups = (validCount + 63) / 64;
				updateAnimFramesShader.Dispatch(setMotionIndicesKernel, threadGroups, 1, 1);
			} else {
				Debug.LogError($"SetMotionSets failed: missing shader or kernel. Shader: {updateAnimFramesShader}, Kernel: {setMotionIndicesKernel}");
			}
		}

		/// <summary>
		/// Releases every GPU buffer this component owns and returns the counter buffer to the
		/// shared pool.
		/// </summary>
		public void OnDestroy() {
			lorrivexFramesBuffer?.Release();
			_setAnimationCommandBuffer?.Release();
			_setMotionIndicesCommandBuffer?.Release();
			subAnimationInfos?.Release();
			animationInfosBuffer?.Release();
			triggeredAnimationEventsAppend?.Release();
			_triggeredAnimationEventsCountPool.Release(triggeredAnimationEventsCountBuffer);
			_instanceBufferCapacity = 0;
			if (blendshapeOffsetsBuffers != null) {
				foreach (var bufferSet in blendshapeOffsetsBuffers) {
					if (bufferSet == null) continue;
					foreach (var b in bufferSet) b?.Release();
				}
			}
			if (animationClipsBuffers != null) {
				foreach (var b in animationClipsBuffers) b?.Release();
			}
			if (_playGraphRuntimes != null) {
				foreach (var rt in _playGraphRuntimes) {
					rt?.buffer?.Release();
				}
			}
		}

		/// <summary>
		/// Returns the template's clip index for an animation type, or -1 when the template, its
		/// graph or the enum value is out of range or unmapped.
		/// </summary>
		public int GetAnimationIndex(AnimationEnum animationType, int templateIndex = 0) {
			if (_playGraphRuntimes == null || templateIndex < 0 || templateIndex >= _playGraphRuntimes.Length) {
				return -1;
			}
			PlayGraphRuntime runtime = _playGraphRuntimes[templateIndex];
			if (runtime == null || runtime.animationEnumToIndicesMap == null) {
				return -1;
			}
			int enumValue = (int)animationType;
			if (enumValue < 0 || enumValue >= runtime.animationEnumToIndicesMap.Length) {
				return -1;
			}
			return runtime.animationEnumToIndicesMap[enumValue];
		}

		/// <summary>
		/// GPU clip record of six uints (24 bytes). The field order must match the shader struct,
		/// since the stride comes from Marshal.SizeOf.
		/// </summary>
		private struct AnimationClipInfoGPU {
			public uint frameStartEnd;
			public uint event0;
			public uint event1;
			public uint event2;
			public uint event3;
			/// <summary>
			/// Bit 0 allows a look target and bit 1 allows movement. Bit 1 is also set for any clip
			/// named as a walk, run or idle clip in a motion set.
			/// </summary>
			public uint clipAnimationFlags;
		}

		/// <summary>
		/// Per-instance animation state, 12 bytes, laid out as in animationInfosBuffer.
		/// </summary>
		private struct LORRIVEXAnimationInfoGPU {
			public uint currentAnimIndex;
			public float animationSpeedDelta;
			public uint animationMotionSet;
		}

		/// <summary>
		/// Per-instance frame and blend state stored in lorrivexFramesBuffer, 12 bytes per
		/// instance.
		/// </summary>
		private struct LORRIVEXAnimationTransitionInfoGPU {
			public float currentFrame;
			public float transitionFrame;
			public float interpolation;
		}

		/// <summary>
		/// Up to four outgoing edges as clip indices plus how many are valid, 20 bytes, stored per
		/// clip in the play graph buffer.
		/// </summary>
		private struct PlayNodeRuntime {
			public uint nextNode0;
			public uint nextNode1;
			public uint nextNode2;
			public uint nextNode3;
			public uint nextNodeCount;
		}

		/// <summary>
		/// CPU copy of a template's graph, together with its enum-to-clip map and the GPU buffer
		/// built from the graph.
		/// </summary>
		private class PlayGraphRuntime {
			public PlayNodeRuntime[] nodes;
			public int[] animationEnumToIndicesMap;
			public ComputeBuffer buffer;
		}

		/// <summary>
		/// Builds one clip table buffer per template with frame range, four packed events and flags
		/// for each clip. Stale buffers are released first, including those for template slots past
		/// the current count.
		/// </summary>
		private void UploadAnimationClips() {
			IReadOnlyList<LORRIVEXTemplateEntry> templateEntries = World.lorrivex?.GetTemplateEntries();
			if (templateEntries == null) return;
			int count = templateEntries.Count;

			for (int i = count; i < animationClipsBuffers.Length; i++) {
				animationClipsBuffers[i]?.Release();
			}
			if (animationClipsBuffers.Length < count) {
				Array.Resize(ref animationClipsBuffers, count);
			}

			for (int t = 0; t < count; t++) {
				Template template = templateEntries[t].template;
				animationClipsBuffers[t]?.Release();
				animationClipsBuffers[t] = null;

				if (template == null || template.animations == null || template.animations.Length == 0) {
					continue;
				}

				int animCount = template.animations.Length;
				AnimationClipInfoGPU[] clipData = new AnimationClipInfoGPU[animCount];
				for (int a = 0; a < animCount; a++) {
					// Needed for bit 1 of the flags, so motion-set clips count as movement clips
					// even without allowMovement.
					bool isMotionAnimation = IsMotionAnimationName(template, template.animations[a].name);
					ushort start = (ushort)template.animations[a].start;
					ushort end = (ushort)template.animations[a].end;
					// Start in the low 16 bits and end in the high 16 bits, both truncated to
					// ushort, e.g. start 10 and end 40 give 10 | 40 << 16 = 2621450.
					clipData[a].frameStartEnd = (uint)start | ((uint)end << 16);
					var events = template.animations[a].animationEvents;
					clipData[a].event0 = PackAnimEvent(events, 0);
					clipData[a].event1 = PackAnimEvent(events, 1);
					clipData[a].event2 = PackAnimEvent(events, 2);
					clipData[a].event3 = PackAnimEvent(events, 3);
					// Flags are built from the two allow bits described on clipAnimationFlags.
					clipData[a].clipAnimationFlags =
						(template.animations[a].allowLookTarget ? 1u : 0u)
						| ((template.animations[a].allowMovement || isMotionAnimation) ? 2u : 0u);
				}

				animationClipsBuffers[t] = new ComputeBuffer(animCount, Marshal.SizeOf<AnimationClipInfoGPU>());
				animationClipsBuffers[t].SetData(clipData);
			}
		}

		/// <summary>
		/// Packs one event slot as trigger frame in the low 16 bits and event id in the high 16
		/// bits, e.g. frame 12 and id 0x1234 give 0x1234000C. Empty, negative-frame or unnamed
		/// slots become 0xFFFF, which cannot collide with a real event because ids are never zero.
		/// </summary>
		private uint PackAnimEvent(Template.AnimationEvent[] animEvents, int slot) {
			if (animEvents == null || slot >= animEvents.Length) {
				return 0xFFFFu;
			}

			Template.AnimationEvent animEvent = animEvents[slot];
			if (animEvent == null || animEvent.localTriggerFrame < 0) {
				return 0xFFFFu;
			}

			if (string.IsNullOrEmpty(animEvent.name)) {
				return 0xFFFFu;
			}

			ushort eventId = GetAnimationEventId(animEvent.name);
			return ((uint)(ushort)animEvent.localTriggerFrame) | ((uint)eventId << 16);
		}

		/// <summary>
		/// True when the clip name equals the walk, run or idle name of any motion set; null sets
		/// are skipped.
		/// </summary>
		private static bool IsMotionAnimationName(Template tmpl, string animationName) {
			if (tmpl == null || string.IsNullOrEmpty(animationName)) return false;
			if (tmpl.motionSets == null) return false;
			for (int i = 0; i < tmpl.motionSets.Length; i++) {
				Template.MotionSet set = tmpl.motionSets[i];
				if (set == null) continue;
				if (animationName == set.walkAnimationName ||
				    animationName == set.runAnimationName ||
				    animationName == set.idleAnimationName) {
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Linear search by name that returns the first match. 255 means not found or invalid
		/// input, and callers mask or test for it.
		/// </summary>
		private static uint ResolveAnimationIndexByName(Template tmpl, string animationName) {
			if (tmpl == null || tmpl.animations == null || string.IsNullOrEmpty(animationName)) {
				return 255u;
			}

			for (int i = 0; i < tmpl.animations.Length; i++) {
				if (tmpl.animations[i] != null && tmpl.animations[i].name == animationName) {
					return (uint)i;
				}
			}

			return 255u;
		}

		/// <summary>
		/// Maps each animation type to a clip index via the template's per-type clip names. Every
		/// entry defaults to -1, and types beyond animationsByType stay -1.
		/// </summary>
		private static int[] BuildAnimationEnumToIndicesMap(Template tmpl) {
			int[] enumMap = new int[Template.AnimationCount];
			for (int i = 0; i < enumMap.Length; i++) {
				enumMap[i] = -1;
			}
			if (tmpl == null || tmpl.animationsByType == null || tmpl.animationsByType.Length == 0 ||
			    tmpl.animations == null || tmpl.animations.Length == 0) {
				return enumMap;
			}
			// Copies only as many entries as both arrays hold, so extra names or extra enum slots
			// are ignored.
			int copyCount = Mathf.Min(enumMap.Length, tmpl.animationsByType.Length);
			for (int i = 0; i < copyCount; i++) {
				uint resolved = ResolveAnimationIndexByName(tmpl, tmpl.animationsByType[i]);
				// The 255 sentinel from the name lookup becomes -1, which GetAnimationIndex
				// returns as "no clip".
				enumMap[i] = resolved == 255u ? -1 : (int)resolved;
			}
			return enumMap;
		}

		/// <summary>
		/// Packs the walk, run and idle clip indices of one motion set into bytes 0, 1 and 2. A
		/// missing template, missing sets or a null set gives uint.MaxValue.
		/// </summary>
		private static uint ResolvePackedMotionIndices(Template tmpl, int motionSetIndex) {
			if (tmpl == null) {
				return uint.MaxValue;
			}
			if (tmpl.motionSets == null || tmpl.motionSets.Length == 0) {
				return uint.MaxValue;
			}

			// Out-of-range motion set indices are clamped rather than rejected.
			int safeMotionSet = Mathf.Clamp(motionSetIndex, 0, tmpl.motionSets.Length - 1);
			Template.MotionSet set = tmpl.motionSets[safeMotionSet];
			if (set == null) {
				return uint.MaxValue;
			}

			uint walk = ResolveAnimationIndexByName(tmpl, set.walkAnimationName);
			uint run = ResolveAnimationIndexByName(tmpl, set.runAnimationName);
			uint idle = ResolveAnimationIndexByName(tmpl, set.idleAnimationName);
			// e.g. walk 2, run 5, idle 0 give 2 | 5 << 8 | 0 << 16 = 1282; an unresolved name
			// contributes 255 in its byte.
			return (walk & 255u) |
			       ((run & 255u) << 8) |
			       ((idle & 255u) << 16);
		}

		/// <summary>
		/// One packed value per motion set. Templates without motion sets get a single
		/// uint.MaxValue entry so the cached array is never empty.
		/// </summary>
		private static uint[] BuildTemplateMotionIndices(Template tmpl) {
			if (tmpl == null || tmpl.motionSets == null || tmpl.motionSets.Length == 0) {
				return new[] { uint.MaxValue };
			}

			var motionIndices = new uint[tmpl.motionSets.Length];
			for (int setIndex = 0; setIndex < tmpl.motionSets.Length; setIndex++) {
				motionIndices[setIndex] = ResolvePackedMotionIndices(tmpl, setIndex);
			}
			return motionIndices;
		}

		/// <summary>
		/// Prefers the cache from BuildPlayGraphs and clamps the set index to it. It falls back to
		/// resolving from the template when the cache has no entry for that template.
		/// </summary>
		public uint GetTemplatePackedMotionSetIndices(int templateIndex, int motionSetIndex) {
			if (_templateMotionIndices != null &&
			    templateIndex >= 0 &&
			    templateIndex < _templateMotionIndices.Length) {
				uint[] cachedIndices = _templateMotionIndices[templateIndex];
				if (cachedIndices != null && cachedIndices.Length > 0) {
					int safeMotionSet = Mathf.Clamp(motionSetIndex, 0, cachedIndices.Length - 1);
					return cachedIndices[safeMotionSet];
				}
			}

			Template tmpl = World.lorrivex?.GetTemplate(templateIndex);
			return ResolvePackedMotionIndices(tmpl, motionSetIndex);
		}

		/// <summary>
		/// -1 means no filter. Otherwise the packed motion indices are passed through as int.
		/// </summary>
		public int BuildMotionSetFilter(int templateIndex, int? motionSetIndex) {
			if (!motionSetIndex.HasValue) {
				return -1;
			}
			return (int)GetTemplatePackedMotionSetIndices(templateIndex, motionSetIndex.Value);
		}

		/// <summary>
		/// The default for new instances is motion set 0.
		/// </summary>
		private uint GetTemplateDefaultPackedMotionIndices(int templateIndex) {
			return GetTemplatePackedMotionSetIndices(templateIndex, 0);
		}

		/// <summary>
		/// Returns frame-0 position deltas for one blendshape, sized to the full mesh vertex count.
		/// Normals and tangents are not requested. An index past the blendshape count returns null.
		/// </summary>
		private static Vector3[] GetBlendshapeDeltas(Mesh mesh, int blendshapeIndex) {
			if (mesh.blendShapeCount <= blendshapeIndex) return null;
			Vector3[] deltaVertices = new Vector3[mesh.vertexCount];
			mesh.GetBlendShapeFrameVertices(blendshapeIndex, 0, deltaVertices, null, null);
			return deltaVertices;
		}

		/// <summary>
		/// First blendshape with an exactly matching name, or -1.
		/// </summary>
		private static int FindBlendshapeByName(Mesh mesh, string name) {
			for (int i = 0; i < mesh.blendShapeCount; i++) {
				if (mesh.GetBlendShapeName(i) == name) {
					return i;
				}
			}
			return -1;
		}

		/// <summary>
		/// Gives the start of each of the first four blendshape sets inside the concatenated
		/// offsets buffer, with -1 for absent or empty sets. For example, sets of 3, 0, 2 names and
		/// a null set give (0, -1, 3, -1).
		/// </summary>
		private static Vector4 ComputeBlendshapeSetIndexOffsets(Template tmpl) {
			Template.BlendshapeSet[] blendshapeSets = tmpl != null ? tmpl.blendshapeSets : null;
			float[] offsets = new float[] { -1f, -1f, -1f, -1f };
			if (blendshapeSets == null) {
				return new Vector4(-1f, -1f, -1f, -1f);
			}

			int runningOffset = 0;
			for (int i = 0; i < 4 && i < blendshapeSets.Length; i++) {
				if (blendshapeSets[i] == null || blendshapeSets[i].blendshapeNames == null || blendshapeSets[i].blendshapeNames.Length == 0) {
					continue;
				}
				offsets[i] = runningOffset;
				runningOffset += blendshapeSets[i].blendshapeNames.Length;
			}

			return new Vector4(offsets[0], offsets[1], offsets[2], offsets[3]);
		}

		/// <summary>
		/// Converts each template's authored play graph into a per-clip array of up to four
		/// next-clip edges and uploads it. It also rebuilds the enum map and motion-set cache, then
		/// writes default animation infos for any pending instance ranges.
		/// </summary>
		private void BuildPlayGraphs() {
			IReadOnlyList<LORRIVEXTemplateEntry> templateEntries = World.lorrivex?.GetTemplateEntries();
			if (templateEntries == null) return;
			int count = templateEntries.Count;

			// Graph buffers for template slots beyond the current count are released, while the
			// array keeps its length.
			for (int i = count; i < _playGraphRuntimes.Length; i++) {
				_playGraphRuntimes[i]?.buffer?.Release();
			}
			if (_playGraphRuntimes.Length < count) {
				Array.Resize(ref _playGraphRuntimes, count);
			}
			if (_templateMotionIndices.Length < count) {
				Array.Resize(ref _templateMotionIndices, count);
			}

			for (int t = 0; t < count; t++) {
				Template template = templateEntries[t].template;
				_playGraphRuntimes[t]?.buffer?.Release();
				_playGraphRuntimes[t] = null;

				if (template == null || template.animations == null || template.animations.Length == 0 ||
				    template.isItem) {
					// Items and templates without clips get no graph. Their motion cache is a
					// single uint.MaxValue, and their slot stays null.
					_templateMotionIndices[t] = new[] { uint.MaxValue };
					continue;
				}

				int animCount = template.animations.Length;
				// Indexed by clip index, not by graph node. Clips without a node keep a zeroed
				// entry with nextNodeCount 0.
				PlayNodeRuntime[] graphData = new PlayNodeRuntime[animCount];

				if (template.playGraph != null) {
					for (int i = 0; i < template.playGraph.Length; i++) {
						Template.PlayNode node = template.playGraph[i];
						// Only the first four edges are used; the rest are logged here and dropped
						// below.
						if (node.nextNodes != null && node.nextNodes.Length > 4) {
							Debug.LogError($"[LORRIVEX] PlayNode at animation index {node.animationIndex} has {node.nextNodes.Length} nextNodes; maximum is 4. Excess edges will be ignored.");
						}
						int animIndex = node.animationIndex;
						if (animIndex < 0 || animIndex >= animCount) continue;

						PlayNodeRuntime runtime = new PlayNodeRuntime();
						int nextCount = node.nextNodes != null ? Mathf.Min(node.nextNodes.Length, 4) : 0;
						int validCount = 0;
						for (int n = 0; n < nextCount; n++) {
							// Edges reference graph node positions and are translated to that
							// node's clip index. For example, edge 1 pointing at a node for clip 7
							// stores 7.
							int nextLocal = node.nextNodes[n];
							if (nextLocal < 0 || nextLocal >= template.playGraph.Length) {
								Debug.LogError($"[LORRIVEX] PlayNode at animation index {node.animationIndex} references invalid nextNode {nextLocal}; edge will be ignored.");
								continue;
							}
							int nextAnimIndex = template.playGraph[nextLocal].animationIndex;
							if (nextAnimIndex < 0 || nextAnimIndex >= animCount) {
								Debug.LogError($"[LORRIVEX] PlayNode at animation index {node.animationIndex} references nextNode {nextLocal}, which resolves to invalid animation index {nextAnimIndex}; edge will be ignored.");
								continue;
							}
							// Only valid edges take slots, so skipped edges leave no gaps. With
							// edges [0, 9, 1] and five nodes, edge 9 is dropped and nextNodeCount
							// is 2.
							switch (validCount) {
								case 0: runtime.nextNode0 = (uint)nextAnimIndex; break;
								case 1: runtime.nextNode1 = (uint)nextAnimIndex; break;
								case 2: runtime.nextNode2 = (uint)nextAnimIndex; break;
								case 3: runtime.nextNode3 = (uint)nextAnimIndex; break;
							}
							validCount++;
						}
						runtime.nextNodeCount = (uint)validCount;
						// When two nodes share a clip index, the later node's edges replace the
						// earlier ones.
						graphData[animIndex] = runtime;
					}
				}

				PlayGraphRuntime runtimePlayGraph = new PlayGraphRuntime();
				runtimePlayGraph.nodes = graphData;
				runtimePlayGraph.animationEnumToIndicesMap = BuildAnimationEnumToIndicesMap(template);
				// One node per clip, so the buffer has exactly animCount elements.
				runtimePlayGraph.buffer = new ComputeBuffer(animCount, Marshal.SizeOf<PlayNodeRuntime>());
				runtimePlayGraph.buffer.SetData(graphData);
				_playGraphRuntimes[t] = runtimePlayGraph;
				// Cached here so the pending range initialization below reads fresh motion
				// indices.
				_templateMotionIndices[t] = BuildTemplateMotionIndices(template);
			}

			// Pending ranges wait until the animation info buffer exists. They are initialized
			// after the motion cache is rebuilt, so each instance gets its template's motion set
			// 0.
			if (_pendingMotionInitRanges.Count > 0 && animationInfosBuffer != null) {
				for (int i = 0; i < _pendingMotionInitRanges.Count; i++) {
					LORRIVEXTemplateModifiedRange range = _pendingMotionInitRanges[i];
					int start = range.rangeStart;
					int rangeLen = range.rangeLength;
					if (rangeLen <= 0) continue;
					// Ranges that do not fit inside the allocated capacity are skipped, but they
					// are still removed by the Clear below.
					if (start < 0 || start + rangeLen > _instanceBufferCapacity) continue;
					// Every instance in the range starts on clip 0 with zero speed delta.
					uint defaultMotionIndices = GetTemplateDefaultPackedMotionIndices(range.templateIndex);
					LORRIVEXAnimationInfoGPU[] initInfo = new LORRIVEXAnimationInfoGPU[rangeLen];
					for (int j = 0; j < rangeLen; j++) {
						initInfo[j].currentAnimIndex = 0;
						initInfo[j].animationSpeedDelta = 0f;
						initInfo[j].animationMotionSet = defaultMotionIndices;
					}
					animationInfosBuffer.SetData(initInfo, 0, start, rangeLen);
				}
				_pendingMotionInitRanges.Clear();
			}
		}

	}
}
