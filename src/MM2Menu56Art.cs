using UnityEngine;

namespace Moonmail2 {
    /// IMGUI art for the 56 menu pages and the HUD result card, built on the
    /// MM2Menu37Art primitives. Every member draws in the caller's logical units.
    public static class MM2Menu56Art {
        public enum Tone { Orange, Cream, Quiet }

        /// Dark orange under orange faces and the deepest steps of an orange
        /// headline; darker than MM2Menu37Art.OrangeDeep.
        public static readonly Color OrangeLip = new Color(.54f, .16f, .05f);

        // The lip under a button face and the shift of a pressed face over it.
        private const float Lip = 6f, Press = 4f;
        // Labels start this far right of an icon badge; the menu places the
        // Layout Test entry with the same gap.
        private const float LabelGap = 18f;
        // Glyph textures are square; the HUD and the badges draw them at 17% inset.
        private const int GlyphSize = 128;
        private static readonly Color QuietFace = new Color(1f, 1f, 1f, .12f);
        private static readonly Color QuietLip = new Color(0f, 0f, 0f, .24f);
        private static readonly Color Muted = new Color(.55f, .6f, .6f);

        private static Texture2D gear, back, close, logo;

        /// White cog on transparent, tinted by the caller.
        public static Texture2D Gear {
            get { if (gear == null) gear = MakeGlyph("MM2 menu gear", GearShape); return gear; }
        }

        /// White left arrow on transparent, tinted by the caller.
        public static Texture2D Back {
            get { if (back == null) back = MakeGlyph("MM2 menu back", BackShape); return back; }
        }

        /// White cross on transparent, tinted by the caller.
        public static Texture2D Close {
            get { if (close == null) close = MakeGlyph("MM2 menu close", CloseShape); return close; }
        }

        /// A presented rounded button: face over a 6-unit lip, centred label.
        /// Returns true on the click, with IMGUI button semantics; the hit area
        /// includes the lip. Keys are handled by the menu, not here.
        public static bool Button(Rect r, string label, int size, Tone tone,
                                  bool focused = false, bool enabled = true, bool selected = false) {
            bool oldEnabled = GUI.enabled;
            bool live = enabled && oldEnabled;
            Event e = Event.current;
            bool hover = live && new Rect(r.x, r.y, r.width, r.height + Lip).Contains(e.mousePosition);
            // Visual only, as in MM2Menu37Art.Pill: any hot control while hovering drops the face
            // onto its lip.
            bool pressed = hover && GUIUtility.hotControl != 0;
            Color face, lip, text;
            switch (tone) {
                case Tone.Orange:
                    face = MM2Menu37Art.Orange; lip = OrangeLip; text = MM2Menu37Art.Cream; break;
                case Tone.Cream:
                    face = MM2Menu37Art.Cream; lip = MM2Menu37Art.OrangeDeep; text = MM2Menu37Art.Ink; break;
                default:
                    // A selected segment reads as a cream card; the others stay translucent.
                    if (selected) { face = MM2Menu37Art.Cream; lip = MM2Menu37Art.OrangeDeep; text = MM2Menu37Art.Ink; }
                    else { face = QuietFace; lip = QuietLip; text = MM2Menu37Art.Cream; }
                    break;
            }
            if (!enabled) {
                face = Color.Lerp(face, new Color(Muted.r, Muted.g, Muted.b, face.a), .65f);
                lip = Color.Lerp(lip, new Color(0f, 0f, 0f, lip.a), .4f);
                text = new Color(text.r, text.g, text.b, .6f);
            } else if (hover) {
                face = Color.Lerp(face, Color.white, .1f);
            }
            float radius = Mathf.Min(r.height * .5f, 24f);
            float press = pressed ? Press : 0f;
            // The ring is 18 units taller than the face so that it also encloses the lip.
            if (focused) MM2Menu37Art.Round(new Rect(r.x - 6f, r.y - 6f, r.width + 12f, r.height + 18f),
                                            MM2Menu37Art.Cream, radius + 6f, 4f);
            MM2Menu37Art.Round(new Rect(r.x, r.y + Lip, r.width, r.height), lip, radius);
            Rect faceRect = new Rect(r.x, r.y + press, r.width, r.height);
            MM2Menu37Art.Round(faceRect, face, radius);
            // A soft sheen along the top of the face.
            if (!pressed && r.height > 24f)
                MM2Menu37Art.Round(new Rect(r.x + radius * .6f, r.y + 4f, r.width - radius * 1.2f, r.height * .26f),
                                   new Color(1f, 1f, 1f, tone == Tone.Quiet && !selected ? .06f : .14f), r.height * .13f);
            if (!string.IsNullOrEmpty(label))
                MM2Menu37Art.Label(faceRect, label, MM2Menu37Art.Text(size, TextAnchor.MiddleCenter), text);
            // Combining with the caller's GUI.enabled keeps the button disabled inside a disabled
            // region (the HUD result gate), and enabled = false disables it on its own.
            GUI.enabled = live;
            bool clicked;
            try {
                clicked = GUI.Button(new Rect(r.x, r.y, r.width, r.height + Lip), GUIContent.none, GUIStyle.none);
            } finally {
                GUI.enabled = oldEnabled;
            }
            return clicked;
        }

        /// A round teal badge with a tinted glyph and an optional label 18 units
        /// to its right. The invisible button covers badge, base and label, grown
        /// by hitMargin on touch; its right edge never passes
        /// icon.xMax + 18 + labelWidth + max(14, hitMargin).
        public static bool IconButton(Rect icon, Texture glyph, string label, int size,
                                      bool focused = false, float hitMargin = 0f) {
            Event e = Event.current;
            bool hasLabel = !string.IsNullOrEmpty(label) && size > 0;
            GUIStyle style = hasLabel ? MM2Menu37Art.Text(size, TextAnchor.MiddleLeft, false) : null;
            float labelWidth = hasLabel ? style.CalcSize(new GUIContent(label)).x : 0f;
            float margin = Mathf.Max(0f, hitMargin);
            float right = hasLabel ? icon.xMax + LabelGap + labelWidth + Mathf.Max(14f, margin)
                                   : icon.xMax + margin;
            Rect hit = new Rect(icon.x - margin, icon.y - margin,
                                right - (icon.x - margin), icon.height + 4f + 2f * margin);
            bool hover = GUI.enabled && hit.Contains(e.mousePosition);
            bool pressed = hover && GUIUtility.hotControl != 0;
            float radius = icon.width * .5f;
            Color fill = MM2Menu37Art.Teal;
            // A negative inset grows the circle by 6 units on every side to form the focus ring.
            if (focused) MM2Menu37Art.Round(MM2Menu37Art.Inset(icon, -6f), MM2Menu37Art.Cream, radius + 6f, 4f);
            MM2Menu37Art.Round(new Rect(icon.x, icon.y + 4f, icon.width, icon.height),
                               Color.Lerp(fill, Color.black, .35f), radius);
            Rect badge = new Rect(icon.x, icon.y + (pressed ? 3f : 0f), icon.width, icon.height);
            MM2Menu37Art.Round(badge, hover ? Color.Lerp(fill, Color.white, .12f) : fill, radius);
            if (glyph != null && e.type == EventType.Repaint)
                GUI.DrawTexture(new Rect(badge.x + badge.width * .17f, badge.y + badge.height * .17f,
                                         badge.width * .66f, badge.height * .66f),
                                glyph, ScaleMode.ScaleToFit, true, 0f,
                                MM2Menu37Art.Paint(MM2Menu37Art.Cream), 0f, 0f);
            if (hasLabel) {
                Rect text = new Rect(icon.xMax + LabelGap, icon.y, labelWidth + 4f, icon.height);
                // A shadow pass 1 right and 3 down, as the page titles use.
                MM2Menu37Art.Label(new Rect(text.x + 1f, text.y + 3f, text.width, text.height), label, style,
                                   new Color(0f, 0f, 0f, .24f));
                MM2Menu37Art.Label(text, label, style, MM2Menu37Art.Cream);
            }
            return GUI.Button(hit, GUIContent.none, GUIStyle.none);
        }

        /// A translucent ink panel behind cream text, with a faint edge.
        public static void Surface(Rect r, float radius, float opacity) {
            float a = Mathf.Clamp01(opacity);
            if (a <= 0f) return;
            Color ink = MM2Menu37Art.Ink;
            MM2Menu37Art.Round(r, new Color(ink.r * .7f, ink.g * .7f, ink.b * .7f, a), radius);
            MM2Menu37Art.Round(r, new Color(1f, 1f, 1f, .08f * a), radius, 2f);
        }

        /// The wordmark art (Resources/MM2/Logo), top-left at (x, y) and height units tall, at most
        /// 560 wide, drawn to fit that band.
        public static void Logo(float x, float y, float height) {
            if (!logo) logo = Resources.Load<Texture2D>("MM2/Logo");
            if (!logo || Event.current.type != EventType.Repaint) return;
            float width = Mathf.Min(560f, height * logo.width / Mathf.Max(1f, logo.height));
            GUI.DrawTexture(new Rect(x, y, width, height), logo, ScaleMode.ScaleToFit);
        }

        /// Destroys the glyph textures; the properties remake them on the next read.
        public static void ReleaseTextures() {
            Release(ref gear); Release(ref back); Release(ref close);
        }

        private static void Release(ref Texture2D texture) {
            if (texture != null) {
                if (Application.isPlaying) Object.Destroy(texture);
                else Object.DestroyImmediate(texture);
            }
            texture = null;
        }

        // Glyph shapes in a [-1, 1] square with y up, as texture rows run bottom-up.
        private static bool GearShape(float x, float y) {
            float r = Mathf.Sqrt(x * x + y * y);
            if (r < .28f || r > .92f) return false;
            if (r <= .66f) return true;
            // Eight teeth, 45° apart, slightly tapered toward their tips.
            const float sector = Mathf.PI / 4f;
            float a = Mathf.Atan2(y, x);
            float local = a - Mathf.Round(a / sector) * sector;
            return Mathf.Abs(local) * r < .19f - (r - .66f) * .18f;
        }

        private static bool BackShape(float x, float y) {
            const float t = .12f;
            return Segment(x, y, -.60f, 0f, .62f, 0f) < t
                || Segment(x, y, -.62f, 0f, -.10f, .52f) < t
                || Segment(x, y, -.62f, 0f, -.10f, -.52f) < t;
        }

        private static bool CloseShape(float x, float y) {
            const float t = .13f;
            return Segment(x, y, -.56f, -.56f, .56f, .56f) < t
                || Segment(x, y, -.56f, .56f, .56f, -.56f) < t;
        }

        private static float Segment(float x, float y, float ax, float ay, float bx, float by) {
            float dx = bx - ax, dy = by - ay;
            float t = Mathf.Clamp01(((x - ax) * dx + (y - ay) * dy) / (dx * dx + dy * dy));
            float px = x - (ax + dx * t), py = y - (ay + dy * t);
            return Mathf.Sqrt(px * px + py * py);
        }

        private static Texture2D MakeGlyph(string name, System.Func<float, float, bool> inside) {
            // Coverage from 4 x 4 samples per texel gives an antialiased white glyph on clear.
            const int n = GlyphSize, ss = 4;
            Color32[] pixels = new Color32[n * n];
            for (int py = 0; py < n; py++) for (int px = 0; px < n; px++) {
                int hits = 0;
                for (int sy = 0; sy < ss; sy++) for (int sx = 0; sx < ss; sx++) {
                    float u = (px + (sx + .5f) / ss) / n * 2f - 1f;
                    float v = (py + (sy + .5f) / ss) / n * 2f - 1f;
                    if (inside(u, v)) hits++;
                }
                pixels[py * n + px] = new Color32(255, 255, 255, (byte)(hits * 255 / (ss * ss)));
            }
            Texture2D t = new Texture2D(n, n, TextureFormat.RGBA32, false) {
                name = name, hideFlags = HideFlags.HideAndDontSave,
                filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp
            };
            t.SetPixels32(pixels);
            t.Apply(false, false);
            return t;
        }
    }
}
