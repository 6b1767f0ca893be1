using System.Collections.Generic;
using UnityEngine;

namespace LORRIVEX
{
    /// <summary>
    /// Pool of prefab instances (e.g. World's particle effects). <see cref="Get"/> reuses a returned
    /// instance or makes a new one; each new instance's <see cref="IPoolable"/> components get the action
    /// that returns the instance to the pool (it stays inactive until handed out again).
    /// </summary>
    public class InstancePool : MonoBehaviour
    {
        [SerializeField] private GameObject prefab;

        private readonly Stack<GameObject> _free = new Stack<GameObject>();

        public GameObject Get(Vector3 position, Quaternion rotation)
        {
            GameObject instance;
            if (_free.Count > 0)
            {
                instance = _free.Pop();
                instance.transform.SetPositionAndRotation(position, rotation);
            }
            else
            {
                instance = Instantiate(prefab, position, rotation, transform);
                GameObject pooled = instance;
                foreach (IPoolable poolable in instance.GetComponentsInChildren<IPoolable>(true))
                {
                    poolable.OnPoolInit(() =>
                    {
                        // Inactive means already returned.
                        if (pooled == null || !pooled.activeSelf)
                            return;
                        pooled.SetActive(false);
                        _free.Push(pooled);
                    });
                }
            }

            instance.SetActive(true);
            return instance;
        }
    }
}
