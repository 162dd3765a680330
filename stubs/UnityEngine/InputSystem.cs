// Stand-in for Unity's Input System package (not Unity): only the members the game calls. Devices hold their
// state in memory; queued state events are applied at the start of the next frame (InputHost.BeginFrame), where
// InputSystem.onEvent listeners see each one first. There is no operating-system input.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.LowLevel;

namespace UnityEngine.InputSystem
{
    /// <summary>A control of a device. Holds its own value.</summary>
    public abstract class InputControl
    {
        internal InputDevice m_Device;
        internal string m_Name;
        internal string name => m_Name;
        internal InputDevice device => m_Device;
        // Writes a value taken from an event (boxed), recording press edges where that applies.
        internal abstract void WriteBoxed(object value);
        internal abstract void ResetValue();
        public override string ToString() => (m_Device != null && !ReferenceEquals(m_Device, this) ? m_Device.name + "/" : "") + m_Name;
    }

    public abstract class InputControl<TValue> : InputControl where TValue : struct
    {
        internal TValue m_Value;

        public TValue ReadValue() => ReadCurrent();
        internal virtual TValue ReadCurrent() => m_Value;

        /// <summary>True (with the value) when the event carries state for this control.</summary>
        public bool ReadValueFromEvent(InputEventPtr inputEvent, out TValue value)
        {
            value = default;
            var e = inputEvent.m_Event;
            if (e == null || e.values == null || !e.values.TryGetValue(this, out var boxed) || !(boxed is TValue v)) return false;
            value = v;
            return true;
        }

        internal virtual void Write(TValue value) { m_Value = value; }
        internal override void WriteBoxed(object value) { if (value is TValue v) Write(v); }
        internal override void ResetValue() => Write(default);
    }

    /// <summary>An input device (Keyboard, Mouse, Touchscreen, Gamepad).</summary>
    public class InputDevice : InputControl
    {
        internal bool m_Added;
        internal bool m_Enabled = true;
        internal int m_DeviceId;
        internal readonly List<InputControl> m_Controls = new List<InputControl>();

        public InputDevice() { m_Device = this; m_Name = GetType().Name; }

        public bool added => m_Added;
        public bool enabled => m_Enabled;
        public int deviceId => m_DeviceId;

        public virtual void MakeCurrent() { }

        internal T Control<T>(string controlName) where T : InputControl, new()
        {
            var c = new T { m_Device = this, m_Name = controlName };
            m_Controls.Add(c);
            return c;
        }

        internal override void WriteBoxed(object value) { }
        internal override void ResetValue() { foreach (var c in m_Controls) c.ResetValue(); }

        // Builds the control writes that a full state struct stands for; null when the state does not fit the device.
        internal virtual Dictionary<InputControl, object> StateValues(object state) => null;
        internal virtual void OnRemoved() { }
    }

    public class Pointer : InputDevice
    {
        public Vector2Control position { get; }
        internal Pointer() { position = Control<Vector2Control>("position"); }
    }

    public class Mouse : Pointer
    {
        static Mouse s_Current;
        public static Mouse current { get { UnityEngine.InputHost.EnsureInit(); return s_Current; } internal set => s_Current = value; }
        internal Vector2Control scroll { get; }
        public ButtonControl leftButton { get; }
        public ButtonControl rightButton { get; }
        public ButtonControl middleButton { get; }

        public Mouse()
        {
            scroll = Control<Vector2Control>("scroll");
            leftButton = Control<ButtonControl>("leftButton");
            rightButton = Control<ButtonControl>("rightButton");
            middleButton = Control<ButtonControl>("middleButton");
        }

        public override void MakeCurrent() { s_Current = this; }
        internal override void OnRemoved() { if (s_Current == this) s_Current = null; }

        /// <summary>
        /// MouseState.delta and the Forward and Back button bits are not read here, because this
        /// Mouse has no delta, forwardButton or backButton controls. Unity's Mouse has those
        /// controls and fills them from the state.
        /// </summary>
        internal override Dictionary<InputControl, object> StateValues(object state)
        {
            if (!(state is MouseState s)) return null;
            return new Dictionary<InputControl, object>
            {
                { position, s.position },
                { scroll, s.scroll },
                { leftButton, (s.buttons & (1 << (int)MouseButton.Left)) != 0 ? 1f : 0f },
                { rightButton, (s.buttons & (1 << (int)MouseButton.Right)) != 0 ? 1f : 0f },
                { middleButton, (s.buttons & (1 << (int)MouseButton.Middle)) != 0 ? 1f : 0f },
            };
        }
    }

    public class Keyboard : InputDevice
    {
        static Keyboard s_Current;
        public static Keyboard current { get { UnityEngine.InputHost.EnsureInit(); return s_Current; } internal set => s_Current = value; }
        internal readonly Dictionary<Key, KeyControl> m_Keys = new Dictionary<Key, KeyControl>();

        public AnyKeyControl anyKey { get; }
        public KeyControl aKey => m_Keys[Key.A];
        public KeyControl dKey => m_Keys[Key.D];
        public KeyControl escapeKey => m_Keys[Key.Escape];

        public Keyboard()
        {
            anyKey = new AnyKeyControl { m_Device = this, m_Name = "anyKey", m_Keyboard = this };
            foreach (Key k in Enum.GetValues(typeof(Key)))
            {
                if (k == Key.None || m_Keys.ContainsKey(k)) continue;
                var c = Control<KeyControl>(KeyName(k));
                c.m_Key = k;
                m_Keys[k] = c;
            }
        }

        static string KeyName(Key k)
        {
            var s = k.ToString();
            return char.ToLowerInvariant(s[0]) + s.Substring(1);
        }

        internal KeyControl KeyControlFor(Key k) => m_Keys.TryGetValue(k, out var c) ? c : null;

        public override void MakeCurrent() { s_Current = this; }
        internal override void OnRemoved() { if (s_Current == this) s_Current = null; }

        internal override Dictionary<InputControl, object> StateValues(object state)
        {
            if (!(state is KeyboardState s)) return null;
            var values = new Dictionary<InputControl, object>();
            foreach (var pair in m_Keys) values[pair.Value] = s.Get(pair.Key) ? 1f : 0f;
            return values;
        }
    }

    public class Touchscreen : Pointer
    {
        internal const int MaxTouches = 10;
        static Touchscreen s_Current;
        public static Touchscreen current { get { UnityEngine.InputHost.EnsureInit(); return s_Current; } internal set => s_Current = value; }
        public TouchControl primaryTouch { get; }
        internal readonly TouchControl[] m_Touches = new TouchControl[MaxTouches];

        public Touchscreen()
        {
            primaryTouch = NewTouch("primaryTouch");
            for (int i = 0; i < MaxTouches; i++) m_Touches[i] = NewTouch("touch" + i);
        }

        TouchControl NewTouch(string touchName)
        {
            var t = Control<TouchControl>(touchName);
            t.press = new ButtonControl { m_Device = this, m_Name = touchName + "/press" };
            t.position = new Vector2Control { m_Device = this, m_Name = touchName + "/position" };
            return t;
        }

        public override void MakeCurrent() { s_Current = this; }
        internal override void OnRemoved() { if (s_Current == this) s_Current = null; }

        internal override Dictionary<InputControl, object> StateValues(object state)
        {
            if (!(state is TouchState s)) return null;
            // The touch goes to the slot that tracks its id, or (when it starts) to a free slot, preferring one
            // that did not end this frame so that the legacy Input still reports that end.
            TouchControl slot = null;
            foreach (var t in m_Touches) if (t.InProgress && t.m_Value.touchId == s.touchId) { slot = t; break; }
            if (slot == null && (s.phase == TouchPhase.Began || s.phase == TouchPhase.Moved || s.phase == TouchPhase.Stationary))
            {
                foreach (var t in m_Touches) if (!t.InProgress && t.m_EndedFrame != UnityEngine.InputHost.Frame) { slot = t; break; }
                if (slot == null) foreach (var t in m_Touches) if (!t.InProgress) { slot = t; break; }
            }
            var values = new Dictionary<InputControl, object>();
            if (slot != null) values[slot] = s;
            // The primary touch is the touch that began while no other was in progress; it keeps that touch until
            // it ends.
            bool primaryBusy = primaryTouch.InProgress;
            if (slot != null && (primaryBusy ? primaryTouch.m_Value.touchId == s.touchId : s.phase == TouchPhase.Began))
                values[primaryTouch] = s;
            return values;
        }
    }

    public class Gamepad : InputDevice
    {
        internal static readonly List<Gamepad> s_All = new List<Gamepad>();
        static Gamepad s_Current;
        public static Gamepad current { get { UnityEngine.InputHost.EnsureInit(); return s_Current; } internal set => s_Current = value; }
        public static IReadOnlyList<Gamepad> all { get { UnityEngine.InputHost.EnsureInit(); return s_All.ToArray(); } }

        public DpadControl dpad { get; }
        public ButtonControl buttonNorth { get; }
        public ButtonControl buttonEast { get; }
        public ButtonControl buttonSouth { get; }
        public ButtonControl buttonWest { get; }
        public ButtonControl leftShoulder { get; }
        public ButtonControl rightShoulder { get; }
        public ButtonControl startButton { get; }
        public ButtonControl selectButton { get; }
        public StickControl leftStick { get; }
        internal StickControl rightStick { get; }

        public Gamepad()
        {
            dpad = Control<DpadControl>("dpad");
            dpad.up = Control<ButtonControl>("dpad/up");
            dpad.down = Control<ButtonControl>("dpad/down");
            dpad.left = Control<ButtonControl>("dpad/left");
            dpad.right = Control<ButtonControl>("dpad/right");
            buttonNorth = Control<ButtonControl>("buttonNorth");
            buttonEast = Control<ButtonControl>("buttonEast");
            buttonSouth = Control<ButtonControl>("buttonSouth");
            buttonWest = Control<ButtonControl>("buttonWest");
            leftShoulder = Control<ButtonControl>("leftShoulder");
            rightShoulder = Control<ButtonControl>("rightShoulder");
            startButton = Control<ButtonControl>("start");
            selectButton = Control<ButtonControl>("select");
            leftStick = Control<StickControl>("leftStick");
            rightStick = Control<StickControl>("rightStick");
        }

        public override void MakeCurrent() { s_Current = this; }
        internal override void OnRemoved() { if (s_Current == this) s_Current = null; }

        internal ButtonControl Button(GamepadButton b)
        {
            switch (b)
            {
                case GamepadButton.DpadUp: return dpad.up;
                case GamepadButton.DpadDown: return dpad.down;
                case GamepadButton.DpadLeft: return dpad.left;
                case GamepadButton.DpadRight: return dpad.right;
                case GamepadButton.North: return buttonNorth;
                case GamepadButton.East: return buttonEast;
                case GamepadButton.South: return buttonSouth;
                case GamepadButton.West: return buttonWest;
                case GamepadButton.LeftShoulder: return leftShoulder;
                case GamepadButton.RightShoulder: return rightShoulder;
                case GamepadButton.Start: return startButton;
                case GamepadButton.Select: return selectButton;
                default: return null;
            }
        }

        internal override Dictionary<InputControl, object> StateValues(object state)
        {
            if (!(state is GamepadState s)) return null;
            var values = new Dictionary<InputControl, object>();
            foreach (GamepadButton b in Enum.GetValues(typeof(GamepadButton)))
            {
                var c = Button(b);
                if (c != null) values[c] = (s.buttons & (1u << (int)b)) != 0 ? 1f : 0f;
            }
            values[leftStick] = s.leftStick;
            values[rightStick] = s.rightStick;
            return values;
        }
    }

    /// <summary>Unity's InputSystem.TouchPhase (the Input System's own enum, not UnityEngine.TouchPhase).</summary>
    public enum TouchPhase { None, Began, Moved, Ended, Canceled, Stationary }

    /// <summary>Keys of the keyboard (the values follow the Input System's Key enum).</summary>
    public enum Key
    {
        None = 0, Space = 1, Enter = 2, Tab = 3,
        A = 15, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1 = 41, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        Escape = 60, LeftArrow = 61, RightArrow = 62, UpArrow = 63, DownArrow = 64,
        NumpadEnter = 77,
        Numpad0 = 84, Numpad1, Numpad2, Numpad3, Numpad4, Numpad5, Numpad6, Numpad7, Numpad8, Numpad9,
    }

    public class InputSettings
    {
        /// <summary>
        /// Nothing reads this setting in this stub, and queued events are never merged. In Unity,
        /// setting it turns off the merging of redundant events.
        /// </summary>
        public bool disableRedundantEventsMerging { get; set; }
        internal const float DefaultButtonPressPoint = 0.5f;
    }

    /// <summary>What `InputSystem.onEvent += handler` adds to and `-=` removes from.</summary>
    public struct InputEventListener
    {
        public static InputEventListener operator +(InputEventListener _, Action<InputEventPtr, InputDevice> callback)
        {
            if (callback != null) InputSystem.s_Listeners.Add(callback);
            return default;
        }

        public static InputEventListener operator -(InputEventListener _, Action<InputEventPtr, InputDevice> callback)
        {
            if (callback != null) InputSystem.s_Listeners.Remove(callback);
            return default;
        }
    }

    public static class InputSystem
    {
        internal static readonly List<InputDevice> s_Devices = new List<InputDevice>();
        internal static readonly List<Action<InputEventPtr, InputDevice>> s_Listeners = new List<Action<InputEventPtr, InputDevice>>();
        internal static readonly Queue<QueuedEvent> s_Queue = new Queue<QueuedEvent>();
        internal static InputSettings s_Settings = new InputSettings();
        internal static int s_NextDeviceId = 1;

        public static InputSettings settings
        {
            get => s_Settings;
            set => s_Settings = value ?? new InputSettings();
        }

        public static InputEventListener onEvent
        {
            get => default;
            set { }
        }

        public static TDevice AddDevice<TDevice>(string name = null) where TDevice : InputDevice
        {
            UnityEngine.InputHost.EnsureInit();
            var device = (TDevice)Activator.CreateInstance(typeof(TDevice), true);
            if (!string.IsNullOrEmpty(name)) device.m_Name = name;
            AddDevice(device);
            return device;
        }

        internal static void AddDevice(InputDevice device)
        {
            if (device.m_Added) return;
            device.m_Added = true;
            device.m_Enabled = true;
            device.m_DeviceId = s_NextDeviceId++;
            s_Devices.Add(device);
            if (device is Gamepad pad) Gamepad.s_All.Add(pad);
            device.MakeCurrent();
        }

        public static void RemoveDevice(InputDevice device)
        {
            if (device == null || !device.m_Added) return;
            device.m_Added = false;
            s_Devices.Remove(device);
            if (device is Gamepad pad) Gamepad.s_All.Remove(pad);
            device.OnRemoved();
        }

        /// <summary>
        /// keepSendingEvents is ignored here; in Unity it asks that events for the disabled device
        /// keep being sent. In this stub, BeginFrame drops every event of a disabled device either
        /// way.
        /// </summary>
        public static void DisableDevice(InputDevice device, bool keepSendingEvents = false)
        {
            if (device != null) device.m_Enabled = false;
        }

        public static void EnableDevice(InputDevice device)
        {
            if (device != null) device.m_Enabled = true;
        }

        /// <summary>Queues a full state for the device (MouseState, KeyboardState, TouchState, GamepadState);
        /// applied at the start of the next frame.</summary>
        public static void QueueStateEvent<TState>(InputDevice device, TState state, double time = -1)
            where TState : struct, IInputStateTypeInfo
        {
            if (device == null) throw new ArgumentNullException(nameof(device));
            if (!device.m_Added) throw new InvalidOperationException("Device '" + device.name + "' has not been added to the system");
            // time is ignored here and events carry no timestamp. Unity stamps the event with it
            // and uses the current time when it is negative.
            s_Queue.Enqueue(new QueuedEvent { device = device, isDelta = false, state = state });
        }

        /// <summary>Queues a new value for one control of a device; applied at the start of the next frame.</summary>
        public static void QueueDeltaStateEvent<TDelta>(InputControl control, TDelta delta, double time = -1)
            where TDelta : struct
        {
            if (control == null) throw new ArgumentNullException(nameof(control));
            var device = control.device;
            if (device == null || !device.m_Added) throw new InvalidOperationException("Control '" + control + "' is not on an added device");
            // As in QueueStateEvent, time is ignored here. A value whose type differs from the
            // control's value type is dropped without error when BeginFrame applies it, because
            // WriteBoxed writes only a matching type.
            s_Queue.Enqueue(new QueuedEvent
            {
                device = device,
                isDelta = true,
                values = new Dictionary<InputControl, object> { { control, delta } },
            });
        }

        // ---- plumbing for InputHost ----

        internal static void ResetAll()
        {
            foreach (var d in s_Devices.ToArray()) { d.m_Added = false; d.OnRemoved(); }
            s_Devices.Clear();
            Gamepad.s_All.Clear();
            s_Listeners.Clear();
            s_Queue.Clear();
            s_Settings = new InputSettings();
            s_NextDeviceId = 1;
            Mouse.current = null; Keyboard.current = null; Touchscreen.current = null; Gamepad.current = null;
        }
    }

    internal sealed class QueuedEvent
    {
        internal InputDevice device;
        internal bool isDelta;
        internal object state;                                  // the full state struct of a state event
        internal Dictionary<InputControl, object> values;       // control -> value the event carries
        internal bool handled;
    }
}

namespace UnityEngine.InputSystem.LowLevel
{
    using UnityEngine.InputSystem;

    /// <summary>Marks the state structs that QueueStateEvent accepts.</summary>
    public interface IInputStateTypeInfo { }

    /// <summary>Marks the event structs that InputEventPtr.IsA accepts.</summary>
    public interface IInputEventTypeInfo { }

    public struct StateEvent : IInputEventTypeInfo { }
    public struct DeltaStateEvent : IInputEventTypeInfo { }

    /// <summary>A queued event as onEvent listeners see it.</summary>
    public struct InputEventPtr
    {
        internal QueuedEvent m_Event;
        internal InputEventPtr(QueuedEvent e) { m_Event = e; }

        public bool handled
        {
            get => m_Event != null && m_Event.handled;
            set { if (m_Event != null) m_Event.handled = value; }
        }

        public bool IsA<TOtherEvent>() where TOtherEvent : struct, IInputEventTypeInfo
        {
            if (m_Event == null) return false;
            if (typeof(TOtherEvent) == typeof(StateEvent)) return !m_Event.isDelta;
            if (typeof(TOtherEvent) == typeof(DeltaStateEvent)) return m_Event.isDelta;
            return false;
        }
    }

    public static class InputState
    {
        /// <summary>Sets the control's value at once, without an event.</summary>
        public static void Change<TValue>(InputControl<TValue> control, TValue value) where TValue : struct
        {
            if (control == null) throw new ArgumentNullException(nameof(control));
            control.Write(value);
        }
    }

    public enum MouseButton { Left = 0, Right = 1, Middle = 2, Forward = 3, Back = 4 }

    public struct MouseState : IInputStateTypeInfo
    {
        public Vector2 position;
        public Vector2 delta;
        public Vector2 scroll;
        public ushort buttons;

        public MouseState WithButton(MouseButton button, bool state = true)
        {
            var bit = (ushort)(1 << (int)button);
            if (state) buttons |= bit; else buttons &= (ushort)~bit;
            return this;
        }
    }

    /// <summary>The whole keyboard: every key listed is down, every other key is up.</summary>
    public struct KeyboardState : IInputStateTypeInfo
    {
        ulong m_Low, m_High;

        public KeyboardState(params Key[] pressedKeys)
        {
            m_Low = 0; m_High = 0;
            if (pressedKeys != null) foreach (var k in pressedKeys) Set(k, true);
        }

        internal void Set(Key key, bool state)
        {
            int i = (int)key;
            if (i <= 0 || i >= 128) return;
            if (i < 64) { if (state) m_Low |= 1UL << i; else m_Low &= ~(1UL << i); }
            else { if (state) m_High |= 1UL << (i - 64); else m_High &= ~(1UL << (i - 64)); }
        }

        internal bool Get(Key key)
        {
            int i = (int)key;
            if (i <= 0 || i >= 128) return false;
            return i < 64 ? (m_Low & (1UL << i)) != 0 : (m_High & (1UL << (i - 64))) != 0;
        }
    }

    /// <summary>One touch: queue it to a Touchscreen with phase Began, then Moved/Stationary, then Ended or Canceled.</summary>
    public struct TouchState : IInputStateTypeInfo
    {
        public int touchId;
        public Vector2 position;
        public TouchPhase phase;
    }

    /// <summary>
    /// Only these bits are defined here. Unity's GamepadButton also has LeftStick (8), RightStick
    /// (9) and the triggers; Button gives null for any value not listed, so those bits set no
    /// control in this stub.
    /// </summary>
    public enum GamepadButton
    {
        DpadUp = 0, DpadDown = 1, DpadLeft = 2, DpadRight = 3,
        North = 4, East = 5, South = 6, West = 7,
        LeftShoulder = 10, RightShoulder = 11, Start = 12, Select = 13,
    }

    public struct GamepadState : IInputStateTypeInfo
    {
        public uint buttons;
        public Vector2 leftStick;
        public Vector2 rightStick;

        public GamepadState WithButton(GamepadButton button, bool value = true)
        {
            var bit = 1u << (int)button;
            if (value) buttons |= bit; else buttons &= ~bit;
            return this;
        }
    }
}

namespace UnityEngine.InputSystem.Controls
{
    using UnityEngine.InputSystem;
    using UnityEngine.InputSystem.LowLevel;

    public class AxisControl : InputControl<float> { }

    public class ButtonControl : AxisControl
    {
        public float pressPoint = -1f;
        internal int m_PressFrame = -1;

        /// <summary>
        /// The default press point is fixed at 0.5 here. In Unity it comes from
        /// InputSystem.settings.defaultButtonPressPoint, which can be changed at run time.
        /// </summary>
        public float pressPointOrDefault => pressPoint > 0f ? pressPoint : InputSettings.DefaultButtonPressPoint;
        public bool isPressed => ReadValue() >= pressPointOrDefault;
        // A press counts for its frame even when a release follows in the same frame.
        public bool wasPressedThisFrame => m_PressFrame == UnityEngine.InputHost.Frame;

        internal override void Write(float value)
        {
            bool was = m_Value >= pressPointOrDefault;
            m_Value = value;
            bool now = value >= pressPointOrDefault;
            if (now && !was) m_PressFrame = UnityEngine.InputHost.Frame;
        }
    }

    public class KeyControl : ButtonControl
    {
        internal Key m_Key;
    }

    /// <summary>Pressed while any key of the keyboard is.</summary>
    public class AnyKeyControl : ButtonControl
    {
        internal Keyboard m_Keyboard;
        internal override float ReadCurrent()
        {
            if (m_Keyboard != null) foreach (var k in m_Keyboard.m_Keys.Values) if (k.isPressed) return 1f;
            return 0f;
        }
        internal override void Write(float value) { }
    }

    public class Vector2Control : InputControl<Vector2> { }

    public class StickControl : Vector2Control { }

    public class DpadControl : Vector2Control
    {
        public ButtonControl up { get; internal set; }
        public ButtonControl down { get; internal set; }
        public ButtonControl left { get; internal set; }
        public ButtonControl right { get; internal set; }

        internal override Vector2 ReadCurrent()
            => new Vector2((right.isPressed ? 1f : 0f) - (left.isPressed ? 1f : 0f), (up.isPressed ? 1f : 0f) - (down.isPressed ? 1f : 0f));

        internal override void Write(Vector2 value)
        {
            right.Write(value.x > 0.5f ? 1f : 0f); left.Write(value.x < -0.5f ? 1f : 0f);
            up.Write(value.y > 0.5f ? 1f : 0f); down.Write(value.y < -0.5f ? 1f : 0f);
        }
    }

    /// <summary>One touch of a touchscreen.</summary>
    public class TouchControl : InputControl<TouchState>
    {
        public ButtonControl press { get; internal set; }
        public Vector2Control position { get; internal set; }
        internal int m_BeganFrame = -1, m_EndedFrame = -1, m_MovedFrame = -1;

        internal bool InProgress => m_Value.phase == TouchPhase.Began || m_Value.phase == TouchPhase.Moved || m_Value.phase == TouchPhase.Stationary;

        internal override void Write(TouchState value)
        {
            bool wasInProgress = InProgress;
            var before = m_Value;
            m_Value = value;
            bool now = InProgress;
            if (now && (!wasInProgress || value.phase == TouchPhase.Began)) m_BeganFrame = UnityEngine.InputHost.Frame;
            if (!now && wasInProgress) m_EndedFrame = UnityEngine.InputHost.Frame;
            if (now && wasInProgress && before.position != value.position) m_MovedFrame = UnityEngine.InputHost.Frame;
            press.Write(now ? 1f : 0f);
            position.Write(value.position);
        }
    }
}
