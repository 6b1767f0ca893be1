/*
 * Tracks a set of agent handles and, on a timer in LateUpdate, runs a GPU kernel that checks which
 * agents see others, reads the results back asynchronously and raises them through onSightChange.
 * Tracked handles are packed as stable index in the high 16 bits and physical index in the low 16
 * bits into an agent index buffer. That buffer is rebuilt in full when handles are deleted or the
 * instance layout changes, and extended when handles are only added. Sight events go into one of
 * two append buffers: each dispatch fills the write slot, swaps slots and reads the filled one
 * back, and no further behavior dispatch runs until that readback ends. Each readback carries a
 * batch epoch, and batches are delivered strictly in epoch order even when readbacks finish out of
 * order.
 */
using System;
using System.Collections.Generic;
using Faction = LORRIVEX.Faction;
using UnityEngine;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using UnityEngine.Rendering;

namespace LORRIVEX {
	/// <summary>
	/// Runs GPU sight checks for tracked agents and raises batches of sight changes in order.
	/// Usage:
	///  - call Add(Handle[]) for agents that should be tracked
	///  - subscribe to onSightChange
	/// </summary>
	public class LORRIVEXSightBehavior : MonoBehaviour {
		/// <summary>
		/// GPU-written sight event of three uints, matching NewOtherSightEventStride; readback
		/// reinterprets raw bytes as this struct, so the field order must match the shader's append
		/// layout.
		/// </summary>
		public struct SightChange {
			public uint handlesPacked;
			public uint sourceInfo;
			public uint epoch;

			/// <summary>
			/// The low 16 bits of handlesPacked hold the source's stable index; e.g. 0x00070003
			/// gives source stable index 3 and target slot 7.
			/// </summary>
			public Handle sourceHandle => new Handle { stableIndex = (ushort)(handlesPacked & 0xFFFFu) };

			public Handle targetHandle {
				get {
					ushort targetSlot = (ushort)((handlesPacked >> 16) & 0xFFFFu);
					// A target slot of 0xFFFF marks no target and maps to Handle.Null.
					return targetSlot == 0xFFFFu ? Handle.Null : new Handle { stableIndex = targetSlot };
				}
			}
			/// <summary>
			/// The flow field index is the low byte of sourceInfo; the other fields are 3- or 4-bit
			/// values at shifts defined by LORRIVEXInstanceInfo, and sourceFaction and
			/// sourceFactionRaw read the same three bits.
			/// </summary>
			public byte sourceFlowFieldIndex => (byte)(sourceInfo & 0xFFu);
			public Faction sourceFaction => (Faction)(byte)((sourceInfo >> LORRIVEXInstanceInfo.FactionShift) & 0x7u);
			public byte sourceFactionRaw => (byte)((sourceInfo >> LORRIVEXInstanceInfo.FactionShift) & 0x7u);
			public byte sourceHunger => (byte)((sourceInfo >> LORRIVEXInstanceInfo.HungerShift) & 0xF);
			public byte sourceHealth => (byte)((sourceInfo >> LORRIVEXInstanceInfo.HealthShift) & 0xF);
			public byte sourceIconIndex => (byte)((sourceInfo >> LORRIVEXInstanceInfo.ScreenIconShift) & 7);
		}

		/// <summary>
		/// Holds the deduplicated, chronologically sorted changes from one readback, tagged with
		/// the batch epoch that fixes its delivery order; a null changes array is stored as empty.
		/// </summary>
		public sealed class SightChangeBatch {
			public readonly uint epoch;
			public readonly SightChange[] changes;

			public SightChangeBatch(uint epoch, SightChange[] changes) {
				this.epoch = epoch;
				this.changes = changes ?? Array.Empty<SightChange>();
			}
		}

		/// <summary>
		/// Raised only for non-empty batches, in increasing batch epoch order; an exception thrown
		/// by a subscriber is logged and does not stop later batches.
		/// </summary>
		public event System.Action<SightChangeBatch> onSightChange;

		[SerializeField] private ComputeShader behaviorShader;
		[SerializeField] private ComputeShader debugSightShader;
		[SerializeField] private SightCone sightCone;

		/// <summary>
		/// The HashSet rejects duplicates, so each new handle is queued once in _pendingNewHandles
		/// for LateUpdate to append to the GPU index buffer; null or empty input does nothing.
		/// </summary>
		public void Add(Handle[] handles) {
			if (handles == null || handles.Length == 0)
				return;
			foreach (var h in handles) {
				if (_handles.Add(h)) {
					_pendingNewHandles.Add(h);
				}
			}
		}

		/// <summary>
		/// Alerts instances of a single template within the given radius toward a target.
		/// </summary>
		public void AlertInstancesToTarget(float alertRadius, LORRIVEXTemplateEntry templateEntry, int onlyIfMotionSetIndex, Handle targetHandle) {
			// Every failed precondition returns silently; nothing is dispatched unless the
			// template has instances, the managers and kernel exist and the target resolves to a
			// live physical index.
			if (templateEntry == null || templateEntry.template == null || templateEntry.count <= 0)
				return;
			if (World.lorrivex == null || World.lorrivexAnimationManager == null)
				return;
			if (behaviorShader == null || _alertInstancesKernel < 0)
				return;
			if (!World.lorrivex.IsHandleValid(targetHandle))
				return;

			ushort targetPhysicalIndex = World.lorrivex.ResolveHandle(targetHandle);
			// ushort.MaxValue is treated as an unresolved handle, and indices at or past
			// instanceCount are rejected too.
			if (targetPhysicalIndex == ushort.MaxValue || targetPhysicalIndex >= World.lorrivex.instanceCount)
				return;

			var instanceMatrices = World.lorrivex.GetInstanceMatricesBuffer();
			var instanceInfo = World.lorrivex.GetInstanceInfoBuffer();
			var animationInfos = World.lorrivexAnimationManager.GetAnimationInfosBuffer();
			var subAnimationInfos = World.lorrivexAnimationManager.GetSubAnimationInfosBuffer();
			if (instanceMatrices == null || instanceInfo == null || animationInfos == null || subAnimationInfos == null)
				return;

			int templateIndex = World.lorrivex.GetTemplateIndex(templateEntry.template);
			if (templateIndex < 0)
				return;

			int selectedMotionSetFilter = World.lorrivexAnimationManager.BuildMotionSetFilter(templateIndex, onlyIfMotionSetIndex);
			// Capacity is one append per tracked agent or per template instance, whichever is
			// larger, plus the extra look-event slack, because these events share the write slot
			// with the next behavior dispatch.
			int maxAlertAppends = Mathf.Max(_handles.Count, templateEntry.count) + Mathf.Max(0, maxExtraLookEvents);
			EnsureNewOtherSeenBuffers(maxAlertAppends);
			// Alert events land in the current write slot and are not read back here; the next
			// DispatchBehavior reads that slot back with them included.
			var newOtherSeenAppend = GetCurrentWriteNewOtherSeenAppendBuffer();
			if (newOtherSeenAppend == null)
				return;

			// Uses the same event epoch counter as behavior dispatches, so QueueSightBatch can
			// order alert events against sight events.
			uint sightEventEpoch = NextSightEventEpoch();

			behaviorShader.SetBuffer(_alertInstancesKernel, Constants.lorrivexInstanceMatricesID, instanceMatrices);
			behaviorShader.SetBuffer(_alertInstancesKernel, Constants.lorrivexInstanceInfoID, instanceInfo);
			behaviorShader.SetBuffer(_alertInstancesKernel, Constants.lorrivexAnimationInfosID, animationInfos);
			behaviorShader.SetBuffer(_alertInstancesKernel, Constants.lorrivexSubAnimationInfosID, subAnimationInfos);
			behaviorShader.SetBuffer(_alertInstancesKernel, Constants.newOtherSeenAppendID, newOtherSeenAppend);

			behaviorShader.SetInt(Constants.totalInstanceCountID, World.lorrivex.instanceCount);
			behaviorShader.SetInt(Constants.alertStartIndexID, templateEntry.startIndex);
			behaviorShader.SetInt(Constants.alertInstanceCountID, templateEntry.count);
			// Negative radii clamp to zero before squaring, so a radius of 3 sends 9 and a radius
			// of -2 sends 0.
			behaviorShader.SetFloat(Constants.alertRadiusSqID, Mathf.Max(0.0f, alertRadius) * Mathf.Max(0.0f, alertRadius));
			behaviorShader.SetInt(Constants.alertTargetPhysicalIndexID, (int)targetPhysicalIndex);
			behaviorShader.SetInt(Constants.alertTargetStableIndexID, (int)targetHandle.stableIndex);
			behaviorShader.SetInt(Constants.getMotionSetFilterID, selectedMotionSetFilter);
			behaviorShader.SetInt(Constants.alertTemplateFactionID, (int)(byte)templateEntry.template.faction);
			behaviorShader.SetInt(Constants.alertIdleAnimationCountID, templateEntry.template.idleAnimationCount);
			behaviorShader.SetInt(Constants.sightEventEpochID, unchecked((int)sightEventEpoch));

			// One thread per template instance in groups of 64; e.g. 130 instances give (130 + 63)
			// / 64 = 3 groups.
			int alertGroups = (templateEntry.count + 63) / 64;
			behaviorShader.Dispatch(_alertInstancesKernel, alertGroups, 1, 1);
		}

		/// <summary>
		/// Requests a target change for explicitly supplied agents. lockTarget true or false sets the
		/// lock state; null leaves it unchanged.
		/// </summary>
		public bool SetLookTarget(Handle[] handles, Handle? newTargetHandle, bool? lockTarget) {
			// Null or empty input returns false without dispatching.
			if (handles == null || handles.Length == 0)
				return false;

			return DispatchSetLookTarget(handles, newTargetHandle, lockTarget);
		}

		/// <summary>
		/// Requests a target change for the agents held by an ownership token.
		/// </summary>
		internal bool SetLookTarget(CommandOwnershipToken owner, Handle? newTargetHandle, bool? lockTarget) {
			// A missing token or one holding no agents dispatches nothing.
			if (owner == null || owner.AgentCount == 0)
				return false;

			return DispatchSetLookTarget(owner.StableIndices, newTargetHandle, lockTarget);
		}

		/// <summary>
		/// Returns the current event epoch and advances the counter, skipping 0 on wrap so zero is
		/// never issued; after 0xFFFFFFFF the next epoch is 1.
		/// </summary>
		private uint NextSightEventEpoch() {
			uint epoch = _nextSightEventEpoch++;
			if (_nextSightEventEpoch == 0)
				_nextSightEventEpoch = 1;
			return epoch;
		}

		/// <summary>
		/// Batch epochs have their own counter with the same wrap rule; DrainSightEventQueue
		/// expects them consecutive from 1, so every dispatch must eventually queue a batch for its
		/// epoch.
		/// </summary>
		private uint NextSightBatchEpoch() {
			uint epoch = _nextSightBatchEpoch++;
			if (_nextSightBatchEpoch == 0)
				_nextSightBatchEpoch = 1;
			return epoch;
		}
		
		/// <summary>
		/// Kernel indices stay -1 when a shader is not assigned, which makes LateUpdate,
		/// AlertInstancesToTarget and DispatchSetLookTarget return early.
		/// </summary>
		void Awake() {
			if (behaviorShader != null) {
				_updateKernel = behaviorShader.FindKernel("CheckSeesOther");
				_setLookTargetKernel = behaviorShader.FindKernel("SetLookTarget");
				_alertInstancesKernel = behaviorShader.FindKernel("AlertInstancesToTarget");
			}
			if (debugSightShader != null)
				_debugKernel = debugSightShader.FindKernel("CheckSeesOtherDebugSight");
			// Fetched here and lazily in DispatchSetLookTarget and
			// RetireSourcePhysicalIndicesBuffer, so either path works if the other has not run.
			if (_sourcePhysicalIndicesPool == null)
				_sourcePhysicalIndicesPool = ComputeBufferPool.GetShared(sizeof(uint), ComputeBufferType.Structured);
		}

		void OnEnable() {
			if (World.lorrivex == null)
				return;
			// Deletions and layout changes both make uploaded physical indices stale, so they are
			// watched only while the component is enabled.
			World.lorrivex.onHandleDeleted += OnHandleDeleted;
			World.lorrivex.onLORRIVEXInstanceLayoutChanged += OnInstanceHandlesChanged;
		}

		void OnDisable() {
			if (World.lorrivex == null)
				return;
			World.lorrivex.onHandleDeleted -= OnHandleDeleted;
			World.lorrivex.onLORRIVEXInstanceLayoutChanged -= OnInstanceHandlesChanged;
		}

		void OnDestroy() {
			// Count buffers are returned to the pool they were rented from, not released.
			_agentIndicesBuffer?.Release();

			for (int i = 0; i < _newOtherSeenAppendBuffers.Length; i++) {
				_newOtherSeenAppendBuffers[i]?.Release();
				_newOtherSeenCountPool.Release(_newOtherSeenCountBuffers[i]);
			}

			_debugBuffer?.Release();
			// Batches still waiting for an earlier epoch are dropped undelivered.
			_pendingSightBatches.Clear();
		}

		private void OnHandleDeleted(Handle handle, DeletionReason reason)
		{
			// Some other part of the system has deleted an instance - remove it from our handles
			if (_handles.Remove(handle)) {
				// The append path cannot remove entries from the packed index array, so a removal
				// forces RebuildBuffers on the next LateUpdate.
				_pendingNewHandles.Remove(handle);
				FlagDirtyFull();
			}
		}

		private void FlagDirtyFull() {
			_dirtyFull = true;
		}

		private void OnInstanceHandlesChanged() {
			// With nothing tracked there are no indices to remap.
			if (_handles.Count == 0)
				return;

			FlagDirtyFull();
		}

		void LateUpdate() {
			if (World.lorrivex == null || World.lorrivexAnimationManager == null || _handles.Count == 0)
				return;
			if (behaviorShader == null || _updateKernel < 0)
				return;

			// Buffer upkeep runs before the timer check, so the index buffer is current even on
			// frames that do not dispatch; a full rebuild already covers pending additions.
			if (_dirtyFull) {
				RebuildBuffers();
			}
			else if (_pendingNewHandles.Count > 0) {
				AppendToBuffers();
			}

			_timer += Time.deltaTime;
			// At the default 40 updates per second the interval is 0.025 s; a frequency of zero or
			// less gives interval 0, so a dispatch is tried every frame.
			float interval = updateFrequency > 0f ? 1f / updateFrequency : 0f;
			if (_timer < interval)
				return;
			// Subtracting instead of zeroing keeps the average rate when frames overshoot the
			// interval.
			_timer -= interval;

			// While the previous sight readback is in flight this tick is consumed without
			// dispatching, so at most one sight readback is outstanding.
			if (_newOtherReadbackPending)
				return;

			DispatchBehavior();
			// Debug sight runs only right after a behavior dispatch and never overlaps its own
			// readback.
			if (debugSight && !_debugReadbackPending)
				DispatchDebugSight();
		}

		// ---------------------------------------------------------------
		// DEBUG GIZMOS
		// ---------------------------------------------------------------

		private struct DebugSightCellData {
			/// <summary>
			/// Thirteen 4-byte fields, 52 bytes, matching the stride of _debugBuffer; the layout
			/// must match what the debug kernel writes.
			/// </summary>
			public int startCellX, startCellY, startCellZ;
			public int testCell1X, testCell1Y, testCell1Z;
			public int testCell2X, testCell2Y, testCell2Z;
			public int testCell3X, testCell3Y, testCell3Z;
			public uint currentLookTargetPackedCell;
		}

		[SerializeField] private bool debugSight = false;
		[SerializeField] private bool debugToggleCurrentTargets = false;

		private ComputeBuffer _debugBuffer;
		private DebugSightCellData[] _cachedDebugCells;
		private bool _debugReadbackPending;
		private int _lastDebugAgentCount;

		/// <summary>
		/// Number of sight cone sample points uploaded per dispatch.
		/// </summary>
		private const int sightSampleCount = 3;
		
		void OnDrawGizmos() {
			if (!debugSight) return;

			sightCone?.DrawGizmos(transform.position);

			// Nothing is drawn until a debug readback has filled _cachedDebugCells.
			if (_cachedDebugCells == null || World.lorrivex == null || World.isShuttingDown) return;

			Vector3 cellSize = Vector3.one;

			// Draw start cell and test cells per instance
			foreach (var cell in _cachedDebugCells) {
				// Cells are unit cubes at integer coordinates; adding 0.5 places the drawing at
				// the cell centre.
				Vector3 startCell = new Vector3(cell.startCellX + 0.5f, cell.startCellY + 0.5f, cell.startCellZ + 0.5f);

				// Draw look target as a line
				if (debugToggleCurrentTargets) {
					// uint.MaxValue in currentLookTargetPackedCell means no current look target.
					if (cell.currentLookTargetPackedCell != uint.MaxValue) {
						Vector3Int unpackedCell = Cell.Unpack(cell.currentLookTargetPackedCell);
						// Red marks a target farther from the start cell centre than the sight
						// cone radius, blue one within it.
						Gizmos.color = Vector3.Distance(startCell, unpackedCell) > sightCone.Radius ? Color.red : Color.blue;
						Gizmos.DrawWireCube(startCell, cellSize);
						Vector3 lookPos = new(unpackedCell.x + 0.5f, unpackedCell.y + 0.5f, unpackedCell.z + 0.5f);
						Gizmos.DrawLine(startCell, lookPos);
					}
				}
				else {
					// Otherwise the three sampled test cells are drawn as black rays from the
					// start cell.
					Vector3 testCell1 = new Vector3(cell.testCell1X + 0.5f, cell.testCell1Y + 0.5f, cell.testCell1Z + 0.5f);
					Vector3 testCell2 = new Vector3(cell.testCell2X + 0.5f, cell.testCell2Y + 0.5f, cell.testCell2Z + 0.5f);
					Vector3 testCell3 = new Vector3(cell.testCell3X + 0.5f, cell.testCell3Y + 0.5f, cell.testCell3Z + 0.5f);
					
					Gizmos.color = Color.black;
					Gizmos.DrawWireCube(startCell, cellSize);
					Gizmos.DrawLine(startCell, testCell1);
					Gizmos.DrawLine(startCell, testCell2);
					Gizmos.DrawLine(startCell, testCell3);
				}
			}
		}
		
		private void RebuildBuffers() {
			// A full rebuild re-reads every tracked handle, so queued additions are already
			// included and can be cleared.
			_dirtyFull = false;
			_pendingNewHandles.Clear();

			int newCount = _handles.Count;


			_agentIndicesBuffer?.Release();
			// Reached only from LateUpdate with at least one tracked handle, so newCount is
			// positive.
			_agentIndicesBuffer = new ComputeBuffer(newCount, sizeof(uint));

			UploadPhysicalIndices();
			EnsureNewOtherSeenBuffers(newCount + Mathf.Max(0, maxExtraLookEvents));
		}

		/// <summary>
		/// New-other append/count buffers are intentionally double-buffered. The simulation
		/// always appends to the current write buffer; sight batches read the buffer that was
		/// just filled and retire to reset it asynchronously after CPU events are queued.
		/// </summary>
		private void EnsureNewOtherSeenBuffers(int newCount) {
			// Buffers only grow: a slot is recreated when missing or smaller than newCount, and
			// its append counter starts at zero.
			for (int i = 0; i < _newOtherSeenAppendBuffers.Length; i++) {
				bool appendBufferTooSmall = _newOtherSeenAppendBuffers[i] == null || _newOtherSeenAppendBuffers[i].count < newCount;
				if (appendBufferTooSmall) {
					// The readback path resets/releases the retiring read buffer after its
					// callback. Leave that in-flight buffer alone and rebuild the other slot now.
					if (_newOtherReadbackPending && _newOtherReadbackBufferIndex == i)
						continue;

					_newOtherSeenAppendBuffers[i]?.Release();
					_newOtherSeenAppendBuffers[i] = new ComputeBuffer(newCount, NewOtherSightEventStride, ComputeBufferType.Append);
					_newOtherSeenAppendBuffers[i].SetCounterValue(0);
				}

				if (_newOtherSeenCountBuffers[i] == null) {
					_newOtherSeenCountBuffers[i] = _newOtherSeenCountPool.Rent(1);
				}
			}

			// If the write slot still has no buffer, writing switches to the other slot.
			if (_newOtherSeenAppendBuffers[_newOtherSeenWriteBufferIndex] == null) {
				_newOtherSeenWriteBufferIndex = 1 - _newOtherSeenWriteBufferIndex;
			}
		}
	
		private ComputeBuffer GetCurrentWriteNewOtherSeenAppendBuffer() {
			return _newOtherSeenAppendBuffers[_newOtherSeenWriteBufferIndex];
		}

		private ComputeBuffer GetCurrentWriteNewOtherSeenCountBuffer() {
			return _newOtherSeenCountBuffers[_newOtherSeenWriteBufferIndex];
		}
	
		private void AppendToBuffers() {
			// Relies on _physicalIndexScratch holding exactly the entries uploaded so far; Resize
			// keeps them and pending handles are written after them.
			int oldCount = _physicalIndexScratch.Length;
			int newCount = _handles.Count;

			System.Array.Resize(ref _physicalIndexScratch, newCount);

			int writeIdx = oldCount;
			foreach (var handle in _pendingNewHandles) {
				ushort physIdx = World.lorrivex.ResolveHandle(handle);
				uint stable = handle.stableIndex & 0xFFFFu;
				// Stable index high, physical index low; e.g. stable 5 and physical 12 give (5 <<
				// 16) | 12 = 327692.
				_physicalIndexScratch[writeIdx++] = (stable << 16) | physIdx;
			}
			
			_pendingNewHandles.Clear();
			
			// Recreate the agent index buffer
			_agentIndicesBuffer?.Release();
			// A ComputeBuffer has a fixed size, so the whole array is uploaded into a new buffer
			// of the new count.
			_agentIndicesBuffer = new ComputeBuffer(newCount, sizeof(uint));
			_agentIndicesBuffer.SetData(_physicalIndexScratch);

			EnsureNewOtherSeenBuffers(newCount + Mathf.Max(0, maxExtraLookEvents));
		}

		private void UploadPhysicalIndices() {
			// Entries are rewritten in HashSet enumeration order, so an agent's position in the
			// buffer can change across rebuilds.
			int count = _handles.Count;
			if (_physicalIndexScratch.Length != count) {
				_physicalIndexScratch = new uint[count];
			}
			int idx = 0;
			foreach (var handle in _handles) {
				ushort physIdx = World.lorrivex.ResolveHandle(handle);
				uint stable = handle.stableIndex & 0xFFFFu;
				_physicalIndexScratch[idx++] = (stable << 16) | physIdx;
			}

			_agentIndicesBuffer.SetData(_physicalIndexScratch);
		}

		/// <summary>
		/// Binds shared buffers needed by both behavior and debug sight kernels.
		/// </summary>
		private bool BindSharedParams(ComputeShader cs, int kernel) {
			var instanceMatrices = World.lorrivex.GetInstanceMatricesBuffer();
			var instanceInfo = World.lorrivex.GetInstanceInfoBuffer();
			var cellBuffer = World.lorrivex.GetGridCellCountsBuffer();
			var gridParticleIndicesBuffer = World.lorrivex.GetGridParticleIndicesBuffer();
			var subAnimationInfos = World.lorrivexAnimationManager?.GetSubAnimationInfosBuffer();

			// Any missing shared buffer makes the caller skip its dispatch for this tick.
			if (instanceMatrices == null || instanceInfo == null || cellBuffer == null || gridParticleIndicesBuffer == null || subAnimationInfos == null)
				return false;

			cs.SetBuffer(kernel, Constants.lorrivexInstanceMatricesID, instanceMatrices);
			cs.SetBuffer(kernel, Constants.lorrivexInstanceInfoID, instanceInfo);
			cs.SetBuffer(kernel, Constants.gridCellCountsID, cellBuffer);
			cs.SetBuffer(kernel, Constants.gridParticleIndicesID, gridParticleIndicesBuffer);
			cs.SetBuffer(kernel, Constants.agentPhysicalIndicesID, _agentIndicesBuffer);
			cs.SetBuffer(kernel, Constants.lorrivexSubAnimationInfosID, subAnimationInfos);

			cs.SetInt("_AgentCount", _handles.Count);
			cs.SetInt("_TotalInstanceCount", World.lorrivex.instanceCount);
			// Quantize short faction-level time slicing to frame-scale stride buckets so grid
			// density changes do not remap which faction pair advances on any given frame.
			cs.SetInt(Constants.sharedFactionSwitchStrideFrameID, (int)(Time.time / (sharedFactionDeltaStrideLength + 0.01f)));

			cs.SetInt("_CellMinY", Cell.minY);
			cs.SetInt("_CellMaxY", Cell.maxY);

			// Without a sight cone the squared radius is 0 and the cosine is -1, the cosine of
			// half a full 360-degree field.
			cs.SetFloat(Constants.sightConeSqRadiusID, sightCone != null ? sightCone.Radius * sightCone.Radius : 0.0f);
			cs.SetFloat(Constants.sightConeCosHalfFovID, sightCone != null ? sightCone.CosHalfFov : -1.0f);

			if (sightCone != null && sightCone.samplePoints != null && sightCone.samplePoints.Length > 0) {
				int sampleCount = sightCone.samplePoints.Length;
				// Takes three consecutive sample points from _sampleIndex, wrapping; with 10
				// points and _sampleIndex 9 the indices are 9, 0 and 1.
				for (int i = 0; i < sightSampleCount; i++) {
					Vector3 p = sightCone.samplePoints[(_sampleIndex + i) % sampleCount];
					_samplePointUpload[i] = new Vector4(p.x, p.y, p.z, 0.0f);
				}
				cs.SetVectorArray("_PrecomputedSamplePoints", _samplePointUpload);
			}

			World.heightfield?.BindToComputeShader(cs, kernel);

			return true;
		}
		
		private void DispatchBehavior() {
			var instanceMatrices = World.lorrivex.GetInstanceMatricesBuffer();
			var cellBuffer = World.lorrivex.GetGridCellCountsBuffer();
			if (instanceMatrices == null || cellBuffer == null)
				return;

			// Capacity: one event per tracked agent plus maxExtraLookEvents.
			EnsureNewOtherSeenBuffers(_handles.Count + Mathf.Max(0, maxExtraLookEvents));
			var currentNewOtherSeenAppend = GetCurrentWriteNewOtherSeenAppendBuffer();
			var currentNewOtherSeenCount = GetCurrentWriteNewOtherSeenCountBuffer();
			if (currentNewOtherSeenAppend == null || currentNewOtherSeenCount == null)
				return;

			if (!BindSharedParams(behaviorShader, _updateKernel))
				return;

			// Stride measured in dispatches; 10 time units at 40 updates per second gives 400.
			int frameStrideModuloBase = Mathf.RoundToInt(sharedFactionDeltaStrideLength * updateFrequency);
			behaviorShader.SetInt(Constants.sharedFactionDeltaStrideFramesID, frameStrideModuloBase);
			behaviorShader.SetInt(Constants.sightEventEpochID, unchecked((int)NextSightEventEpoch()));

			behaviorShader.SetBuffer(_updateKernel, Constants.newOtherSeenAppendID, currentNewOtherSeenAppend);

			int groups = (_handles.Count + 63) / 64;

			behaviorShader.Dispatch(_updateKernel, groups, 1, 1);

			if (sightCone != null && sightCone.samplePoints != null && sightCone.samplePoints.Length > 0) {
				// Moves the sample window so the next dispatch tests the following three points.
				_sampleIndex = (_sampleIndex + sightSampleCount) % sightCone.samplePoints.Length;
			}

			// Capture the append buffer just filled above. New dispatches immediately target
			// the opposite buffer, while this readback retires independently on completion.
			int readBufferIndex = _newOtherSeenWriteBufferIndex;
			var newOtherSeenAppendForReadback = currentNewOtherSeenAppend;
			var newOtherSeenCountForReadback = currentNewOtherSeenCount;
			// The batch epoch is taken at dispatch time, so delivery follows dispatch order
			// whatever order the readbacks complete in.
			uint sightBatchEpoch = NextSightBatchEpoch();

			// Copies the append counter, the number of events just appended, into the count buffer
			// for readback.
			ComputeBuffer.CopyCount(newOtherSeenAppendForReadback, newOtherSeenCountForReadback, 0);
			_newOtherReadbackPending = true;
			_newOtherReadbackBufferIndex = readBufferIndex;
			_newOtherSeenWriteBufferIndex = 1 - _newOtherSeenWriteBufferIndex;
			// The new write slot starts empty; its counter was also reset when its own earlier
			// readback ended.
			GetCurrentWriteNewOtherSeenAppendBuffer()?.SetCounterValue(0);

			AsyncGPUReadback.Request(newOtherSeenCountForReadback, countReq => {
				// Every exit path queues a batch for this epoch, empty if nothing was read, so the
				// ordered queue never stalls on a missing epoch, and ends the readback so
				// LateUpdate can dispatch again.
				if (countReq.hasError || World.isShuttingDown) {
					QueueSightBatch(sightBatchEpoch, Array.Empty<SightChange>());
					EndNewOtherSeenReadback(readBufferIndex);
					return;
				}

				var countData = countReq.GetData<uint>(0);
				int seenCount = (int)countData[0];
				if (seenCount <= 0) {
					QueueSightBatch(sightBatchEpoch, Array.Empty<SightChange>());
					EndNewOtherSeenReadback(readBufferIndex);
					return;
				}

				// Reads the whole append buffer, whose capacity can exceed seenCount.
				AsyncGPUReadback.Request(newOtherSeenAppendForReadback, dataReq => {
					if (dataReq.hasError || World.isShuttingDown || World.lorrivex == null) {
						QueueSightBatch(sightBatchEpoch, Array.Empty<SightChange>());
						EndNewOtherSeenReadback(readBufferIndex);
						return;
					}

					var rawSeen = dataReq.GetData<SightChange>();
					// Only the first seenCount entries are valid; the minimum also guards a
					// returned array shorter than the count.
					QueueSightBatch(sightBatchEpoch, rawSeen, Mathf.Min(seenCount, rawSeen.Length));
					EndNewOtherSeenReadback(readBufferIndex);
				});
			});
		}

		private void QueueSightBatch(uint batchEpoch, NativeArray<SightChange> raw, int count) {
			// Scratch collections are reused across calls; ToArray copies the result out before it
			// becomes a batch.
			_sightBatchSourceIndices.Clear();
			_sightBatchChangesScratch.Clear();

			// GPU append order is worker-dependent. Keep the newest occurrence for a source
			// and replay surviving changes in epoch order.
			for (int i = 0; i < count; i++) {
				SightChange change = raw[i];
				Handle sourceHandle = change.sourceHandle;
				// Events whose source handle is no longer valid are dropped.
				if (World.lorrivex == null || !World.lorrivex.IsHandleValid(sourceHandle))
					continue;

				if (_sightBatchSourceIndices.TryGetValue(sourceHandle, out int existingIndex)) {
					// Of two events for the same source, the one with the later wrap-aware epoch
					// is kept.
					if (IsSightEpochBefore(_sightBatchChangesScratch[existingIndex].epoch, change.epoch))
						_sightBatchChangesScratch[existingIndex] = change;
				}
				else {
					_sightBatchSourceIndices.Add(sourceHandle, _sightBatchChangesScratch.Count);
					_sightBatchChangesScratch.Add(change);
				}
			}

			if (_sightBatchChangesScratch.Count > 1)
				_sightBatchChangesScratch.Sort(CompareSightChangesChronologically);

			var changes = _sightBatchChangesScratch.Count == 0
				? Array.Empty<SightChange>()
				: _sightBatchChangesScratch.ToArray();
			QueueSightBatch(batchEpoch, changes);
		}

		private void QueueSightBatch(uint batchEpoch, SightChange[] changes) {
			// Stored by batch epoch; a second batch with the same epoch overwrites the first.
			_pendingSightBatches[batchEpoch] = new SightChangeBatch(batchEpoch, changes);
			DrainSightEventQueue();
		}

		private void DrainSightEventQueue() {
			// Delivers only a contiguous run from _nextSightBatchDispatchEpoch; a later batch
			// waits until every earlier epoch has arrived.
			while (_pendingSightBatches.TryGetValue(_nextSightBatchDispatchEpoch, out SightChangeBatch batch)) {
				_pendingSightBatches.Remove(_nextSightBatchDispatchEpoch);
				_nextSightBatchDispatchEpoch++;
				// Skips 0 on wrap, matching NextSightBatchEpoch.
				if (_nextSightBatchDispatchEpoch == 0)
					_nextSightBatchDispatchEpoch = 1;

				// Empty batches still advance the expected epoch but are not raised.
				if (batch.changes.Length == 0)
					continue;

				try {
					onSightChange?.Invoke(batch);
				}
				catch (Exception ex) {
					Debug.LogException(ex);
				}
			}
		}

		private static bool IsSightEpochBefore(uint epoch, uint referenceEpoch) {
			// The unsigned difference read as an int is negative when epoch is behind; e.g. epoch
			// 0xFFFFFFFF against 1 gives -2, so 0xFFFFFFFF counts as earlier than the wrapped 1.
			return epoch != referenceEpoch && unchecked((int)(epoch - referenceEpoch)) < 0;
		}

		private static int CompareSightChangesChronologically(SightChange left, SightChange right) {
			if (left.epoch == right.epoch)
				return 0;
			// Same signed-difference order, so sorting stays correct across the wrap from
			// 0xFFFFFFFF to 1 while epochs in one batch lie within 2^31 of each other.
			return unchecked((int)(left.epoch - right.epoch));
		}

		private void EndNewOtherSeenReadback(int readBufferIndex) {
			// The counter reset is skipped during shutdown or when the slot no longer holds a
			// valid buffer.
			if (!World.isShuttingDown && _newOtherSeenAppendBuffers != null &&
				readBufferIndex >= 0 && readBufferIndex < _newOtherSeenAppendBuffers.Length) {
				var readBuffer = _newOtherSeenAppendBuffers[readBufferIndex];
				if (readBuffer != null && readBuffer.IsValid())
					readBuffer.SetCounterValue(0);
			}

			// Clearing the flag lets LateUpdate dispatch again and lets EnsureNewOtherSeenBuffers
			// resize this slot.
			_newOtherReadbackPending = false;
			_newOtherReadbackBufferIndex = -1;
		}

		private void DispatchDebugSight() {
			if (debugSightShader == null || _debugKernel < 0)
				return;

			int count = _handles.Count;

			// Ensure debug readback buffer is sized correctly
			if (_debugBuffer == null || _lastDebugAgentCount != count) {
				_debugBuffer?.Release();
				_debugBuffer = new ComputeBuffer(count, 52); // 13 * sizeof(int)
				_lastDebugAgentCount = count;
			}

			if (!BindSharedParams(debugSightShader, _debugKernel))
				return;

			debugSightShader.SetBuffer(_debugKernel, Constants.debugCellsID, _debugBuffer);

			int groups = (count + 63) / 64;
			debugSightShader.Dispatch(_debugKernel, groups, 1, 1);

			// Readback
			_debugReadbackPending = true;
			AsyncGPUReadback.Request(_debugBuffer, dataReq => {
				if (dataReq.hasError || World.isShuttingDown) {
					_debugReadbackPending = false;
					return;
				}

				var raw = dataReq.GetData<DebugSightCellData>();
				// count is captured at dispatch time, so the cache matches the agent count of that
				// dispatch.
				_cachedDebugCells = new DebugSightCellData[count];
				raw.Slice(0, count).CopyTo(_cachedDebugCells);

				_debugReadbackPending = false;
			});
		}
		
		/// <summary>
		/// Dispatches externally initiated target assignments for explicitly supplied agents.
		/// </summary>
		private bool DispatchSetLookTarget(Handle[] handles, Handle? newTargetHandle, bool? lockTarget) {
			if (handles == null || handles.Length == 0)
				return false;

			if (World.lorrivex == null || World.lorrivexAnimationManager == null)
				return false;
			if (behaviorShader == null || _setLookTargetKernel < 0)
				return false;

			var subAnimationInfos = World.lorrivexAnimationManager.GetSubAnimationInfosBuffer();
			if (subAnimationInfos == null)
				return false;

			// Packed like the agent index buffer: stable index high, physical index low.
			var sourcePhysicals = new uint[handles.Length];
			for (int i = 0; i < handles.Length; i++) {
				ushort physicalIndex = World.lorrivex.ResolveHandle(handles[i]);
				uint stable = handles[i].stableIndex & 0xFFFFu;
				sourcePhysicals[i] = (stable << 16) | physicalIndex;
			}

			return DispatchSetLookTarget(sourcePhysicals, handles.Length, newTargetHandle, lockTarget, subAnimationInfos);
		}

		private bool DispatchSetLookTarget(IReadOnlyList<ushort> stableIndices, Handle? newTargetHandle, bool? lockTarget) {
			if (stableIndices == null || stableIndices.Count == 0)
				return false;

			if (World.lorrivex == null || World.lorrivexAnimationManager == null)
				return false;
			if (behaviorShader == null || _setLookTargetKernel < 0)
				return false;

			var subAnimationInfos = World.lorrivexAnimationManager.GetSubAnimationInfosBuffer();
			if (subAnimationInfos == null)
				return false;

			var sourcePhysicals = new uint[stableIndices.Count];
			for (int i = 0; i < stableIndices.Count; i++) {
				ushort stable = stableIndices[i];
				// Each stable index is wrapped in a Handle to resolve its current physical index.
				ushort physicalIndex = World.lorrivex.ResolveHandle(new Handle { stableIndex = stable });
				sourcePhysicals[i] = (uint)stable << 16 | physicalIndex;
			}

			return DispatchSetLookTarget(sourcePhysicals, stableIndices.Count, newTargetHandle, lockTarget, subAnimationInfos);
		}

		private bool DispatchSetLookTarget(uint[] sourcePhysicals, int count, Handle? newTargetHandle, bool? lockTarget, ComputeBuffer subAnimationInfos) {
			bool targetHandleSupplied = newTargetHandle.HasValue;
			// Without a target the kernel gets physical index -1 and stable index 0.
			Handle targetHandle = targetHandleSupplied ? newTargetHandle.Value : new Handle();
			int targetPhysicalIndex = targetHandleSupplied ? World.lorrivex.ResolveHandle(targetHandle) : -1;

			ComputeBuffer sourcePhysicalIndicesBuffer = null;
			try {
				// Rents from the shared pool, creating it if Awake has not run.
				sourcePhysicalIndicesBuffer = (_sourcePhysicalIndicesPool ?? (_sourcePhysicalIndicesPool = ComputeBufferPool.GetShared(sizeof(uint), ComputeBufferType.Structured))).Rent(count);
				sourcePhysicalIndicesBuffer.SetData(sourcePhysicals, 0, 0, count);
				
				behaviorShader.SetBuffer(_setLookTargetKernel, Constants.sourcePhysicalIndicesID, sourcePhysicalIndicesBuffer);
				behaviorShader.SetBuffer(_setLookTargetKernel, Constants.lorrivexSubAnimationInfosID, subAnimationInfos);
				behaviorShader.SetInt(Constants.setCountID, count);
				behaviorShader.SetInt(Constants.totalInstanceCountID, World.lorrivex.instanceCount);
				behaviorShader.SetInt(Constants.setLookTargetPhysicalIndexID, targetPhysicalIndex);
				behaviorShader.SetInt(Constants.setLookTargetStableIndexID, targetHandleSupplied ? targetHandle.stableIndex : 0);
				// Lock encoding: 1 locks, 0 unlocks, -1 leaves the lock as it is.
				behaviorShader.SetInt(Constants.setLookTargetLockedID, lockTarget.HasValue ? (lockTarget.Value ? 1 : 0) : -1);

				int groups = (count + 63) / 64;
				behaviorShader.Dispatch(_setLookTargetKernel, groups, 1, 1);
			}
			finally {
				// The rented buffer is retired even when setup or dispatch throws.
				RetireSourcePhysicalIndicesBuffer(sourcePhysicalIndicesBuffer);
			}
			// This overload never returns false; callers return false before reaching it.
			return true;
		}

		private void RetireSourcePhysicalIndicesBuffer(ComputeBuffer buffer) {
			if (buffer == null)
				return;

			// Returning to the pool waits until the GPU has used the buffer, so it is not rented
			// out and overwritten while the dispatch still reads it.
			Action retire = () => {
				var pool = _sourcePhysicalIndicesPool ?? (_sourcePhysicalIndicesPool = ComputeBufferPool.GetShared(sizeof(uint), ComputeBufferType.Structured));
				pool.Return(buffer);
			};

			if (World.bufferRelayoutUtil != null) {
				World.bufferRelayoutUtil.ScheduleAfterGpu(retire);
				return;
			}

			// An AsyncGPUReadback completes only after earlier GPU work on the buffer, so its
			// callback marks when the buffer can go back to the pool.
			AsyncGPUReadback.Request(buffer, _ => retire());
		}

		/// How many sight updates run per second
		[SerializeField] float updateFrequency = 40f;
		
		/// Time that has passed since the last frame where we updated
		float _timer = 0f;

		/// How many units of time go by before we update again the units that were on stride 0
		[SerializeField] float sharedFactionDeltaStrideLength = 10f;

		/// Max extra append capacity for sight events beyond the one-new-other baseline.
		[SerializeField] int maxExtraLookEvents = 64;
	
		/// <summary>
		/// Packed stable and physical index per tracked agent, bound as agentPhysicalIndices.
		/// </summary>
		private ComputeBuffer _agentIndicesBuffer;

		private bool _dirtyFull;
		
		/// <summary>
		/// Matches the three uints of SightChange.
		/// </summary>
		private const int NewOtherSightEventStride = sizeof(uint) * 3;
		private readonly HashSet<Handle> _handles = new HashSet<Handle>();
		private readonly List<Handle> _pendingNewHandles = new List<Handle>();
		/// <summary>
		/// Batches waiting for delivery, keyed by batch epoch.
		/// </summary>
		private readonly SortedDictionary<uint, SightChangeBatch> _pendingSightBatches = new SortedDictionary<uint, SightChangeBatch>();
		/// <summary>
		/// Reused by QueueSightBatch to map a source handle to its position in
		/// _sightBatchChangesScratch.
		/// </summary>
		private readonly Dictionary<Handle, int> _sightBatchSourceIndices = new Dictionary<Handle, int>();
		private readonly List<SightChange> _sightBatchChangesScratch = new List<SightChange>();
		/// <summary>
		/// Two slots chosen by _newOtherSeenWriteBufferIndex; the other slot may be under readback.
		/// </summary>
		private readonly ComputeBuffer[] _newOtherSeenAppendBuffers = new ComputeBuffer[2];
		private readonly ComputeBuffer[] _newOtherSeenCountBuffers = new ComputeBuffer[2];
		private readonly ComputeBufferPool _newOtherSeenCountPool = ComputeBufferPool.GetShared(sizeof(uint), ComputeBufferType.Raw);
		private int _newOtherSeenWriteBufferIndex;
		private bool _newOtherReadbackPending;
		/// <summary>
		/// -1 when no sight readback is pending.
		/// </summary>
		private int _newOtherReadbackBufferIndex = -1;

		// Kernel index
		private int _updateKernel = -1;
		private int _setLookTargetKernel = -1;
		private int _alertInstancesKernel = -1;
		
		private readonly Vector4[] _samplePointUpload = new Vector4[sightSampleCount];

		private int _sampleIndex;
		private ComputeBufferPool _sourcePhysicalIndicesPool;
		/// <summary>
		/// Epoch counters start at 1 and never issue 0; the dispatch counter also starts at 1 so it
		/// matches the first batch epoch.
		/// </summary>
		private uint _nextSightEventEpoch = 1;
		private uint _nextSightBatchEpoch = 1;
		private uint _nextSightBatchDispatchEpoch = 1;

		/// <summary>
		/// Mirrors the data last uploaded to _agentIndicesBuffer.
		/// </summary>
		private uint[] _physicalIndexScratch = Array.Empty<uint>();
		private int _debugKernel = -1;
	}
}
