using Unity.Collections;
using UnityEngine;

namespace LORRIVEX
{
    /// <summary>
    /// GPU combat: active grounded agents that always attack any valid grounded target.
    ///
    /// Sources are taken off flow-field movement when they are added to combat.
    /// </summary>
    public class LORRIVEXDumbCombatBehavior : LORRIVEXCombatBaseBehavior
    {
        protected override string KernelName       => "DumbCombat";
        protected override int    CombatStatesBufferID => Constants.dumbCombatStatesID;

        protected override void OnSourcesAdded(Handle[] sources, Handle target, Vector3? lastKnownTargetPosHint)
        {
            // The null flow-field index takes sources off flow-field movement once they are
            // accepted into combat.
            World.lorrivexUtilities?.SetInstancesFlowFieldIndex(sources, LORRIVEX.nullFlowFieldIndex);
        }
    }
}
