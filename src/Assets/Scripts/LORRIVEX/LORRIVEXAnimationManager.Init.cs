using System.Collections.Generic;
using UnityEngine;

namespace LORRIVEX {
	public partial class LORRIVEXAnimationManager {
		/// Like PlayAnimations, but with loops the animation restarts when it ends instead of
		/// following the play graph, until another animation is set.
		public void PlayAnimations(Handle[] handles, AnimationEnum animationType, bool loops, int? motionSetFilterMatch = null, bool filterOnlyWhenIdling = false) {
			if (updateAnimFramesShader != null) {
				updateAnimFramesShader.SetInt("_SetAnimationLoops", loops ? 1 : 0);
			}
			PlayAnimations(handles, animationType, motionSetFilterMatch, filterOnlyWhenIdling);
			if (updateAnimFramesShader != null) {
				updateAnimFramesShader.SetInt("_SetAnimationLoops", 0);
			}
		}

		/// Gives newly created instances their start state: the first animation of their template from
		/// its first frame, a cleared sub-animation (look target) state and the template's default
		/// motion set. The motion set needs the template's play graph; ranges arriving before it is
		/// built wait in _pendingMotionInitRanges until BuildPlayGraphs.
		public void InitializeNewAnimationRanges(List<LORRIVEXTemplateModifiedRange> ranges) {
			if (ranges == null || ranges.Count == 0) return;

			for (int i = 0; i < ranges.Count; i++) {
				LORRIVEXTemplateModifiedRange range = ranges[i];
				int start = range.rangeStart;
				int length = range.rangeLength;
				if (length <= 0 || start < 0) continue;

				if (lorrivexFramesBuffer == null || animationInfosBuffer == null || start + length > _instanceBufferCapacity) {
					_pendingMotionInitRanges.Add(range);
					continue;
				}

				Template template = World.lorrivex?.GetTemplate(range.templateIndex);
				float startFrame = template != null && template.animations != null && template.animations.Length > 0
					? template.animations[0].start
					: 0f;
				var frames = new LORRIVEXAnimationTransitionInfoGPU[length];
				for (int j = 0; j < length; j++) {
					frames[j].currentFrame = startFrame;
					frames[j].transitionFrame = startFrame;
					frames[j].interpolation = 1f;
				}
				lorrivexFramesBuffer.SetData(frames, 0, start, length);
				subAnimationInfos?.SetData(new float[length * SubAnimationInfoFloatStride], 0, start * SubAnimationInfoFloatStride, length * SubAnimationInfoFloatStride);

				bool playGraphReady = range.templateIndex >= 0 &&
				                      range.templateIndex < _templateMotionIndices.Length &&
				                      _templateMotionIndices[range.templateIndex] != null;
				if (!playGraphReady) {
					_pendingMotionInitRanges.Add(range);
					continue;
				}

				uint motionIndices = GetTemplateDefaultPackedMotionIndices(range.templateIndex);
				var infos = new LORRIVEXAnimationInfoGPU[length];
				for (int j = 0; j < length; j++) {
					infos[j].currentAnimIndex = 0;
					infos[j].animationSpeedDelta = 0f;
					infos[j].animationMotionSet = motionIndices;
				}
				animationInfosBuffer.SetData(infos, 0, start, length);
			}
		}
	}
}
