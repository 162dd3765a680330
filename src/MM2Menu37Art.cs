/*
 * Holds two pieces that work alongside each other. The first is a static IMGUI art kit with a
 * palette, font resolution, cached text styles, procedurally built perforated stamp textures and
 * rounded shape primitives. Every colour is routed through Paint before it is drawn. Styles,
 * stamps and linear image surfaces are cached in static dictionaries until ReleaseTextures frees
 * the textures. The second is an opt-in MonoBehaviour that drives the menu and duel through solo
 * and local flows. It saves PNG captures along the way, writes a JSON result, and quits with an
 * exit code: 0 for pass, 1 for fail, 2 for bad output arguments.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Moonmail2 {
    /// <summary>
    /// Static IMGUI drawing helpers. Each style lookup and each stamp texture is built once per key
    /// and reused on later calls.
    /// </summary>
    public static class MM2Menu37Art {
        /// <summary>
        /// Multiplier applied by Text to sizes under 22 on touch. For example, 19 * 1.18 = 22.42
        /// rounds to 22.
        /// </summary>
        public const float TouchTextLift = 1.18f;
        /// <summary>
        /// Target spacing of stamp perforations, in output pixels. StampTexture divides the stamp
        /// size by it to count the bites per edge.
        /// </summary>
        public const float Pitch = 15f;
        /// <summary>
        /// Radius of each stamp perforation, in output pixels, before supersampling.
        /// </summary>
        public const float Bite = 4.6f;

        public static readonly Color Ink = new Color(.06f, .16f, .20f);
        public static readonly Color Cream = new Color(.99f, .95f, .86f);
        public static readonly Color Orange = new Color(.96f, .37f, .13f),
            OrangeDeep = new Color(.72f, .22f, .06f);
        public static readonly Color Teal = new Color(.06f, .50f, .52f),
            TealDeep = new Color(.03f, .30f, .34f);
        public static readonly Color Yellow = new Color(1f, .77f, .19f),
            YellowDeep = new Color(.82f, .55f, .06f);
        /// <summary>
        /// Translucent colour for the drop shadow that Stamp draws under its paper.
        /// </summary>
        public static readonly Color Shade = new Color(0, .04f, .06f, .32f);

        // Rounded system faces, tried in order; the first one installed is used.
        private static readonly string[] RoundedFaces = {
            "Arial Rounded MT Bold", "SF Pro Rounded", "Nunito", "Varela Round",
            "Avenir Next", "Helvetica Neue"
        };
        /// <summary>
        /// Holds the first installed face from RoundedFaces. It stays empty when none of them is
        /// installed, and then Weight yields Bold.
        /// </summary>
        public static string FontName { get; private set; } = "";
        private static Font font;
        /// <summary>
        /// Marks the lookup as done, so the OS font scan runs once even when it finds nothing and
        /// font stays null.
        /// </summary>
        private static bool fontResolved;
        /// <summary>
        /// Keyed by the packed size, anchor and wrap value that Text builds.
        /// </summary>
        private static readonly Dictionary<int, GUIStyle> styles = new Dictionary<int, GUIStyle>();
        private static readonly Dictionary<int, GUIStyle> headlines = new Dictionary<int, GUIStyle>();
        /// <summary>
        /// Keyed by width in the upper 32 bits and height in the lower 32 bits.
        /// </summary>
        private static readonly Dictionary<long, Texture2D> stamps = new Dictionary<long, Texture2D>();

        // Lilita One display face loaded from resources; the rounded system font
        // is the fallback when it is missing.
        private static Font displayFont;

        /// <summary>
        /// Resolves lazily on first access. When no listed face is installed, or the font list
        /// cannot be read, the result is null.
        /// </summary>
        public static Font RoundedFont {
            get {
                if (fontResolved) return font;
                fontResolved = true;
                string[] installed;
                // If the installed-font query throws, it is treated as an empty list, so no face
                // matches.
                try { installed = Font.GetOSInstalledFontNames(); }
                catch (System.Exception) { installed = new string[0]; }
                foreach (string name in RoundedFaces) {
                    if (System.Array.IndexOf(installed, name) < 0) continue;
                    FontName = name;
                    font = Font.CreateDynamicFontFromOSFont(
                        new[] { name, "Helvetica Neue", "Apple Symbols", "Arial Unicode MS" }, 32);
                    break;
                }
                return font;
            }
        }

        /// <summary>
        /// Arial Rounded MT Bold is already heavy, so it uses Normal; other faces get Bold.
        /// </summary>
        private static FontStyle Weight =>
            FontName == "Arial Rounded MT Bold" ? FontStyle.Normal : FontStyle.Bold;

        /// <summary>
        /// Retries the resource load on every access while the display font is absent, then falls
        /// back to RoundedFont, which may itself be null.
        /// </summary>
        public static Font UiFont {
            get {
                if (!displayFont) displayFont = Resources.Load<Font>("Fonts/LilitaOne-Regular");
                return displayFont ? displayFont : RoundedFont;
            }
        }

        /// <summary>
        /// Packs size * 16 + anchor into the key; TextAnchor's nine values fit under 16. For
        /// example, size 40 with MiddleCenter (4) gives key 644.
        /// </summary>
        public static GUIStyle Headline(int size, TextAnchor anchor = TextAnchor.MiddleLeft) {
            int key = size * 16 + (int)anchor;
            if (headlines.TryGetValue(key, out GUIStyle cached)) return cached;
            if (!displayFont) displayFont = Resources.Load<Font>("Fonts/LilitaOne-Regular");
            // Copies the Text style, so it inherits the Cream colour, overflow clipping and no
            // wrap. Setting fontSize again undoes any touch lift Text applied, so headlines keep
            // the requested size.
            cached = new GUIStyle(Text(size, anchor)) {
                font = displayFont ? displayFont : RoundedFont,
                fontStyle = FontStyle.Normal, fontSize = size
            };
            headlines[key] = cached;
            return cached;
        }

        /// <summary>
        /// Returns the colour's linear value when the project renders in linear colour space and
        /// leaves it unchanged otherwise.
        /// </summary>
        public static Color Paint(Color color) =>
            QualitySettings.activeColorSpace == ColorSpace.Linear ? color.linear : color;

        /// <summary>
        /// The touch lift runs before the key is built, so the cache stores the lifted size. In the
        /// key, anchor * 2 + wrap stays below 64. For example, 19pt MiddleCenter unwrapped on touch
        /// becomes 22 * 64 + 8 = 1416.
        /// </summary>
        public static GUIStyle Text(int size, TextAnchor anchor = TextAnchor.MiddleLeft,
                                   bool wrap = false) {
            // Touch players cannot reliably read 19pt supporting text from a seat.
            // Only small informational copy is promoted; ordinary labels, buttons,
            // crew names and gameplay HUD retain their authored scale.
            if (size < 22 && MM2TouchProfile.Active)
                size = Mathf.RoundToInt(size * TouchTextLift);
            int key = size * 64 + (int)anchor * 2 + (wrap ? 1 : 0);
            if (styles.TryGetValue(key, out GUIStyle cached)) return cached;
            cached = new GUIStyle {
                font = UiFont, fontSize = size,
                fontStyle = FontStyle.Normal, alignment = anchor,
                wordWrap = wrap, clipping = TextClipping.Overflow, richText = false
            };
            // Cream is the default; Label overrides it only for the duration of a single draw.
            cached.normal.textColor = Cream;
            styles[key] = cached;
            return cached;
        }

        /// <summary>
        /// Cached styles are shared between callers. The colour is swapped in for this one draw and
        /// the previous colour restored afterwards, so other callers still see it.
        /// </summary>
        public static void Label(Rect r, string text, GUIStyle style, Color color) {
            Color old = style.normal.textColor;
            style.normal.textColor = Paint(color);
            GUI.Label(r, text, style);
            style.normal.textColor = old;
        }

        /// Headline text in the fill colour over a soft offset shadow.
        public static void Display(Rect r, string text, GUIStyle style, Color fill,
                                   Color outline, float thickness = 4f) {
            // Only the font size and alignment of the passed style carry over. Text(20) on touch
            // already reports 24, which gives Headline(24).
            style = Headline(style.fontSize, style.alignment);
            // Draws the shadow first, 1px right and 3px down at 24% black, so the fill lands on
            // top of it.
            Label(new Rect(r.x + 1f, r.y + 3f, r.width, r.height), text, style,
                  new Color(0f, 0f, 0f, .24f));
            Label(r, text, style, fill);
        }

        /// Clean 2D shape. The optional bright border is not a sticker stroke: it is
        /// a highlight reserved for currently focused software controls.
        public static void Round(Rect r, Color c, float radius, float border = 0f) {
            // Clamps the radius to half the shorter side. A 100x40 rect asked for radius 30 gets
            // 20, which makes full round ends. A nonzero border draws only the outline.
            GUI.DrawTexture(r, Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0f,
                            Paint(c), border, Mathf.Min(radius, Mathf.Min(r.width, r.height) * .5f));
        }

        public static void Fill(Rect r, Color c) {
            GUI.DrawTexture(r, Texture2D.whiteTexture, ScaleMode.StretchToFill, true, 0f,
                            Paint(c), 0f, 0f);
        }

        /// <summary>
        /// Maps each source texture to its linear copy. Entries persist until ReleaseTextures.
        /// </summary>
        private static Dictionary<Texture, RenderTexture> imageSurfaces =
            new Dictionary<Texture, RenderTexture>();

        public static void Image(Rect r, Texture source, ScaleMode mode,
                                 float opacity = 1f) {
            // Returns early for a null source and for any event other than Repaint, so the blit
            // and draw run only while painting.
            if (!source || Event.current.type != EventType.Repaint) return;
            Texture drawn = source;
            // Under linear colour space each source is blitted once into a cached
            // linear surface, which is drawn in its place.
            if (QualitySettings.activeColorSpace == ColorSpace.Linear) {
                // Rebuilds the surface when there is no entry or the cached surface has been
                // destroyed.
                if (!imageSurfaces.TryGetValue(source, out RenderTexture surface) || !surface) {
                    surface = new RenderTexture(source.width, source.height, 0,
                                                RenderTextureFormat.ARGBHalf,
                                                RenderTextureReadWrite.Linear) {
                        name = "Moon Mail menu linear " + source.name,
                        hideFlags = HideFlags.DontSave,
                        useMipMap = false
                    };
                    surface.filterMode = FilterMode.Bilinear;
                    surface.wrapMode = TextureWrapMode.Clamp;
                    surface.Create();
                    // Blit changes the active render target, and the sRGB write flag is changed
                    // for the copy. Both are restored in finally, even if the blit throws.
                    RenderTexture oldActive = RenderTexture.active;
                    bool oldWrite = GL.sRGBWrite;
                    try {
                        GL.sRGBWrite = false;
                        Graphics.Blit(source, surface);
                    } finally {
                        RenderTexture.active = oldActive;
                        GL.sRGBWrite = oldWrite;
                    }
                    imageSurfaces[source] = surface;
                }
                drawn = surface;
            }
            // Opacity is passed as the alpha of a white tint.
            GUI.DrawTexture(r, drawn, mode, true, 0f, new Color(1, 1, 1, opacity), 0, 0);
        }

        /// <summary>
        /// A negative d grows the rect; RoundIcon uses -5 for its focus ring.
        /// </summary>
        public static Rect Inset(Rect r, float d) =>
            new Rect(r.x + d, r.y + d, r.width - d * 2f, r.height - d * 2f);

        /// Perforated stamp. Bites are spaced at roughly the tile pitch along every
        /// edge, so each edge has the same bite everywhere.
        public static Texture2D StampTexture(int width, int height) {
            // Clamps each side to 24..2048 before building the key, so out-of-range sizes share
            // the clamped entry.
            width = Mathf.Clamp(width, 24, 2048); height = Mathf.Clamp(height, 24, 2048);
            long key = ((long)width << 32) | (uint)height;
            // The null test also catches destroyed textures, which are then rebuilt.
            if (stamps.TryGetValue(key, out Texture2D stamp) && stamp != null) return stamp;
            // The bite radius is measured in supersampled pixels, so it is Bite times ss: 4.6
            // output pixels become 9.2. The pitch is applied to the output width.
            const int ss = 2;
            // Renders at twice the output size; the texture is later stretched into the output
            // rect.
            int w = width * ss, h = height * ss;
            const float bite = Bite * ss;
            // Each edge gets at least two bites. A width of 120 gives 120 / 15 = 8 bites, and
            // cellX is then 240 / 8 = 30 supersampled pixels.
            int bitesX = Mathf.Max(2, Mathf.RoundToInt(width / Pitch));
            int bitesY = Mathf.Max(2, Mathf.RoundToInt(height / Pitch));
            float cellX = (float)w / bitesX, cellY = (float)h / bitesY;
            Color32[] pixels = new Color32[w * h];
            for (int y = 0; y < h; y++) for (int x = 0; x < w; x++) {
                float cx = x + .5f, cy = y + .5f;
                // Starts from the pixel centre's distance to the nearest border.
                float inset = Mathf.Min(Mathf.Min(cx, w - cx), Mathf.Min(cy, h - cy));
                // Nearest bite centre along the top and bottom edges. Multiples of the cell size
                // include 0 and w, so every corner has a bite.
                float sx = Mathf.Round(cx / cellX) * cellX;
                float sy = Mathf.Round(cy / cellY) * cellY;
                // Subtracting the bite radius from each circle distance makes the value negative
                // inside a bite.
                inset = Mathf.Min(inset, Mathf.Min(
                    Mathf.Min(Dist(cx, cy, sx, 0f) - bite, Dist(cx, cy, sx, h) - bite),
                    Mathf.Min(Dist(cx, cy, 0f, sy) - bite, Dist(cx, cy, w, sy) - bite)));
                // Clamping to 0..1 gives about a one-pixel alpha ramp. A centre 9.7 px from a bite
                // centre yields 9.7 - 9.2 = 0.5, which becomes alpha 127.
                pixels[y * w + x] = new Color32(255, 255, 255, (byte)(
                    Mathf.Clamp01(inset) * 255));
            }
            stamp = new Texture2D(w, h, TextureFormat.RGBA32, false) {
                wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear,
                hideFlags = HideFlags.HideAndDontSave, name = "MM2 stamp " + width + "x" + height
            };
            stamp.SetPixels32(pixels);
            // Uploads without mipmaps and leaves the pixel data readable.
            stamp.Apply(false, false);
            stamps[key] = stamp;
            return stamp;
        }

        static float Dist(float x, float y, float cx, float cy) {
            float dx = x - cx, dy = y - cy;
            return Mathf.Sqrt(dx * dx + dy * dy);
        }

        /// A cog: eight teeth around a body disc with a central hub.
        public static void Gear(Vector2 center, float radius, Color metal, Color inset) {
            // Rotates each tooth from the saved matrix, so the angles do not accumulate. The
            // matrix is reset before the body and hub are drawn.
            Matrix4x4 old = GUI.matrix;
            for (int i = 0; i < 8; i++) {
                GUI.matrix = old;
                GUIUtility.RotateAroundPivot(i * 45f, center);
                // Each tooth is 0.5r wide and spans from 1.2r to 0.5r above the centre, partly
                // hidden under the 0.8r body disc.
                Round(new Rect(center.x - radius * .25f, center.y - radius * 1.2f,
                               radius * .5f, radius * .7f), metal, 1f);
            }
            GUI.matrix = old;
            Round(new Rect(center.x - radius * .8f, center.y - radius * .8f,
                           radius * 1.6f, radius * 1.6f), metal, radius);
            Round(new Rect(center.x - radius * .35f, center.y - radius * .35f,
                           radius * .7f, radius * .7f), inset, radius);
        }

        /// <summary>
        /// Fetches the stamp at the rect's rounded pixel size. The shadow is drawn 2px right and
        /// lift px down, then the paper. A face is inset 10px with radius 9, and only when its
        /// alpha is above zero.
        /// </summary>
        public static void Stamp(Rect r, Color paper, Color face, float lift = 6f) {
            Texture2D stamp = StampTexture(Mathf.RoundToInt(r.width), Mathf.RoundToInt(r.height));
            if (lift > 0f) GUI.DrawTexture(new Rect(r.x + 2f, r.y + lift, r.width, r.height),
                                            stamp, ScaleMode.StretchToFill, true, 0f, Paint(Shade), 0f, 0f);
            GUI.DrawTexture(r, stamp, ScaleMode.StretchToFill, true, 0f,
                            Paint(paper), 0f, 0f);
            if (face.a > 0f) Round(Inset(r, 10f), face, 9f);
        }

        /// <summary>
        /// Destroy is used in play mode and DestroyImmediate otherwise. Clearing both caches makes
        /// later draws rebuild their textures. Text styles are kept.
        /// </summary>
        public static void ReleaseTextures() {
            foreach (RenderTexture surface in imageSurfaces.Values)
                if (surface != null) { surface.Release(); if (Application.isPlaying) Object.Destroy(surface); else Object.DestroyImmediate(surface); }
            imageSurfaces.Clear();
            foreach (Texture2D texture in stamps.Values)
                if (texture != null) {
                    if (Application.isPlaying) Object.Destroy(texture);
                    else Object.DestroyImmediate(texture);
                }
            stamps.Clear();
        }

        /// <summary>
        /// Draws three 5px bars 9px apart, with the middle bar shifted 6px right.
        /// </summary>
        public static void Waves(float x, float y, float width, Color c) {
            for (int i = 0; i < 3; i++)
                Round(new Rect(x + (i % 2) * 6f, y + i * 9f, width, 5f), c, 2.5f);
        }

        public static void Planet(Vector2 centre, float radius, Color body, Color ring) {
            Round(new Rect(centre.x - radius, centre.y - radius, radius * 2,
                           radius * 2), body, radius);
            Matrix4x4 old = GUI.matrix;
            // The ring is tilted -16 degrees about the centre. The matrix is restored before the
            // highlight, so the highlight is drawn unrotated.
            GUIUtility.RotateAroundPivot(-16f, centre);
            Round(new Rect(centre.x - radius * 1.75f, centre.y - radius * .2f,
                           radius * 3.5f, radius * .4f), ring, radius * .2f);
            GUI.matrix = old;
            Round(new Rect(centre.x - radius * .62f, centre.y - radius * .78f,
                           radius * 1.1f, radius * .5f),
                  new Color(1f, 1f, 1f, .22f), radius * .25f);
        }

        /// <summary>
        /// Paints every event and then places an invisible button. The hit rect also covers the 6px
        /// darker base below the face. The result is true only when the button fires.
        /// </summary>
        public static bool Pill(Rect r, string label, Color fill, Color text,
                                int fontSize, bool focused = false, bool enabled = true) {
            Event e = Event.current;
            bool hover = enabled && r.Contains(e.mousePosition);
            // Counts as pressed while the pointer is inside and any control holds hotControl; the
            // face then drops 4px toward its base.
            bool pressed = hover && GUIUtility.hotControl != 0;
            // A disabled pill is blended 65% toward grey, and the hover tint is skipped.
            Color face = !enabled ? Color.Lerp(fill, new Color(.55f, .6f, .6f), .65f)
                : hover ? Color.Lerp(fill, Color.white, .1f) : fill;
            Color dark = Color.Lerp(face, Color.black, .32f);
            float press = pressed ? 4f : 0f;
            // The focus ring is 18px taller than the pill so it also surrounds the base drawn 6px
            // lower.
            if (focused) Round(new Rect(r.x - 6f, r.y - 6f, r.width + 12f,
                                        r.height + 18f), Cream, r.height * .5f + 6f, 4f);
            Round(new Rect(r.x, r.y + 6f, r.width, r.height), dark, r.height * .5f);
            Rect face_rect = new Rect(r.x, r.y + press, r.width, r.height);
            Round(face_rect, face, r.height * .5f);
            // A translucent gloss strip near the top of the face moves with the press offset.
            Round(new Rect(r.x + r.height * .3f, r.y + press + 4f,
                           r.width - r.height * .6f, r.height * .28f),
                  new Color(1, 1, 1, .14f), r.height * .14f);
            Label(face_rect, label, Text(fontSize, TextAnchor.MiddleCenter),
                  enabled ? text : new Color(text.r, text.g, text.b, .6f));
            bool oldEnabled = GUI.enabled;
            // Combines with the caller's GUI.enabled so an outer disabled scope stays in force,
            // and restores it after the button.
            GUI.enabled = enabled && oldEnabled;
            bool pressedControl = GUI.Button(new Rect(r.x, r.y, r.width, r.height + 6f),
                GUIContent.none, GUIStyle.none);
            GUI.enabled = oldEnabled;
            return pressedControl;
        }

        public static bool RoundIcon(Rect circle, string glyph, string label,
                                     Color fill, Color glyphColor, bool focused = false) {
            Event e = Event.current;
            // The label width is measured in the size-20 text style plus 16px padding. The hit
            // area spans the circle and the label.
            float labelWidth = string.IsNullOrEmpty(label) ? 0f
                : Text(20).CalcSize(new GUIContent(label)).x + 16f;
            Rect outer = new Rect(circle.x, circle.y, circle.width + labelWidth, circle.height);
            bool hover = outer.Contains(e.mousePosition);
            if (focused) Round(Inset(circle, -5f), Cream, circle.width, 3f);
            Round(new Rect(circle.x, circle.y + 4f, circle.width, circle.height),
                  Color.Lerp(fill, Color.black, .35f), circle.width * .5f);
            Round(circle, hover ? Color.Lerp(fill, Color.white, .12f) : fill,
                  circle.width * .5f);
            Label(circle, glyph, Text(Mathf.RoundToInt(circle.height * .48f),
                  TextAnchor.MiddleCenter), glyphColor);
            // The label is drawn 12px right of the circle using the headline face.
            if (labelWidth > 0f)
                Display(new Rect(circle.xMax + 12f, circle.y, labelWidth, circle.height),
                        label, Text(20), Cream, Ink, 2f);
            return GUI.Button(outer, GUIContent.none, GUIStyle.none);
        }
    }

    /// Automated proof for the main-menu flow. It drives the real MM2Menu and
    /// MM2Duel objects and captures screenshots along the way.
    public sealed class MM2Menu37Proof : MonoBehaviour {
        /// <summary>
        /// Serialised by JsonUtility into menu37.json. Fields are public so it can see them.
        /// </summary>
        [System.Serializable]
        public class Result {
            public bool passed;
            public string engine;
            public string gpu;
            public string soloArena;
            public string localArena;
            public int carriers;
            public int shots;
            public int impacts;
            public string failure = "";
            public string method = "Actual native Mac screenshots; production menu transitions, real 3D previews, live solo and local match shots.";
            public List<string> frames = new List<string>();
        }

        MM2Menu menu;
        MM2Duel duel;
        MM2MenuCarrierPreview preview;
        readonly Result result = new Result();
        string output;
        /// <summary>
        /// Audio pause and capture framerate are saved in Start and restored in Finish.
        /// </summary>
        bool finished, oldPause;
        /// <summary>
        /// Real-time start of the run; Update measures the timeout from it.
        /// </summary>
        double started;
        int oldRate;

        /// <summary>
        /// Runs after the first scene loads and creates the component only when the output flag is
        /// present.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot() {
            if (MM2LaunchArgs.Has("--mm2-menu37-out")) new GameObject("Menu37 opt-in proof").AddComponent<MM2Menu37Proof>();
        }

        /// <summary>
        /// Quits with code 2 when the path argument is missing or the folder already has entries.
        /// It pauses audio and sets captureFramerate to 60, so game time advances 1/60 s per frame
        /// however long a capture takes.
        /// </summary>
        IEnumerator Start() {
            string[] args = System.Environment.GetCommandLineArgs();
            int index = System.Array.IndexOf(args, "--mm2-menu37-out");
            if (index < 0 || index + 1 >= args.Length) { UnityEngine.Application.Quit(2); yield break; }
            output = System.IO.Path.GetFullPath(args[index + 1]);
            // Refuse to write into a non-empty directory. This prevents stale PNGs
            // forming an apparently complete second proof.
            if (System.IO.Directory.Exists(output) &&
                System.IO.Directory.GetFileSystemEntries(output).Length != 0) {
                UnityEngine.Application.Quit(2); yield break; }
            System.IO.Directory.CreateDirectory(output); started =
                UnityEngine.Time.realtimeSinceStartupAsDouble;
            oldPause = AudioListener.pause; oldRate = UnityEngine.Time.captureFramerate;
            AudioListener.pause = true; UnityEngine.Time.captureFramerate = 60;
            // Lets the scene settle for two frames before driving it.
            yield return null; yield return null;
            // C# forbids yield inside a try with a catch. The nested enumerators Run yields are
            // therefore stepped by hand on this stack, so any Require failure or exception at any
            // depth reaches Finish.
            var work = new System.Collections.Generic.Stack<System.Collections.IEnumerator>();
            work.Push(Run());
            while (work.Count > 0 && !finished) {
                bool advanced; object value = null;
                try { advanced = work.Peek().MoveNext(); if (advanced) value = work.Peek().Current; }
                catch (System.Exception exception) { Finish(exception.ToString()); yield break; }
                if (!advanced) { work.Pop(); continue; }
                // Nested enumerators are pushed and stepped here; other values such as null or
                // WaitForEndOfFrame are handed to Unity.
                if (value is System.Collections.IEnumerator nested) work.Push(nested);
                else yield return value;
            }
            // Reaching here without Finish means Run completed, so the run passes with an empty
            // failure.
            if (!finished) Finish("");
        }

        /// <summary>
        /// The thrown message becomes the failure text via the catch in Start.
        /// </summary>
        static void Require(bool ok, string message) {
            if (!ok) throw new System.InvalidOperationException(message);
        }

        System.Collections.IEnumerator Frames(int count) {
            for (int i = 0; i < count; i++) yield return null;
        }

        /// <summary>
        /// Runs the solo flow at 1920x1080: every roster preview, two human picks, a shot and the
        /// computer's reply. Then the local 2v2 flow with its handoff, then the main menu and
        /// selector again at 1440x900. Each check is a Require.
        /// </summary>
        System.Collections.IEnumerator Run() {
            result.engine = Application.unityVersion; result.gpu =
                SystemInfo.graphicsDeviceName;
            menu = FindFirstObjectByType<MM2Menu>();
            Require(menu != null, "menu exists");
            duel = menu.GetComponent<MM2Duel>();
            preview = menu.GetComponent<MM2MenuCarrierPreview>();
            Screen.SetResolution(1920, 1080, FullScreenMode.Windowed);
            yield return Frames(30);
            menu.OpenMain(); yield return Frames(10); yield return Capture("01-main");
            menu.OpenOnePlayer(); yield return Frames(30);
            Require(menu.Current == MM2Menu.Page.Crew && menu.CrewSide == 0,
                    "solo directly opens crew selection");
            // Each roster carrier must produce a live preview with a texture and clone before it
            // is counted.
            foreach (CarrierKind kind in MM2Roster.All) {
                menu.FocusCrew(kind); yield return Frames(8);
                Require(preview.Showing && preview.Kind == kind && preview.PreviewTexture != null &&
                        preview.Clone != null, "real preview " + kind);
                result.carriers++;
            }
            menu.FocusCrew(CarrierKind.Post); yield return Frames(20);
            preview.SetYaw(0f); yield return Frames(2); yield return Capture("02-post-selection");
            preview.SetYaw(120f); yield return Frames(2); yield return Capture("03-post-rotation");
            Require(menu.ToggleCrewPick(CarrierKind.Post) &&
                    menu.ToggleCrewPick(CarrierKind.Zip), "choose two human carriers");
            Require(menu.CrewPicks.Full(1), "computer picks two carriers");
            yield return Frames(8);
            yield return Capture("04-solo-crew-ready");
            Require(menu.ConfirmCrew(), "solo starts");
            result.soloArena = menu.LastRandomArena;
            Require(duel.Solo && duel.TeamSize == 2 && menu.Current == MM2Menu.Page.Playing,
                    "solo mode loaded");
            yield return Frames(45); Require(duel.CanAct, "solo ready");
            yield return Capture("05-solo-game");
            duel.SetAim(55f, 85f); duel.Fire();
            int frames = 0;
            // Bounded to 2400 frames, which is 40 s of game time at 60 fps. The loop waits until
            // at least two shots have been fired and control has returned to a human.
            while (frames < 2400 && (duel.ShotsFired < 2 || !duel.CanAct || duel.IsComputerTurn)) {
                yield return null; frames++;
            }
            Require(duel.ShotsFired >= 2, "computer took its turn");
            // Adds the duel's counters after each match; shots and impacts from both matches
            // accumulate in the result.
            result.shots += duel.ShotsFired; result.impacts += duel.ImpactsResolved;
            yield return Capture("06-after-computer-turn");
            menu.OpenMain(); yield return Frames(5);
            Require(menu.Current == MM2Menu.Page.Main, "quit returns to first screen");
            menu.OpenLocal();
            Require(menu.ToggleCrewPick(CarrierKind.Coil) &&
                    menu.ToggleCrewPick(CarrierKind.Caddy), "local player one crew");
            Require(menu.ConfirmCrew() && menu.AwaitingHandoff, "local handoff");
            yield return Frames(10); yield return Capture("07-pass-to-player-two");
            menu.AcceptHandoff(); Require(menu.CrewSide == 1, "player two selecting");
            Require(menu.ToggleCrewPick(CarrierKind.Relay) &&
                    menu.ToggleCrewPick(CarrierKind.Comet), "local player two crew");
            menu.FocusCrew(CarrierKind.Comet); yield return Frames(10);
            yield return Capture("08-player-two-selection");
            Require(menu.ConfirmCrew(), "local starts");
            result.localArena = menu.LastRandomArena;
            yield return Frames(45);
            Require(!duel.Solo && duel.CanAct && duel.UnitCount == 4,
                    "local 2v2 ready");
            yield return Capture("09-local-game");
            duel.SetAim(65f, 90f); duel.Fire();
            frames = 0;
            // Waits up to 1800 frames, 30 s of game time, for the shell to land and the next turn
            // to open.
            while (frames < 1800 && (duel.IsFlying || !duel.CanAct)) { yield return null; frames++; }
            Require(duel.CanAct || duel.IsFinished, "local next turn ready");
            result.shots += duel.ShotsFired; result.impacts += duel.ImpactsResolved;
            yield return Capture("10-local-after-shot");
            menu.OpenMain(); yield return Frames(5);
            // Checks that the preview stops showing once the menu returns to main.
            Require(!preview.Showing, "preview cleaned up on exit");

            Screen.SetResolution(1440, 900, FullScreenMode.Windowed);
            yield return Frames(20); yield return Capture("11-laptop-main");
            menu.OpenOnePlayer(); yield return Frames(15);
            yield return Capture("12-laptop-selector");
        }

        /// <summary>
        /// Waits for end of frame so the capture holds the fully rendered screen. The texture is
        /// destroyed after encoding, and the path is recorded in the result.
        /// </summary>
        System.Collections.IEnumerator Capture(string name) {
            yield return new WaitForEndOfFrame();
            Texture2D texture = ScreenCapture.CaptureScreenshotAsTexture();
            string path = System.IO.Path.Combine(output, name + ".png");
            System.IO.File.WriteAllBytes(path, texture.EncodeToPNG());
            Destroy(texture);
            result.frames.Add(path);
        }

        void Update() {
            // Uses real time, which captureFramerate does not slow. The limit is 420 s from the
            // moment the folder was created.
            if (output != null && !finished && UnityEngine.Time.realtimeSinceStartupAsDouble - started > 420) {
                Finish("Native menu proof timed out");
            }
        }

        /// <summary>
        /// Idempotent: only the first call, from a timeout, a failure or completion, writes the
        /// JSON, logs the line and quits with 0 on pass or 1 on fail.
        /// </summary>
        void Finish(string failure) {
            if (finished) return; finished = true;
            result.failure = failure; result.passed = failure.Length == 0;
            AudioListener.pause = oldPause; UnityEngine.Time.captureFramerate = oldRate;
            if (output != null) System.IO.File.WriteAllText(System.IO.Path.Combine(output,
                "menu37.json"), JsonUtility.ToJson(result, true));
            Debug.Log("MM2_MENU37_NATIVE " + (result.passed ? "PASS" : "FAIL " + failure));
            Application.Quit(result.passed ? 0 : 1);
        }
    }
}
