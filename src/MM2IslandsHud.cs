/*
 * Draws the duel's on-screen controls with Unity's immediate-mode GUI on each OnGUI pass, scaled
 * onto a virtual canvas of about 1600×1000 units. A top band shows both players' health panels,
 * the title and the turn status. A bottom band holds the direction, elevation and power sliders, a
 * power meter, the move buttons, the fire/rematch button and the camera focus buttons. It reads
 * state from the duel and writes back only through SetAim, MoveActive, Fire, ResetDuel and
 * SetFocus. Initialize must supply the duel before anything is drawn, and styles are built on the
 * first drawn pass.
 */
using UnityEngine;

namespace Moonmail2
{
    /// <summary>Aim and weapon controls for the native-resolution scene.</summary>
    [DisallowMultipleComponent]
    public sealed class MM2IslandsHud : MonoBehaviour
    {
        /// <summary>
        /// Palette shared by the GUI styles and by Fill, which tints a white texture with these
        /// colours.
        /// </summary>
        private static readonly Color Cream = new Color(.98f, .93f, .82f);
        private static readonly Color Teal = new Color(.035f, .15f, .17f);
        private static readonly Color Aqua = new Color(.37f, .84f, .77f);
        private static readonly Color Orange = new Color(1f, .43f, .20f);
        private static readonly Color Muted = new Color(.67f, .80f, .77f);
        private static readonly Color ButtonColor = new Color(.09f, .25f, .27f);
        private static readonly Color MeterTrack = new Color(.02f, .09f, .10f);
        private static readonly Color MeterIdle = new Color(.50f, .62f, .59f);

        /// <summary>The last meter reading, for the measured proof.</summary>
        public MM2PowerMeter.Reading LastPowerReading { get; private set; }
        /// <summary>Where the bar last drew, in proof coordinates, for measuring it.</summary>
        public Rect PowerMeterRect { get; private set; }

        private MM2IslandsDuel duel;
        /// <summary>
        /// Built once by Styles on the first drawn OnGUI pass, and null until then.
        /// </summary>
        private GUIStyle label, small, title, value, button, fire, track, thumb;

        /// <summary>
        /// Until this is called, OnGUI returns at once and draws nothing.
        /// </summary>
        public void Initialize(MM2IslandsDuel value) { duel = value; }

        private void Styles()
        {
            // label serves as the marker that every style already exists; GUI.skin can only be
            // read inside OnGUI, so the styles are built there.
            if (label != null) return;
            label = new GUIStyle(GUI.skin.label) { fontSize = 16, alignment = TextAnchor.MiddleLeft, clipping = TextClipping.Clip }; label.normal.textColor = Cream;
            small = new GUIStyle(label) { fontSize = 13 }; small.normal.textColor = Muted;
            title = new GUIStyle(label) { fontSize = 21, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
            value = new GUIStyle(label) { fontSize = 18, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleRight };
            button = new GUIStyle(GUI.skin.button) { fontSize = 14, alignment = TextAnchor.MiddleCenter, border = new RectOffset(0, 0, 0, 0) };
            // A plain white background in every button state lets GUI.backgroundColor tint the
            // button fill, which is how ButtonColor and Orange reach the buttons.
            button.normal.background = button.hover.background = button.focused.background = button.active.background = Texture2D.whiteTexture;
            button.normal.textColor = button.hover.textColor = button.focused.textColor = button.active.textColor = Cream;
            fire = new GUIStyle(button) { fontSize = 20, fontStyle = FontStyle.Bold };
            fire.normal.textColor = fire.hover.textColor = fire.focused.textColor = fire.active.textColor = Teal;
            // The slider track is also white, so the accent that Slider sets as the background
            // colour tints it.
            track = new GUIStyle(GUI.skin.horizontalSlider) { fixedHeight = 5, margin = new RectOffset(0, 0, 8, 0), border = new RectOffset() };
            track.normal.background = Texture2D.whiteTexture;
            thumb = new GUIStyle(GUI.skin.horizontalSliderThumb) { fixedWidth = 16, fixedHeight = 23, border = new RectOffset() };
            thumb.normal.background = thumb.hover.background = thumb.active.background = Texture2D.whiteTexture;
        }

        private void OnGUI()
        {
            if (duel == null || duel.Phase == "Uninitialized") return;
            Styles();
            var oldMatrix = GUI.matrix;
            var oldColor = GUI.color; var oldBack = GUI.backgroundColor; var oldContent = GUI.contentColor; var oldEnabled = GUI.enabled;
            // The scale fits a 1600×1000 layout inside the screen, with a floor of 0.5. For
            // example, at 1920×1080 the scale is min(1.2, 1.08) = 1.08, so the canvas is about
            // 1778×1000. At 640×400 the floor gives a canvas of 1280×800.
            float scale = Mathf.Max(.5f, Mathf.Min(Screen.width / 1600f, Screen.height / 1000f));
            float width = Screen.width / scale; float height = Screen.height / scale;
            // From here on, every Rect is in virtual units, not pixels.
            GUI.matrix = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, new Vector3(scale, scale, 1));
            Color white = Color.white; GUI.contentColor = white; GUI.color = white;
            try
            {
                // The top band takes 8% of the height and the bottom band starts at 81%; at height
                // 1000 that is 0–80 and 810–1000.
                float topHeight = height * .08f; float bottomY = height * .81f; float bottomHeight = height - bottomY;
                Fill(new Rect(0, 0, width, topHeight), Teal); Fill(new Rect(0, bottomY, width, bottomHeight), Teal);
                Fill(new Rect(0, topHeight - 1, width, 1), new Color(.26f, .43f, .43f));
                Fill(new Rect(0, bottomY, width, 2), Orange);

                // Each player panel is 24% of the width, capped at 315 units, and the title column
                // fills the space between the two panels.
                float panel = Mathf.Min(315, width * .24f);
                Player(new Rect(25, 9, panel, topHeight - 18), 0, Aqua);
                Player(new Rect(width - panel - 25, 9, panel, topHeight - 18), 1, Orange);
                GUI.Label(new Rect(panel + 52, 5, width - 2 * (panel + 52), 33), "MOONMAIL 2  /  ISLANDS", title);
                var centered = new GUIStyle(small) { alignment = TextAnchor.MiddleCenter };
                GUI.Label(new Rect(panel + 52, 39, width - 2 * (panel + 52), topHeight - 43), duel.IsFinished ? duel.Status : "TURN " + duel.TurnNumber + "  ·  " + duel.Status, centered);

                float base0 = bottomY + 16; float side = 25; float fireWidth = 200; float powerBoxWidth = 168;
                // The three sliders share what is left after the fire/move column (200), the power
                // box (168) and six 25-unit gaps. At width 1600 this gives (1600 − 150 − 368) / 3
                // ≈ 360.7 each.
                float sliderWidth = (width - 2 * side - fireWidth - powerBoxWidth - 4 * side) / 3f;
                // While the duel cannot act, the sliders are disabled and return the value they
                // were given, so the SetAim check below sees no change.
                GUI.enabled = duel.CanAct;
                float yaw = Slider(side, base0, sliderWidth, "DIRECTION", duel.YawDegrees, -75, 75, "°", Aqua);
                float elevation = Slider(side * 2 + sliderWidth, base0, sliderWidth, "ELEVATION", duel.ElevationDegrees, 10, 80, "°", Aqua);
                float power = Slider(side * 3 + sliderWidth * 2, base0, sliderWidth, "POWER", duel.Power, 10, 100, "%", Orange);
                // The power is normalised into the 10–100 slider range before it reaches the
                // meter; for example, power 55 gives 0.5.
                var reading = MM2PowerMeter.Evaluate(false, false, -1f,
                    Mathf.InverseLerp(10f, 100f, duel.Power),
                    duel.CanAct, false, duel.IsFlying, duel.Phase == "Settling", duel.IsFinished, false);
                LastPowerReading = reading;
                // The meter sits inside the POWER column, 96 units in from its left edge and 90
                // units short of its right. At a slider width of 360.7 it is about 174.7 units
                // wide.
                PowerMeterBar(new Rect(side * 3 + sliderWidth * 2 + MeterInset, base0 + 8, sliderWidth - MeterInset - 90f,
                                       MeterHeight), reading);
                // SetAim is called only on a real change while the duel can act, not on every GUI
                // event.
                if (duel.CanAct && (yaw != duel.YawDegrees || elevation != duel.ElevationDegrees || power != duel.Power))
                    duel.SetAim(yaw, elevation, power);

                float rightX = side * 4 + sliderWidth * 3;
                GUI.Label(new Rect(rightX, base0, fireWidth, 24), "MOVE  " + duel.MovesRemaining.ToString("0.0") + " / 3 m", label);
                GUI.backgroundColor = ButtonColor;
                GUI.enabled = duel.CanAct && duel.MovesRemaining > .001f;
                // RepeatButton reports true on several events while it is held, so movement is
                // applied only on Repaint, once per frame. Capping deltaTime at 0.1 s limits each
                // step to 0.25 m at 2.5 m/s, and the sign sets the direction.
                if (GUI.RepeatButton(new Rect(rightX, base0 + 32, (fireWidth - 18) * .5f, 36), "←  Left", button) && Event.current.type == EventType.Repaint)
                    duel.MoveActive(-2.5f * Mathf.Min(Time.deltaTime, .1f));
                // Each move button is (200 − 18) / 2 = 91 wide, so this offset of 100 leaves a
                // 9-unit gap.
                if (GUI.RepeatButton(new Rect(rightX + 100, base0 + 32, (fireWidth - 18) * .5f, 36), "Right  →", button) && Event.current.type == EventType.Repaint)
                    duel.MoveActive(2.5f * Mathf.Min(Time.deltaTime, .1f));

                // The large button stays usable after the match ends, so it can start a rematch.
                GUI.enabled = duel.CanAct || duel.IsFinished;
                GUI.backgroundColor = Orange;
                // The caption is chosen in order: finished, then in flight, then able to act, and
                // otherwise settling.
                if (GUI.Button(new Rect(width - side - powerBoxWidth, base0, powerBoxWidth, 68), duel.IsFinished ? "Rematch" : duel.IsFlying ? "In flight…" : duel.CanAct ? "Fire  /  Space" : "Settling…", fire))
                { if (duel.IsFinished) duel.ResetDuel(); else duel.Fire(); GUI.FocusControl(null); }

                GUI.enabled = true; float util = base0 + 88;
                string[] modes = { "1  Overview", "2  Aim", "3  Target" };
                for (int i = 0; i < 3; i++)
                {
                    // The current focus mode is drawn with a lighter fill.
                    GUI.backgroundColor = duel.FocusMode == i ? new Color(.19f, .40f, .40f) : ButtonColor;
                    if (GUI.Button(new Rect(side + i * 123, util, 112, 32), modes[i], button)) { duel.SetFocus(i); GUI.FocusControl(null); }
                }
                GUI.backgroundColor = ButtonColor;
                if (GUI.Button(new Rect(side + 379, util, 124, 32), "R  Rematch", button)) { duel.ResetDuel(); GUI.FocusControl(null); }
                GUI.Label(new Rect(side + 526, util, width - side * 2 - 526, 32), "← / → direction   ↑ / ↓ elevation   W / S power   A / D move   Q / E overview orbit", small);
                GUI.Label(new Rect(side, util + 38, width - side * 2, 25), "Direction turns the shot into or out of depth. Two players share the keyboard; the middle island is cover.", small);
            }
            finally
            {
                // Restored in finally so that an exception while drawing cannot leave the scale
                // matrix, the colours or the enabled flag changed for later GUI code.
                GUI.matrix = oldMatrix; GUI.color = oldColor; GUI.backgroundColor = oldBack; GUI.contentColor = oldContent; GUI.enabled = oldEnabled;
            }
        }

        /// <summary>
        /// Draws a caption, the rounded value, and a 4-unit bar filled up to the value's fraction
        /// of lo–hi, then puts the real slider over it. It returns the slider's value, which the
        /// caller compares with value0 to detect a change.
        /// </summary>
        private float Slider(float x, float y, float width, string name, float value0, float lo, float hi, string unit, Color accent)
        {
            GUI.Label(new Rect(x, y, width - 80, 24), name, label);
            GUI.Label(new Rect(x + width - 78, y, 78, 24), value0.ToString("0") + unit, value);
            Fill(new Rect(x, y + 48, width, 4), MeterTrack);
            // For example, elevation 45 in the range 10–80 fills 0.5 of the bar.
            Fill(new Rect(x, y + 48, width * Mathf.InverseLerp(lo, hi, value0), 4), accent);
            GUI.backgroundColor = accent;
            return GUI.HorizontalSlider(new Rect(x, y + 40, width, 23), value0, lo, hi, track, thumb);
        }

        private void Player(Rect r, int p, Color accent)
        {
            // After the match ends, neither panel shows "YOUR TURN".
            bool active = !duel.IsFinished && duel.ActivePlayer == p;
            GUI.Label(new Rect(r.x, r.y, r.width - 70, 29), "P" + (p + 1) + "  " + (p == 0 ? "POST" : "CARGO") + (active ? "  ·  YOUR TURN" : ""), label);
            // Health is rounded up, so 0.2 HP shows as 1 HP.
            GUI.Label(new Rect(r.x + r.width - 69, r.y, 69, 29), Mathf.CeilToInt(duel.Health(p)) + " HP", label);
            Fill(new Rect(r.x, r.y + 39, r.width, 5), new Color(.12f, .29f, .30f));
            // The bar treats 100 as full health and clamps the fraction into 0–1.
            Fill(new Rect(r.x, r.y + 39, r.width * Mathf.Clamp01(duel.Health(p) / 100f), 5), accent);
        }

        private const float MeterInset = 96f;
        private const float MeterHeight = 10f;

        private void PowerMeterBar(Rect r, MM2PowerMeter.Reading m)
        {
            PowerMeterRect = r;
            // The rect is recorded even when nothing is drawn, that is, when the reading is hidden
            // or the bar is narrower than 48 units.
            if (m.Mode == MM2PowerMeter.Mode.Hidden || r.width < 48f) return;
            Fill(r, MeterTrack);
            if (m.Fill > 0f) Fill(new Rect(r.x, r.y, r.width * m.Fill, r.height),
                m.Mode == MM2PowerMeter.Mode.Rest ? Orange : MeterIdle);
            // Marks at 25%, 50% and 75%, each 2 units wide and centred on its quarter.
            for (int q = 1; q < 4; q++) Fill(new Rect(r.x + r.width * q * .25f - 1f, r.y, 2f, r.height), Teal);
        }

        /// <summary>
        /// Tints the white texture with GUI.color, then puts back the caller's colour.
        /// </summary>
        private static void Fill(Rect r, Color color) { var old = GUI.color; GUI.color = color; GUI.DrawTexture(r, Texture2D.whiteTexture); GUI.color = old; }
    }
}
