/*
 * Lets the player fell trees whose templates are listed in choppableTrees. LateUpdate, throttled
 * by axeQueryFrequency, builds packed grid cells from the camera's position, forward and right
 * vectors and sends them to the heightfield as an asynchronous query. The callback picks the
 * candidate trunk nearest along the view ray and within reach, and it raises onTreeAvailableChange
 * only when the chosen tree changes. Holding primary on a target runs a coroutine that swings the
 * crosshair once per chop, then spawns the template's items, marks the effects texture at the root
 * and clears the target. With no target, primary is forwarded to the hand instead.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace LORRIVEX
{
	public class AxeTool : Tool
	{
		/// <summary>
		/// A treeTemplateIndex below zero marks "no target", which is what Invalid returns.
		/// </summary>
		[Serializable]
		public struct TreeTargetData
		{
			/// <summary>
			/// Root of the GPU instance; used for change detection, item spawning, the effects
			/// pixel and the fell sound.
			/// </summary>
			public Vector3 treeRootPos;
			/// <summary>
			/// Point on the camera ray nearest the trunk, where each chop sound plays.
			/// </summary>
			public Vector3 closestChopPos;
			public int treeTemplateIndex;

			public bool IsValid => treeTemplateIndex >= 0;

			public static TreeTargetData Invalid => new TreeTargetData
			{
				treeRootPos = Vector3.zero,
				closestChopPos = Vector3.zero,
				treeTemplateIndex = -1
			};
		}

		[Header("Axe Query")]
		[SerializeField] private HeightfieldMesh[] choppableTrees = Array.Empty<HeightfieldMesh>();
		[SerializeField] private float maxAxeQueryDistance = 2f;
		[SerializeField] private float cutRayHalfWidth = 0.2f;
		/// <summary>
		/// Added to the template's collisionRadius to get the accepted ray-to-trunk distance.
		/// </summary>
		[SerializeField] private float maxCutDistance = 1f;
		/// <summary>
		/// Queries per second; zero or negative disables throttling so every LateUpdate queries.
		/// </summary>
		[SerializeField] private float axeQueryFrequency = 30f;
		[Header("Axe Chop")]
		[SerializeField] private float chopWindUpDuration = 0.4f;
		/// <summary>
		/// Values below 1 still run one chop.
		/// </summary>
		[SerializeField] private int chopsToComplete = 3;
		[SerializeField] private float chopAnimEndRot = -30f;
		[SerializeField] private float chopAnimDuration = 0.2f;
		private const float ReleaseCrosshairDuration = 0.4f;
		[Header("References")]
		[SerializeField] private Camera camera;
		[SerializeField] private bool debugTreeCutCandidates = false;
		[SerializeField] private AudioGroup chopAudioGroup;
		[SerializeField] private AudioGroup treeFellAudioGroup;
		/// <summary>
		/// Both collections are refilled on every query; the list is sent to the heightfield and
		/// the set is drawn as a gizmo.
		/// </summary>
		private readonly List<uint> _axeRayCells = new List<uint>(128);
		private readonly HashSet<uint> _axeRayCellSet = new HashSet<uint>();
		private TreeTargetData _currentTreeTarget = TreeTargetData.Invalid;
		/// <summary>
		/// True while a heightfield readback is in flight, so no second query starts before its
		/// callback.
		/// </summary>
		private bool _axeReadbackPending;
		private float _nextAxeQueryTime;
		private bool _hasCurrentTreeTarget;
		private bool _isPrimaryHeld;
		private bool _isHandPrimaryActive;
		[Header("Crosshair Animation")]
		[SerializeField] private float chopAnimStartRot = 0f;
		private bool _isChopAnimating;
		/// <summary>
		/// Set after a tree falls so the crosshair stays at the end rotation while primary is still
		/// held.
		/// </summary>
		private bool _holdChopEndPose;
		private Coroutine _chopRoutine;
		private Coroutine _releaseCrosshairRoutine;
		public event Action<TreeTargetData> onTreeAvailableChange;
		public event Action onTreeChopped;

		public override ToolEnum toolEnum => ToolEnum.AXE;

		private void OnEnable()
		{
			// Unsubscribed in OnDisable; resetting the query time makes the first LateUpdate query
			// at once.
			onTreeAvailableChange += UpdateAxeCrosshair;
			_nextAxeQueryTime = 0f;

			UpdateAxeCrosshair(_currentTreeTarget);
		}

		private void OnDisable()
		{
			onTreeAvailableChange -= UpdateAxeCrosshair;

			StopChopRoutine();
			StopReleaseCrosshairRoutine();
			_isPrimaryHeld = false;
			_isHandPrimaryActive = false;
			_holdChopEndPose = false;
			// Lets queries resume after re-enable; a callback arriving while disabled returns
			// without touching the target.
			_axeReadbackPending = false;
			// The event was unsubscribed above, so the crosshair is reset explicitly on the next
			// line.
			ClearTreeTarget();
			PlayerController.hand?.SetToolCrosshair(CrosshairStyle.AXE);
		}

		private void OnDestroy()
		{
		}

		/// <summary>
		/// A press with a target starts the chop coroutine; a press without one goes to the hand
		/// and is remembered so the release goes there too. A release stops chopping and, after a
		/// felled tree, eases the crosshair back.
		/// </summary>
		public override void UseToolPrimary(bool started)
		{
			_isPrimaryHeld = started;

			if (started)
			{
				StopReleaseCrosshairRoutine();

				if (!HasChopTarget())
				{
					_isHandPrimaryActive = true;
					PlayerController.hand?.UseHandPrimary(true);
					return;
				}

				_isHandPrimaryActive = false;
				TryStartChopRoutine();
				return;
			}

			StopChopRoutine();

			if (_holdChopEndPose)
			{
				_isHandPrimaryActive = false;
				StartReleaseCrosshairRoutine();
				return;
			}

			if (_isHandPrimaryActive)
			{
				PlayerController.hand?.UseHandPrimary(false);
			}

			_isHandPrimaryActive = false;
			UpdateAxeCrosshair();
		}

		public override void UseToolSecondary(bool started)
		{
			PlayerController.hand?.UseHandSecondary(started);
		}
		
		private void LateUpdate()
		{
			if (camera == null || World.heightfield == null)
				return;

			if (_axeReadbackPending)
				return;

			// With 30 queries per second, the next query is allowed 1/30 ≈ 0.033 s later.
			float queryFrequency = Mathf.Max(0f, axeQueryFrequency);
			if (queryFrequency > 0f && Time.time < _nextAxeQueryTime)
				return;

			UpdateAxeTarget();

			if (queryFrequency > 0f)
				_nextAxeQueryTime = Time.time + (1f / queryFrequency);
		}

		private void OnDrawGizmos()
		{
			if (!debugTreeCutCandidates)
				return;

			ToolUtil.DrawPackedCellsGizmo(_axeRayCellSet, new Color(0.2f, 1f, 0.2f, 0.9f));
		}

		private void UpdateAxeTarget()
		{
			ToolUtil.BuildDualRayCells(
				camera.transform.position,
				camera.transform.forward,
				camera.transform.right,
				maxAxeQueryDistance,
				cutRayHalfWidth,
				_axeRayCells,
				_axeRayCellSet
			);
			if (_axeRayCells.Count <= 0)
			{
				ClearTreeTarget();
				return;
			}

			// Set before the call so LateUpdate skips further queries; the callback clears it
			// first thing.
			_axeReadbackPending = true;
			World.heightfield.GetHeightfieldMeshCollisionInstances(_axeRayCells, choppableTrees, OnCandidateInstancesReady);
		}

		private void OnCandidateInstancesReady(Heightfield.HeightfieldMeshCollisionInstanceGPU[] candidates)
		{
			_axeReadbackPending = false;
			if (!isActiveAndEnabled || World.isShuttingDown)
			{
				return;
			}
			if (candidates == null || candidates.Length == 0)
			{
				ClearTreeTarget();
				return;
			}

			bool found = false;
			Heightfield.HeightfieldMeshCollisionInstanceGPU bestInstance = default;
			float bestT = float.MaxValue;
			float bestDistSq = float.MaxValue;
			Vector3 rayOrigin = camera != null ? camera.transform.position : Vector3.zero;
			// rayDir spans the full query distance, so the segment parameter t is a fraction of it
			// and origin + rayDir * t is the closest point.
			Vector3 rayEnd = rayOrigin + camera.transform.forward * maxAxeQueryDistance;
			Vector3 rayDir = rayEnd - rayOrigin;

			for (int i = 0; i < candidates.Length; i++)
			{
				Heightfield.HeightfieldMeshCollisionInstanceGPU candidate = candidates[i];
				int templateIndex = candidate.templateIndex;
				if (templateIndex < 0 || templateIndex >= choppableTrees.Length)
					continue;

				HeightfieldMesh template = choppableTrees[templateIndex];
				if (template == null || !template.collisions || template.collisionRadius <= 0f || template.collisionHeight <= 0f)
					continue;

				Vector3 cellPos = candidate.rootPos;
				Vector3 segmentStart = cellPos;
				// The trunk is treated as a vertical segment from the root up by collisionHeight.
				Vector3 segmentEnd = cellPos + Vector3.up * template.collisionHeight;
				if (debugTreeCutCandidates)
					Debug.DrawLine(cellPos, segmentEnd, Color.red, Time.deltaTime * 3f);

				float t, u;
				// t is the parameter on the view ray (0 at the camera, 1 at maxAxeQueryDistance);
				// u on the trunk is unused.
				float distSq = DistanceSqSegmentSegment(rayOrigin, rayEnd, segmentStart, segmentEnd, out t, out u);
				// With maxCutDistance 1 and radius 0.3, a trunk is accepted when within 1.3,
				// compared as squared distance against 1.69.
				float maxDist = maxCutDistance + template.collisionRadius;
				if (distSq > maxDist * maxDist)
					continue;

				// The trunk met earliest along the ray wins; near-equal t falls back to the
				// smaller distance.
				if (!found || t < bestT || (Mathf.Approximately(t, bestT) && distSq < bestDistSq))
				{
					found = true;
					bestInstance = candidate;
					bestT = t;
					bestDistSq = distSq;
				}

				if (debugTreeCutCandidates)
				{
					Vector3 closestChopPos = rayOrigin + rayDir * t;
					Debug.DrawLine(rayOrigin + Vector3.up * 0.01f, closestChopPos + Vector3.up * 0.01f, Color.green, Time.deltaTime * 3f);
				}
			}

			if (!found)
			{
				ClearTreeTarget();
				return;
			}

			Vector3 closestChopPosForBest = rayOrigin + rayDir * bestT;
			SetTreeTarget(new TreeTargetData
			{
				treeRootPos = bestInstance.rootPos,
				closestChopPos = closestChopPosForBest,
				treeTemplateIndex = bestInstance.templateIndex
			});
		}

		/// <summary>
		/// Change is judged by template index and root only, so closestChopPos is refreshed each
		/// query without raising the event.
		/// </summary>
		private void SetTreeTarget(TreeTargetData target)
		{
			bool changed = !_hasCurrentTreeTarget ||
			               _currentTreeTarget.treeTemplateIndex != target.treeTemplateIndex ||
			               _currentTreeTarget.treeRootPos != target.treeRootPos;

			_currentTreeTarget = target;
			_hasCurrentTreeTarget = true;

			if (changed)
				onTreeAvailableChange?.Invoke(target);
		}

		/// <summary>
		/// Raises the event only on the transition from having a target to having none.
		/// </summary>
		private void ClearTreeTarget()
		{
			if (!_hasCurrentTreeTarget)
				return;

			_hasCurrentTreeTarget = false;
			_currentTreeTarget = TreeTargetData.Invalid;
			onTreeAvailableChange?.Invoke(_currentTreeTarget);
		}

		/// <summary>
		/// Requires primary held on a target and not forwarded to the hand; only one chop coroutine
		/// runs at a time.
		/// </summary>
		private void TryStartChopRoutine()
		{
			if (!_isPrimaryHeld || _isHandPrimaryActive || !_hasCurrentTreeTarget)
				return;

			if (_chopRoutine != null)
				return;

			_chopRoutine = StartCoroutine(AnimateChopCrosshair());
		}

		private void StopChopRoutine()
		{
			_isChopAnimating = false;
			if (_chopRoutine == null)
				return;

			StopCoroutine(_chopRoutine);
			_chopRoutine = null;
		}

		private bool HasChopTarget()
		{
			return _hasCurrentTreeTarget && _currentTreeTarget.IsValid;
		}

		/// <summary>
		/// For each chop, plays the sound, swings the crosshair, then waits the wind-up,
		/// re-checking between phases that primary is held and a target remains; any failure
		/// cancels and resets the crosshair.
		/// </summary>
		private IEnumerator AnimateChopCrosshair()
		{
			_isChopAnimating = true;

			int totalChops = Mathf.Max(1, chopsToComplete);
			for (int chop = 0; chop < totalChops; chop++)
			{
				if (!_isPrimaryHeld || !HasChopTarget())
				{
					CancelChopAndClearCrosshair();
					yield break;
				}

				World.soundManager?.PlayAudioGroupAt(_currentTreeTarget.closestChopPos, chopAudioGroup, false);

				yield return AnimateChopCrosshairPhase(chopAnimStartRot, chopAnimEndRot, chopAnimDuration);
				if (!_isPrimaryHeld || !HasChopTarget())
				{
					CancelChopAndClearCrosshair();
					yield break;
				}

				// With chopsToComplete 3, the wind-up wait runs after chops 0 and 1 but not after
				// chop 2.
				if (chop != chopsToComplete - 1) // dont wait on final chop
					yield return WaitForChopPhase(chopWindUpDuration);

				if (!_isPrimaryHeld || !HasChopTarget())
				{
					CancelChopAndClearCrosshair();
					yield break;
				}
			}

			// ChopCurrentTree clears the target, whose event resets the crosshair to rest while
			// _holdChopEndPose is still false; the hold flag and end pose are applied afterwards.
			_isChopAnimating = false;
			_chopRoutine = null;
			ChopCurrentTree();
			_holdChopEndPose = true;
			// keep final pose
			PlayerController.hand?.SetToolCrosshair(CrosshairStyle.AXE, chopAnimEndRot);
		}

		private void ChopCurrentTree()
		{
			if (!HasChopTarget())
				return;
			
			// Copied because ClearTreeTarget below overwrites _currentTreeTarget.
			TreeTargetData target = _currentTreeTarget;
			SpawnTreeItems(target.treeTemplateIndex, target.treeRootPos);
			
			Heightfield hf = World.heightfield;
			if (hf != null)
			{
				// The root is floored to an integer pixel; a root at (12.7, y, -3.2) writes pixel
				// (12, -4).
				int x = Mathf.FloorToInt(target.treeRootPos.x);
				int z = Mathf.FloorToInt(target.treeRootPos.z);
				hf.SetEffectsTexturePixel(x, z, 1f, 0f);
			}

			if (treeFellAudioGroup != null)
				World.soundManager?.PlayAudioGroupAt(target.treeRootPos, treeFellAudioGroup, false);

			ClearTreeTarget();
			onTreeChopped?.Invoke();
		}

		/// <summary>
		/// Spawns each non-null onChopped entry at the root plus its position offset, rotated by
		/// its Euler offset.
		/// </summary>
		private void SpawnTreeItems(int treeIndex, Vector3 pos)
		{
			if (treeIndex < 0 || choppableTrees == null || treeIndex >= choppableTrees.Length)
				return;

			HeightfieldMesh template = choppableTrees[treeIndex];
			if (template == null || template.onChopped == null)
				return;

			for (int i = 0; i < template.onChopped.Length; i++)
			{
				RigidItemSpawn itemSpawn = template.onChopped[i];
				if (itemSpawn == null || itemSpawn.prefab == null)
					continue;

				Vector3 spawnPos = pos + itemSpawn.posOffset;
				Quaternion spawnRot = Quaternion.Euler(itemSpawn.eulerOffset);
				World.rigidTransformManager?.Spawn(itemSpawn.prefab, spawnPos, spawnRot);
			}
		}

		/// <summary>
		/// Returns early on release or target loss; the caller's own check then cancels the chop.
		/// </summary>
		private IEnumerator WaitForChopPhase(float duration)
		{
			float elapsed = 0f;
			float clampedDuration = Mathf.Max(0f, duration);
			while (elapsed < clampedDuration)
			{
				if (!_isPrimaryHeld || !HasChopTarget())
					yield break;

				elapsed += Time.deltaTime;
				yield return null;
			}
		}

		/// <summary>
		/// Eases the crosshair rotation between the two angles; an early exit leaves it mid-swing
		/// for the caller to reset.
		/// </summary>
		private IEnumerator AnimateChopCrosshairPhase(float startRotation, float endRotation, float duration)
		{
			float clampedDuration = Mathf.Max(0f, duration);
			// A zero or negative duration snaps straight to the end rotation.
			if (clampedDuration <= 0f)
			{
				PlayerController.hand?.SetToolCrosshair(CrosshairStyle.AXE, endRotation);
				yield break;
			}

			float elapsed = 0f;
			while (elapsed < clampedDuration)
			{
				if (!_isPrimaryHeld || !HasChopTarget())
					yield break;

				float t = elapsed / clampedDuration;
				t = Tools.EaseInQuad(t);
				float rot = Mathf.Lerp(startRotation, endRotation, t);
				PlayerController.hand?.SetToolCrosshair(CrosshairStyle.AXE, rot);

				elapsed += Time.deltaTime;
				yield return null;
			}

			PlayerController.hand?.SetToolCrosshair(CrosshairStyle.AXE, endRotation);
		}

		/// <summary>
		/// Runs from inside the chop coroutine as it ends, so it only drops the handle instead of
		/// stopping the coroutine.
		/// </summary>
		private void CancelChopAndClearCrosshair()
		{
			_isChopAnimating = false;
			_chopRoutine = null;
			_holdChopEndPose = false;
			PlayerController.hand?.SetToolCrosshair(CrosshairStyle.AXE);
		}

		private void UpdateAxeCrosshair(TreeTargetData _)
		{
			UpdateAxeCrosshair();
		}

		/// <summary>
		/// A held end pose after felling wins; losing the target stops any chop; gaining one sets
		/// rotation 0 and tries to start a chop, so a held button chops a tree that comes into
		/// view.
		/// </summary>
		private void UpdateAxeCrosshair()
		{
			if (_holdChopEndPose && _isPrimaryHeld)
			{
				PlayerController.hand?.SetToolCrosshair(CrosshairStyle.AXE, chopAnimEndRot);
				return;
			}

			if (!HasChopTarget())
			{
				if (_isChopAnimating)
					StopChopRoutine();

				PlayerController.hand?.SetToolCrosshair(CrosshairStyle.AXE);
				return;
			}

			if (!_isChopAnimating)
				PlayerController.hand?.SetToolCrosshair(CrosshairStyle.AXE, 0f);

			TryStartChopRoutine();
		}

		private void StartReleaseCrosshairRoutine()
		{
			StopReleaseCrosshairRoutine();
			_releaseCrosshairRoutine = StartCoroutine(AnimateCrosshairRelease(chopAnimEndRot, chopAnimStartRot, ReleaseCrosshairDuration));
		}

		private void StopReleaseCrosshairRoutine()
		{
			if (_releaseCrosshairRoutine == null)
				return;

			StopCoroutine(_releaseCrosshairRoutine);
			_releaseCrosshairRoutine = null;
		}

		/// <summary>
		/// Clears the hold flag first so UpdateAxeCrosshair stops pinning the end pose; it ignores
		/// input and finishes on the default crosshair.
		/// </summary>
		private IEnumerator AnimateCrosshairRelease(float startRotation, float endRotation, float duration)
		{
			_holdChopEndPose = false;

			float clampedDuration = Mathf.Max(0f, duration);
			if (clampedDuration <= 0f)
			{
				PlayerController.hand?.SetToolCrosshair(CrosshairStyle.AXE);
				_releaseCrosshairRoutine = null;
				yield break;
			}

			float elapsed = 0f;
			while (elapsed < clampedDuration)
			{
				float t = elapsed / clampedDuration;
				t = Tools.EaseOutQuad(t);
				float rot = Mathf.Lerp(startRotation, endRotation, t);
				PlayerController.hand?.SetToolCrosshair(CrosshairStyle.AXE, rot);

				elapsed += Time.deltaTime;
				yield return null;
			}

			PlayerController.hand?.SetToolCrosshair(CrosshairStyle.AXE);
			_releaseCrosshairRoutine = null;
		}

		/// <summary>
		/// Returns the squared distance between the closest points of segments p1-q1 and p2-q2,
		/// giving their clamped parameters in s and t. Cases where either segment is a point are
		/// handled separately; otherwise s is solved first, t is derived from it and, if t leaves
		/// [0,1], t is clamped and s recomputed.
		/// </summary>
		private static float DistanceSqSegmentSegment(Vector3 p1, Vector3 q1, Vector3 p2, Vector3 q2, out float s, out float t)
		{
			Vector3 d1 = q1 - p1;
			Vector3 d2 = q2 - p2;
			Vector3 r = p1 - p2;

			float a = Vector3.Dot(d1, d1);
			float e = Vector3.Dot(d2, d2);
			float f = Vector3.Dot(d2, r);

			const float eps = 1e-8f;
			if (a <= eps && e <= eps)
			{
				s = 0f;
				t = 0f;
				return Vector3.Dot(p1 - p2, p1 - p2);
			}

			if (a <= eps)
			{
				s = 0f;
				t = Mathf.Clamp01(f / e);
			}
			else
			{
				float c = Vector3.Dot(d1, r);
				if (e <= eps)
				{
					t = 0f;
					s = Mathf.Clamp01(-c / a);
				}
				else
				{
					float b = Vector3.Dot(d1, d2);
					// Near zero when the segments are parallel, in which case s is fixed at 0.
					float denom = a * e - b * b;
					if (Mathf.Abs(denom) > eps)
						s = Mathf.Clamp01((b * f - c * e) / denom);
					else
						s = 0f;

					t = (b * s + f) / e;

					if (t < 0f)
					{
						t = 0f;
						s = Mathf.Clamp01(-c / a);
					}
					else if (t > 1f)
					{
						t = 1f;
						s = Mathf.Clamp01((b - c) / a);
					}
				}
			}

			Vector3 c1 = p1 + d1 * s;
			Vector3 c2 = p2 + d2 * t;
			Vector3 delta = c1 - c2;
			return Vector3.Dot(delta, delta);
		}
	}
}
