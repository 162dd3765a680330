// Stand-in for Unity's immediate-mode GUI (not Unity): only the members the game calls. Nothing is drawn; the
// controls answer the current Event as Unity's do (a button is true on the mouse-up inside the rect that got the
// mouse-down, through GUIUtility.hotControl), honouring GUI.matrix, scroll views and GUI.enabled.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum EventType
    {
        MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6,
        Repaint = 7, Layout = 8, Ignore = 11, Used = 12,
    }

    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum TextClipping { Overflow = 0, Clip = 1 }
    public enum FontStyle { Normal = 0, Bold = 1, Italic = 2, BoldAndItalic = 3 }
    public enum FocusType { Keyboard = 1, Passive = 2 }
    public enum ScaleMode { StretchToFill = 0, ScaleAndCrop = 1, ScaleToFit = 2 }

    /// <summary>An IMGUI event. Positions are GUI points: y grows downward from the top of the screen, and inside
    /// OnGUI they are read through the inverse of GUI.matrix and the open scroll views.</summary>
    public sealed class Event
    {
        public static Event current { get; set; }

        internal Vector2 m_RawPosition;   // screen GUI space (y down), before GUI.matrix
        internal Vector2 m_RawDelta;

        public EventType type { get; set; }
        public int button { get; set; }
        public KeyCode keyCode { get; set; }

        public Vector2 mousePosition
        {
            get => GUI.ToLocal(m_RawPosition, out _);
            set => m_RawPosition = GUI.FromLocal(value);
        }

        public Vector2 delta
        {
            get => GUI.ToLocalVector(m_RawDelta);
            set => m_RawDelta = GUI.FromLocalVector(value);
        }

        public bool isMouse => type == EventType.MouseDown || type == EventType.MouseUp || type == EventType.MouseMove || type == EventType.MouseDrag;

        public void Use()
        {
            if (type == EventType.Repaint || type == EventType.Layout) return;
            type = EventType.Used;
        }

        /// <summary>Mouse events go only to the hot control while one is held; other controls see Ignore.</summary>
        public EventType GetTypeForControl(int controlID)
        {
            if (GUIUtility.hotControl == 0) return type;
            switch (type)
            {
                case EventType.MouseDown:
                case EventType.MouseUp:
                case EventType.MouseMove:
                case EventType.MouseDrag:
                    return GUIUtility.hotControl == controlID ? type : EventType.Ignore;
                default:
                    return type;
            }
        }
    }

    public class RectOffset
    {
        public int left { get; set; }
        public int right { get; set; }
        public int top { get; set; }
        public int bottom { get; set; }
        public int horizontal => left + right;
        public int vertical => top + bottom;

        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
        internal RectOffset Copy() => new RectOffset(left, right, top, bottom);
    }

    public class GUIContent
    {
        public string text { get; set; } = "";
        public Texture image { get; set; }
        public string tooltip { get; set; } = "";

        public GUIContent(string text) { this.text = text ?? ""; }

        static readonly GUIContent s_None = new GUIContent("");
        public static GUIContent none => s_None;
    }

    public class GUIStyleState
    {
        public Texture2D background { get; set; }
        public Color textColor { get; set; } = new Color(0f, 0f, 0f, 1f);
        internal GUIStyleState Copy() => new GUIStyleState { background = background, textColor = textColor };
    }

    public class GUIStyle
    {
        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public GUIStyleState hover { get; set; } = new GUIStyleState();
        public GUIStyleState active { get; set; } = new GUIStyleState();
        public GUIStyleState focused { get; set; } = new GUIStyleState();
        public RectOffset border { get; set; } = new RectOffset();
        public RectOffset margin { get; set; } = new RectOffset();
        public RectOffset padding { get; set; } = new RectOffset();
        public TextAnchor alignment { get; set; }
        public TextClipping clipping { get; set; }
        public float fixedWidth { get; set; }
        public float fixedHeight { get; set; }
        public Font font { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public bool richText { get; set; }
        public bool wordWrap { get; set; }

        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            normal = other.normal.Copy(); hover = other.hover.Copy(); active = other.active.Copy(); focused = other.focused.Copy();
            border = other.border.Copy(); margin = other.margin.Copy(); padding = other.padding.Copy();
            alignment = other.alignment; clipping = other.clipping;
            fixedWidth = other.fixedWidth; fixedHeight = other.fixedHeight;
            font = other.font; fontSize = other.fontSize; fontStyle = other.fontStyle;
            richText = other.richText; wordWrap = other.wordWrap;
        }

        static GUIStyle s_None;
        public static GUIStyle none => s_None ?? (s_None = new GUIStyle());

        /// <summary>A plain size: 0.55 x font size per character of the longest line, 1.3 x font size per line, plus
        /// padding; a fixed width or height wins.</summary>
        public Vector2 CalcSize(GUIContent content)
        {
            // Unity measures text with the font's glyph metrics. This stub uses the rough formula
            // instead and ignores font, fontStyle, wordWrap, richText and any image. For example,
            // "Play" with fontSize 0 and the default button padding (6+6, 3+3) gives width
            // 0.55·14·4+12 = 42.8 and height 1.3·14+6 = 24.2.
            float size = fontSize > 0 ? fontSize : 14f;
            string text = content?.text ?? "";
            var lines = text.Replace("\r\n", "\n").Split('\n');
            int longest = 0;
            foreach (var line in lines) longest = Math.Max(longest, line.Length);
            float width = 0.55f * size * longest + padding.horizontal;
            float height = 1.3f * size * lines.Length + padding.vertical;
            if (fixedWidth > 0f) width = fixedWidth;
            if (fixedHeight > 0f) height = fixedHeight;
            return new Vector2(width, height);
        }
    }

    public class GUISkin
    {
        public GUIStyle label { get; set; }
        public GUIStyle button { get; set; }
        public GUIStyle box { get; set; }
        public GUIStyle horizontalSlider { get; set; }
        public GUIStyle horizontalSliderThumb { get; set; }

        internal static GUISkin CreateDefault()
        {
            var light = new Color(0.9f, 0.9f, 0.9f, 1f);
            var skin = new GUISkin
            {
                label = new GUIStyle { padding = new RectOffset(2, 2, 1, 2), margin = new RectOffset(4, 4, 2, 2), wordWrap = true },
                button = new GUIStyle
                {
                    padding = new RectOffset(6, 6, 3, 3), margin = new RectOffset(4, 4, 2, 2), border = new RectOffset(6, 6, 4, 4),
                    alignment = TextAnchor.MiddleCenter,
                },
                box = new GUIStyle
                {
                    padding = new RectOffset(4, 4, 4, 4), margin = new RectOffset(4, 4, 4, 4), border = new RectOffset(6, 6, 6, 6),
                    alignment = TextAnchor.UpperCenter,
                },
                horizontalSlider = new GUIStyle
                {
                    padding = new RectOffset(-1, -1, 0, 0), margin = new RectOffset(4, 4, 4, 4), border = new RectOffset(3, 3, 0, 0),
                    fixedHeight = 12f,
                },
                horizontalSliderThumb = new GUIStyle
                {
                    padding = new RectOffset(7, 7, 0, 0), border = new RectOffset(4, 4, 0, 0), fixedWidth = 12f, fixedHeight = 12f,
                },
            };
            foreach (var s in new[] { skin.label, skin.button, skin.box })
                s.normal.textColor = s.hover.textColor = s.active.textColor = s.focused.textColor = light;
            return skin;
        }
    }

    public static class GUIUtility
    {
        static int s_HotControl;
        public static int hotControl { get => s_HotControl; set => s_HotControl = value; }

        /// <summary>
        /// Both overloads ignore their arguments here. The ids simply count up from the base set in
        /// GUI.BeginCall. In Unity, the focus type also decides whether the control can take
        /// keyboard focus, and this stub does nothing of the kind.
        /// </summary>
        public static int GetControlID(FocusType focus, Rect position) => GUI.NextControlID();
        public static int GetControlID(int hint, FocusType focus) => GUI.NextControlID();

        public static void RotateAroundPivot(float angle, Vector2 pivotPoint)
        {
            var pivot = GUI.Unclip(pivotPoint);
            var p = new Vector3(pivot.x, pivot.y, 0f);
            GUI.matrix = Matrix4x4.TRS(p, Quaternion.Euler(0f, 0f, angle), Vector3.one)
                         * Matrix4x4.TRS(-p, Quaternion.identity, Vector3.one) * GUI.matrix;
        }

        public static void ScaleAroundPivot(Vector2 scale, Vector2 pivotPoint)
        {
            var pivot = GUI.Unclip(pivotPoint);
            var p = new Vector3(pivot.x, pivot.y, 0f);
            GUI.matrix = Matrix4x4.TRS(p, Quaternion.identity, new Vector3(scale.x, scale.y, 1f))
                         * Matrix4x4.TRS(-p, Quaternion.identity, Vector3.one) * GUI.matrix;
        }

        internal static void ResetState() { s_HotControl = 0; }
    }

    public static class GUI
    {
        // ---- per-call state (reset before every OnGUI call) ----
        static Color s_Color = Color.white, s_Background = Color.white, s_Content = Color.white;
        static bool s_Enabled = true;
        static int s_Depth;
        static Matrix4x4 s_Matrix = Matrix4x4.identity, s_Inverse = Matrix4x4.identity;
        static bool s_MatrixIsIdentity = true;
        static readonly List<ClipRect> s_Clips = new List<ClipRect>();
        static int s_NextId = 1;
        static string s_NextControlName;

        // ---- persistent state ----
        static GUISkin s_Skin, s_DefaultSkin;
        static string s_FocusedName;
        static float s_SliderGrabOffset;

        struct ClipRect { public Rect rect; public Vector2 offset; }

        /// <summary>
        /// These colours are only stored here and tint nothing, while in Unity they tint what is
        /// drawn afterwards.
        /// </summary>
        public static Color color { get => s_Color; set => s_Color = value; }
        public static Color backgroundColor { get => s_Background; set => s_Background = value; }
        public static Color contentColor { get => s_Content; set => s_Content = value; }
        public static bool enabled { get => s_Enabled; set => s_Enabled = value; }
        /// <summary>
        /// Depth is only stored here. In Unity, it orders the drawing and input of different
        /// scripts' OnGUI calls.
        /// </summary>
        public static int depth { get => s_Depth; set => s_Depth = value; }

        public static Matrix4x4 matrix
        {
            get => s_Matrix;
            set
            {
                s_Matrix = value;
                s_MatrixIsIdentity = value.Equals(Matrix4x4.identity);
                s_Inverse = s_MatrixIsIdentity ? Matrix4x4.identity : value.inverse;
            }
        }

        public static GUISkin skin
        {
            get => s_Skin ?? (s_DefaultSkin ?? (s_DefaultSkin = GUISkin.CreateDefault()));
            set => s_Skin = value;
        }

        // ---- controls ----

        public static void Label(Rect position, string text, GUIStyle style) { }
        /// <summary>
        /// Both Label overloads do nothing here, while Unity draws the content in the style during
        /// Repaint; the rect, text and style are ignored.
        /// </summary>
        public static void Label(Rect position, GUIContent content, GUIStyle style) { }

        /// <summary>
        /// The DrawTexture and DrawTextureWithTexCoords overloads draw nothing here, unlike
        /// Unity's, and ignore all their arguments.
        /// </summary>
        public static void DrawTexture(Rect position, Texture image) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend, float imageAspect,
                                       Color color, float borderWidth, float borderRadius) { }
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords, bool alphaBlend = true) { }

        /// <summary>
        /// The text or content is ignored and nothing is drawn; only the rect takes part, through
        /// the click handling in DoButton.
        /// </summary>
        public static bool Button(Rect position, string text, GUIStyle style) => DoButton(position, style);
        public static bool Button(Rect position, GUIContent content, GUIStyle style) => DoButton(position, style);

        /// <summary>True on every event while the mouse-down that started inside the rect is held and the pointer is
        /// inside; the game reads it on Repaint.</summary>
        public static bool RepeatButton(Rect position, string text, GUIStyle style)
        {
            int id = GUIUtility.GetControlID(FocusType.Passive, position);
            var e = Event.current;
            if (e == null) return false;
            switch (e.GetTypeForControl(id))
            {
                case EventType.MouseDown:
                    if (s_Enabled && HitTest(position, e)) { GUIUtility.hotControl = id; e.Use(); }
                    return false;
                case EventType.MouseDrag:
                    if (GUIUtility.hotControl == id) e.Use();
                    return false;
                case EventType.MouseUp:
                    if (GUIUtility.hotControl == id)
                    {
                        GUIUtility.hotControl = 0; e.Use();
                        return s_Enabled && HitTest(position, e);
                    }
                    return false;
                case EventType.Repaint:
                    return GUIUtility.hotControl == id && s_Enabled && HitTest(position, e);
            }
            return false;
        }

        public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue, GUIStyle slider, GUIStyle thumb)
        {
            int id = GUIUtility.GetControlID(FocusType.Passive, position);
            var e = Event.current;
            float lo = Math.Min(leftValue, rightValue), hi = Math.Max(leftValue, rightValue);
            if (e == null) return Mathf.Clamp(value, lo, hi);
            float thumbWidth = thumb != null && thumb.fixedWidth > 0f ? thumb.fixedWidth : 12f;
            float track = Math.Max(position.width - thumbWidth, 0.0001f);
            float ValueAt(float x)
            {
                float t = Mathf.Clamp01((x - position.x - thumbWidth * 0.5f) / track);
                return leftValue + (rightValue - leftValue) * t;
            }
            switch (e.GetTypeForControl(id))
            {
                case EventType.MouseDown:
                    if (s_Enabled && HitTest(position, e))
                    {
                        float x = e.mousePosition.x;
                        float t = rightValue == leftValue ? 0f : Mathf.Clamp01((value - leftValue) / (rightValue - leftValue));
                        float thumbCenter = position.x + thumbWidth * 0.5f + t * track;
                        // A press on the thumb keeps its grab point; a press on the track moves the thumb there.
                        if (Math.Abs(x - thumbCenter) <= thumbWidth * 0.5f) s_SliderGrabOffset = x - thumbCenter;
                        else { s_SliderGrabOffset = 0f; value = ValueAt(x); }
                        GUIUtility.hotControl = id; e.Use();
                    }
                    break;
                case EventType.MouseDrag:
                    if (GUIUtility.hotControl == id)
                    {
                        if (s_Enabled) value = ValueAt(e.mousePosition.x - s_SliderGrabOffset);
                        e.Use();
                    }
                    break;
                case EventType.MouseUp:
                    if (GUIUtility.hotControl == id) { GUIUtility.hotControl = 0; e.Use(); }
                    break;
            }
            return Mathf.Clamp(value, lo, hi);
        }

        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect)
            => BeginScrollView(position, scrollPosition, viewRect, false, false);

        /// <summary>
        /// The alwaysShow flags are ignored and no scrollbars are drawn here. Unlike Unity, no
        /// space inside position is taken by scrollbars, so maxX and maxY come from the full width
        /// and height.
        /// </summary>
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect, bool alwaysShowHorizontal, bool alwaysShowVertical)
        {
            GUIUtility.GetControlID(FocusType.Passive, position);
            var e = Event.current;
            float maxX = Math.Max(0f, viewRect.width - position.width), maxY = Math.Max(0f, viewRect.height - position.height);
            if (e != null && e.type == EventType.ScrollWheel && s_Enabled && HitTest(position, e))
            {
                var d = e.delta;
                scrollPosition += new Vector2(d.x, d.y) * 20f;
                e.Use();
            }
            scrollPosition = new Vector2(Mathf.Clamp(scrollPosition.x, 0f, maxX), Mathf.Clamp(scrollPosition.y, 0f, maxY));
            // Content drawn at viewRect's origin shows at the view's top-left corner when the scroll is zero.
            s_Clips.Add(new ClipRect { rect = position, offset = position.position - scrollPosition - viewRect.position });
            return scrollPosition;
        }

        public static void EndScrollView()
        {
            if (s_Clips.Count > 0) s_Clips.RemoveAt(s_Clips.Count - 1);
        }

        // ---- focus ----

        public static void SetNextControlName(string name) { s_NextControlName = name; }
        /// <summary>
        /// No name is kept for any control, because NextControlID drops the name from
        /// SetNextControlName. So FocusControl only records the string, and GetNameOfFocusedControl
        /// returns it whether or not a control has that name. Unity instead focuses the named
        /// control, and reports its name only while it holds keyboard focus.
        /// </summary>
        public static void FocusControl(string name) { s_FocusedName = string.IsNullOrEmpty(name) ? null : name; }
        public static string GetNameOfFocusedControl() => s_FocusedName ?? "";

        // ---- plumbing ----

        static bool DoButton(Rect position, GUIStyle style)
        {
            int id = GUIUtility.GetControlID(FocusType.Passive, position);
            var e = Event.current;
            if (e == null) return false;
            switch (e.GetTypeForControl(id))
            {
                case EventType.MouseDown:
                    if (s_Enabled && HitTest(position, e)) { GUIUtility.hotControl = id; e.Use(); }
                    break;
                case EventType.MouseDrag:
                    if (GUIUtility.hotControl == id) e.Use();
                    break;
                case EventType.MouseUp:
                    if (GUIUtility.hotControl == id)
                    {
                        GUIUtility.hotControl = 0; e.Use();
                        return s_Enabled && HitTest(position, e);
                    }
                    break;
            }
            return false;
        }

        /// <summary>The pointer is inside the rect (in the current GUI space) and inside every open scroll view.</summary>
        internal static bool HitTest(Rect position, Event e)
        {
            var p = ToLocal(e.m_RawPosition, out bool visible);
            return visible && position.Contains(p);
        }

        internal static int NextControlID()
        {
            int id = s_NextId++;
            s_NextControlName = null;   // a name set with SetNextControlName belongs to this control
            return id;
        }

        internal static Vector2 ToLocal(Vector2 raw, out bool visible)
        {
            visible = true;
            var p = s_MatrixIsIdentity ? raw : (Vector2)s_Inverse.MultiplyPoint3x4(new Vector3(raw.x, raw.y, 0f));
            for (int i = 0; i < s_Clips.Count; i++)
            {
                if (!s_Clips[i].rect.Contains(p)) visible = false;
                p -= s_Clips[i].offset;
            }
            return p;
        }

        internal static Vector2 FromLocal(Vector2 local)
        {
            var p = Unclip(local);
            return s_MatrixIsIdentity ? p : (Vector2)s_Matrix.MultiplyPoint3x4(new Vector3(p.x, p.y, 0f));
        }

        internal static Vector2 Unclip(Vector2 local)
        {
            var p = local;
            for (int i = s_Clips.Count - 1; i >= 0; i--) p += s_Clips[i].offset;
            return p;
        }

        internal static Vector2 ToLocalVector(Vector2 raw)
            => s_MatrixIsIdentity ? raw : (Vector2)s_Inverse.MultiplyVector(new Vector3(raw.x, raw.y, 0f));

        internal static Vector2 FromLocalVector(Vector2 local)
            => s_MatrixIsIdentity ? local : (Vector2)s_Matrix.MultiplyVector(new Vector3(local.x, local.y, 0f));

        /// <summary>Before each OnGUI call: default colours, enabled, identity matrix, depth 0, no open scroll view,
        /// control ids from the behaviour's own range.</summary>
        internal static void BeginCall(int idBase)
        {
            s_Color = s_Background = s_Content = Color.white;
            s_Enabled = true;
            s_Depth = 0;
            matrix = Matrix4x4.identity;
            s_Clips.Clear();
            s_NextId = idBase + 1;
            s_NextControlName = null;
        }

        internal static void ResetState()
        {
            BeginCall(0);
            s_Skin = null; s_DefaultSkin = null;
            s_FocusedName = null;
            s_SliderGrabOffset = 0f;
            GUIUtility.ResetState();
        }
    }
}
