// Stand-in for the Unity engine (UnityEngine.BoxCollider): a component that keeps its box; no physics runs here.
namespace UnityEngine
{
    public class BoxCollider : Component
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;
    }
}
