using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Generic combiner for values requested by several independent sources.
/// Each source owns one tag and reports its requested value via
/// <see cref="Add"/>/<see cref="Set"/>, and withdraws it via <see cref="Remove"/>.
/// <para>
/// <see cref="LimitType.MIN"/> takes the smallest value across the default and
/// all sources (most restrictive source wins).
/// </para>
/// <para>
/// <see cref="LimitType.MAX"/> takes the largest value across the default and
/// all sources (strongest demand wins).
/// </para>
/// </summary>
[System.Serializable]
public class LimitGroup<T> where T : struct, IComparable, IConvertible, IFormattable
{
    public float value { get; private set; } = 1f;
    private float defaultVal;

    public struct LimitEntry
    {
        public T tag;
        public float limit;

        public LimitEntry(T _tag, float _limit)
        {
            tag = _tag;
            limit = _limit;
        }
    }

    public enum LimitType
    {
        MIN = 0,
        MAX
    };
    private LimitType limitType;

    public event Action onUpdate;

    // Ordered list of active source tags and their requested limits.
    private readonly List<LimitEntry> limits = new List<LimitEntry>();

    public bool empty => limits.Count == 0;

    public LimitGroup(float _defaultVal, LimitType _limitType)
    {
        defaultVal = _defaultVal;
        limitType = _limitType;
        value = defaultVal;
    }

    public void Add(T tag, float value)
    {
        for (int i = 0; i < limits.Count; i++)
        {
            LimitEntry entry = limits[i];
            if (entry.tag.Equals(tag))
            {
                entry.limit = value;
                limits[i] = entry;
                Update();
                return;
            }
        }

        limits.Add(new LimitEntry(tag, value));
        Update();
    }

    public void Set(T tag, float value)
    {
        for (int i = 0; i < limits.Count; i++)
        {
            LimitEntry entry = limits[i];
            if (entry.tag.Equals(tag))
            {
                entry.limit = value;
                limits[i] = entry;
                Update();
                return;
            }
        }
    }

    public bool Has(T tag)
    {
        for (int i = 0; i < limits.Count; i++)
        {
            LimitEntry entry = limits[i];
            if (entry.tag.Equals(tag))
                return true;
        }
        return false;
    }

    public void Remove(T tag)
    {
        for (int i = 0; i < limits.Count; i++)
        {
            LimitEntry entry = limits[i];
            if (entry.tag.Equals(tag))
            {
                limits.RemoveAt(i);
                Update();
                return;
            }
        }
    }

    public float? Get(T tag)
    {
        for (int i = 0; i < limits.Count; i++)
        {
            LimitEntry entry = limits[i];
            if (entry.tag.Equals(tag))
                return limits[i].limit;
        }
        return null;
    }

    public override string ToString()
    {
        string val = value.ToString() + " = ";
        foreach (LimitEntry limit in limits)
        {
            val += limit.tag.ToString() + ":" + limit.limit.ToString() + " + ";
        }
        return val;
    }

    public void Reset(bool invokeUpdate = true)
    {
        limits.Clear();
        if (invokeUpdate)
            Update();
    }

    public void CopyFrom(LimitGroup<T> other)
    {
        limits.Clear();
        foreach (LimitEntry entry in other.limits)
            limits.Add(entry);
        Update();
    }

    public void Update()
    {
        value = defaultVal;
        foreach (LimitEntry limit in limits)
        {
            switch (limitType)
            {
                case LimitType.MIN:
                    // Most restrictive source wins.
                    value = Mathf.Min(limit.limit, value);
                    break;
                case LimitType.MAX:
                    // Strongest demand wins.
                    value = Mathf.Max(limit.limit, value);
                    break;
            }
        }
        onUpdate?.Invoke();
    }
}

/// <summary>
/// Boolean counterpart to <see cref="LimitGroup{T}"/>: any active source tag
/// flips the value away from the default, so several independent sources can
/// each impose the flag without stepping on each other.
/// </summary>
public class BoolLimitGroup<T> where T : struct, IComparable, IConvertible, IFormattable
{
    public System.Action onUpdate;
    public Action onLimitsChanged;
    private bool defaultValue;
    private readonly List<T> limits = new List<T>();

    public BoolLimitGroup(bool _defaultValue, Action defaultOnUpdate = null)
    {
        if (defaultOnUpdate != null)
            onUpdate = defaultOnUpdate;
        defaultValue = _defaultValue;
        value = defaultValue;
    }

    public bool value { get; private set; }

    public void Add(T tag)
    {
        if (limits.Contains(tag)) return;
        limits.Add(tag);
        Update();
    }

    public void Remove(T tag)
    {
        limits.Remove(tag);
        Update();
    }

    public bool Has(T tag) => limits.Contains(tag);

    public void Reset(bool invokeUpdate = true)
    {
        bool oldValue = value;
        value = defaultValue;
        limits.Clear();
        if (oldValue != value && invokeUpdate)
            onUpdate?.Invoke();
    }

    public T? GetHighestEntry()
    {
        if (limits.Count == 0)
            return null;

        T highestEntry = default;
        for (int i = 0; i < limits.Count; i++)
        {
            if (limits[i].CompareTo(highestEntry) > 0)
                highestEntry = limits[i];
        }

        return highestEntry;
    }

    public void Update()
    {
        bool oldValue = value;
        value = limits.Count > 0 ? !defaultValue : defaultValue;
        onLimitsChanged?.Invoke();
        if (oldValue != value)
            onUpdate?.Invoke();
    }

    public override string ToString()
    {
        string val = value.ToString() + " = ";
        foreach (T limit in limits)
        {
            val += limit.ToString() + ",";
        }
        return val;
    }
}
