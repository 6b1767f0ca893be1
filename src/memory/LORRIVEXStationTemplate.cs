/*
 * Asset describing a station's slot poses and what the instances do on arrival: an optional motion
 * set (-1 by default), whether it also becomes the idle animation, the animation to play, and jump
 * delay and transition timings.
 */
using System.Collections.Generic;
using UnityEngine;

namespace LORRIVEX
{
    [CreateAssetMenu(fileName = "New LORRIVEX Station Template", menuName = "Building/LORRIVEX Station Template", order = 1)]
    public class LORRIVEXStationTemplate : ScriptableObject
    {
        [System.Serializable]
        public struct Slot
        {
            public Vector3 position;
            public Vector3 rotation;
        }

        public List<Slot> slots = new();

        public int setAnimationMotionSet = -1;
        public bool alsoAssignAsIdleAnimation;
        public AnimationEnum playAnimationWhenReached = AnimationEnum.SLEEP_START;
        public float delayJumpAnimationTime;
        public float jumpTransitionTime = 0f;
    }
}
