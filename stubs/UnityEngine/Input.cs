// Stand-in for Unity's legacy Input class and the engine's input plumbing (not Unity): only the members the game
// calls. The legacy Input reads the same in-memory devices as UnityEngine.InputSystem; InputHost applies queued
// device events at the start of each frame and turns them into that frame's IMGUI events.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.LowLevel;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0,
        Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadEnter = 271,
        UpArrow = 273, DownArrow = 274, RightArrow = 275, LeftArrow = 276,
    }

    public enum TouchPhase { Began = 0, Moved = 1, Stationary = 2, Ended = 3, Canceled = 4 }

    public struct Touch
    {
        public int fingerId { get; set; }
        public Vector2 position { get; set; }
        public TouchPhase phase { get; set; }
    }

    /// <summary>The legacy input class, reading the devices of UnityEngine.InputSystem.</summary>
    public static class Input
    {
        public static bool simulateMouseWithTouches { get; set; } = true;

        public static bool GetKey(KeyCode key)
        {
            var k = InputHost.ToKey(key);
            // KeyCode.Backspace is in the enum but has no Key in the map, so GetKey and GetKeyDown
            // always give false for it in this stub, as for any KeyCode outside the map; Unity's
            // legacy Input reports Backspace like any other key.
            if (k == Key.None) return false;
            foreach (var kb in InputHost.Devices<Keyboard>()) { var c = kb.KeyControlFor(k); if (c != null && c.isPressed) return true; }
            return false;
        }

        public static bool GetKeyDown(KeyCode key)
        {
            var k = InputHost.ToKey(key);
            if (k == Key.None) return false;
            foreach (var kb in InputHost.Devices<Keyboard>()) { var c = kb.KeyControlFor(k); if (c != null && c.wasPressedThisFrame) return true; }
            return false;
        }

        /// <summary>True while any key or mouse button is held.</summary>
        public static bool anyKey
        {
            get
            {
                foreach (var kb in InputHost.Devices<Keyboard>()) if (kb.anyKey.isPressed) return true;
                foreach (var m in InputHost.Devices<Mouse>())
                    if (m.leftButton.isPressed || m.rightButton.isPressed || m.middleButton.isPressed) return true;
                return false;
            }
        }

        public static int touchCount => InputHost.LegacyTouches().Count;

        public static Touch GetTouch(int index)
        {
            var touches = InputHost.LegacyTouches();
            if (index < 0 || index >= touches.Count) throw new ArgumentException("Index out of bounds.");
            return touches[index];
        }
    }

    /// <summary>Hooks the player loop calls (see the stand-in's contract): BeginFrame, RunOnGUI, Reset.</summary>
    internal static class InputHost
    {
        /// <summary>Counts BeginFrame calls; press and release edges remember the count at which they happened.</summary>
        internal static int Frame;
        static bool s_Init;
        static readonly List<Event> s_FrameEvents = new List<Event>();
        static Vector2 s_LastGuiMouse;

        static ConditionalWeakTable<object, StrongBox<int>> s_IdBases = new ConditionalWeakTable<object, StrongBox<int>>();
        static int s_NextIdBase = 1;
        const int IdsPerBehaviour = 100000;

        static readonly Dictionary<KeyCode, Key> s_KeyOf = new Dictionary<KeyCode, Key>();
        static readonly Dictionary<Key, KeyCode> s_KeyCodeOf = new Dictionary<Key, KeyCode>();

        static InputHost()
        {
            void Map(KeyCode c, Key k) { s_KeyOf[c] = k; s_KeyCodeOf[k] = c; }
            Map(KeyCode.Tab, Key.Tab); Map(KeyCode.Return, Key.Enter); Map(KeyCode.Escape, Key.Escape); Map(KeyCode.Space, Key.Space);
            for (int i = 0; i < 26; i++) Map(KeyCode.A + i, Key.A + i);
            Map(KeyCode.Alpha0, Key.Digit0);
            for (int i = 1; i <= 9; i++) Map(KeyCode.Alpha0 + i, Key.Digit1 + (i - 1));
            for (int i = 0; i <= 9; i++) Map(KeyCode.Keypad0 + i, Key.Numpad0 + i);
            Map(KeyCode.KeypadEnter, Key.NumpadEnter);
            Map(KeyCode.UpArrow, Key.UpArrow); Map(KeyCode.DownArrow, Key.DownArrow);
            Map(KeyCode.LeftArrow, Key.LeftArrow); Map(KeyCode.RightArrow, Key.RightArrow);
        }

        internal static Key ToKey(KeyCode code) => s_KeyOf.TryGetValue(code, out var k) ? k : Key.None;
        internal static KeyCode ToKeyCode(Key key) => s_KeyCodeOf.TryGetValue(key, out var c) ? c : KeyCode.None;

        /// <summary>A fresh engine is a desktop player: a keyboard and a mouse are present and current.</summary>
        internal static void EnsureInit()
        {
            if (s_Init) return;
            s_Init = true;
            InputSystem.InputSystem.AddDevice<Keyboard>();
            InputSystem.InputSystem.AddDevice<Mouse>();
        }

        internal static IEnumerable<T> Devices<T>() where T : InputDevice
        {
            EnsureInit();
            foreach (var d in InputSystem.InputSystem.s_Devices.ToArray())
                if (d is T t && d.m_Enabled) yield return t;
        }

        internal static void Reset()
        {
            InputSystem.InputSystem.ResetAll();
            Frame = 0;
            s_FrameEvents.Clear();
            s_LastGuiMouse = Vector2.zero;
            s_IdBases = new ConditionalWeakTable<object, StrongBox<int>>();
            s_NextIdBase = 1;
            Input.simulateMouseWithTouches = true;
            GUI.ResetState();
            Event.current = null;
            s_Init = false;
            EnsureInit();
        }

        static Vector2 ToGui(Vector2 screen) => new Vector2(screen.x, Screen.height - screen.y);

        /// <summary>Applies the queued device events, computing this frame's edges and IMGUI events.</summary>
        internal static void BeginFrame()
        {
            EnsureInit();
            Frame++;
            s_FrameEvents.Clear();
            foreach (var m in InputSystem.InputSystem.s_Devices)
                if (m is Mouse mouse) mouse.scroll.m_Value = Vector2.zero;

            var queue = InputSystem.InputSystem.s_Queue;
            int guard = 0;
            while (queue.Count > 0 && guard++ < 1000000)
            {
                var e = queue.Dequeue();
                var device = e.device;
                if (device == null || !device.m_Added || !device.m_Enabled) continue;
                if (!e.isDelta) e.values = device.StateValues(e.state);
                if (e.values == null) continue;
                var ptr = new InputEventPtr(e);
                foreach (var listener in InputSystem.InputSystem.s_Listeners.ToArray())
                {
                    try { listener(ptr, device); }
                    catch (Exception ex) { Debug.LogException(ex); }
                }
                if (e.handled) continue;
                Apply(e);
            }
        }

        static void Apply(QueuedEvent e)
        {
            var device = e.device;
            if (device is Mouse mouse)
            {
                var before = mouse.position.m_Value;
                bool l0 = mouse.leftButton.isPressed, r0 = mouse.rightButton.isPressed, m0 = mouse.middleButton.isPressed;
                Write(e);
                var after = mouse.position.m_Value;
                bool l1 = mouse.leftButton.isPressed, r1 = mouse.rightButton.isPressed, m1 = mouse.middleButton.isPressed;
                var gBefore = ToGui(before); var gAfter = ToGui(after);
                if (before != after && !(float.IsNaN(before.x) && float.IsNaN(after.x)))
                    AddMouse((l0 || r0 || m0) ? EventType.MouseDrag : EventType.MouseMove, gAfter, gAfter - gBefore, (l0 || r0 || m0) ? (l0 ? 0 : r0 ? 1 : 2) : 0);
                if (l1 != l0) AddMouse(l1 ? EventType.MouseDown : EventType.MouseUp, gAfter, Vector2.zero, 0);
                if (r1 != r0) AddMouse(r1 ? EventType.MouseDown : EventType.MouseUp, gAfter, Vector2.zero, 1);
                if (m1 != m0) AddMouse(m1 ? EventType.MouseDown : EventType.MouseUp, gAfter, Vector2.zero, 2);
                var scroll = mouse.scroll.m_Value;
                if (scroll != Vector2.zero && e.values.ContainsKey(mouse.scroll))
                    AddMouse(EventType.ScrollWheel, gAfter, new Vector2(scroll.x, -scroll.y) / 40f, 0);
                s_LastGuiMouse = gAfter;
            }
            else if (device is Keyboard keyboard)
            {
                var before = new Dictionary<Key, bool>();
                foreach (var pair in keyboard.m_Keys) before[pair.Key] = pair.Value.isPressed;
                Write(e);
                foreach (var pair in keyboard.m_Keys)
                {
                    bool now = pair.Value.isPressed;
                    if (now == before[pair.Key]) continue;
                    var code = ToKeyCode(pair.Key);
                    if (code == KeyCode.None) continue;
                    // Key events here carry only a keyCode: no character is set, no separate
                    // character event is made and a held key gives no repeated KeyDown. Unity's
                    // IMGUI also sends KeyDown events holding the typed character and repeats
                    // KeyDown while a key is held.
                    s_FrameEvents.Add(new Event
                    {
                        type = now ? EventType.KeyDown : EventType.KeyUp,
                        keyCode = code,
                        m_RawPosition = CurrentGuiMouse(),
                    });
                }
            }
            else if (device is Touchscreen touchscreen)
            {
                var primary = touchscreen.primaryTouch;
                bool wasDown = primary.InProgress;
                var before = primary.position.m_Value;
                Write(e);
                if (Input.simulateMouseWithTouches && e.values.ContainsKey(primary))
                {
                    bool down = primary.InProgress;
                    var after = primary.position.m_Value;
                    var gAfter = ToGui(after);
                    if (down && !wasDown) AddMouse(EventType.MouseDown, gAfter, Vector2.zero, 0);
                    else if (down && before != after) AddMouse(EventType.MouseDrag, gAfter, gAfter - ToGui(before), 0);
                    else if (!down && wasDown) AddMouse(EventType.MouseUp, gAfter, Vector2.zero, 0);
                    s_LastGuiMouse = gAfter;
                }
            }
            else Write(e);
            device.MakeCurrent();
        }

        static void Write(QueuedEvent e)
        {
            foreach (var pair in e.values) pair.Key.WriteBoxed(pair.Value);
        }

        static void AddMouse(EventType type, Vector2 guiPosition, Vector2 delta, int button)
        {
            s_FrameEvents.Add(new Event { type = type, m_RawPosition = guiPosition, m_RawDelta = delta, button = button });
        }

        static Vector2 CurrentGuiMouse()
        {
            var m = Mouse.current;
            if (m != null && m.m_Added) s_LastGuiMouse = ToGui(m.position.m_Value);
            return s_LastGuiMouse;
        }

        /// <summary>The legacy Input's touches for this frame, from every enabled touchscreen.</summary>
        internal static List<Touch> LegacyTouches()
        {
            var list = new List<Touch>();
            foreach (var ts in Devices<Touchscreen>())
            {
                foreach (var t in ts.m_Touches)
                {
                    bool inProgress = t.InProgress;
                    if (!inProgress && t.m_EndedFrame != Frame) continue;
                    TouchPhase phase;
                    if (!inProgress) phase = t.m_Value.phase == InputSystem.TouchPhase.Canceled ? TouchPhase.Canceled : TouchPhase.Ended;
                    else if (t.m_BeganFrame == Frame) phase = TouchPhase.Began;
                    else if (t.m_MovedFrame == Frame) phase = TouchPhase.Moved;
                    else phase = TouchPhase.Stationary;
                    list.Add(new Touch { fingerId = t.m_Value.touchId, position = t.m_Value.position, phase = phase });
                }
            }
            return list;
        }

        /// <summary>Runs every OnGUI once per input event of this frame, then once for Layout and once for Repaint.</summary>
        internal static void RunOnGUI(List<Action> onGuiCalls)
        {
            if (onGuiCalls == null || onGuiCalls.Count == 0) return;
            var events = new List<Event>(s_FrameEvents);
            var mouse = CurrentGuiMouse();
            // Only one Layout event runs here, after all of the frame's input events. Unity sends
            // a Layout event ahead of each other event, so OnGUI code that relies on a Layout pass
            // before every input event behaves differently in this stub.
            events.Add(new Event { type = EventType.Layout, m_RawPosition = mouse });
            events.Add(new Event { type = EventType.Repaint, m_RawPosition = mouse });
            var calls = onGuiCalls.ToArray();
            var bases = new int[calls.Length];
            for (int i = 0; i < calls.Length; i++) bases[i] = IdBase(calls[i]);
            try
            {
                foreach (var ev in events)
                {
                    for (int i = 0; i < calls.Length; i++)
                    {
                        if (calls[i] == null) continue;
                        Event.current = ev;
                        GUI.BeginCall(bases[i]);
                        try { calls[i](); }
                        catch (Exception ex) { Debug.LogException(ex); }
                    }
                }
            }
            finally
            {
                Event.current = null;
                GUI.BeginCall(0);
            }
        }

        // Control ids are handed out per behaviour from its own range, in call order, so a control gets the same id
        // in every event of a frame and from frame to frame.
        static int IdBase(Action call)
        {
            object key = call?.Target;
            if (key == null) key = call?.Method;
            if (key == null) return 1;
            var box = s_IdBases.GetValue(key, _ => new StrongBox<int>(s_NextIdBase++ * IdsPerBehaviour));
            return box.Value;
        }
    }
}
