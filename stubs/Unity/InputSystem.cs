// Stand-in for Unity's Input System package (UnityEngine.InputSystem): a keyboard and a mouse whose state the
// host sets before a frame, and InputActions that read them through their binding paths and raise
// started/performed/canceled at the start of each frame. No real devices are read.
using System;
using System.Collections.Generic;

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        /// <summary>
        /// Holds only part of Unity's Key enum (there are no numpad or meta keys, for example), so
        /// from Escape on the numeric values differ from Unity's. This matters to any code that
        /// casts keys to numbers or stores them as numbers.
        /// </summary>
        None, Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash, LeftBracket, RightBracket,
        Minus, Equals, A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl, Escape,
        LeftArrow, RightArrow, UpArrow, DownArrow, Backspace, PageDown, PageUp, Home, End, Insert, Delete, CapsLock,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    }

    public abstract class InputControl
    {
        public string name { get; internal set; }
        internal abstract Vector2 Value2 { get; }
        // Delta-like controls start from zero each frame, so an unchanged non-zero value is a new event.
        internal virtual bool Accumulates => false;
        internal virtual bool PressedEdge => false;
    }

    public abstract class InputControl<TValue> : InputControl where TValue : struct
    {
        public abstract TValue ReadValue();
    }

    public class ButtonControl : InputControl<float>
    {
        bool _down, _pendingPress, _pendingRelease;
        public bool isPressed { get; private set; }
        public bool wasPressedThisFrame { get; private set; }
        public bool wasReleasedThisFrame { get; private set; }
        public override float ReadValue() => isPressed ? 1f : 0f;
        internal override Vector2 Value2 => new Vector2(ReadValue(), 0f);
        internal override bool PressedEdge => wasPressedThisFrame;

        internal void Set(bool down)
        {
            if (down && !_down) _pendingPress = true;
            if (!down && _down) _pendingRelease = true;
            _down = down;
        }

        internal void Latch()
        {
            wasPressedThisFrame = _pendingPress;
            wasReleasedThisFrame = _pendingRelease;
            isPressed = _down;
            _pendingPress = _pendingRelease = false;
        }

        internal void Clear()
        {
            _down = _pendingPress = _pendingRelease = false;
            isPressed = wasPressedThisFrame = wasReleasedThisFrame = false;
        }
    }

    public class KeyControl : ButtonControl
    {
        public Key keyCode { get; internal set; }
    }

    public class Vector2Control : InputControl<Vector2>
    {
        Vector2 _value;
        internal Vector2 pending;
        internal bool accumulating;
        public override Vector2 ReadValue() => _value;
        internal override Vector2 Value2 => _value;
        internal override bool Accumulates => accumulating;
        internal void Latch()
        {
            _value = pending;
            if (accumulating) pending = Vector2.zero;
        }
        internal void Clear() => _value = pending = Vector2.zero;
    }

    // One component of a Vector2 control ("<Mouse>/scroll/y"), read as a float.
    class AxisOf : InputControl<float>
    {
        readonly Vector2Control _source;
        readonly bool _y;
        public AxisOf(Vector2Control source, bool y) { _source = source; _y = y; }
        public override float ReadValue() { Vector2 v = _source.ReadValue(); return _y ? v.y : v.x; }
        internal override Vector2 Value2 => new Vector2(ReadValue(), 0f);
        internal override bool Accumulates => _source.Accumulates;
    }

    public abstract class InputDevice
    {
        internal abstract void Latch();
        internal abstract void Clear();
        internal abstract InputControl Find(string path);

#pragma warning disable CA2255 // the stand-in hooks itself into the engine loop when loaded
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Register()
        {
            EngineLoop.BeforeFrame += InputAction.UpdateAll;
            EngineLoop.OnReset += ResetAll;
        }

        // Called at the start of each frame: devices latch, then enabled actions raise their callbacks.
        internal static void LatchAll()
        {
            Keyboard.current.Latch();
            Mouse.current.Latch();
        }

        /// <summary>Clears all device state and disables every action (between scenes/tests).</summary>
        public static void ResetAll()
        {
            Keyboard.current.Clear();
            Mouse.current.Clear();
            InputAction.DisableAll();
        }
    }

    public class Keyboard : InputDevice
    {
        public static Keyboard current { get; } = new Keyboard();
        readonly KeyControl[] _keys;

        Keyboard()
        {
            Key[] all = (Key[])Enum.GetValues(typeof(Key));
            _keys = new KeyControl[all.Length];
            foreach (Key k in all)
                _keys[(int)k] = new KeyControl { keyCode = k, name = k.ToString() };
        }

        public KeyControl this[Key key] => _keys[(int)key];
        public KeyControl escapeKey => this[Key.Escape];
        public KeyControl spaceKey => this[Key.Space];
        public KeyControl enterKey => this[Key.Enter];
        public KeyControl leftShiftKey => this[Key.LeftShift];
        public KeyControl leftCtrlKey => this[Key.LeftCtrl];
        public KeyControl tabKey => this[Key.Tab];
        public KeyControl digit0Key => this[Key.Digit0];
        public KeyControl digit1Key => this[Key.Digit1];
        public KeyControl digit2Key => this[Key.Digit2];
        public KeyControl digit3Key => this[Key.Digit3];
        public KeyControl digit4Key => this[Key.Digit4];
        public KeyControl digit5Key => this[Key.Digit5];
        public KeyControl digit6Key => this[Key.Digit6];
        public KeyControl digit7Key => this[Key.Digit7];
        public KeyControl digit8Key => this[Key.Digit8];
        public KeyControl digit9Key => this[Key.Digit9];

        /// <summary>Host input: holds the key down or lets it go; seen by the next frame.</summary>
        public void SetKey(Key key, bool down) => this[key].Set(down);

        internal override void Latch() { foreach (KeyControl k in _keys) k.Latch(); }
        internal override void Clear() { foreach (KeyControl k in _keys) k.Clear(); }

        internal override InputControl Find(string path)
        {
            if (path.Length == 1 && char.IsDigit(path[0])) path = "Digit" + path;
            return Enum.TryParse(path, true, out Key key) && key != Key.None ? this[key] : null;
        }
    }

    public class Mouse : InputDevice
    {
        public static Mouse current { get; } = new Mouse();
        public ButtonControl leftButton { get; } = new ButtonControl { name = "leftButton" };
        public ButtonControl rightButton { get; } = new ButtonControl { name = "rightButton" };
        public ButtonControl middleButton { get; } = new ButtonControl { name = "middleButton" };
        public Vector2Control position { get; } = new Vector2Control { name = "position" };
        public Vector2Control delta { get; } = new Vector2Control { name = "delta", accumulating = true };
        public Vector2Control scroll { get; } = new Vector2Control { name = "scroll", accumulating = true };

        /// <summary>Host input: button 0 left, 1 right, 2 middle.</summary>
        public void SetButton(int button, bool down) => (button == 0 ? leftButton : button == 1 ? rightButton : middleButton).Set(down);
        public void SetPosition(Vector2 screenPosition) => position.pending = screenPosition;
        public void AddDelta(Vector2 d) => delta.pending += d;
        public void AddScroll(Vector2 s) => scroll.pending += s;

        internal override void Latch()
        {
            leftButton.Latch(); rightButton.Latch(); middleButton.Latch();
            position.Latch(); delta.Latch(); scroll.Latch();
        }

        internal override void Clear()
        {
            leftButton.Clear(); rightButton.Clear(); middleButton.Clear();
            position.Clear(); delta.Clear(); scroll.Clear();
        }

        internal override InputControl Find(string path)
        {
            string[] parts = path.Split('/');
            InputControl c = parts[0] switch
            {
                "leftButton" => leftButton,
                "rightButton" => rightButton,
                "middleButton" => middleButton,
                "position" => position,
                "delta" => delta,
                "scroll" => scroll,
                _ => null,
            };
            if (parts.Length > 1 && c is Vector2Control v && (parts[1] == "x" || parts[1] == "y"))
                return new AxisOf(v, parts[1] == "y");
            return parts.Length > 1 ? null : c;
        }
    }

    public enum InputActionType { Value, Button, PassThrough }

    public enum InputActionPhase { Disabled, Waiting, Started, Performed, Canceled }

    public class InputAction : IDisposable
    {
        static readonly List<InputAction> s_enabled = new List<InputAction>();

        // A binding: either one control path, or a composite ("2DVector", "1DAxis") with named parts.
        internal class Binding
        {
            public string path;
            public string composite;
            public readonly List<(string part, string path)> parts = new List<(string, string)>();
        }

        readonly List<Binding> _bindings = new List<Binding>();
        Vector2 _value;
        bool _pressed, _pressedThisFrame, _releasedThisFrame, _triggered, _inProgress;

        public string name { get; }
        public InputActionType type { get; }
        public bool enabled { get; private set; }
        public InputActionPhase phase { get; private set; } = InputActionPhase.Disabled;
        public bool triggered => _triggered;

        public event Action<CallbackContext> started;
        public event Action<CallbackContext> performed;
        public event Action<CallbackContext> canceled;

        /// <summary>
        /// The interactions, processors and expectedControlType arguments are ignored in this stub,
        /// unlike Unity, which applies them. Only name, type and binding take effect.
        /// </summary>
        public InputAction(string name = null, InputActionType type = InputActionType.Value, string binding = null,
            string interactions = null, string processors = null, string expectedControlType = null)
        {
            this.name = name;
            this.type = type;
            if (!string.IsNullOrEmpty(binding)) AddBinding(binding);
        }

        /// <summary>
        /// Interactions, processors and groups are ignored here, while Unity applies them to the
        /// new binding.
        /// </summary>
        public BindingSyntax AddBinding(string path, string interactions = null, string processors = null, string groups = null)
        {
            _bindings.Add(new Binding { path = path });
            return new BindingSyntax(this);
        }

        /// <summary>
        /// Interactions and processors are ignored here, while Unity applies them to the composite.
        /// </summary>
        public CompositeSyntax AddCompositeBinding(string composite, string interactions = null, string processors = null)
        {
            var b = new Binding { composite = composite };
            _bindings.Add(b);
            return new CompositeSyntax(this, b);
        }

        public void Enable()
        {
            if (enabled) return;
            enabled = true;
            phase = InputActionPhase.Waiting;
            s_enabled.Add(this);
        }

        public void Disable() => Disable(true);

        void Disable(bool notify)
        {
            if (!enabled) return;
            enabled = false;
            s_enabled.Remove(this);
            bool wasInProgress = _inProgress;
            _value = Vector2.zero;
            _pressed = _pressedThisFrame = _releasedThisFrame = _triggered = _inProgress = false;
            if (wasInProgress && notify) Raise(canceled, InputActionPhase.Canceled, Vector2.zero);
            phase = InputActionPhase.Disabled;
        }

        public void Dispose() => Disable();

        /// <summary>
        /// Converts the action's value to any of a few types, so reading a Vector2 action as float
        /// gives its x. Unity instead throws when TValue does not match the value type of the bound
        /// control.
        /// </summary>
        public TValue ReadValue<TValue>() where TValue : struct => Convert<TValue>(_value);
        public bool IsPressed() => _pressed;
        public bool WasPressedThisFrame() => _pressedThisFrame;
        public bool WasReleasedThisFrame() => _releasedThisFrame;
        public bool WasPerformedThisFrame() => _triggered;

        public override string ToString() => name;

        internal static TValue Convert<TValue>(Vector2 v) where TValue : struct
        {
            if (typeof(TValue) == typeof(Vector2)) return (TValue)(object)v;
            if (typeof(TValue) == typeof(float)) return (TValue)(object)v.x;
            if (typeof(TValue) == typeof(Vector3)) return (TValue)(object)new Vector3(v.x, v.y, 0f);
            if (typeof(TValue) == typeof(int)) return (TValue)(object)(int)v.x;
            if (typeof(TValue) == typeof(bool)) return (TValue)(object)(v.magnitude >= 0.5f);
            throw new InvalidOperationException($"Cannot read value of type {typeof(TValue).Name} from an action");
        }

        /// <summary>
        /// Only keyboard, mouse and pointer paths resolve here. Any other device, such as a
        /// gamepad, gives null, so those bindings never actuate, unlike Unity, which binds to any
        /// matching device.
        /// </summary>
        static InputControl Resolve(string path)
        {
            if (string.IsNullOrEmpty(path)) return null;
            int slash = path.IndexOf('/');
            if (slash < 0) return null;
            string device = path.Substring(0, slash), rest = path.Substring(slash + 1);
            if (device == "<Keyboard>") return Keyboard.current.Find(rest);
            if (device == "<Mouse>" || device == "<Pointer>") return Mouse.current.Find(rest);
            return null;
        }

        static float Part(Binding b, string part, ref bool edge)
        {
            float best = 0f;
            foreach (var (p, path) in b.parts)
            {
                if (!string.Equals(p, part, StringComparison.OrdinalIgnoreCase)) continue;
                InputControl c = Resolve(path);
                if (c == null) continue;
                best = Mathf.Max(best, c.Value2.x);
                edge |= c.PressedEdge;
            }
            return best;
        }

        // Reads every binding; the one with the largest actuation wins, as in Unity.
        Vector2 Read(out bool edge, out bool accumulates)
        {
            edge = false;
            accumulates = false;
            Vector2 best = Vector2.zero;
            foreach (Binding b in _bindings)
            {
                Vector2 v;
                if (b.composite == null)
                {
                    InputControl c = Resolve(b.path);
                    if (c == null) continue;
                    v = c.Value2;
                    edge |= c.PressedEdge;
                    accumulates |= c.Accumulates;
                }
                else if (string.Equals(b.composite, "1DAxis", StringComparison.OrdinalIgnoreCase) || string.Equals(b.composite, "Axis", StringComparison.OrdinalIgnoreCase))
                {
                    v = new Vector2(Part(b, "Positive", ref edge) - Part(b, "Negative", ref edge), 0f);
                }
                else
                {
                    v = new Vector2(Part(b, "Right", ref edge) - Part(b, "Left", ref edge), Part(b, "Up", ref edge) - Part(b, "Down", ref edge));
                    if (v.sqrMagnitude > 1f) v = v.normalized;
                }
                if (v.sqrMagnitude > best.sqrMagnitude) best = v;
            }
            return best;
        }

        void Raise(Action<CallbackContext> handlers, InputActionPhase p) => Raise(handlers, p, _value);

        void Raise(Action<CallbackContext> handlers, InputActionPhase p, Vector2 value)
        {
            phase = p;
            if (handlers == null) return;
            var ctx = new CallbackContext(this, p, value);
            foreach (Action<CallbackContext> h in handlers.GetInvocationList())
            {
                try { h(ctx); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }

        void Update()
        {
            Vector2 prev = _value;
            bool wasPressed = _pressed;
            _value = Read(out bool edge, out bool accumulates);
            float actuation = _value.magnitude;
            _pressed = actuation >= 0.5f;
            _pressedThisFrame = !wasPressed && (_pressed || edge);
            _releasedThisFrame = wasPressed && !_pressed || _pressedThisFrame && !_pressed;
            _triggered = false;

            if (type == InputActionType.Button)
            {
                if (wasPressed && !_pressed) { _inProgress = false; Raise(canceled, InputActionPhase.Canceled); }
                if (_pressedThisFrame)
                {
                    // A press and release within one frame still reports a full press to started/performed.
                    Vector2 v = _pressed ? _value : new Vector2(1f, 0f);
                    _inProgress = true;
                    Raise(started, InputActionPhase.Started, v);
                    _triggered = true;
                    Raise(performed, InputActionPhase.Performed, v);
                    if (!_pressed) { _inProgress = false; Raise(canceled, InputActionPhase.Canceled); }
                }
            }
            else if (type == InputActionType.Value)
            {
                bool nonZero = actuation > 0f;
                if (nonZero)
                {
                    if (!_inProgress) { _inProgress = true; Raise(started, InputActionPhase.Started); }
                    if (_value != prev || accumulates || phase == InputActionPhase.Started)
                    {
                        _triggered = true;
                        Raise(performed, InputActionPhase.Performed);
                    }
                }
                else if (_inProgress)
                {
                    _inProgress = false;
                    Raise(canceled, InputActionPhase.Canceled);
                }
            }
            else if (_value != prev || accumulates && actuation > 0f)
            {
                _triggered = true;
                Raise(performed, InputActionPhase.Performed);
            }
            if (!_inProgress && enabled) phase = InputActionPhase.Waiting;
        }

        internal static void UpdateAll()
        {
            InputDevice.LatchAll();
            foreach (InputAction a in s_enabled.ToArray())
                if (a.enabled) a.Update();
        }

        internal static void DisableAll()
        {
            foreach (InputAction a in s_enabled.ToArray()) a.Disable(false);
        }

        public struct BindingSyntax
        {
            readonly InputAction _action;
            internal BindingSyntax(InputAction action) { _action = action; }
            public InputAction action => _action;
        }

        public struct CompositeSyntax
        {
            readonly InputAction _action;
            readonly Binding _binding;
            internal CompositeSyntax(InputAction action, Binding binding) { _action = action; _binding = binding; }
            public InputAction action => _action;

            /// <summary>
            /// The groups and processors arguments are ignored here, unlike Unity, which applies
            /// them to the part binding.
            /// </summary>
            public CompositeSyntax With(string name, string binding, string groups = null, string processors = null)
            {
                _binding.parts.Add((name, binding));
                return this;
            }
        }

        public struct CallbackContext
        {
            readonly Vector2 _value;
            public InputAction action { get; }
            public InputActionPhase phase { get; }
            public bool started => phase == InputActionPhase.Started;
            public bool performed => phase == InputActionPhase.Performed;
            public bool canceled => phase == InputActionPhase.Canceled;
            /// <summary>
            /// Gives Time.time for the current frame, unlike Unity, which gives the timestamp of
            /// the input event that triggered the callback.
            /// </summary>
            public double time => Time.time;

            internal CallbackContext(InputAction action, InputActionPhase phase, Vector2 value)
            {
                this.action = action;
                this.phase = phase;
                _value = value;
            }

            public TValue ReadValue<TValue>() where TValue : struct => Convert<TValue>(_value);
            public bool ReadValueAsButton() => _value.magnitude >= 0.5f;
        }
    }
}
