// Stand-in for the Unity engine's Object.Instantiate: copies an object (a GameObject with its children and
// components, a component's whole object, a ScriptableObject or an asset) by copying the fields Unity would
// serialize; references into the copied hierarchy are remapped to the copy. Events keep their listeners, and a
// listener on an object of the copied hierarchy calls that object's copy.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine.Events;

namespace UnityEngine
{
    internal static class Cloner
    {
        static readonly Assembly s_standIn = typeof(Object).Assembly;
        const BindingFlags Fields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        sealed class Map : Dictionary<Object, Object> { public Map() : base(ReferenceEqualityComparer.Instance) { } }

        internal static Object Clone(Object original, Transform parent, bool worldSpace, Vector3? position, Quaternion? rotation)
        {
            if ((object)original == null || original.m_destroyed)
                throw new ArgumentException("The Object you want to instantiate is null.");
            var map = new Map();
            switch (original)
            {
                case GameObject g:
                    return CloneHierarchy(g, parent, worldSpace, position, rotation, map);
                case Component c:
                    CloneHierarchy(c.m_gameObject, parent, worldSpace, position, rotation, map);
                    return map[c];
                default:
                    var copy = (Object)New(original.GetType());
                    copy.m_id = Object.NextId();
                    copy.name = original.name + "(Clone)";
                    map[original] = copy;
                    CopyFields(original, copy, original.GetType(), map, 0);
                    if (copy is ScriptableObject so) EngineLoop.InitScriptable(so);
                    return copy;
            }
        }

        static GameObject CloneHierarchy(GameObject src, Transform parent, bool worldSpace, Vector3? position, Quaternion? rotation, Map map)
        {
            GameObject copy = Build(src, map);
            copy.name = src.name + "(Clone)";
            foreach (KeyValuePair<Object, Object> pair in new List<KeyValuePair<Object, Object>>(map))
                if (pair.Key is Component sc && !(sc is Transform)) CopyComponent(sc, (Component)pair.Value, map);

            Transform st = src.m_transform, ct = copy.m_transform;
            if (parent != null)
            {
                ct.m_parent = parent;
                parent.m_children.Add(ct);
            }
            if (position.HasValue) ct.SetPositionAndRotation(position.Value, rotation.Value);
            else if (parent == null || worldSpace)
            {
                ct.SetPositionAndRotation(st.position, st.rotation);
                if (parent != null) ct.localScale = Vector3.Scale(st.lossyScale, new Vector3(1f / parent.lossyScale.x, 1f / parent.lossyScale.y, 1f / parent.lossyScale.z));
            }
            if (copy.activeInHierarchy) EngineLoop.HierarchyActiveChanged(copy, true);
            return copy;
        }

        // Makes the objects and (blank) components of the hierarchy, without running any message.
        static GameObject Build(GameObject src, Map map)
        {
            bool rect = src.m_transform is RectTransform;
            var copy = new GameObject(src.name, rect ? new[] { typeof(RectTransform) } : Type.EmptyTypes);
            copy.m_activeSelf = src.m_activeSelf;
            copy.layer = src.layer;
            copy.tag = src.tag;
            copy.isStatic = src.isStatic;
            map[src] = copy;
            Transform st = src.m_transform, ct = copy.m_transform;
            map[st] = ct;
            ct.localPosition = st.localPosition;
            ct.localRotation = st.localRotation;
            ct.localScale = st.localScale;
            if (st is RectTransform sr && ct is RectTransform cr)
            {
                cr.anchorMin = sr.anchorMin; cr.anchorMax = sr.anchorMax; cr.pivot = sr.pivot; cr.sizeDelta = sr.sizeDelta;
            }
            foreach (Component sc in src.m_components)
            {
                if (sc is Transform) continue;
                var cc = (Component)New(sc.GetType());
                cc.m_gameObject = copy;
                copy.m_components.Add(cc);
                EngineLoop.RegisterComponent(cc);
                map[sc] = cc;
            }
            foreach (Transform child in st.m_children)
            {
                GameObject cg = Build(child.m_gameObject, map);
                cg.m_transform.m_parent = ct;
                ct.m_children.Add(cg.m_transform);
            }
            return copy;
        }

        static void CopyComponent(Component src, Component dst, Map map)
        {
            if (src is Behaviour sb && dst is Behaviour db) db.m_enabled = sb.m_enabled;
            CopyFields(src, dst, src.GetType(), map, 0);
        }

        static object New(Type type)
        {
            try { return Activator.CreateInstance(type, true); }
            catch (MissingMethodException)
            {
                object o = RuntimeHelpers.GetUninitializedObject(type);
                if (o is Object uo) { uo.m_id = Object.NextId(); uo.name = ""; }
                return o;
            }
        }

        static bool IsCoreBase(Type t) => t == typeof(Object) || t == typeof(Component) || t == typeof(Behaviour)
            || t == typeof(MonoBehaviour) || t == typeof(ScriptableObject) || t == typeof(Transform) || t == typeof(GameObject)
            || t == typeof(object) || t == typeof(ValueType);

        // Copies the fields declared from `type` up to the engine's base classes. Types of the stand-in copy all
        // their fields (they keep the state Unity keeps natively); project types copy what Unity serializes.
        static void CopyFields(object src, object dst, Type type, Map map, int depth)
        {
            for (Type t = type; t != null && !IsCoreBase(t); t = t.BaseType)
            {
                bool all = t.Assembly == s_standIn;
                foreach (FieldInfo f in t.GetFields(Fields))
                {
                    if (f.IsLiteral || typeof(Delegate).IsAssignableFrom(f.FieldType)) continue;
                    if (!all && !IsSerialized(f)) continue;
                    f.SetValue(dst, CloneValue(f.GetValue(src), map, depth + 1, all));
                }
            }
        }

        static bool IsSerialized(FieldInfo f)
        {
            if (f.IsStatic || f.IsInitOnly || f.IsNotSerialized) return false;
            if (!f.IsPublic && !f.IsDefined(typeof(SerializeField), true)) return false;
            return CanSerialize(f.FieldType);
        }

        static bool CanSerialize(Type t)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t)) return true;
            // Nested collections such as an array of arrays or a List of Lists pass this check and
            // get copied, while Unity's serializer skips them.
            if (t.IsArray) return t.GetArrayRank() == 1 && CanSerialize(t.GetElementType());
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return CanSerialize(t.GetGenericArguments()[0]);
            if (typeof(UnityEventBase).IsAssignableFrom(t)) return true;
            // A field marked [SerializeReference] with an interface or abstract type is not copied
            // here, whereas Unity serializes it by reference.
            if (t.IsInterface || t.IsAbstract || typeof(Delegate).IsAssignableFrom(t)) return false;
            if (t.Assembly == s_standIn)
                return t.IsSerializable || (t.IsValueType && (t.Namespace == "UnityEngine" || t.Namespace == "Unity.Mathematics"))
                    || t == typeof(AnimationCurve) || t.Name == "Gradient";
            return IsUserSerializable(t);
        }

        static bool IsUserSerializable(Type t) => t.IsSerializable && t.Assembly != typeof(object).Assembly && !(t.Namespace ?? "").StartsWith("System");

        static object CloneValue(object v, Map map, int depth, bool all)
        {
            switch (v)
            {
                // A null field stays null in the copy, while Unity's serializer gives a field of a
                // plain serializable class a new default instance.
                case null: return null;
                case Object o: return map.TryGetValue(o, out Object m) ? m : o;
                case string _: return v;
                case Array a:
                {
                    var copy = Array.CreateInstance(a.GetType().GetElementType(), a.Length);
                    for (int i = 0; i < a.Length; i++) copy.SetValue(CloneValue(a.GetValue(i), map, depth + 1, all), i);
                    return copy;
                }
                case UnityEventBase e:
                {
                    var copy = (UnityEventBase)Activator.CreateInstance(e.GetType(), true);
                    e.CopyListenersTo(copy, d => d.Target is Object target && map.TryGetValue(target, out Object to) ? Delegate.CreateDelegate(d.GetType(), to, d.Method) : d);
                    return copy;
                }
            }
            Type t = v.GetType();
            if (t.IsPrimitive || t.IsEnum) return v;
            if (t.IsGenericType)
            {
                Type def = t.GetGenericTypeDefinition();
                if (def == typeof(List<>))
                {
                    var list = (IList)Activator.CreateInstance(t);
                    foreach (object item in (IList)v) list.Add(CloneValue(item, map, depth + 1, all));
                    return list;
                }
                if (def == typeof(Dictionary<,>) || def == typeof(HashSet<>)) return Activator.CreateInstance(t, v);
            }
            if (depth > 10) return t.IsValueType || all ? v : null;
            bool standIn = t.Assembly == s_standIn;
            if (standIn && v is IDisposable) return all ? v : null;   // buffers and other device handles are shared
            if (t.IsValueType && standIn) return v;
            if (!standIn && !IsUserSerializable(t)) return all ? v : null;
            if (standIn && !t.IsValueType && !all && !CanSerialize(t)) return null;
            object c = t.IsValueType ? RuntimeHelpers.GetUninitializedObject(t) : New(t);
            CopyFields(v, c, t, map, depth);
            return c;
        }
    }
}
