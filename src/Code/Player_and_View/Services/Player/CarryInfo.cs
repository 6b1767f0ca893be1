using UnityEngine;

namespace LORRIVEX
{
    /// <summary>Where a carried thing sits relative to the camera (a hand or carry slot, or a rigid's own override).</summary>
    [CreateAssetMenu(fileName = "New CarryInfo", menuName = "Player/CarryInfo", order = 0)]
    public class CarryInfo : ScriptableObject
    {
        public Vector3 localPosition;
        public Vector3 localEulerAngles;
        [Tooltip("Multiply localPosition.x by the camera aspect ratio, so the slot keeps to the screen side.")]
        public bool scaleLocalXByAspectRatio;
    }
}
