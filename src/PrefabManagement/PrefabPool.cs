/*
 * Recycles instances of one prefab. GetNext pops a parked instance or instantiates a new one,
 * hands it ReturnToPool and activates it. When the instance is later disabled,
 * PoolInstance.OnDisable calls ReturnToPool, which pushes it back onto the stack for reuse.
 */
using System.Collections.Generic;
using UnityEngine;

public class PrefabPool : MonoBehaviour
{
    [SerializeField] private PoolInstance prefab;

    private readonly Stack<PoolInstance> pool = new Stack<PoolInstance>();

    public PoolInstance GetNext()
    {
        if (pool.Count > 0)
        {
            PoolInstance obj = pool.Pop();
            obj.gameObject.SetActive(true);
            return obj;
        }

        PoolInstance instance = Instantiate(prefab);
        if (instance.gameObject.activeSelf)
        {
            Debug.LogError("[PrefabPool] Instantiated prefab '" + prefab.name + "' is active on creation. It should be inactive.");
        }
        // The handler is set before activation, so any later disable of this instance returns it
        // to this pool.
        instance.InitializePrefabPool(ReturnToPool);
        instance.gameObject.SetActive(true);
        return instance;
    }

    private void ReturnToPool(PoolInstance obj)
    {
        obj.gameObject.SetActive(false);
        pool.Push(obj);
    }

    public delegate void PoolEventHandler(PoolInstance obj);
}
