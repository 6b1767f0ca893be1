using System;
using UnityEngine;

namespace LORRIVEX
{
    /// <summary>
    /// One delivery job for PickupWorkerScheduler: a material carried to a drop-off position,
    /// with what to do once it is delivered or when the job is given up.
    /// </summary>
    public sealed class PickupJobHandle
    {
        public ScreenIcon CarryIcon { get; set; } = ScreenIcon.CONSTRUCTING;
        public Vector3 DropoffPosition { get; set; }
        public int DropoffGoalRadius { get; set; } = 2;
        public Action<RigidTransform> OnDelivered { get; set; }
        // (material, requeue): requeue is true when the material was being carried.
        public Action<RigidTransform, bool> OnCancelled { get; set; }
    }
}
