using UnityEngine;

namespace LORRIVEX
{
    /// <summary>
    /// Marker for the nav debug target: the Debug action of the player controller builds a flood path
    /// request from the possessed creature towards this object's position.
    /// </summary>
    public class NavManagerDebug : MonoBehaviour
    {
        private void OnDrawGizmos()
        {
            Gizmos.color = Color.cyan;
            Gizmos.DrawWireCube(transform.position, Vector3.one);
        }
    }
}
