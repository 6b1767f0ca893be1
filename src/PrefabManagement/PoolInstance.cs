using UnityEngine;

public abstract class PoolInstance : MonoBehaviour
{
    PrefabPool.PoolEventHandler returnToPoolHandler;

    public void InitializePrefabPool(PrefabPool.PoolEventHandler _returnToPoolHandler)
    {
        returnToPoolHandler = _returnToPoolHandler;
    }
    /// <summary>
    /// The prefab must be made inactive at some point to return it to the pool.
    /// It is advised to not override OnDisable() or to at least call base.OnDisable()
    /// </summary>
    protected virtual void OnDisable()
    {
        returnToPoolHandler?.Invoke(this);
    }
}
