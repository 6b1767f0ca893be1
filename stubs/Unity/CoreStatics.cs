// Stand-in for the Unity engine's static services and attributes (UnityEngine.Debug, Application, Screen, Cursor,
// Gizmos, LayerMask, PlayerPrefs, the inspector/script attributes, UnityEngine.Events, SceneManagement,
// Assertions and Serialization) and the editor's UnityEditor.Events.UnityEventTools: logs go to the console,
// settings are kept, nothing is drawn.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static class Debug
    {
        /// <summary>
        /// isDebugBuild is always true here, whereas Unity gives true only in the editor and in
        /// development builds.
        /// </summary>
        public static bool isDebugBuild => true;
        public static bool developerConsoleVisible { get; set; }

        /// <summary>
        /// Messages are printed to standard output with a prefix for their type, then passed to
        /// Application.logMessageReceived, whereas Unity writes them to its own console and player
        /// log.
        /// </summary>
        static void Write(LogType type, string message, string stackTrace = "")
        {
            string prefix = type switch
            {
                LogType.Warning => "Warning: ", LogType.Error => "Error: ", LogType.Assert => "Assert: ",
                LogType.Exception => "Exception: ", _ => ""
            };
            Console.WriteLine(prefix + message);
            Application.Raise(message, stackTrace, type);
        }
        static string Text(object message) => message == null ? "Null" : message.ToString();

        public static void Log(object message) => Write(LogType.Log, Text(message));
        /// <summary>
        /// The context object is ignored here; in Unity it only marks which object the console
        /// entry points to.
        /// </summary>
        public static void Log(object message, Object context) => Write(LogType.Log, Text(message));
        public static void LogFormat(string format, params object[] args) => Write(LogType.Log, string.Format(format, args));
        public static void LogFormat(Object context, string format, params object[] args) => Write(LogType.Log, string.Format(format, args));
        public static void LogWarning(object message) => Write(LogType.Warning, Text(message));
        public static void LogWarning(object message, Object context) => Write(LogType.Warning, Text(message));
        public static void LogWarningFormat(string format, params object[] args) => Write(LogType.Warning, string.Format(format, args));
        public static void LogWarningFormat(Object context, string format, params object[] args) => Write(LogType.Warning, string.Format(format, args));
        public static void LogError(object message) => Write(LogType.Error, Text(message));
        public static void LogError(object message, Object context) => Write(LogType.Error, Text(message));
        public static void LogErrorFormat(string format, params object[] args) => Write(LogType.Error, string.Format(format, args));
        public static void LogErrorFormat(Object context, string format, params object[] args) => Write(LogType.Error, string.Format(format, args));
        public static void LogException(Exception exception) => Write(LogType.Exception, exception.ToString(), exception.StackTrace ?? "");
        public static void LogException(Exception exception, Object context) => LogException(exception);
        public static void Assert(bool condition) { if (!condition) Write(LogType.Assert, "Assertion failed"); }
        public static void Assert(bool condition, object message) { if (!condition) Write(LogType.Assert, Text(message)); }
        public static void Assert(bool condition, object message, Object context) => Assert(condition, message);
        public static void AssertFormat(bool condition, string format, params object[] args) { if (!condition) Write(LogType.Assert, string.Format(format, args)); }

        /// <summary>
        /// These draw nothing here, while Unity draws the lines in the Scene view.
        /// </summary>
        public static void DrawLine(Vector3 start, Vector3 end) { }
        public static void DrawLine(Vector3 start, Vector3 end, Color color, float duration = 0f, bool depthTest = true) { }
        public static void DrawRay(Vector3 start, Vector3 dir) { }
        public static void DrawRay(Vector3 start, Vector3 dir, Color color, float duration = 0f, bool depthTest = true) { }
        /// <summary>
        /// Break does nothing here, while Unity pauses the editor.
        /// </summary>
        public static void Break() { }
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;
        public static event Action quitting;
        internal static void Raise(string message, string stackTrace, LogType type)
        {
            LogCallback cb = logMessageReceived;
            if (cb == null) return;
            try { cb(message, stackTrace, type); }
            catch (Exception e) { Console.WriteLine("Exception in log handler: " + e); }
        }

        static string s_persistentDataPath;
        /// <summary>
        /// Unity's persistentDataPath is read-only and depends on the platform; here it defaults to
        /// a folder named persistent under the working directory, is created on each read, and can
        /// be set.
        /// </summary>
        public static string persistentDataPath
        {
            get
            {
                if (s_persistentDataPath == null) s_persistentDataPath = Path.Combine(Directory.GetCurrentDirectory(), "persistent");
                Directory.CreateDirectory(s_persistentDataPath);
                return s_persistentDataPath;
            }
            set => s_persistentDataPath = value;
        }
        /// <summary>
        /// dataPath is the application's base directory here, not Unity's Assets folder or player
        /// data folder.
        /// </summary>
        public static string dataPath => AppContext.BaseDirectory;
        public static string streamingAssetsPath => Path.Combine(dataPath, "StreamingAssets");
        /// <summary>
        /// These are fixed here: always playing, never the editor, always focused.
        /// </summary>
        public static bool isPlaying => true;
        public static bool isEditor => false;
        public static bool isFocused => true;
        public static bool runInBackground { get; set; } = true;
        public static int targetFrameRate { get; set; } = -1;
        /// <summary>
        /// The product name and versions are fixed strings here, not read from the project's
        /// settings.
        /// </summary>
        public static string productName => "LORRIVEX";
        public static string version => "1.0";
        public static string unityVersion => "6000.0";
        /// <summary>Set by Quit (the host decides when to stop).</summary>
        public static bool quitRequested { get; private set; }
        /// <summary>
        /// Quit here only sets quitRequested and raises quitting, while Unity ends the player;
        /// Quit(int) drops the exit code.
        /// </summary>
        public static void Quit() { quitRequested = true; quitting?.Invoke(); }
        public static void Quit(int exitCode) => Quit();
        internal static void ResetState()
        {
            quitRequested = false;
            Screen.width = 1920;
            Screen.height = 1080;
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            PlayerPrefs.DeleteAll();
        }
    }

    public static class Screen
    {
        /// <summary>
        /// Unity's Screen.width and height are read-only and follow the window; here they are plain
        /// settable values that Application.ResetState resets to 1920 by 1080.
        /// </summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
        public static float dpi => 96f;
        public static bool fullScreen { get; set; }
    }

    public enum CursorLockMode { None, Locked, Confined }
    /// <summary>
    /// Setting the lock state or visibility only stores it here; Unity applies it to the system
    /// cursor.
    /// </summary>
    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }

    /// <summary>
    /// Gizmos only keep color and matrix here and draw nothing.
    /// </summary>
    public static class Gizmos
    {
        public static Color color { get; set; } = Color.white;
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static void DrawLine(Vector3 from, Vector3 to) { }
        public static void DrawRay(Vector3 from, Vector3 direction) { }
        public static void DrawCube(Vector3 center, Vector3 size) { }
        public static void DrawWireCube(Vector3 center, Vector3 size) { }
        public static void DrawSphere(Vector3 center, float radius) { }
        public static void DrawWireSphere(Vector3 center, float radius) { }
    }

    public struct LayerMask
    {
        int m_Mask;
        public int value { get => m_Mask; set => m_Mask = value; }
        public static implicit operator int(LayerMask mask) => mask.m_Mask;
        public static implicit operator LayerMask(int mask) => new LayerMask { m_Mask = mask };
        /// <summary>
        /// Layer names come from this fixed list of built-in layers, not from the project's
        /// settings, so any other name gives -1 from NameToLayer and is skipped by GetMask.
        /// </summary>
        static readonly string[] s_names = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI" };
        public static int NameToLayer(string layerName) => Array.IndexOf(s_names, layerName);
        public static string LayerToName(int layer) => layer >= 0 && layer < s_names.Length ? s_names[layer] : "";
        public static int GetMask(params string[] layerNames)
        {
            int m = 0;
            foreach (string n in layerNames) { int l = NameToLayer(n); if (l >= 0) m |= 1 << l; }
            return m;
        }
    }

    /// <summary>In-memory player preferences.</summary>
    public static class PlayerPrefs
    {
        /// <summary>
        /// Values live only in memory for the life of the process and Save does nothing, whereas
        /// Unity stores PlayerPrefs on disk or in the registry.
        /// </summary>
        static readonly Dictionary<string, object> s_values = new Dictionary<string, object>();
        public static void SetInt(string key, int value) => s_values[key] = value;
        public static void SetFloat(string key, float value) => s_values[key] = value;
        public static void SetString(string key, string value) => s_values[key] = value;
        public static int GetInt(string key, int defaultValue = 0) => s_values.TryGetValue(key, out object v) && v is int i ? i : defaultValue;
        public static float GetFloat(string key, float defaultValue = 0f) => s_values.TryGetValue(key, out object v) && v is float f ? f : defaultValue;
        public static string GetString(string key, string defaultValue = "") => s_values.TryGetValue(key, out object v) && v is string s ? s : defaultValue;
        public static bool HasKey(string key) => s_values.ContainsKey(key);
        public static void DeleteKey(string key) => s_values.Remove(key);
        public static void DeleteAll() => s_values.Clear();
        public static void Save() { }
    }

    // ---- attributes ------------------------------------------------------------------------------
    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeReference : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public sealed class HideInInspector : Attribute { }
    public abstract class PropertyAttribute : Attribute { public int order { get; set; } }
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
    public sealed class HeaderAttribute : PropertyAttribute { public readonly string header; public HeaderAttribute(string header) { this.header = header; } }
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class TooltipAttribute : PropertyAttribute { public readonly string tooltip; public TooltipAttribute(string tooltip) { this.tooltip = tooltip; } }
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class RangeAttribute : PropertyAttribute
    {
        public readonly float min, max;
        public RangeAttribute(float min, float max) { this.min = min; this.max = max; }
    }
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class MinAttribute : PropertyAttribute { public readonly float min; public MinAttribute(float min) { this.min = min; } }
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
    public sealed class SpaceAttribute : PropertyAttribute { public readonly float height; public SpaceAttribute() { height = 8; } public SpaceAttribute(float height) { this.height = height; } }
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class TextAreaAttribute : PropertyAttribute
    {
        public readonly int minLines, maxLines;
        public TextAreaAttribute() { minLines = 3; maxLines = 3; }
        public TextAreaAttribute(int minLines, int maxLines) { this.minLines = minLines; this.maxLines = maxLines; }
    }
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class MultilineAttribute : PropertyAttribute { public MultilineAttribute() { } public MultilineAttribute(int lines) { } }
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class ColorUsageAttribute : PropertyAttribute
    {
        public readonly bool showAlpha, hdr;
        public ColorUsageAttribute(bool showAlpha) { this.showAlpha = showAlpha; }
        public ColorUsageAttribute(bool showAlpha, bool hdr) { this.showAlpha = showAlpha; this.hdr = hdr; }
    }
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0, m_Type1, m_Type2;
        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
        public RequireComponent(Type requiredComponent, Type requiredComponent2) { m_Type0 = requiredComponent; m_Type1 = requiredComponent2; }
        public RequireComponent(Type requiredComponent, Type requiredComponent2, Type requiredComponent3)
        { m_Type0 = requiredComponent; m_Type1 = requiredComponent2; m_Type2 = requiredComponent3; }
    }
    [AttributeUsage(AttributeTargets.Class)] public sealed class DisallowMultipleComponent : Attribute { }
    [AttributeUsage(AttributeTargets.Class)] public sealed class ExecuteAlways : Attribute { }
    [AttributeUsage(AttributeTargets.Class)] public sealed class ExecuteInEditMode : Attribute { }
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute { public int order { get; } public DefaultExecutionOrder(int order) { this.order = order; } }
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class CreateAssetMenuAttribute : Attribute
    {
        public string menuName { get; set; }
        public string fileName { get; set; }
        public int order { get; set; }
    }
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class AddComponentMenu : Attribute { public AddComponentMenu(string menuName) { } public AddComponentMenu(string menuName, int order) { } }
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class SelectionBaseAttribute : Attribute { }
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public sealed class ContextMenu : Attribute
    {
        public readonly string menuItem;
        public ContextMenu(string itemName) { menuItem = itemName; }
        public ContextMenu(string itemName, bool isValidateFunction) { menuItem = itemName; }
    }
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class ContextMenuItemAttribute : PropertyAttribute { public ContextMenuItemAttribute(string name, string function) { } }

    public enum RuntimeInitializeLoadType { AfterSceneLoad, BeforeSceneLoad, AfterAssembliesLoaded, BeforeSplashScreen, SubsystemRegistration }
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class RuntimeInitializeOnLoadMethodAttribute : Attribute
    {
        public RuntimeInitializeLoadType loadType { get; }
        public RuntimeInitializeOnLoadMethodAttribute() { loadType = RuntimeInitializeLoadType.AfterSceneLoad; }
        public RuntimeInitializeOnLoadMethodAttribute(RuntimeInitializeLoadType loadType) { this.loadType = loadType; }
    }
}

namespace UnityEngine.Serialization
{
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
    public sealed class FormerlySerializedAsAttribute : Attribute
    {
        public string oldName { get; }
        public FormerlySerializedAsAttribute(string oldName) { this.oldName = oldName; }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
    public delegate void UnityAction<T0, T1, T2>(T0 arg0, T1 arg1, T2 arg2);

    public abstract class UnityEventBase
    {
        public abstract void RemoveAllListeners();
        public abstract int GetPersistentEventCount();
        internal abstract void AddVoidListener(UnityAction call);
        internal abstract void CopyListenersTo(UnityEventBase copy, Func<Delegate, Delegate> retarget);
    }

    /// <summary>
    /// A list of listeners invoked in the order they were added: the event's own delegates, and actions that take
    /// none of its arguments (as the editor saves them).
    /// </summary>
    public abstract class UnityEventList<TDelegate> : UnityEventBase where TDelegate : Delegate
    {
        protected readonly List<Delegate> m_listeners = new List<Delegate>();
        public void AddListener(TDelegate call) { if (call != null) m_listeners.Add(call); }
        public void RemoveListener(TDelegate call) { int i = m_listeners.LastIndexOf(call); if (i >= 0) m_listeners.RemoveAt(i); }
        public override void RemoveAllListeners() => m_listeners.Clear();
        /// <summary>
        /// Always 0 here, even after UnityEventTools.AddVoidPersistentListener, which in Unity adds
        /// a persistent listener that this count includes.
        /// </summary>
        public override int GetPersistentEventCount() => 0;
        internal override void AddVoidListener(UnityAction call) { if (call != null) m_listeners.Add(call); }
        internal override void CopyListenersTo(UnityEventBase copy, Func<Delegate, Delegate> retarget)
        {
            foreach (Delegate d in m_listeners) ((UnityEventList<TDelegate>)copy).m_listeners.Add(retarget(d));
        }
        protected void Each(Action<TDelegate> call)
        {
            foreach (Delegate d in m_listeners.ToArray())
            {
                try
                {
                    if (d is TDelegate t) call(t);
                    else ((UnityAction)d)();
                }
                catch (Exception e) { Debug.LogException(e); }
            }
        }
    }

    [Serializable] public class UnityEvent : UnityEventList<UnityAction> { public void Invoke() => Each(d => d()); }
    [Serializable] public class UnityEvent<T0> : UnityEventList<UnityAction<T0>> { public void Invoke(T0 a) => Each(d => d(a)); }
    [Serializable] public class UnityEvent<T0, T1> : UnityEventList<UnityAction<T0, T1>> { public void Invoke(T0 a, T1 b) => Each(d => d(a, b)); }
    [Serializable] public class UnityEvent<T0, T1, T2> : UnityEventList<UnityAction<T0, T1, T2>> { public void Invoke(T0 a, T1 b, T2 c) => Each(d => d(a, b, c)); }
}

namespace UnityEditor.Events
{
    using UnityEngine.Events;

    /// <summary>The editor's listener tools, as a scene builder uses them to save listeners in a scene or prefab.</summary>
    public static class UnityEventTools
    {
        /// <summary>Adds a listener that takes none of the event's arguments.</summary>
        public static void AddVoidPersistentListener(UnityEventBase unityEvent, UnityAction call) => unityEvent.AddVoidListener(call);
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name => "Main";
        public int buildIndex => 0;
        public bool isLoaded => true;
        public bool IsValid() => true;
        public GameObject[] GetRootGameObjects()
        {
            var roots = new List<GameObject>();
            foreach (GameObject g in Object.FindObjectsByType<GameObject>(FindObjectsInactive.Include, FindObjectsSortMode.InstanceID))
                if (g.transform.parent == null) roots.Add(g);
            return roots.ToArray();
        }
    }
    public enum LoadSceneMode { Single, Additive }
    public static class SceneManager
    {
        public static int sceneCount => 1;
        /// <summary>
        /// Only one scene exists here: GetActiveScene gives a default Scene with a fixed name and
        /// index, and nothing in this code raises sceneLoaded or sceneUnloaded.
        /// </summary>
        public static Scene GetActiveScene() => default;
        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        public static event Action<Scene> sceneUnloaded;
    }
}

namespace UnityEngine.Assertions
{
    public class AssertionException : Exception
    {
        public AssertionException(string message, string userMessage) : base(userMessage == null ? message : message + "\n" + userMessage) { }
    }

    /// <summary>Assertions that throw AssertionException on failure.</summary>
    public static class Assert
    {
        static void Fail(string message, string user) => throw new AssertionException(message, user);
        public static void IsTrue(bool condition, string message = null) { if (!condition) Fail("Value was False", message); }
        public static void IsFalse(bool condition, string message = null) { if (condition) Fail("Value was True", message); }
        public static void IsNull<T>(T value, string message = null) where T : class { if (!IsNullish(value)) Fail($"Value was not Null: {value}", message); }
        public static void IsNotNull<T>(T value, string message = null) where T : class { if (IsNullish(value)) Fail("Value was Null", message); }
        public static void AreEqual<T>(T expected, T actual, string message = null)
        { if (!EqualityComparer<T>.Default.Equals(expected, actual)) Fail($"Values are not equal. Expected: {expected} == {actual}", message); }
        public static void AreNotEqual<T>(T expected, T actual, string message = null)
        { if (EqualityComparer<T>.Default.Equals(expected, actual)) Fail($"Values are equal. Expected: {expected} != {actual}", message); }
        public static void AreApproximatelyEqual(float expected, float actual, float tolerance = 1e-5f, string message = null)
        { if (Math.Abs(expected - actual) > tolerance) Fail($"Values are not close enough. Expected: {expected} == {actual}", message); }
        static bool IsNullish(object o) => o == null || (o is Object uo && uo == null);
    }
}
