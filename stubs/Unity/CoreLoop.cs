// Stand-in for the Unity engine's player loop (UnityEngine.Time, coroutines, yield instructions) plus EngineLoop,
// the host-facing entry that does what the Unity player does: scene start (Awake/OnEnable in execution order),
// frames (Start, FixedUpdate, Update, coroutines, Invoke, LateUpdate, deferred Destroy) and a full reset.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;

namespace UnityEngine
{
    public static class Time
    {
        internal static double s_time, s_unscaledTime, s_fixedTime;
        internal static float s_deltaTime, s_unscaledDeltaTime;
        internal static bool s_inFixed;
        internal static readonly Stopwatch s_clock = Stopwatch.StartNew();

        public static float deltaTime => s_inFixed ? fixedDeltaTime : s_deltaTime;
        public static float unscaledDeltaTime => s_unscaledDeltaTime;
        /// <summary>
        /// Returns the frame's scaled delta unchanged, while Unity's smoothDeltaTime is smoothed
        /// over recent frames.
        /// </summary>
        public static float smoothDeltaTime => s_deltaTime;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float fixedUnscaledDeltaTime => fixedDeltaTime;
        public static float maximumDeltaTime { get; set; } = 1f / 3f;
        public static float time => (float)timeAsDouble;
        public static double timeAsDouble => s_inFixed ? s_fixedTime : s_time;
        public static float fixedTime => (float)s_fixedTime;
        public static double fixedTimeAsDouble => s_fixedTime;
        public static float unscaledTime => (float)s_unscaledTime;
        public static double unscaledTimeAsDouble => s_unscaledTime;
        /// <summary>
        /// Equals time, so it counts from the last Reset rather than from a scene load as in Unity.
        /// </summary>
        public static float timeSinceLevelLoad => time;
        public static float realtimeSinceStartup => (float)s_clock.Elapsed.TotalSeconds;
        public static double realtimeSinceStartupAsDouble => s_clock.Elapsed.TotalSeconds;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; internal set; }
        public static bool inFixedTimeStep => s_inFixed;
    }

    public class YieldInstruction { }
    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public sealed class WaitForFixedUpdate : YieldInstruction { }
    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float m_Seconds;
        public WaitForSeconds(float seconds) { m_Seconds = seconds; }
    }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }
    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        double m_until = -1;
        public float waitTime { get; set; }
        public WaitForSecondsRealtime(float time) { waitTime = time; }
        public override bool keepWaiting
        {
            get
            {
                if (m_until < 0) m_until = Time.s_unscaledTime + waitTime;
                if (Time.s_unscaledTime < m_until) return true;
                m_until = -1;
                return false;
            }
        }
        public override void Reset() { m_until = -1; }
    }
    public sealed class WaitUntil : CustomYieldInstruction
    {
        readonly Func<bool> m_predicate;
        public WaitUntil(Func<bool> predicate) { m_predicate = predicate; }
        public override bool keepWaiting => !m_predicate();
    }
    public sealed class WaitWhile : CustomYieldInstruction
    {
        readonly Func<bool> m_predicate;
        public WaitWhile(Func<bool> predicate) { m_predicate = predicate; }
        public override bool keepWaiting => m_predicate();
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal enum Wait { None, NextFrame, Scaled, EndOfFrame, Other }
        internal readonly MonoBehaviour m_owner;
        internal readonly IEnumerator m_routine;
        internal bool m_done;
        internal Wait m_wait;
        internal int m_frame;
        internal double m_until;
        internal Coroutine m_child;          // the coroutine this one waits for
        internal bool m_ownsChild;           // child came from a nested IEnumerator
        internal List<Coroutine> m_waiters;  // coroutines waiting for this one
        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { m_owner = owner; m_routine = routine; }
    }

    public static class EngineLoop
    {
        // ---- public API -------------------------------------------------------------------------
        /// <summary>Seconds one RunFrame advances the clock by (unscaled).</summary>
        public static float FrameDelta { get; set; } = 1f / 60f;
        /// <summary>Raised at the start of every frame (before Start/Update), e.g. to advance input devices.</summary>
        public static event Action BeforeFrame;
        /// <summary>Raised at the end of every frame (after LateUpdate and the deferred destroys).</summary>
        public static event Action AfterFrame;
        /// <summary>Raised by Reset after everything is destroyed, for stand-in parts to clear their statics.</summary>
        public static event Action OnReset;
        /// <summary>True between BeginScene and EndScene.</summary>
        public static bool InScene => s_sceneMode;

        /// <summary>From now AddComponent/activation on active objects defers Awake/OnEnable until EndScene.</summary>
        public static void BeginScene()
        {
            RunInitializeOnLoad();
            s_sceneMode = true;
        }

        /// <summary>Runs the deferred Awake then OnEnable of each component, in [DefaultExecutionOrder] then creation order.</summary>
        public static void EndScene()
        {
            s_sceneMode = false;
            List<Component> pending = s_pending;
            s_pending = new List<Component>();
            pending.Sort(CompareOrder);
            foreach (Component c in pending)
            {
                c.m_pendingActivate = false;
                DoActivate(c);
            }
        }

        /// <summary>Runs one frame.</summary>
        public static void RunFrame()
        {
            if (s_sceneMode) EndScene();
            RunInitializeOnLoad();
            Time.frameCount++;
            float dt = FrameDelta;
            Time.s_unscaledDeltaTime = dt;
            // The scaled delta is not capped at maximumDeltaTime, unlike Unity's deltaTime. Here
            // that value only bounds how many fixed steps one frame may run.
            Time.s_deltaTime = dt * Time.timeScale;
            Time.s_unscaledTime += dt;
            Time.s_time += Time.s_deltaTime;
            Raise(BeforeFrame);

            RunStarts();
            int steps = 0, maxSteps = Math.Max(1, (int)Math.Ceiling(Time.maximumDeltaTime / Time.fixedDeltaTime));
            while (Time.s_fixedTime + Time.fixedDeltaTime <= Time.s_time + 1e-9 && steps++ < maxSteps)
            {
                Time.s_fixedTime += Time.fixedDeltaTime;
                Time.s_inFixed = true;
                try { RunMessage(m => m.FixedUpdate); }
                finally { Time.s_inFixed = false; }
            }
            if (steps > maxSteps) Time.s_fixedTime = Time.s_time;
            RunMessage(m => m.Update);
            RunCoroutines(false);
            RunInvokes();
            RunMessage(m => m.LateUpdate);
            RunCoroutines(true);
            RunDestroys();
            Raise(AfterFrame);
        }

        /// <summary>Runs count frames.</summary>
        public static void RunFrames(int count) { for (int i = 0; i < count; i++) RunFrame(); }

        /// <summary>Destroys everything, resets Time and the stand-in's statics (between scenes/tests).</summary>
        public static void Reset()
        {
            s_sceneMode = false;
            foreach (Component c in s_components.ToArray())
                if (!c.m_destroyed && c.m_awoken) Send(c, Messages.Of(c.GetType()).OnApplicationQuit);
            foreach (GameObject g in s_gameObjects.ToArray())
                if (!g.m_destroyed && g.transform.m_parent == null) DestroyNow(g);
            foreach (ScriptableObject so in s_scriptables.ToArray()) DestroyNow(so);
            s_gameObjects.Clear(); s_components.Clear(); s_scriptables.Clear(); s_loop.Clear();
            s_pending.Clear(); s_destroyQueue.Clear(); s_timedDestroys.Clear();
            s_coroutines.Clear(); s_invokes.Clear();
            Time.s_time = Time.s_unscaledTime = Time.s_fixedTime = 0;
            Time.s_deltaTime = Time.s_unscaledDeltaTime = 0;
            Time.s_inFixed = false;
            Time.frameCount = 0;
            Time.timeScale = 1f;
            Time.fixedDeltaTime = 0.02f;
            FrameDelta = 1f / 60f;
            Random.InitState(0);
            Application.ResetState();
            s_initDone = false;
            Raise(OnReset);
        }

        // ---- registry ---------------------------------------------------------------------------
        static bool s_sceneMode, s_initDone, s_loopDirty;
        static List<Component> s_pending = new List<Component>();
        static readonly List<GameObject> s_gameObjects = new List<GameObject>();
        static readonly List<Component> s_components = new List<Component>();
        static readonly List<ScriptableObject> s_scriptables = new List<ScriptableObject>();
        static readonly List<Component> s_loop = new List<Component>();

        internal static void RegisterGameObject(GameObject g) => s_gameObjects.Add(g);
        internal static void RegisterComponent(Component c)
        {
            s_components.Add(c);
            if (Messages.Of(c.GetType()).InLoop) { s_loop.Add(c); s_loopDirty = true; }
        }
        internal static void InitScriptable(ScriptableObject so)
        {
            s_scriptables.Add(so);
            Messages m = Messages.Of(so.GetType());
            so.m_awoken = true;
            Send(so, m.Awake);
            if (so.m_destroyed) return;
            so.m_enabledCalled = true;
            Send(so, m.OnEnable);
        }

        internal static IEnumerable<Object> LiveObjects(Type type, bool includeInactive)
        {
            if (type.IsAssignableFrom(typeof(GameObject)))
                foreach (GameObject g in s_gameObjects.ToArray())
                    if (!g.m_destroyed && (includeInactive || g.activeInHierarchy)) yield return g;
            if (!type.IsClass || type.IsAssignableFrom(typeof(Component)) || typeof(Component).IsAssignableFrom(type))
                foreach (Component c in s_components.ToArray())
                    if (!c.m_destroyed && type.IsInstanceOfType(c) && (includeInactive || c.m_gameObject.activeInHierarchy)) yield return c;
            if (!type.IsClass || type.IsAssignableFrom(typeof(ScriptableObject)) || typeof(ScriptableObject).IsAssignableFrom(type))
                foreach (ScriptableObject so in s_scriptables.ToArray())
                    if (!so.m_destroyed && type.IsInstanceOfType(so)) yield return so;
        }

        // ---- messages ---------------------------------------------------------------------------
        internal sealed class Messages
        {
            static readonly Dictionary<Type, Messages> s_cache = new Dictionary<Type, Messages>();
            public MethodInfo Awake, OnEnable, Start, FixedUpdate, Update, LateUpdate, OnDisable, OnDestroy, OnApplicationQuit;
            public int Order;
            public bool InLoop => Start != null || FixedUpdate != null || Update != null || LateUpdate != null;

            public static Messages Of(Type type)
            {
                if (s_cache.TryGetValue(type, out Messages m)) return m;
                m = new Messages
                {
                    Awake = Find(type, "Awake"), OnEnable = Find(type, "OnEnable"), Start = Find(type, "Start"),
                    FixedUpdate = Find(type, "FixedUpdate"), Update = Find(type, "Update"), LateUpdate = Find(type, "LateUpdate"),
                    OnDisable = Find(type, "OnDisable"), OnDestroy = Find(type, "OnDestroy"), OnApplicationQuit = Find(type, "OnApplicationQuit"),
                };
                var order = (DefaultExecutionOrder)Attribute.GetCustomAttribute(type, typeof(DefaultExecutionOrder), true);
                m.Order = order != null ? order.order : 0;
                s_cache[type] = m;
                return m;
            }
            internal static MethodInfo Find(Type type, string name)
            {
                for (Type t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject) && t != typeof(Object); t = t.BaseType)
                {
                    MethodInfo mi = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                        null, Type.EmptyTypes, null);
                    if (mi != null) return mi;
                }
                return null;
            }
        }

        internal static void Send(Object target, MethodInfo method)
        {
            if (method == null) return;
            try
            {
                object result = method.Invoke(target, null);
                // Any message, or any Invoke target, that returns an IEnumerator is started as a
                // coroutine here. Unity treats Start this way but not Awake or Update.
                if (result is IEnumerator e && target is MonoBehaviour mb) mb.StartCoroutine(e);
            }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e, target); }
            catch (Exception e) { Debug.LogException(e, target); }
        }

        static int CompareOrder(Component a, Component b)
        {
            int c = Messages.Of(a.GetType()).Order.CompareTo(Messages.Of(b.GetType()).Order);
            return c != 0 ? c : a.m_id.CompareTo(b.m_id);
        }

        static void Raise(Action a)
        {
            if (a == null) return;
            foreach (Action h in a.GetInvocationList())
            {
                try { h(); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }

        static void RunInitializeOnLoad()
        {
            if (s_initDone) return;
            s_initDone = true;
            foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                // Every parameterless static method marked RuntimeInitializeOnLoadMethod runs in
                // one sweep, regardless of the load type Unity uses to run such methods at
                // different points of startup. The sweep runs again after each Reset.
                if (asm.IsDynamic || asm.GetName().Name.StartsWith("System") || asm.GetName().Name.StartsWith("Microsoft")) continue;
                Type[] types;
                try { types = asm.GetTypes(); } catch (ReflectionTypeLoadException e) { types = Array.FindAll(e.Types, t => t != null); }
                foreach (Type t in types)
                    foreach (MethodInfo mi in t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (!t.ContainsGenericParameters && mi.GetParameters().Length == 0 && mi.IsDefined(typeof(RuntimeInitializeOnLoadMethodAttribute), false))
                            Send(null, mi);
            }
        }

        // ---- activation -------------------------------------------------------------------------
        /// Awake (once) then OnEnable (if enabled) for a component whose object is active in the hierarchy.
        internal static void Activate(Component c)
        {
            if (s_sceneMode)
            {
                if (!c.m_pendingActivate) { c.m_pendingActivate = true; s_pending.Add(c); }
                return;
            }
            DoActivate(c);
        }

        static void DoActivate(Component c)
        {
            if (c.m_destroyed || c.m_gameObject == null || !c.m_gameObject.activeInHierarchy) return;
            Messages m = Messages.Of(c.GetType());
            if (!c.m_awoken)
            {
                c.m_awoken = true;
                Send(c, m.Awake);
            }
            if (!c.m_destroyed && !c.m_enabledCalled && c.LoopEnabled && c.m_gameObject.activeInHierarchy)
            {
                c.m_enabledCalled = true;
                Send(c, m.OnEnable);
            }
        }

        internal static void Deactivate(Component c, bool stopCoroutines)
        {
            if (stopCoroutines && c is MonoBehaviour mb) StopAllCoroutines(mb);
            if (!c.m_enabledCalled) return;
            c.m_enabledCalled = false;
            Send(c, Messages.Of(c.GetType()).OnDisable);
        }

        internal static void HierarchyActiveChanged(GameObject root, bool active)
        {
            var objects = new List<GameObject> { root };
            foreach (Transform t in root.m_transform.m_children.ToArray()) Collect(t.m_gameObject, objects);
            foreach (GameObject g in objects)
                foreach (Component c in g.m_components.ToArray())
                {
                    if (active) Activate(c);
                    else Deactivate(c, true);
                }
        }

        // Pre-order list of the object and its descendants whose own active flag is set.
        static void Collect(GameObject g, List<GameObject> into)
        {
            if (!g.m_activeSelf) return;
            into.Add(g);
            foreach (Transform t in g.m_transform.m_children.ToArray()) Collect(t.m_gameObject, into);
        }

        // ---- frame phases -----------------------------------------------------------------------
        static List<Component> LoopSnapshot()
        {
            if (s_loopDirty)
            {
                s_loop.RemoveAll(c => c.m_destroyed);
                s_loop.Sort(CompareOrder);
                s_loopDirty = false;
            }
            return new List<Component>(s_loop);
        }

        static void RunStarts()
        {
            for (int pass = 0; pass < 8; pass++)
            {
                bool any = false;
                foreach (Component c in LoopSnapshot())
                {
                    if (c.m_started || c.m_destroyed || !c.m_enabledCalled) continue;
                    c.m_started = true;
                    any = true;
                    Send(c, Messages.Of(c.GetType()).Start);
                }
                if (!any) break;
            }
        }

        static void RunMessage(Func<Messages, MethodInfo> pick)
        {
            foreach (Component c in LoopSnapshot())
            {
                if (!c.m_started || c.m_destroyed || !c.m_enabledCalled) continue;
                Send(c, pick(Messages.Of(c.GetType())));
            }
        }

        // ---- coroutines -------------------------------------------------------------------------
        static readonly List<Coroutine> s_coroutines = new List<Coroutine>();

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var co = new Coroutine(owner, routine);
            s_coroutines.Add(co);
            Step(co);
            return co;
        }

        // Advances the coroutine until it waits for something or ends.
        static void Step(Coroutine co)
        {
            while (!co.m_done)
            {
                bool moved;
                try { moved = co.m_routine.MoveNext(); }
                catch (Exception e) { Debug.LogException(e, co.m_owner); Finish(co); return; }
                if (!moved) { Finish(co); return; }
                if (SetWait(co, co.m_routine.Current)) return;
            }
        }

        // Returns true when the coroutine must wait, false when it can go on at once.
        static bool SetWait(Coroutine co, object y)
        {
            co.m_frame = Time.frameCount;
            co.m_child = null;
            co.m_ownsChild = false;
            switch (y)
            {
                case null:
                    co.m_wait = Coroutine.Wait.NextFrame; return true;
                case WaitForSeconds ws:
                    co.m_wait = Coroutine.Wait.Scaled; co.m_until = Time.s_time + ws.m_Seconds; return true;
                case WaitForEndOfFrame _:
                    co.m_wait = Coroutine.Wait.EndOfFrame; return true;
                case Coroutine other:
                    if (other.m_done) return false;
                    return WaitFor(co, other, false);
                case IEnumerator nested:
                    var child = new Coroutine(co.m_owner, nested);
                    s_coroutines.Add(child);
                    Step(child);
                    if (child.m_done) return false;
                    return WaitFor(co, child, true);
                // Any other yielded value, WaitForFixedUpdate included, resumes in the next
                // frame's coroutine pass after Update. Unity resumes a WaitForFixedUpdate right
                // after the next FixedUpdate.
                default:
                    co.m_wait = Coroutine.Wait.NextFrame; return true;
            }
        }

        static bool WaitFor(Coroutine co, Coroutine other, bool owns)
        {
            co.m_wait = Coroutine.Wait.Other;
            co.m_child = other;
            co.m_ownsChild = owns;
            (other.m_waiters ??= new List<Coroutine>()).Add(co);
            return true;
        }

        static void Finish(Coroutine co)
        {
            if (co.m_done) return;
            co.m_done = true;
            if (co.m_child != null && co.m_ownsChild) Finish(co.m_child);
            List<Coroutine> waiters = co.m_waiters;
            co.m_waiters = null;
            if (waiters == null) return;
            foreach (Coroutine w in waiters)
                if (!w.m_done && w.m_child == co && OwnerAlive(w)) { w.m_child = null; Step(w); }
        }

        static bool OwnerAlive(Coroutine co) => !co.m_owner.m_destroyed && co.m_owner.m_gameObject.activeInHierarchy;

        static void RunCoroutines(bool endOfFrame)
        {
            foreach (Coroutine co in s_coroutines.ToArray())
            {
                if (co.m_done) continue;
                if (!OwnerAlive(co)) { Kill(co); continue; }
                bool ready;
                switch (co.m_wait)
                {
                    case Coroutine.Wait.EndOfFrame: ready = endOfFrame; break;
                    case Coroutine.Wait.NextFrame: ready = !endOfFrame && Time.frameCount > co.m_frame; break;
                    case Coroutine.Wait.Scaled: ready = !endOfFrame && Time.frameCount > co.m_frame && Time.s_time >= co.m_until - 1e-9; break;
                    default: ready = false; break;
                }
                if (ready) Step(co);
            }
            s_coroutines.RemoveAll(c => c.m_done);
        }

        static void Kill(Coroutine co)
        {
            if (co.m_done) return;
            co.m_done = true;
            co.m_waiters = null;
            if (co.m_child != null && co.m_ownsChild) Kill(co.m_child);
        }

        internal static void StopCoroutine(MonoBehaviour owner, Coroutine co, IEnumerator routine)
        {
            foreach (Coroutine c in s_coroutines.ToArray())
                if (c.m_owner == owner && !c.m_done && (c == co || (routine != null && c.m_routine == routine)))
                    Finish(c);
        }

        internal static void StopAllCoroutines(MonoBehaviour owner)
        {
            foreach (Coroutine c in s_coroutines.ToArray())
                if (c.m_owner == owner) Kill(c);
        }

        // ---- Invoke -----------------------------------------------------------------------------
        sealed class InvokeEntry { public MonoBehaviour Owner; public string Name; public double Time; public float Rate; public bool Dead; }
        static readonly List<InvokeEntry> s_invokes = new List<InvokeEntry>();

        internal static void AddInvoke(MonoBehaviour owner, string name, float delay, float rate)
            => s_invokes.Add(new InvokeEntry { Owner = owner, Name = name, Time = Time.s_time + delay, Rate = rate });

        internal static void CancelInvoke(MonoBehaviour owner, string name)
        {
            foreach (InvokeEntry e in s_invokes) if (e.Owner == owner && (name == null || e.Name == name)) e.Dead = true;
        }

        internal static bool IsInvoking(MonoBehaviour owner, string name)
            => s_invokes.Exists(e => !e.Dead && e.Owner == owner && (name == null || e.Name == name));

        static void RunInvokes()
        {
            foreach (InvokeEntry e in s_invokes.ToArray())
            {
                if (e.Dead) continue;
                if (e.Owner.m_destroyed) { e.Dead = true; continue; }
                if (Time.s_time + 1e-9 < e.Time) continue;
                if (e.Rate > 0f) e.Time += e.Rate; else e.Dead = true;
                MethodInfo mi = Messages.Find(e.Owner.GetType(), e.Name);
                if (mi == null) Debug.LogError($"Trying to Invoke method: {e.Owner.GetType().Name}.{e.Name} couldn't be called.");
                else Send(e.Owner, mi);
            }
            s_invokes.RemoveAll(e => e.Dead);
        }

        // ---- destruction ------------------------------------------------------------------------
        static readonly List<Object> s_destroyQueue = new List<Object>();
        static readonly List<(Object obj, double time)> s_timedDestroys = new List<(Object, double)>();

        internal static void DestroyLater(Object obj, float t)
        {
            if ((object)obj == null || obj.m_destroyed) return;
            if (t > 0f) { s_timedDestroys.Add((obj, Time.s_time + t)); return; }
            if (obj.m_pendingDestroy) return;
            obj.m_pendingDestroy = true;
            s_destroyQueue.Add(obj);
        }

        static void RunDestroys()
        {
            for (int i = s_timedDestroys.Count - 1; i >= 0; i--)
                if (s_timedDestroys[i].time <= Time.s_time + 1e-9)
                {
                    Object o = s_timedDestroys[i].obj;
                    s_timedDestroys.RemoveAt(i);
                    DestroyLater(o, 0f);
                }
            for (int guard = 0; s_destroyQueue.Count > 0 && guard < 64; guard++)
            {
                Object[] batch = s_destroyQueue.ToArray();
                s_destroyQueue.Clear();
                foreach (Object o in batch) DestroyNow(o);
            }
            s_gameObjects.RemoveAll(g => g.m_destroyed);
            s_components.RemoveAll(c => c.m_destroyed);
            s_scriptables.RemoveAll(s => s.m_destroyed);
        }

        internal static void DestroyNow(Object obj)
        {
            if ((object)obj == null || obj.m_destroyed) return;
            switch (obj)
            {
                case GameObject g: DestroyGameObject(g); break;
                case Transform t: Debug.LogError($"Can't destroy Transform component of '{t.name}'."); break;
                case Component c:
                    Deactivate(c, true);
                    if (c.m_awoken) Send(c, Messages.Of(c.GetType()).OnDestroy);
                    MarkDestroyed(c);
                    c.m_gameObject?.m_components.Remove(c);
                    break;
                default:
                    Messages m = Messages.Of(obj.GetType());
                    if (obj.m_enabledCalled) { obj.m_enabledCalled = false; Send(obj, m.OnDisable); }
                    if (obj.m_awoken) Send(obj, m.OnDestroy);
                    obj.m_destroyed = true;
                    break;
            }
        }

        static void DestroyGameObject(GameObject root)
        {
            var all = new List<GameObject>();
            CollectAll(root, all);
            foreach (GameObject g in all)
                foreach (Component c in g.m_components.ToArray()) Deactivate(c, true);
            foreach (GameObject g in all)
                foreach (Component c in g.m_components.ToArray())
                    if (c.m_awoken && !c.m_destroyed) Send(c, Messages.Of(c.GetType()).OnDestroy);
            foreach (GameObject g in all)
            {
                foreach (Component c in g.m_components) MarkDestroyed(c);
                g.m_destroyed = true;
            }
            root.m_transform.m_parent?.m_children.Remove(root.m_transform);
            root.m_transform.m_parent = null;
        }

        static void MarkDestroyed(Component c)
        {
            c.m_destroyed = true;
            s_loopDirty = true;
            if (c is MonoBehaviour mb) { StopAllCoroutines(mb); CancelInvoke(mb, null); }
        }

        static void CollectAll(GameObject g, List<GameObject> into)
        {
            into.Add(g);
            foreach (Transform t in g.m_transform.m_children.ToArray()) CollectAll(t.m_gameObject, into);
        }
    }
}
