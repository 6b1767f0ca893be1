// Small working replacement for the Box3d physics binding: the scene component that owns the
// physics world and steps it every fixed update.
using Box3d;
using UnityEngine;

namespace Box3d.Hybrid
{
    public class Box3dWorld : MonoBehaviour
    {
        private static Box3dWorld instance;
        private PhysicsWorld world;

        // The scene's world; one is found or made when first asked for.
        public static Box3dWorld Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = FindAnyObjectByType<Box3dWorld>();
                    if (instance == null)
                    {
                        instance = new GameObject("Box3d World").AddComponent<Box3dWorld>();
                    }
                }
                return instance;
            }
        }

        public PhysicsWorld World => world ??= new PhysicsWorld();

        private void Awake()
        {
            if (instance == null)
            {
                instance = this;
            }
        }

        private void FixedUpdate()
        {
            World.Step(Time.fixedDeltaTime);
        }

        private void OnDestroy()
        {
            if (instance == this)
            {
                instance = null;
            }
        }
    }
}
