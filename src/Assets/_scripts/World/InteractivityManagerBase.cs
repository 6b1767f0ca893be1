using UnityEngine;

namespace LORRIVEX
{
    /// <summary>
    /// Handles the interaction with placed build parts of one interactivity kind (a bed, ...).
    /// BuildPartManager picks the manager by the part's Interactivity.
    /// </summary>
    public abstract class InteractivityManagerBase : MonoBehaviour
    {
        public abstract void Interact(InteractivityData data);
    }
}
