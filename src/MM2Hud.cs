/*
 * Draws the in-match HUD with Unity's immediate-mode GUI and drives the on-screen move arrows.
 * Each OnGUI pass runs DrawHud, which scales the GUI matrix into logical units. Measure then
 * projects every carrier into the body, tag and health arrays, and the draw passes after it
 * (ground lights, health tags, turn marker, shot readout, wind row, gear, arrows, sheets, result
 * screen) read those arrays. Update runs apart from OnGUI: it polls mouse, touch and keyboard to
 * feed the hold gesture in MM2CarrierMoveButtons, and it spends the resulting movement through the
 * duel. Initialize must supply the duel before anything draws. The public properties record what
 * the last frame drew, for other code to read.
 */
using UnityEngine;
using UnityEngine.InputSystem;

namespace Moonmail2
{
    /// <summary>Moon Mail 2 HUD.</summary>
    [DisallowMultipleComponent]
    public sealed class MM2Hud : MonoBehaviour
    {
        /// <summary>
        /// Shared palette. Teal is also reused as a card fill: callers rebuild it with their own
        /// alpha at each draw.
        /// </summary>
        private static readonly Color Ivory = new Color(0.98f, 0.93f, 0.82f);
        private static readonly Color Teal = new Color(0.035f, 0.16f, 0.18f);
        private static readonly Color Muted = new Color(0.66f, 0.8f, 0.77f);
        private static readonly Color Orange = new Color(1.0f, 0.4f, 0.16f);
        private static readonly Color Aqua = new Color(0.35f, 0.83f, 0.76f);
        /// <summary>
        /// Lookup tables for "0%".."100%" and "0°".."90°", so per-frame labels need no string
        /// building. Any index into them must stay inside 0..100 and 0..90, which is why Tags and
        /// ShotReadout clamp before indexing.
        /// </summary>
        private static readonly string[] Percent = BuildTable(0, 100, "%");
        private static readonly string[] Degrees = BuildTable(0, 90, "°");
        /// <summary>
        /// Indexed by MM2SolarWind.Strength, so StrengthText depends on that strength falling in
        /// 0..4, one entry per word.
        /// </summary>
        private static readonly string[] StrengthWords = { "Calm", "Strength 1 of 4", "Strength 2 of 4", "Strength 3 of 4", "Strength 4 of 4" };
        private static readonly Color Gold = new Color(0.9137255f, 0.7019608f, 0.43137255f);
        private static readonly Color MeterTrack = new Color(0.025f, 0.1f, 0.12f);
        private static readonly Color MeterIdle = new Color(0.5f, 0.62f, 0.59f);
        /// <summary>
        /// Hashes used as hints for GUIUtility.GetControlID, giving the two arrow controls ids
        /// keyed to their own hint strings rather than to the generic control sequence.
        /// </summary>
        private static readonly int ArrowHintLeft = "MM2CarrierMoveLeft".GetHashCode();
        private static readonly int ArrowHintRight = "MM2CarrierMoveRight".GetHashCode();
        private static readonly Color ArrowLip = new Color(0.7f, 0.24f, 0.08f);
        private static readonly Color ArrowDisabledFace = new Color(0.5f, 0.62f, 0.59f, 0.62f);
        private static readonly Color ArrowDisabledInk = new Color(0.035f, 0.16f, 0.18f, 0.55f);
        private static readonly Color BatteryGreen = new Color(0.36f, 0.86f, 0.42f);
        private static readonly Color BatteryYellow = new Color(1f, 0.8f, 0.2f);
        private static readonly Color BatteryRed = new Color(1f, 0.3f, 0.22f);
        private static readonly Color PowerLight = new Color(1f, 0.78f, 0.52f);
        private static readonly Color PowerDeep = new Color(1f, 0.42f, 0.1f);
        private static readonly UnityEngine.GUIContent CancelShotContent = new UnityEngine.GUIContent("Cancel shot");
        /// <summary>
        /// Indexed by wind strength 0..4. Entry 4 is the widest text, and SolarWind measures it to
        /// reserve a fixed value column.
        /// </summary>
        private static readonly string[] WindPercentText = { "0%", "25%", "50%", "75%", "100%" };
        private static readonly Color ResultScrim = new Color(0f, 0.07f, 0.09f);

        /// <summary>
        /// Names handed to GUI.SetNextControlName through Control, so the focus ring can tell which
        /// button holds keyboard focus.
        /// </summary>
        private const string IdRematch = "hud-rematch";
        private const string IdMenu = "hud-menu";
        public const string WindLabel = "Solar Wind";
        public const float WindRowFraction = 0.58f;
        public const float ArrowSlot = 216f;
        public const float ArrowShaft = 10f;
        public const float ArrowHeadLength = 30f;
        public const float ArrowHeadHalf = 16f;
        private const float MeterHeight = 8f;
        /// <summary>
        /// Reasons returned by ArrowBlocker and passed on as cancel reasons. Null means tappable.
        /// BlockEmpty is the one non-null reason that still leaves the arrows drawn, in a disabled
        /// state.
        /// </summary>
        private const string BlockDisabled = "disabled";
        private const string BlockNoDuel = "no-duel";
        private const string BlockMenu = "menu";
        private const string BlockFocus = "focus";
        private const string BlockAim = "aim";
        private const string BlockEnding = "ending";
        private const string BlockComputer = "computer";
        private const string BlockNotReady = "not-ready";
        private const string BlockOwner = "not-owner";
        private const string BlockEmpty = "empty";
        /// <summary>
        /// Wind row metrics. WindContentWidth sums them: a 100 title plus 10, 50 and 8 plus a 40
        /// value gives 208, and WindPad is then added on both sides.
        /// </summary>
        public const string WindTitle = "SOLAR WIND";
        public const int WindTitleFont = 17;
        public const int WindTitleMinFont = 12;
        public const float WindPad = 14f;
        public const float WindTitleGap = 10f;
        public const float WindArrowSlot = 50f;
        public const float WindValueGap = 8f;
        private const string IdGear = "hud-gear";
        private const string IdResume = "hud-resume";
        private const string IdSound = "hud-sound";
        private const string IdSpacing = "hud-spacing";
        private const string IdSpacingReplay = "hud-spacing-replay";
        private const string IdSpacingClose = "hud-spacing-close";
        private const string IdLab = "hud-lab";
        private const string IdLabClose = "hud-lab-close";

        /// <summary>
        /// Set by Initialize. DrawHud, Update and OwnsPointer return early while this is null.
        /// </summary>
        private MM2Duel duel;
        /// <summary>
        /// Looked up lazily from the same GameObject on first use in DrawHud.
        /// </summary>
        private MM2DragLaunch drag;
        private MM2RemoteDriver remote;
        private CarrierKind left;
        private CarrierKind right = CarrierKind.Cargo;
        private UnityEngine.GUIStyle text;
        private UnityEngine.GUIStyle small;
        private UnityEngine.GUIStyle button;
        private UnityEngine.GUIStyle fire;
        private UnityEngine.GUIStyle tagHp;
        private UnityEngine.GUIStyle tagKo;
        private UnityEngine.GUIStyle readoutBig;
        private UnityEngine.GUIStyle readoutSmall;
        private UnityEngine.GUIStyle windPct;
        private UnityEngine.GUIStyle sheetNote;
        private UnityEngine.GUIStyle finishTitle;
        private UnityEngine.GUIStyle cancelLabel;
        private UnityEngine.GUIStyle windTitle;
        private UnityEngine.GUIStyle sheetTitle;
        private UnityEngine.GUIStyle sheetBody;
        private UnityEngine.GUIStyle sheetPill;
        /// <summary>
        /// Arrow rectangles are placed only during the Repaint pass. Later mouse events and Update
        /// hit-test against the last Repaint's placement.
        /// </summary>
        private UnityEngine.Rect leftArrow;
        private UnityEngine.Rect rightArrow;
        private UnityEngine.Rect arrowFootprint;
        /// <summary>
        /// Control ids are requested afresh in each MoveArrows call. arrowHotId is the id this HUD
        /// wrote into GUIUtility.hotControl, and arrowHot says that write is still outstanding.
        /// </summary>
        private int arrowIdLeft;
        private int arrowIdRight;
        private int arrowHotId;
        private bool arrowHot;
        /// <summary>
        /// True when ProbeArrowPress started the current gesture. Update then skips device polling,
        /// so the probe calls alone decide release and leave.
        /// </summary>
        private bool arrowProbe;
        /// <summary>
        /// Cached wind title and value widths. They are recomputed when windFitWidth no longer
        /// matches the wind area width.
        /// </summary>
        private float windTitleW;
        private float windValueW;
        /// <summary>
        /// Open-sheet flags. Any one of them makes OwnsPointer claim the whole screen and makes
        /// ArrowBlocker report BlockMenu.
        /// </summary>
        private bool matchSheet;
        private bool spacingSheet;
        private bool labSheet;
        /// <summary>
        /// Filled by TrackResult once per finished match id. resultGate decides when the result
        /// buttons become clickable.
        /// </summary>
        private MM2MatchResult result;
        private MM2ResultInputGate resultGate;

        /// <summary>
        /// One lazily built glow texture per side, index 0 or 1. The textures are destroyed in
        /// OnDestroy.
        /// </summary>
        private readonly UnityEngine.Texture2D[] teamGroundLight = new UnityEngine.Texture2D[2];
        private readonly UnityEngine.GUIContent windLabelContent = new UnityEngine.GUIContent("SOLAR WIND");
        /// <summary>
        /// Per-unit scratch arrays sized for 8 carriers. Every loop caps the unit count with
        /// Mathf.Min(UnitCount, 8), so carriers past the eighth get no HUD.
        /// </summary>
        private readonly UnityEngine.Rect[] bodies = new UnityEngine.Rect[8];
        private readonly UnityEngine.Rect[] tags = new UnityEngine.Rect[8];
        private readonly bool[] bodyLiving = new bool[8];
        private readonly bool[] tagUsed = new bool[8];
        private readonly bool[] tagFlipped = new bool[8];
        private readonly UnityEngine.GameObject[] motionOwner = new UnityEngine.GameObject[8];
        private readonly MM2CarrierMotion[] motionOf = new MM2CarrierMotion[8];
        private readonly MM2CarrierReadability[] readabilityOf = new MM2CarrierReadability[8];
        /// <summary>
        /// -1 marks a unit with no drawn tag. Otherwise it holds the health number shown on that
        /// unit's tag.
        /// </summary>
        private readonly int[] drawnHp = { -1, -1, -1, -1, -1, -1, -1, -1 };
        /// <summary>
        /// Frame in which Measure last ran. It limits measuring to the first GUI event of a frame
        /// plus every Repaint.
        /// </summary>
        private int measuredFrame = -1;
        private readonly MM2CarrierMoveButtons moveButtons = new MM2CarrierMoveButtons();
        /// <summary>
        /// Mirrors application focus. While it is false, ArrowBlocker reports BlockFocus.
        /// </summary>
        private bool focused = true;
        /// <summary>
        /// -1 sentinels meaning "not measured yet". The first CancelShot or SolarWind draw measures
        /// and replaces them.
        /// </summary>
        private float cancelLabelW = -1f;
        private float windFitWidth = -1f;
        /// <summary>
        /// -1 while no result is shown; otherwise the MatchId whose result is cached in result.
        /// </summary>
        private int resultMatch = -1;
        /// <summary>
        /// Scratch buffers that ResultScreen fills with one avoid rectangle and weight per tagged
        /// carrier.
        /// </summary>
        private readonly UnityEngine.Rect[] resultAvoid = new UnityEngine.Rect[8];
        private readonly float[] resultWeight = new float[8];
        /// <summary>
        /// Renderer lists cached per carrier GameObject. They are rebuilt when the unit's object
        /// reference changes.
        /// </summary>
        private readonly UnityEngine.GameObject[] rendererOwner = new UnityEngine.GameObject[8];
        private readonly UnityEngine.Renderer[][] renderersOf = new UnityEngine.Renderer[8][];
        private MM2SpacingOption sheetChoice = MM2SpacingOption.Uniform30;

        /// <summary>
        /// The properties in this block publish the last drawn values for other code to read.
        /// int.MinValue and -1 mean nothing has been drawn yet.
        /// </summary>
        public int DrawnWindLevel { get; private set; } = int.MinValue;
        public float LastScale { get; private set; } = 1f;
        public int PowerBadgeUnit { get; private set; } = -1;
        public int PowerBadgePercent { get; private set; } = -1;
        public float AimPanelAlpha { get; private set; } = 1f;
        public int DrawnTurnMarkerUnit { get; private set; } = -1;
        public int TurnMarkerRenderFrame { get; private set; } = -1;
        public int ArrowRenderFrame { get; private set; } = -1;
        public bool ReadoutFits { get; private set; } = true;
        public bool TagTextFits { get; private set; } = true;
        public int CancelShotFrame { get; private set; } = -1;

        /// <summary>
        /// Draws each side's soft ground glow under eligible carriers, on Repaint only. The
        /// camera's pixel rect becomes the logical clip. A carrier must have a tag, be living and
        /// have positive health, and must also pass MM2TeamGroundLight.Visible and TryLayout before
        /// it is drawn. The finally block puts back the caller's GUI.color even if a draw throws.
        /// </summary>
        private void TeamGroundLights(Camera cam, float scale)
        {
            if (UnityEngine.Event.current.type != UnityEngine.EventType.Repaint) return;
            var clip = MM2CarrierOverlay.ToLogical(cam.pixelRect, UnityEngine.Screen.height, scale);
            var previous = UnityEngine.GUI.color;
            try
            {
                int units = UnityEngine.Mathf.Min(this.duel.UnitCount, 8);
                for (int unit = 0; unit < units; unit++)
                {
                    // tagUsed comes from Measure, so hidden, fallen-out or unprojectable carriers
                    // are skipped here as well.
                    if (!this.tagUsed[unit] || !this.duel.Living(unit) || this.duel.Health(unit) <= 0f) continue;

                    int side = this.duel.SideOf(unit);
                    // motionOwner is the carrier object cached by Measure, so this reads whether
                    // that object is still active in the hierarchy.
                    bool engineExists = this.motionOwner[unit] != null && this.motionOwner[unit].activeInHierarchy;
                    bool grounded = this.duel.UnitGrounded(unit);
                    if (!MM2TeamGroundLight.Visible(side, engineExists, true, this.duel.Health(unit), grounded)) continue;

                    // WorldToScreenPoint returns pixels with the origin at the bottom left.
                    // TryLayout receives the screen height and scale to convert that into logical
                    // GUI space.
                    UnityEngine.Vector3 screen = cam.WorldToScreenPoint(this.duel.CarrierPosition(unit));
                    if (!MM2TeamGroundLight.TryLayout(
                        screen, this.bodies[unit].width, this.bodies[unit].height,
                        UnityEngine.Screen.height, scale, clip,
                        out UnityEngine.Rect target, out UnityEngine.Rect uv)) continue;

                    // Built on first need, so a side that never shows a glow never allocates its
                    // texture.
                    if (this.teamGroundLight[side] == null) BuildTeamGroundLight(side);
                    // White keeps the texture's own colours untinted. The caller's colour comes
                    // back in the finally block.
                    UnityEngine.GUI.color = UnityEngine.Color.white;
                    UnityEngine.GUI.DrawTextureWithTexCoords(target, this.teamGroundLight[side], uv, true);
                }
            }
            finally { UnityEngine.GUI.color = previous; }
        }

        /// <summary>
        /// Fills a 256x64 texture from MM2TeamGroundLight.Pixel. u = x/255 runs from 0 to 1 across
        /// columns. v = 1 - y/63 gives 1 on pixel row 0, which Unity stores as the bottom row, and
        /// 0 on the top row. HideAndDontSave keeps the texture out of the scene and out of saves,
        /// so OnDestroy must free it.
        /// </summary>
        private void BuildTeamGroundLight(int side)
        {
            var texture = new UnityEngine.Texture2D(256, 64, UnityEngine.TextureFormat.RGBA32, false)
            {
                name = side == 0 ? "Moon Mail team Wide spill turquoise" : "Moon Mail team Wide spill orange",
                hideFlags = UnityEngine.HideFlags.HideAndDontSave,
            };
            texture.filterMode = UnityEngine.FilterMode.Bilinear;
            texture.wrapMode = UnityEngine.TextureWrapMode.Clamp;
            var pixels = new UnityEngine.Color32[256 * 64];
            for (int y = 0; y < 64; y++)
                for (int x = 0; x < 256; x++)
                    pixels[y * 256 + x] = MM2TeamGroundLight.Pixel(side, x / 255f, 1f - y / 63f);
            texture.SetPixels32(pixels);
            // No mipmaps. The second argument marks the texture no longer readable, so the
            // CPU-side pixel copy is released after upload.
            texture.Apply(false, true);
            this.teamGroundLight[side] = texture;
        }

        /// <summary>
        /// Textures flagged HideAndDontSave are not unloaded with the scene, so the HUD destroys
        /// the ones it built.
        /// </summary>
        private void OnDestroy()
        {
            for (int i = 0; i < this.teamGroundLight.Length; i++)
                if (this.teamGroundLight[i] != null) UnityEngine.Object.Destroy(this.teamGroundLight[i]);
        }

        /// <summary>
        /// Overlay mode is fixed on. SetOverlay(false) only logs a warning and changes nothing.
        /// </summary>
        public bool Overlay => true;
        public void SetOverlay(bool value) { if (!value) UnityEngine.Debug.LogWarning("MM2Hud: the outside rails were retired in M18; controls float over the world edges."); }
        /// <summary>
        /// Must run before the HUD can draw. It stores the duel and copies both carrier kinds from
        /// it.
        /// </summary>
        public void Initialize(MM2Duel value) { this.duel = value; this.left = value.LeftKind; this.right = value.RightKind; }
        /// <summary>
        /// Turning off useGUILayout lets Unity skip the Layout event for this OnGUI. That works
        /// here because the HUD places everything with explicit rectangles.
        /// </summary>
        private void Awake() { this.useGUILayout = false; }

        public static string StrengthText(int level) { return StrengthWords[MM2SolarWind.Strength(level)]; }
        /// <summary>
        /// Returns an array of length to+1 filled from index from upward. BuildTable(0, 90, "°")
        /// yields 91 entries, "0°" through "90°". Indices below from would stay null.
        /// </summary>
        private static string[] BuildTable(int from, int to, string unit)
        {
            var values = new string[to + 1];
            for (int value = from; value <= to; value++) values[value] = value + unit;
            return values;
        }
        /// <summary>
        /// Creates the styles once, guarded by text being non-null. It reads GUI.skin, so it must
        /// run inside OnGUI. Each derived style copies its parent when created, so editing text
        /// afterwards does not reach the others.
        /// </summary>
        private void BuildStyles()
        {
            if (this.text != null) return;
            UnityEngine.Font ui = MM2Menu37Art.UiFont;
            this.text = new UnityEngine.GUIStyle(UnityEngine.GUI.skin.label) { font = ui, fontSize = 15, fontStyle = UnityEngine.FontStyle.Normal, alignment = UnityEngine.TextAnchor.MiddleLeft, wordWrap = false, clipping = UnityEngine.TextClipping.Overflow, padding = new UnityEngine.RectOffset(0,0,0,0), margin = new UnityEngine.RectOffset(0,0,0,0) };
            this.text.normal.textColor = Ivory;
            this.small = new UnityEngine.GUIStyle(this.text) { fontSize = WindTitleMinFont };
            this.small.normal.textColor = Muted;
            this.button = new UnityEngine.GUIStyle(this.text) { fontSize = 20, alignment = UnityEngine.TextAnchor.MiddleCenter, wordWrap = false };
            this.button.normal.textColor = this.button.hover.textColor = this.button.active.textColor = this.button.focused.textColor = Teal;
            // fire starts as a copy of button. Control uses it for primary buttons, whose orange
            // face comes from RoundFill, not from the style.
            this.fire = new UnityEngine.GUIStyle(this.button);
            this.tagHp = new UnityEngine.GUIStyle(this.text) { fontSize = 13, alignment = UnityEngine.TextAnchor.MiddleRight };
            this.tagKo = new UnityEngine.GUIStyle(this.tagHp); this.tagKo.normal.textColor = BatteryRed;
            this.readoutBig = new UnityEngine.GUIStyle(this.text) { fontSize = 34, alignment = UnityEngine.TextAnchor.MiddleLeft };
            this.readoutSmall = new UnityEngine.GUIStyle(this.text) { fontSize = 22, alignment = UnityEngine.TextAnchor.MiddleRight };
            this.windPct = new UnityEngine.GUIStyle(this.text) { fontSize = 24, alignment = UnityEngine.TextAnchor.MiddleLeft };
            this.sheetNote = new UnityEngine.GUIStyle(this.text) { fontSize = 13, alignment = UnityEngine.TextAnchor.MiddleCenter };
            this.sheetNote.normal.textColor = Muted;
            this.finishTitle = new UnityEngine.GUIStyle(this.text) { fontSize = 32, alignment = UnityEngine.TextAnchor.MiddleCenter };
        }

        public UnityEngine.Rect WindRect { get; private set; }
        public UnityEngine.Rect HeaderRect { get; private set; }
        /// <summary>
        /// Length from wind strength: 0 gives no arrow, and strength s gives 96 + 28s, so strength
        /// 2 gives 152 and strength 4 gives 208.
        /// </summary>
        public static float ArrowLength(int level) { int s = MM2SolarWind.Strength(level);
            return s == 0 ? 0f : 96f + 28f * s; }
        public int DrawnArrowSign { get; private set; }
        public UnityEngine.Rect ArrowRect { get; private set; }
        public MM2PowerMeter.Reading LastPowerReading { get; private set; }
        public UnityEngine.Rect PowerMeterRect { get; private set; }
        public MM2CarrierOverlay.Layout LastLayout { get; private set; }
        // The sprite-space health tags the renderer actually drew this frame.
        public int DrawnTags { get; private set; }
        /// <summary>
        /// Out-of-range units report no tag, an empty rect, or -1 health, so callers need no bounds
        /// check of their own.
        /// </summary>
        public bool TagDrawn(int unit)
        {
            return unit >= 0 && unit < 8 && this.tagUsed[unit];
        }
        public UnityEngine.Rect TagRect(int unit)
        {
            if (unit < 0 || unit >= 8) return default;
            return this.tags[unit];
        }
        public UnityEngine.Rect BodyRect(int unit)
        {
            if (unit < 0 || unit >= 8) return default;
            return this.bodies[unit];
        }
        public int DrawnHealth(int unit)
        {
            if (unit < 0 || unit >= 8) return -1;
            return this.drawnHp[unit];
        }
        public bool PowerBadgeShown { get; private set; }
        public UnityEngine.Rect PowerBadgeRect { get; private set; }

        // A carrier whose drop resolved below the visible bottom edge is no longer drawn and no longer occupies
        // a HUD tag row. Counted per frame.
        public int FallenOutTags { get; private set; }

        public float TurnMarkerRenderSeconds { get; private set; }
        public UnityEngine.Rect TurnMarkerRect { get; private set; }

        /// <summary>
        /// Runs on Repaint only. It stamps the frame and real time even when no marker is drawn, so
        /// readers can tell the pass ran. A negative PresentationUnit or an untagged unit leaves
        /// DrawnTurnMarkerUnit at -1. Otherwise MM2ActiveTurnMarker.Place positions the marker from
        /// the unit's body, the other tags and the layout.
        /// </summary>
        private void TurnMarker(in MM2CarrierOverlay.Layout layout)
        {
            if (UnityEngine.Event.current.type != UnityEngine.EventType.Repaint) return;

            int unit = this.duel.PresentationUnit;
            this.DrawnTurnMarkerUnit = -1;
            this.TurnMarkerRenderFrame = UnityEngine.Time.frameCount;
            // Unity does not expose a public draw-call counter. Refresh this cheap timestamp every Repaint.
            this.TurnMarkerRenderSeconds = UnityEngine.Time.realtimeSinceStartup;
            if (unit < 0 || !this.tagUsed[unit]) return;

            this.TurnMarkerRect = MM2ActiveTurnMarker.Place(
                this.bodies[unit], this.tags, this.tagUsed, this.duel.UnitCount,
                default, false, in layout);
            MM2ActiveTurnMarker.Draw(this.TurnMarkerRect);
            this.DrawnTurnMarkerUnit = unit;
        }

        /// <summary>
        /// Reports whether a screen-pixel point belongs to the HUD. It recomputes scale and layout
        /// from the current screen instead of LastLayout, so it also works outside OnGUI. An open
        /// sheet, the automation lock or a finished duel claims every point. Otherwise only the
        /// overlay's regions and the move arrows claim it.
        /// </summary>
        public bool OwnsPointer(Vector2 pixel)
        {
            if (!this.isActiveAndEnabled || this.duel == null || this.duel.MenuOpen || this.duel.TurnNumber <= 0) return false;
            var cam = this.duel.ArenaCamera; if (cam == null) return false;
            float scale = MM2CarrierOverlay.Scale(UnityEngine.Screen.width, UnityEngine.Screen.height);
            var layout = MM2CarrierOverlay.Compute(MM2CarrierOverlay.ToLogical(cam.pixelRect, UnityEngine.Screen.height, scale));
            var logical = MM2CarrierOverlay.ToLogical(pixel, UnityEngine.Screen.height, scale);
            if (this.spacingSheet || this.matchSheet || this.labSheet || MM2Spacing.AutomationLock) return true;
            if (this.duel.IsFinished) return true;
            return layout.Owns(logical) || this.ArrowOwns(logical);
        }

        public MM2CarrierMoveButtons MoveButtons => this.moveButtons;

        public bool ArrowsShown { get; private set; }
        public bool ArrowsEnabled { get; private set; }

        public bool ArrowsClear { get; private set; }    // found a legal, footprint-disjoint rail position

        public UnityEngine.Rect LeftArrowRect => this.leftArrow;
        public UnityEngine.Rect RightArrowRect => this.rightArrow;

        /// <summary>
        /// Hit areas derive from the drawn arrow rectangles through MM2CarrierMoveButtons.Hit.
        /// Presses are tested against these, not against the drawn faces.
        /// </summary>
        public UnityEngine.Rect LeftArrowHit => MM2CarrierMoveButtons.Hit(this.leftArrow);
        public UnityEngine.Rect RightArrowHit => MM2CarrierMoveButtons.Hit(this.rightArrow);

        /// <summary>
        /// Diagnostic counters. Native counts cover device presses and releases that landed on the
        /// arrows, probe presses count ProbeArrowPress calls, and ArrowDelivered sums the movement
        /// the duel actually consumed.
        /// </summary>
        public int NativeArrowPresses { get; private set; }
        public int NativeArrowReleases { get; private set; }

        public int ProbeArrowPresses { get; private set; }
        public float ArrowDelivered { get; private set; }

        // null = tappable.
        public string ArrowBlockReason => this.ArrowBlocker();

        /// <summary>
        /// The checks are ordered and the first match wins. With the menu open during a computer
        /// turn, for example, the result is "menu" rather than "computer". BlockEmpty comes last,
        /// so "empty" means every other condition allowed a press. The 0.001 threshold treats float
        /// leftovers of movement as spent.
        /// </summary>
        private string ArrowBlocker()
        {
            if (!this.isActiveAndEnabled) return BlockDisabled;
            if (this.duel == null || this.duel.TurnNumber <= 0) return BlockNoDuel;
            if (this.duel.MenuOpen) return BlockMenu;
            // Spacing/match/lab sheets block the rails like the Menu, so the gesture must refuse to begin.
            if (this.spacingSheet || this.matchSheet || this.labSheet) return BlockMenu;
            if (!this.focused) return BlockFocus;
            if (this.duel.PointerAimHeld) return BlockAim;
            if (this.duel.IsFinished) return BlockEnding;
            if (this.duel.IsComputerTurn) return BlockComputer;
            if (this.duel.ActionableUnit < 0) return BlockNotReady;
            if (!this.duel.CanAct) return BlockOwner;
            if (this.duel.MovesRemaining <= 0.001f) return BlockEmpty;
            return null;
        }

        /// <summary>
        /// Claims the pointer whenever the arrows are on screen, including the disabled
        /// out-of-moves state. A tap on a greyed arrow therefore does not fall through to the world
        /// beneath.
        /// </summary>
        private bool ArrowOwns(Vector2 logical)
        {
            string blocked = this.ArrowBlocker();
            bool rendered = this.ArrowsShown && (blocked == null || blocked == BlockEmpty);
            return this.moveButtons.OwnsPress(logical, this.LeftArrowHit, this.RightArrowHit,
                this.arrowFootprint, rendered);
        }

        /// <summary>
        /// A negative direction selects the left arrow's hit area as the capture; any other value
        /// selects the right one.
        /// </summary>
        private bool BeginArrow(int direction, bool probe)
        { return this.BeginArrow(direction, probe, MM2CarrierMoveButtons.Hit(direction < 0 ? this.leftArrow : this.rightArrow)); }

        /// <summary>
        /// Re-checks ArrowsEnabled from the last Repaint and the live blocker before pressing.
        /// Press receives the match id, turn number and active player, and it can reject the press.
        /// Only an accepted press records whether it came from a probe.
        /// </summary>
        private bool BeginArrow(int direction, bool probe, UnityEngine.Rect capture)
        {
            if (!this.ArrowsEnabled || this.ArrowBlocker() != null) return false;
            if (!this.moveButtons.Press(direction, capture, this.duel.MatchId,
                this.duel.TurnNumber, this.duel.ActivePlayer)) return false;
            this.arrowProbe = probe;
            if (probe) this.ProbeArrowPresses++;
            return true;
        }

        // The same press route the player's pointer-down takes, against the same capture.
        public bool ProbeArrowPress(int direction) { return this.BeginArrow(direction, true); }
        /// <summary>
        /// Ignored unless a probe started the current gesture, so probes cannot end a press made
        /// with a real pointer.
        /// </summary>
        public void ProbeArrowRelease(bool inside = true) { if (this.arrowProbe) this.moveButtons.Release(inside, this.duel.MovesRemaining); }
        public void ProbeArrowLeave() { if (this.arrowProbe) this.moveButtons.Track(false); }

        /// <summary>
        /// Cancels the gesture with the given reason and drops both the hot control and the probe
        /// flag, leaving nothing that a later Update could resume.
        /// </summary>
        private void StopArrows(string reason)
        {
            this.moveButtons.Cancel(reason);
            this.ReleaseArrowHot();
            this.arrowProbe = false;
        }

        /// <summary>
        /// Called once the gesture is no longer held, so IMGUI stops routing mouse drags and ups to
        /// an arrow control that has nothing left to track.
        /// </summary>
        private void ReleaseArrowHot()
        {
            // hotControl points at a string hash of the two candidates; clear ours only.
            if (this.arrowHot && UnityEngine.GUIUtility.hotControl == this.arrowHotId)
                UnityEngine.GUIUtility.hotControl = 0;
            this.arrowHot = false;
        }

        /// <summary>
        /// Runs once per frame, separate from OnGUI's many events. It first hands the live pointer
        /// state to TrackResult so the result gate sees presses between GUI events. For a held
        /// device gesture it polls touch or mouse to track or release it, then lets Tick turn the
        /// gesture into this frame's movement and spends that through the duel.
        /// </summary>
        private void Update()
        {
            this.TrackResult(PointerDown());
            if (!this.moveButtons.Active) { this.ReleaseArrowHot(); this.arrowProbe = false; return; }
            if (this.duel == null) { this.StopArrows(BlockNoDuel); return; }

            // The touch branch runs only when the touch profile is active and no mouse device
            // exists. Otherwise a held gesture is polled through the mouse.
            if (this.moveButtons.Held && !this.arrowProbe && MM2TouchProfile.Active && Mouse.current == null)
            {
                // The emulator/touchscreen path does not recycle its hot id like GUIButton; the gesture is still the
                // same corner capture.
                float scale = MM2CarrierOverlay.Scale(UnityEngine.Screen.width, UnityEngine.Screen.height);
                // anyContact counts only fingers still down. insideAny also counts fingers ending
                // this frame, so a finger lifted inside the capture area releases as an inside
                // release.
                bool anyContact = false, insideAny = false;
                for (int index = 0; index < UnityEngine.Input.touchCount; index++)
                {
                    var contact = UnityEngine.Input.GetTouch(index);
                    if (contact.phase == UnityEngine.TouchPhase.Ended || contact.phase == UnityEngine.TouchPhase.Canceled)
                    { insideAny |= this.moveButtons.InCapture(MM2CarrierOverlay.ToLogical(contact.position, UnityEngine.Screen.height, scale)); continue; }
                    anyContact = true;
                    insideAny |= this.moveButtons.InCapture(MM2CarrierOverlay.ToLogical(contact.position, UnityEngine.Screen.height, scale));
                }
                // No finger left down counts as the release. The release counts as inside if any
                // contact, ending or still down, was inside the capture.
                if (!anyContact)
                {
                    this.NativeArrowReleases++; this.moveButtons.Release(insideAny, this.duel.MovesRemaining);
                }
                else this.moveButtons.Track(insideAny);
            }
            else if (this.moveButtons.Held && !this.arrowProbe)
            {
                var mouse = Mouse.current;
                // If the mouse device disappears mid-hold, the gesture is cancelled rather than
                // left held with no way to release it.
                if (mouse == null) { StopArrows("no-pointer"); }
                else
                {
                    // The mouse position is converted to logical units because the capture rect
                    // was stored in GUI-matrix space.
                    float scale = MM2CarrierOverlay.Scale(UnityEngine.Screen.width, UnityEngine.Screen.height);
                    bool inside = this.moveButtons.InCapture(MM2CarrierOverlay.ToLogical(
                        mouse.position.ReadValue(), UnityEngine.Screen.height, scale));
                    // Read the device's button state directly.
                    if (!mouse.leftButton.isPressed)
                    {
                        this.NativeArrowReleases++;
                        this.moveButtons.Release(inside, this.duel.MovesRemaining);
                    }
                    else this.moveButtons.Track(inside);
                }
            }

            var keyboard = Keyboard.current;
            // Holding A or D is passed to Tick as a key press alongside the gesture state.
            bool keyPress = keyboard != null && (keyboard.aKey.isPressed || keyboard.dKey.isPressed);
            // The remaining movement is applied as a limit before Tick computes this frame's step.
            // Tick also receives the live blocker and the turn identity.
            this.moveButtons.Limit(this.duel.MovesRemaining);
            float amount = this.moveButtons.Tick(UnityEngine.Time.deltaTime, this.ArrowBlocker(),
                this.duel.MatchId, this.duel.TurnNumber, this.duel.ActivePlayer, keyPress);
            if (amount != 0f)
            {
                float before = this.duel.MovesRemaining;
                this.duel.MoveScreen(amount);
                // Consumption is measured from the actual drop in MovesRemaining and floored at 0.
                // A request of -0.4 that takes remaining from 1.0 to 0.7 reports 0.4 requested and
                // 0.3 consumed.
                float consumed = UnityEngine.Mathf.Max(0f, before - this.duel.MovesRemaining);
                this.ArrowDelivered += consumed;
                this.moveButtons.ReportMovement(UnityEngine.Mathf.Abs(amount), consumed);
            }
            // The hot control is dropped as soon as the hold ends. The probe flag is kept until
            // the gesture is fully inactive, because it can stay Active after Held ends.
            if (!this.moveButtons.Held) { this.ReleaseArrowHot(); if (!this.moveButtons.Active) this.arrowProbe = false; }
        }

        /// <summary>
        /// Losing focus cancels a running hold, and the stored flag blocks new presses until focus
        /// returns.
        /// </summary>
        private void OnApplicationFocus(bool value)
        {
            this.focused = value;
            if (!value) this.StopArrows(BlockFocus);
        }

        /// <summary>
        /// Clears the shown and enabled flags so ArrowOwns and the public readouts do not keep
        /// reporting rails that are no longer drawn.
        /// </summary>
        private void OnDisable() { this.StopArrows(BlockDisabled); this.ArrowsShown = this.ArrowsEnabled = false; }

        /// <summary>
        /// Both control ids are requested first, in every event, so IMGUI hands out matching ids
        /// across events. The Repaint pass decides visibility, places and draws the arrows. Other
        /// events handle press, drag and release against the rectangles that Repaint stored.
        /// GUI.enabled is forced on because an earlier pass may have left it off.
        /// </summary>
        private void MoveArrows(in MM2CarrierOverlay.Layout l)
        {
            this.arrowIdLeft = UnityEngine.GUIUtility.GetControlID(ArrowHintLeft, UnityEngine.FocusType.Passive);
            this.arrowIdRight = UnityEngine.GUIUtility.GetControlID(ArrowHintRight, UnityEngine.FocusType.Passive);
            var e = UnityEngine.Event.current; UnityEngine.GUI.enabled = true;
            if (e.type == UnityEngine.EventType.Repaint)
            {
                string blocked = this.ArrowBlocker();
                int turnNow = this.duel.ActivePlayer, cap = UnityEngine.Mathf.Min(this.duel.UnitCount, 8);
                // Shown when tappable or only out of moves, and only when the active player index
                // is within the capped count and has a tag. Enabled needs no blocker at all.
                this.ArrowsShown = (blocked == null || blocked == BlockEmpty)
                    && turnNow >= 0 && turnNow < cap && this.tagUsed[turnNow];
                this.ArrowsEnabled = this.ArrowsShown && blocked == null;
                this.ArrowRenderFrame = UnityEngine.Time.frameCount;
                if (!this.ArrowsShown) return;
                var body = this.bodies[turnNow];
                // The footprint widens the body by 18% of its height on each side. A body 100
                // units tall grows 18 units left and 18 right.
                float extension = body.height * 0.18f;
                body.xMin -= extension; body.xMax += extension;
                this.arrowFootprint = body;
                // Place avoids the tags, the power badge and the turn marker, the latter only when
                // the marker sits on this unit. ArrowsClear records whether a clear placement was
                // found.
                this.ArrowsClear = MM2CarrierMoveButtons.Place(this.bodies[turnNow], body, in l, this.tags,
                    this.tagUsed, cap, this.PowerBadgeRect, this.PowerBadgeShown,
                    this.TurnMarkerRect, this.DrawnTurnMarkerUnit == turnNow,
                    out this.leftArrow, out this.rightArrow);
                this.DrawArrow(this.leftArrow, -1, e.mousePosition);
                this.DrawArrow(this.rightArrow, +1, e.mousePosition);
                return;
            }
            // A drag or up event belongs to the arrows only if this HUD set the hot control and it
            // still holds one of this pass's two ids.
            bool holding = this.arrowHot && (UnityEngine.GUIUtility.hotControl == this.arrowIdLeft
                                             || UnityEngine.GUIUtility.hotControl == this.arrowIdRight);
            switch (e.type)
            {
                case UnityEngine.EventType.MouseDown:
                    // Only the primary button starts a press, and not while the arrows are hidden
                    // or a hold is already running.
                    if (e.button != 0 || !this.ArrowsShown || this.moveButtons.Held) return;
                    int direction = this.moveButtons.PressDirection(e.mousePosition, this.LeftArrowHit,
                        this.RightArrowHit, this.arrowFootprint, out UnityEngine.Rect captured);
                    // Direction 0 means the press missed both arrows. The event is left unused so
                    // controls beneath still get it.
                    if (direction == 0) return;
                    // The event is consumed before BeginArrow, so a press on a disabled arrow
                    // still stops at the arrow instead of reaching controls underneath.
                    e.Use();
                    this.NativeArrowPresses++;
                    if (!this.BeginArrow(direction, false, captured)) break;
                    this.arrowHotId = direction < 0 ? this.arrowIdLeft : this.arrowIdRight;
                    this.arrowHot = true; UnityEngine.GUIUtility.hotControl = this.arrowHotId;
                    break;
                case UnityEngine.EventType.MouseDrag:
                    if (!holding) return;
                    this.moveButtons.Track(this.moveButtons.InCapture(e.mousePosition)); e.Use();
                    break;
                case UnityEngine.EventType.MouseUp:
                    if (!holding) return;
                    this.NativeArrowReleases++;
                    // The release counts as inside only if the hold is still active and the
                    // pointer is inside the capture area.
                    this.moveButtons.Release(this.moveButtons.Held && this.moveButtons.InCapture(e.mousePosition),
                        this.duel.MovesRemaining);
                    this.ReleaseArrowHot(); e.Use();
                    break;
            }
        }

        // A presented rail: flat card cream with a small orange base lip, hard 2pt shadow.
        private void DrawArrow(UnityEngine.Rect r, int direction, Vector2 mouse)
        {
            // Draws one rail in layers: offset shadow, base lip, border, orange body, face, bevel,
            // then glyph. The arrow looks pressed when the gesture's direction matches and it is
            // either finishing or the pointer is inside. Hover shows only while no gesture or hot
            // control exists. The pressed face shifts down through MM2CarrierMoveButtons.Face, and
            // the shadow and bevel are dropped.
            bool arrowsEnabled = this.ArrowsEnabled;
            bool pressed = this.moveButtons.Direction == direction
                           && (this.moveButtons.Phase == MM2CarrierMoveButtons.State.Finishing
                               || this.moveButtons.Inside);
            bool hovered = arrowsEnabled && !this.moveButtons.Active
                           && UnityEngine.GUIUtility.hotControl == 0
                           && MM2CarrierMoveButtons.Hit(r).Contains(mouse);
            const float radius = 5f;
            if (arrowsEnabled && !pressed)
                RoundFill(new UnityEngine.Rect(r.x + 0.5f, r.y + 2.5f, r.width, r.height),
                          new Color(0f, 0f, 0f, 0.14f), radius + 1.5f);            // solid offset shadow
            RoundFill(new UnityEngine.Rect(r.x, r.y + 1f, r.width, r.height),
                      new Color(0f, 0f, 0f, arrowsEnabled ? 0.22f : 0.12f), radius + 1f);  // base lip
            RoundFill(MM2CarrierMoveButtons.Grow(r, 1f),
                      arrowsEnabled ? Teal : ArrowDisabledInk, radius + 1f);              // interactive-state border
            var face = MM2CarrierMoveButtons.Face(r, pressed);
            if (arrowsEnabled)
                RoundFill(new UnityEngine.Rect(r.x, face.y, r.width, r.yMax - face.y), ArrowLip, radius); // body down to their contact
            Color faceColor = !arrowsEnabled ? ArrowDisabledFace
                : pressed ? Color.Lerp(Ivory, Gold, 0.5f)
                : hovered ? Color.Lerp(Ivory, UnityEngine.Color.white, 0.5f) : Ivory;
            RoundFill(face, faceColor, radius);
            if (arrowsEnabled && !pressed)
                Fill(new UnityEngine.Rect(face.x + radius, face.y + 1f, face.width - 2f * radius, 1f),
                     new Color(1f, 1f, 1f, 0.7f));                               // top inner bevel
            // The pressed glyph is orange with RGB scaled by 0.82 and alpha kept. Disabled arrows
            // use the translucent ink.
            Color glyph = !arrowsEnabled ? ArrowDisabledInk : (pressed ? Orange * new Color(0.82f, 0.82f, 0.82f, 1f) : Teal);
            for (int column = 0; column < MM2CarrierMoveButtons.HeadColumns; column++)                             // 9-column arrow head
                Fill(MM2CarrierMoveButtons.HeadColumn(face, direction, column), glyph);
            Fill(MM2CarrierMoveButtons.Shaft(face, direction), glyph);
        }

        /// <summary>
        /// Unity calls OnGUI once per GUI event, so DrawHud runs several times per frame, and only
        /// the Repaint call produces pixels.
        /// </summary>
        private void OnGUI() { this.DrawHud(); }

        /// <summary>
        /// Returns early, clearing the marker and arrow state on Repaint, when there is no duel,
        /// the menu is open, the turn is 0 or no camera exists. Otherwise drawing runs under a
        /// uniform scale matrix. With no drag component, the power reading is evaluated from the
        /// duel, and a negative DragStrength falls back to power mapped from 10..100 onto 0..1, so
        /// power 55 gives 0.5. The GUI matrix, colours and enabled flag are restored in finally.
        /// </summary>
        private void DrawHud()
        {
            if (this.duel == null || this.duel.MenuOpen || this.duel.TurnNumber <= 0 || this.duel.ArenaCamera == null)
            {
                // The turn marker draws in the Repaint pass, which this early return skips, so clear the per-frame
                // state explicitly and record a fired, undrawn frame.
                if (UnityEngine.Event.current.type == UnityEngine.EventType.Repaint)
                { this.DrawnTurnMarkerUnit = -1; this.TurnMarkerRenderFrame = UnityEngine.Time.frameCount; this.TurnMarkerRenderSeconds = UnityEngine.Time.realtimeSinceStartup; this.ArrowsShown = this.ArrowsEnabled = false; this.ArrowRenderFrame = UnityEngine.Time.frameCount; }
                return;
            }

            if (this.drag == null) this.drag = this.GetComponent<MM2DragLaunch>();
            bool pointerHeld = this.duel.PointerAimHeld;

            this.BuildStyles();
            UnityEngine.Matrix4x4 previousMatrix = UnityEngine.GUI.matrix; UnityEngine.Color previousColor = UnityEngine.GUI.color;
            var previousBackground = UnityEngine.GUI.backgroundColor; var previousContent = UnityEngine.GUI.contentColor;
            bool previousEnabled = UnityEngine.GUI.enabled;
            // One scale for the whole frame. Everything drawn after the next line is in logical
            // units, so one logical unit covers scale pixels.
            float scale = MM2CarrierOverlay.Scale(UnityEngine.Screen.width, UnityEngine.Screen.height); this.LastScale = scale;
            UnityEngine.GUI.matrix = UnityEngine.Matrix4x4.TRS(UnityEngine.Vector3.zero, UnityEngine.Quaternion.identity, new UnityEngine.Vector3(scale, scale, 1f));
            UnityEngine.Color white = UnityEngine.Color.white; UnityEngine.GUI.contentColor = white; UnityEngine.GUI.color = white;
            try
            {
                var cam = this.duel.ArenaCamera;
                var l = MM2CarrierOverlay.Compute(MM2CarrierOverlay.ToLogical(cam.pixelRect, UnityEngine.Screen.height, scale));
                this.LastLayout = l;
                this.HeaderRect = new UnityEngine.Rect(l.TeamA.xMin, l.World.yMin, l.TeamB.xMax - l.TeamA.xMin, UnityEngine.Mathf.Max(l.TeamA.yMax, l.Wind.yMax) - l.World.yMin);
                // Resolve this frame's reading once, BEFORE Repaint. The remote driver stays AFTER this so a
                // synchronized remote drag still overrides it.
                MM2PowerMeter.Reading meter = this.drag != null
                    ? this.drag.PowerReading
                    : MM2PowerMeter.Evaluate(false, false, this.duel.DragStrength,
                        this.duel.DragStrength >= 0f ? this.duel.DragStrength : UnityEngine.Mathf.InverseLerp(10f, 100f, this.duel.Power),
                        this.duel.CanAct, this.duel.IsComputerTurn, this.duel.IsFlying, false, this.duel.IsFinished, this.duel.InputBlocked);
                // The remote driver is fetched only on supported platforms. A successful
                // TryChargeReading replaces the local reading for this frame.
                if (this.remote == null && MM2RemoteDriver.PlatformSupported) this.remote = this.GetComponent<MM2RemoteDriver>();
                if (this.remote != null && this.remote.TryChargeReading(out MM2PowerMeter.Reading remoteReading)) meter = remoteReading;
                this.LastPowerReading = meter;
                this.HeaderRect = l.Wind;
                // Measuring on the first event of each frame and again on every Repaint means the
                // drawn positions match the camera as it stands at repaint.
                if (UnityEngine.Time.frameCount != this.measuredFrame || UnityEngine.Event.current.type == UnityEngine.EventType.Repaint) this.Measure(cam, scale, in l);
                // A finished duel replaces the whole HUD with the result screen. MoveArrows still
                // runs so its Repaint pass marks the arrows hidden, since the blocker then reports
                // ending.
                if (this.duel.IsFinished) { this.TrackResult(null); this.MoveArrows(in l); this.ResultScreen(in l, scale); return; }
                this.TeamGroundLights(cam, scale);   // below tags
                this.Tags(in l, meter);
                this.TurnMarker(in l);
                this.ShotReadout(in l, meter);
                this.CancelShot(in l);
                this.SolarWind(l.Wind, this.duel.WindLevel);
                this.GearButton(in l, pointerHeld);
                this.MoveArrows(in l);
                this.SpacingNotice(in l);
                this.LabChip(in l);
                if (this.matchSheet) this.MatchSheet(in l, pointerHeld);
                if (this.spacingSheet) this.SpacingSheet(in l, pointerHeld);
                if (this.labSheet) this.LabSheet(in l, pointerHeld);
            }
            finally
            {
                UnityEngine.GUI.matrix = previousMatrix; UnityEngine.GUI.color = previousColor;
                UnityEngine.GUI.backgroundColor = previousBackground; UnityEngine.GUI.contentColor = previousContent;
                UnityEngine.GUI.enabled = previousEnabled;
            }
        }

        /// <summary>
        /// Projects each carrier into a logical body rectangle and places its health tag. The body
        /// is a quad on the feet anchor, with height from the roster times the framing scale and
        /// half-width 0.32 of that height. Its four projected corners are boxed. Since screen y
        /// points up and GUI y points down, the box becomes (x/scale, (screenH - maxY)/scale). With
        /// height 1080, scale 1.5 and y from 600 to 900, that gives top 120 and height 200.
        /// </summary>
        private void Measure(UnityEngine.Camera cam, float scale, in MM2CarrierOverlay.Layout l)
        {
            this.measuredFrame = UnityEngine.Time.frameCount;
            int units = UnityEngine.Mathf.Min(this.duel.UnitCount, 8); float inner = MM2CarrierOverlay.TagWidth(units);
            float heightPx = UnityEngine.Screen.height;
            int fallen = 0;
            // All tag flags are reset every pass. Health is cleared here only past the unit count;
            // units in range are overwritten below.
            for (int unit = 0; unit < 8; unit++) { this.tagUsed[unit] = false; if (unit >= units) this.drawnHp[unit] = -1; }
            for (int unit = 0; unit < units; unit++)
            {
                var go = this.duel.CarrierObject(unit);
                // A carrier the mode hides has no drawn battery or health tag.
                if (go == null || !go.activeInHierarchy) { this.drawnHp[unit] = -1; continue; }
                // Components are cached per carrier object.
                if (!ReferenceEquals(this.motionOwner[unit], go))
                {
                    this.motionOwner[unit] = go;
                    this.motionOf[unit] = go.GetComponent<MM2CarrierMotion>();
                    this.readabilityOf[unit] = go.GetComponent<MM2CarrierReadability>();
                }
                MM2CarrierMotion motion = this.motionOf[unit];
                // The readability component is consulted only when no motion component exists.
                MM2CarrierReadability readability = motion == null ? this.readabilityOf[unit] : null;
                bool endingDrop = motion != null ? motion.EndingPhase != "none"
                                                 : readability != null && readability.PoweredDown;
                // The ending drop offset is zero unless a drop phase is active; it then comes from
                // whichever component exists.
                float endingDropPx = !endingDrop ? 0f : motion != null ? motion.EndingCosmeticDrop
                                                                       : readability.CosmeticDrop;
                UnityEngine.Vector3 feet = MM2CarrierTagAnchor.Feet(go.transform.position, endingDrop, endingDropPx);
                float h = MM2Roster.Height(this.duel.KindOf(unit)) * MM2CameraFraming.CarrierHeightScale;
                float px = h * 0.32f;
                UnityEngine.Vector2 bl = cam.WorldToScreenPoint(feet + new UnityEngine.Vector3(-px, 0f, 0f));
                UnityEngine.Vector2 br = cam.WorldToScreenPoint(feet + new UnityEngine.Vector3(+px, 0f, 0f));
                UnityEngine.Vector2 tl = cam.WorldToScreenPoint(feet + new UnityEngine.Vector3(-px, h, 0f));
                UnityEngine.Vector2 tr = cam.WorldToScreenPoint(feet + new UnityEngine.Vector3(+px, h, 0f));

                float minX = UnityEngine.Mathf.Min(UnityEngine.Mathf.Min(bl.x, br.x), UnityEngine.Mathf.Min(tl.x, tr.x));
                float maxX = UnityEngine.Mathf.Max(UnityEngine.Mathf.Max(bl.x, br.x), UnityEngine.Mathf.Max(tl.x, tr.x));
                float minY = UnityEngine.Mathf.Min(UnityEngine.Mathf.Min(bl.y, br.y), UnityEngine.Mathf.Min(tl.y, tr.y));
                float maxY = UnityEngine.Mathf.Max(UnityEngine.Mathf.Max(bl.y, br.y), UnityEngine.Mathf.Max(tl.y, tr.y));
                // A corner that fails MM2Ballistics.Finite means no usable box, so the unit is
                // dropped for this frame.
                if (!MM2Ballistics.Finite(minX) || !MM2Ballistics.Finite(maxY)) { this.drawnHp[unit] = -1; continue; }
                // Carriers whose drop took them past the camera's bottom pixel edge are counted in
                // FallenOutTags and get no tag.
                if (MM2CarrierTagAnchor.FallenOut(endingDrop, endingDropPx, maxY, cam.pixelRect.yMin))
                { this.drawnHp[unit] = -1; fallen++; continue; }
                this.bodies[unit] = new UnityEngine.Rect(minX / scale, (heightPx - maxY) / scale,
                                                         (maxX - minX) / scale, (maxY - minY) / scale);

                // The flip flag is stored for Pointer: when it is set, the pointer leaves from the
                // tag's top edge, toward a body above it.
                this.tags[unit] = MM2CarrierOverlay.HealthTag(this.bodies[unit], inner, in l, out this.tagFlipped[unit]);
                this.tagUsed[unit] = true;
                this.drawnHp[unit] = MM2CarrierOverlay.HealthNumber(this.duel.Health(unit));
            }

            // The shared placement pass, THEN publish its result.
            MM2CarrierOverlay.Separate(this.tags, this.tagUsed, units, in l);
            for (int unit = 0; unit < 8; unit++) this.bodyLiving[unit] = unit < units && this.tagUsed[unit] && this.duel.Living(unit);
            // AimPanelAlpha reads the living bodies against the aim panel region. Units that are
            // hidden or dropped this frame are excluded through bodyLiving.
            this.AimPanelAlpha = MM2CarrierOverlay.AimPanelAlpha(l.Aim, this.bodies, this.bodyLiving, units);
            int drawn = 0; for (int unit = 0; unit < units; unit++) if (this.tagUsed[unit]) drawn++;
            this.DrawnTags = drawn; this.FallenOutTags = fallen;
        }

        /// <summary>
        /// Boundaries are inclusive: 20 is red, 21 to 50 is yellow, 51 and up is green.
        /// </summary>
        public static UnityEngine.Color BatteryColor(int percent)
        {
            return percent <= 20 ? BatteryRed : (percent <= 50 ? BatteryYellow : BatteryGreen);
        }

        // The sprite-space health tags: dark teal card, a battery glyph, live percentage and a pointer to the body.
        private void Tags(in MM2CarrierOverlay.Layout l, MM2PowerMeter.Reading meter)
        {
            // Draws one card per tagged unit: teal card, battery outline, track, terminal nub,
            // health fill, label and pointer. The active player's unit gets an ivory top stripe
            // while a presentation unit is set. Overflow of the label lane is measured on Repaint
            // only, and TagTextFits is published then, so other events cannot reset it.
            int units = UnityEngine.Mathf.Min(this.duel.UnitCount, 8), turnUnit = this.duel.ActivePlayer;
            bool shotbound = this.duel.PresentationUnit >= 0;
            bool readableTags = true;
            for (int unit = 0; unit < units; unit++)
            {
                if (!this.tagUsed[unit]) continue;
                var r = this.tags[unit];
                bool active = shotbound && unit == turnUnit;
                // Clamped so the value is a valid index into the Percent table.
                int percent = UnityEngine.Mathf.Clamp(this.drawnHp[unit], 0, 100);
                // Real battery: outlined body + terminal nub, fill tinted by health.
                bool broken = MM2CarrierOverlay.KnockedOut(this.duel.Living(unit), this.duel.Health(unit));
                // Knocked-out cards use a fixed 0.82 alpha instead of the shared tag alpha, and
                // their outline and nub turn red.
                RoundFill(r, new UnityEngine.Color(Teal.r, Teal.g, Teal.b, broken ? 0.82f : MM2CarrierOverlay.TagAlpha), 6f);
                if (active) RoundFill(new UnityEngine.Rect(r.x + 6f, r.y, r.width - 12f, 1.5f), Ivory, 0.75f);
                UnityEngine.Rect body = MM2CarrierOverlay.BatteryRect(r);
                UnityEngine.Color stroke = broken ? BatteryRed : Ivory;
                RoundFill(body, stroke, 3f);
                RoundFill(new UnityEngine.Rect(body.x + 1.6f, body.y + 1.6f, body.width - 3.2f, body.height - 3.2f), MeterTrack, 2f);
                RoundFill(new UnityEngine.Rect(body.xMax, body.center.y - 3f, 2.5f, 6f), stroke, 1f);
                float fraction = MM2CarrierOverlay.HealthFraction(this.duel.Health(unit));
                // The fill is at least 2 units wide so low health stays visible. A 36-wide battery
                // has a 30-wide inner span, so 10% health draws 3 units.
                if (!broken && fraction > 0f)
                    RoundFill(new UnityEngine.Rect(body.x + 3f, body.y + 3f, UnityEngine.Mathf.Max(2f, (body.width - 6f) * fraction), body.height - 6f),
                              BatteryColor(percent), 1.2f); // semantic health: green / yellow <= 50 / red <= 20
                // Label lane ends at the tag's 9-unit pad, so this text can never reach the shape edge.
                UnityEngine.Rect labelLane = new UnityEngine.Rect(body.xMax + 5f, r.y, r.xMax - body.xMax - 9f, r.height);
                string shown = broken ? "KO" : Percent[percent];
                // The half-unit tolerance keeps rounding noise from flagging a label that fits.
                if (UnityEngine.Event.current.type == UnityEngine.EventType.Repaint
                    && (broken ? this.tagKo : this.tagHp).CalcSize(new UnityEngine.GUIContent(shown)).x > labelLane.width + 0.5f) readableTags = false;
                UnityEngine.GUI.Label(labelLane, shown, broken ? this.tagKo : this.tagHp);
                Pointer(r, this.bodies[unit], this.tagFlipped[unit], active ? Ivory : new UnityEngine.Color(Teal.r, Teal.g, Teal.b, MM2CarrierOverlay.TagAlpha));
            }
            if (UnityEngine.Event.current.type == UnityEngine.EventType.Repaint) this.TagTextFits = readableTags;
        }

        /// <summary>
        /// Resets the badge outputs on every event, then draws only when the meter is live and the
        /// active unit has a tag. Facing points toward the nearest opponent, or toward +1 when
        /// there is none or the x values are equal. The pill anchors to the turn marker when it is
        /// on this unit, else to the tag. Fill lerps the ink from light to deep orange, and Slack
        /// mode shows "cancel" in dimmed ivory.
        /// </summary>
        private void ShotReadout(in MM2CarrierOverlay.Layout l, MM2PowerMeter.Reading meter)
        {
            int units = UnityEngine.Mathf.Min(this.duel.UnitCount, 8), turnUnit = this.duel.ActivePlayer;
            this.PowerBadgeShown = false; this.PowerBadgeUnit = -1; this.PowerBadgePercent = -1;
            if (!meter.Live || turnUnit < 0 || turnUnit >= units || !this.tagUsed[turnUnit]) return;
            int targetUnit = this.duel.NearestOpponent(turnUnit);
            int facing = this.duel.CarrierPosition(targetUnit < 0 ? turnUnit : targetUnit).x
                         >= this.duel.CarrierPosition(turnUnit).x ? 1 : -1;
            UnityEngine.Rect rect = MM2CarrierOverlay.ShotReadout(this.DrawnTurnMarkerUnit == turnUnit
                ? this.TurnMarkerRect : this.tags[turnUnit], in l, facing);
            int percent = MM2CarrierOverlay.PowerPercent(meter.Fill);
            bool cancel = meter.Mode == MM2PowerMeter.Mode.Slack;
            UnityEngine.Color ink = cancel ? new Color(Ivory.r, Ivory.g, Ivory.b, 0.78f)
                : UnityEngine.Color.Lerp(PowerLight, PowerDeep, UnityEngine.Mathf.Clamp01(meter.Fill));
            RoundFill(new UnityEngine.Rect(rect.x + 0.5f, rect.y + 2.5f, rect.width, rect.height), new Color(0f, 0f, 0f, 0.22f), 12f);
            RoundFill(rect, new Color(Teal.r, Teal.g, Teal.b, 0.9f), 12f);
            this.readoutBig.normal.textColor = ink;
            // Aim is rounded and clamped to 0..90 to index the Degrees table.
            string power = Percent[percent], aim = cancel ? "cancel" : Degrees[UnityEngine.Mathf.Clamp(UnityEngine.Mathf.RoundToInt(this.duel.AimDegrees), 0, 90)];
            float powerWidth = this.readoutBig.CalcSize(new UnityEngine.GUIContent(power)).x, aimWidth = this.readoutSmall.CalcSize(new UnityEngine.GUIContent(aim)).x;
            // Fits when 12 padding, the power text, a 10 gap, the aim text and 12 padding fit.
            // Power 70 and aim 40 need 144 units.
            this.ReadoutFits = rect.width >= 12f + powerWidth + 10f + aimWidth + 12f;
            UnityEngine.GUI.Label(new UnityEngine.Rect(rect.x + 12f, rect.y + 1f, powerWidth + 2f, rect.height - 11f), power, this.readoutBig);
            UnityEngine.GUI.Label(new UnityEngine.Rect(rect.xMax - 12f - aimWidth, rect.y + 1f, aimWidth, rect.height - 11f), aim, this.readoutSmall);
            // The fill strip sits inside the same pill.
            UnityEngine.Rect gauge = new UnityEngine.Rect(rect.x + 10f, rect.yMax - 9f, rect.width - 20f, 4f);
            RoundFill(gauge, MeterTrack, 2f);
            // The gauge bar is at least 3 units wide once fill is above zero, so a small charge
            // still shows.
            if (meter.Fill > 0f) RoundFill(new UnityEngine.Rect(gauge.x, gauge.y, UnityEngine.Mathf.Max(3f, gauge.width * UnityEngine.Mathf.Clamp01(meter.Fill)), gauge.height), ink, 2f);
            this.PowerBadgeShown = true; this.PowerBadgeRect = rect;
            this.PowerBadgeUnit = turnUnit; this.PowerBadgePercent = percent; this.PowerMeterRect = rect;
        }

        public bool CancelShotShown { get; private set; }
        public UnityEngine.Rect CancelShotRect { get; private set; }

        /// <summary>
        /// Draws the cancel pill on Repaint only; the drag component handles the interaction
        /// itself. The label style and its width are built once on first draw. Content is a 24-unit
        /// cross slot plus the label, centred with at least 12 units on the left. Each cross stroke
        /// is a 16x3 bar rotated 45° either way about the cross centre.
        /// </summary>
        private void CancelShot(in MM2CarrierOverlay.Layout l)
        {
            if (UnityEngine.Event.current.type != UnityEngine.EventType.Repaint) return;
            this.CancelShotShown = false;
            if (this.drag == null || !this.drag.CancelShotVisible) return;
            UnityEngine.Rect area = this.drag.CancelShotRect(in l);
            if (this.cancelLabel == null)
            {
                this.cancelLabel = new UnityEngine.GUIStyle(this.text) { fontSize = 19, alignment = UnityEngine.TextAnchor.MiddleLeft, wordWrap = false };
                this.cancelLabel.normal.textColor = Ivory;
                this.cancelLabelW = this.cancelLabel.CalcSize(CancelShotContent).x;
            }
            float content = 24f + this.cancelLabelW;
            float x = area.x + UnityEngine.Mathf.Max(12f, (area.width - content) * 0.5f);
            RoundFill(new UnityEngine.Rect(area.x + 0.5f, area.y + 2.5f, area.width, area.height), new Color(0f, 0f, 0f, 0.24f), area.height * 0.5f);
            RoundFill(area, new Color(Teal.r, Teal.g, Teal.b, 0.94f), area.height * 0.5f);
            UnityEngine.Vector2 cross = new UnityEngine.Vector2(x + 7f, area.center.y);
            UnityEngine.Matrix4x4 previous = UnityEngine.GUI.matrix;
            for (int stroke = 0; stroke < 2; stroke++)
            {
                // The translate, rotate, translate-back product rotates about the cross point. The
                // matrix is restored after each stroke so the label is drawn upright.
                UnityEngine.GUI.matrix = previous
                    * UnityEngine.Matrix4x4.TRS(cross, UnityEngine.Quaternion.Euler(0f, 0f, stroke == 0 ? 45f : -45f), UnityEngine.Vector3.one)
                    * UnityEngine.Matrix4x4.Translate(-cross);
                RoundFill(new UnityEngine.Rect(cross.x - 8f, cross.y - 1.5f, 16f, 3f), Ivory, 1.5f);
                UnityEngine.GUI.matrix = previous;
            }
            UnityEngine.GUI.Label(new UnityEngine.Rect(x + 24f, area.y, this.cancelLabelW + 2f, area.height), CancelShotContent, this.cancelLabel);
            this.CancelShotShown = true;
            this.CancelShotRect = area;
            this.CancelShotFrame = UnityEngine.Time.frameCount;
        }

        /// <summary>
        /// Draws a four-row triangle from the tag edge toward the body, rows 0 to 3, with widths of
        /// 6.3, 4.5, 2.7 and 0.9. The x position follows the body centre but stays 6 units inside
        /// the tag's sides.
        /// </summary>
        private static void Pointer(UnityEngine.Rect tag, UnityEngine.Rect body, bool flipped, UnityEngine.Color color)
        {
            float x = UnityEngine.Mathf.Clamp(body.center.x, tag.xMin + 6f, tag.xMax - 6f);
            for (float row = 0f; row < 3.5f; row++)
            {
                float half = (3.5f - row) * 0.9f;
                float y = flipped ? tag.yMin - row - 1f : tag.yMax + row;
                Fill(new UnityEngine.Rect(x - half, y, half * 2f, 1f), color);
            }
        }

        /// <summary>
        /// Strength times 25, so strengths 0..4 give 0..100.
        /// </summary>
        public static int WindPercent(int level) { return MM2SolarWind.Strength(level) * 25; }

        public static float WindContentWidth(float titleWidth, float valueWidth)
        {
            return titleWidth + WindTitleGap + WindArrowSlot + WindValueGap + valueWidth;
        }

        /// <summary>
        /// The title rect keeps its bottom edge but starts lower by 0.18 per font point of
        /// difference, doubled. Value 24 and title 17 give an inset of 1.26, moving the top down
        /// 2.52.
        /// </summary>
        public static UnityEngine.Rect WindTitleRectFor(UnityEngine.Rect area, float x, float titleWidth, int valueFont, int titleFont)
        {
            float inset = UnityEngine.Mathf.Max(0f, (valueFont - titleFont) * 0.18f);
            return new UnityEngine.Rect(x, area.y + 2f * inset, titleWidth + 2f, area.height - 2f * inset);
        }

        public UnityEngine.Rect WindTitleRect { get; private set; }
        public UnityEngine.Rect WindValueRect { get; private set; }
        /// <summary>
        /// Reports the auto-fitted title size, or the default before the first wind draw.
        /// </summary>
        public int WindTitleFontSize => this.windTitle == null ? WindTitleFont : this.windTitle.fontSize;

        /// <summary>
        /// Draws the wind pill: title, arrow slot and percentage, centred as a group with at least
        /// 7 units of left inset. The sign is mapped through ViewDirection so the arrow matches the
        /// on-screen direction. Zero draws a short muted bar. Otherwise a 46-wide orange arrow is
        /// drawn, with a shaft from tail to neck and a tapering head.
        /// </summary>
        private void SolarWind(UnityEngine.Rect area, int level)
        {
            int sign = this.duel.ViewDirection(MM2SolarWind.Sign(level));
            int strength = MM2SolarWind.Strength(level);
            this.WindRect = area;
            this.DrawnWindLevel = level;
            this.DrawnArrowSign = sign;
            RoundFill(area, new Color(Teal.r, Teal.g, Teal.b, 0.72f), area.height * 0.5f);
            if (this.windTitle == null)
            {
                this.windTitle = new UnityEngine.GUIStyle(this.windPct) { fontSize = WindTitleFont };
                this.windTitle.normal.textColor = Ivory;
            }
            // Refits only when the area width changes or no title width exists. The title restarts
            // at 17 and shrinks until content plus both pads fits, or it reaches 12. A 260 area,
            // 56 value and 120 title gives 244 + 28 = 272, so it shrinks.
            if (this.windFitWidth != area.width || this.windTitleW <= 0f)
            {
                this.windFitWidth = area.width;
                this.windTitle.fontSize = WindTitleFont;
                this.windValueW = this.windPct.CalcSize(new UnityEngine.GUIContent(WindPercentText[4])).x;
                this.windTitleW = this.windTitle.CalcSize(this.windLabelContent).x;
                while (this.windTitle.fontSize > WindTitleMinFont && WindContentWidth(this.windTitleW, this.windValueW) + 2f * WindPad > area.width)
                {
                    this.windTitle.fontSize -= 1;
                    this.windTitleW = this.windTitle.CalcSize(this.windLabelContent).x;
                }
            }
            float x = area.x + UnityEngine.Mathf.Max(7f, (area.width - WindContentWidth(this.windTitleW, this.windValueW)) * 0.5f);
            this.WindTitleRect = WindTitleRectFor(area, x, this.windTitleW, this.windPct.fontSize, this.windTitle.fontSize);
            UnityEngine.GUI.Label(this.WindTitleRect, this.windLabelContent, this.windTitle);
            float midY = area.center.y;
            float slotX = x + this.windTitleW + WindTitleGap;
            float slot = WindArrowSlot;
            float centerX = slotX + slot * 0.5f;
            if (sign == 0)
            {
                this.ArrowRect = new UnityEngine.Rect(centerX - 14f, midY - 2f, 28f, 4f);
                RoundFill(this.ArrowRect, Muted, 2f);
            }
            else
            {
                // Tail and tip sit 23 units either side of the slot centre. The neck is
                // ArrowHeadHalf units back from the tip, toward the tail.
                float tailX = centerX - sign * 46f * 0.5f;
                float tipX = centerX + sign * 46f * 0.5f;
                float neckX = tipX - sign * ArrowHeadHalf;
                this.ArrowRect = new UnityEngine.Rect(UnityEngine.Mathf.Min(tailX, tipX), midY - 11f, 46f, 22f);
                RoundFill(new UnityEngine.Rect(UnityEngine.Mathf.Min(tailX, neckX), midY - 3.5f, UnityEngine.Mathf.Abs(neckX - tailX) + 1f, 7f), Orange, 3.5f);
                // Head strips are drawn from the tip backward, each 1.2 wide. The half-height
                // grows from max(1, 11/16) at the tip to 11 at column 15.
                for (float column = 0f; column < ArrowHeadHalf; column++)
                {
                    float half = UnityEngine.Mathf.Max(1f, 11f * (column + 1f) / ArrowHeadHalf);
                    Fill(new UnityEngine.Rect(sign > 0 ? tipX - column - 1f : tipX + column, midY - half, 1.2f, half * 2f), Orange);
                }
            }
            this.WindValueRect = new UnityEngine.Rect(slotX + slot + WindValueGap, area.y, this.windValueW + 4f, area.height);
            // The strength indexes the five-entry table, so it must be 0..4.
            UnityEngine.GUI.Label(this.WindValueRect, WindPercentText[strength], this.windPct);
        }

        public bool MatchSheetOpen => this.matchSheet;
        /// <summary>
        /// Has no effect while no duel is set.
        /// </summary>
        public void OpenMatchSheet() { if (this.duel != null) this.matchSheet = true; }
        public void CloseMatchSheet() { this.matchSheet = false; }

        /// <summary>
        /// The tint and icon are drawn first, then an invisible button covers GearHit. Hover tint
        /// is suppressed while aiming. The button is disabled while aiming, under the automation
        /// lock, or with another sheet open. Clicking toggles the match sheet and clears keyboard
        /// focus so no focus ring lingers.
        /// </summary>
        private void GearButton(in MM2CarrierOverlay.Layout l, bool pointerHeld)
        {
            UnityEngine.Rect gear = l.Gear;
            bool hovered = !pointerHeld && l.GearHit.Contains(UnityEngine.Event.current.mousePosition);
            RoundFill(gear, new Color(Teal.r, Teal.g, Teal.b, this.matchSheet ? 0.95f : hovered ? 0.85f : 0.72f), gear.width * 0.5f);
            if (UnityEngine.Event.current.type == UnityEngine.EventType.Repaint)
                UnityEngine.GUI.DrawTexture(new UnityEngine.Rect(gear.x + gear.width * 0.17f, gear.y + gear.height * 0.17f, gear.width * 0.66f, gear.height * 0.66f),
                    MM2Menu56Art.Gear, UnityEngine.ScaleMode.ScaleToFit, true, 0f, Ivory, 0f, 0f);
            UnityEngine.GUI.enabled = !pointerHeld && !MM2Spacing.AutomationLock && !this.spacingSheet && !this.labSheet;
            if (UnityEngine.GUI.Button(l.GearHit, UnityEngine.GUIContent.none, UnityEngine.GUIStyle.none))
            {
                this.matchSheet = !this.matchSheet;
                UnityEngine.GUI.FocusControl(null);
            }
            UnityEngine.GUI.enabled = true;
        }

        /// <summary>
        /// Diagnostics add one row for either the layout test or the spacing comparison.
        /// </summary>
        public static int MatchSheetRows => MM2LayoutLab.DiagnosticsAvailable ? 5 : 4;

        /// <summary>
        /// Height left after fixed padding and 12-unit gaps, shared among the rows and clamped to
        /// 44..58. A 600-high world with 4 rows gives (600-24-36-44-34)/4 = 115.5, clamped to 58.
        /// </summary>
        public static float MatchSheetRowHeight(UnityEngine.Rect world)
        {
            return UnityEngine.Mathf.Clamp((world.height - 24f - (MatchSheetRows - 1) * 12f - 44f - 34f) / MatchSheetRows, 44f, 58f);
        }

        /// <summary>
        /// Height is rows times row height plus gaps plus 78, so 4 rows at 58 give 346. Width is at
        /// most 420 with 20 units of margin per side. The sheet is centred but starts no higher
        /// than 12 below the world top.
        /// </summary>
        public static UnityEngine.Rect MatchSheetRect(UnityEngine.Rect world)
        {
            float row = MatchSheetRowHeight(world);
            float width = UnityEngine.Mathf.Min(420f, world.width - 40f);
            float height = MatchSheetRows * row + (MatchSheetRows - 1) * 12f + 44f + 34f;
            return new UnityEngine.Rect(world.center.x - width * 0.5f, UnityEngine.Mathf.Max(world.yMin + 12f, world.center.y - height * 0.5f), width, height);
        }

        /// <summary>
        /// Rows are laid out top to bottom, and GUI.enabled is set before each Control. Rematch is
        /// disabled online, while input is blocked, while a shot flies, and on a computer turn
        /// unless finished. The same condition is still in force for the spacing row, so online it
        /// shows "(offline only)" but disabled. The footer status shrinks from 13 down to 10 points
        /// until it fits, then clips.
        /// </summary>
        private void MatchSheet(in MM2CarrierOverlay.Layout l, bool pointerHeld)
        {
            UnityEngine.Rect sheet = MatchSheetRect(l.World);
            RoundFill(new UnityEngine.Rect(sheet.x + 1f, sheet.y + 5f, sheet.width, sheet.height), new Color(0f, 0f, 0f, 0.3f), 18f);
            RoundFill(sheet, new Color(Teal.r, Teal.g, Teal.b, 0.96f), 16f);
            bool locked = MM2Spacing.AutomationLock;
            float x = sheet.x + 22f, width = sheet.width - 44f, y = sheet.y + 22f;
            float row = MatchSheetRowHeight(l.World), gap = 12f;
            UnityEngine.GUI.enabled = !locked && !pointerHeld;
            if (this.Control(new UnityEngine.Rect(x, y, width, row), IdResume, "Resume", false, true))
            {
                this.matchSheet = false;
                UnityEngine.GUI.FocusControl(null);
            }
            y += row + gap;
            UnityEngine.GUI.enabled = !locked && !pointerHeld && !this.duel.IsNetworkMatch && !this.duel.InputBlocked && !this.duel.IsFlying
                                      && (!this.duel.IsComputerTurn || this.duel.IsFinished);
            if (this.Control(new UnityEngine.Rect(x, y, width, row), IdRematch, "Rematch", false, false))
            {
                this.matchSheet = false;
                this.PlayerRematch();
                UnityEngine.GUI.FocusControl(null);
            }
            y += row + gap;
            UnityEngine.GUI.enabled = !locked && !pointerHeld && !this.duel.IsNetworkMatch && !this.duel.InputBlocked && !this.duel.IsFlying
                                      && (!this.duel.IsComputerTurn || this.duel.IsFinished);
            if (MM2LayoutLab.DiagnosticsAvailable)
            {
                if (MM2LayoutLab.ActiveForMatch && !this.duel.IsNetworkMatch)
                {
                    UnityEngine.GUI.enabled = !locked && !pointerHeld;
                    if (this.Control(new UnityEngine.Rect(x, y, width, row), IdLab, "Layout Test · " + MM2LayoutLab.Label(MM2LayoutLab.AppliedOption), false, true))
                    {
                        this.matchSheet = false;
                        this.OpenLabSheet();
                        UnityEngine.GUI.FocusControl(null);
                    }
                }
                else if (this.Control(new UnityEngine.Rect(x, y, width, row), IdSpacing,
                    this.duel.IsNetworkMatch ? "Compare spacing (offline only)" : "Compare spacing · " + MM2Spacing.Short(MM2Spacing.Active), false, false))
                {
                    this.matchSheet = false;
                    this.OpenSpacingSheet();
                    UnityEngine.GUI.FocusControl(null);
                }
                y += row + gap;
            }
            MM2Menu menu = this.GetComponent<MM2Menu>();
            // Sound is read from the menu when present. Without a menu the listener volume is
            // toggled between 0 and 1.
            bool soundOn = menu != null ? menu.SoundOn : UnityEngine.AudioListener.volume > 0f;
            UnityEngine.GUI.enabled = !locked && !pointerHeld;
            if (this.Control(new UnityEngine.Rect(x, y, width, row), IdSound, soundOn ? "Sound: On" : "Sound: Off", false, false))
            {
                if (menu != null) menu.SetSound(!soundOn);
                else UnityEngine.AudioListener.volume = soundOn ? 0f : 1f;
            }
            y += row + gap;
            if (this.Control(new UnityEngine.Rect(x, y, width, row), IdMenu, "Main Menu", false, false) && menu != null)
            {
                this.matchSheet = false;
                menu.OpenMain();
            }
            UnityEngine.GUI.enabled = true;
            string status = MM2LayoutLab.ActiveForMatch
                ? "Layout Test · " + MM2LayoutLab.CellLabel(MM2LayoutLab.AppliedCell)
                : "Original · " + MM2Spacing.PlayedArenaShort() + (MM2Spacing.AppliedReason.Length > 0 ? " · " + MM2Spacing.AppliedChip : "");
            UnityEngine.Rect note = new UnityEngine.Rect(sheet.x + 12f, sheet.yMax - 34f, sheet.width - 24f, 26f);
            var noteStyle = new UnityEngine.GUIStyle(this.sheetNote) { wordWrap = false, clipping = UnityEngine.TextClipping.Clip };
            while (noteStyle.fontSize > 10 && noteStyle.CalcSize(new UnityEngine.GUIContent(status)).x > note.width)
                noteStyle.fontSize -= 1;
            UnityEngine.GUI.Label(note, status, noteStyle);
        }

        /// <summary>
        /// Readers get a default result while none is cached. Armed and age use unscaled time, so
        /// pausing via timeScale does not delay the buttons. Age is -1 while hidden.
        /// </summary>
        public MM2MatchResult Result => this.resultMatch < 0 ? default : this.result;
        public bool ResultShown => this.resultMatch >= 0 && this.duel != null && this.duel.IsFinished;
        public bool ResultArmed => this.ResultShown && this.resultGate.Armed(UnityEngine.Time.unscaledTime);
        public float ResultAge => !this.ResultShown ? -1f : UnityEngine.Time.unscaledTime - this.resultGate.ShownAt;
        public MM2ResultLayout ResultLayout { get; private set; }
        public int ResultRematches { get; private set; }
        public int ResultMenus { get; private set; }
        public int ResultButtonRematchClicks { get; private set; }
        public int ResultButtonMenuClicks { get; private set; }

        /// <summary>
        /// The layout argument is ignored; this returns the block from the last ResultScreen pass.
        /// </summary>
        public UnityEngine.Rect FinishCardRect(in MM2CarrierOverlay.Layout l) { return this.ResultLayout.Block; }

        /// <summary>
        /// A press counts when the mouse's left button, the touchscreen's primary touch, or any
        /// legacy touch is down.
        /// </summary>
        private static bool PointerDown()
        {
            var mouse = Mouse.current;
            if (mouse != null && mouse.leftButton.isPressed) return true;
            var touchscreen = Touchscreen.current;
            if (touchscreen != null && touchscreen.primaryTouch.press.isPressed) return true;
            return UnityEngine.Input.touchCount > 0;
        }

        /// <summary>
        /// Update passes the device state; DrawHud passes null, which queries the devices only when
        /// the result first appears and skips Observe. When the duel is not finished, the cached
        /// result and gate are reset. On the first finished call for a match id, the result is
        /// computed and the gate shown. Open sheets are then closed, the arrows stopped and focus
        /// cleared.
        /// </summary>
        private void TrackResult(bool? pointerDown)
        {
            if (this.duel == null) return;
            if (!this.duel.IsFinished)
            {
                if (this.resultMatch >= 0) { this.resultMatch = -1; this.resultGate.Reset(); }
                return;
            }
            if (this.resultMatch != this.duel.MatchId)
            {
                this.resultMatch = this.duel.MatchId;
                this.result = MM2MatchResult.Compute(true, this.duel.Winner, this.duel.Solo, this.duel.IsNetworkMatch,
                    this.duel.NetworkLocalSide, this.duel.MatchId);
                this.resultGate.Show(UnityEngine.Time.unscaledTime, pointerDown ?? PointerDown());
                this.matchSheet = false;
                this.spacingSheet = false;
                this.labSheet = false;
                this.StopArrows(BlockEnding);
                UnityEngine.GUI.FocusControl(null);
            }
            if (pointerDown.HasValue) this.resultGate.Observe(pointerDown.Value);
        }

        /// <summary>
        /// Requires a shown, armed result and no automation lock. An online result opens a new room
        /// through the menu and fails without one. Any other result closes the sheets and rematches
        /// locally. The counter increments before the mode branch.
        /// </summary>
        public bool ResultRematch()
        {
            if (!this.ResultShown || !this.resultGate.Armed(UnityEngine.Time.unscaledTime) || MM2Spacing.AutomationLock) return false;
            MM2Menu menu = this.GetComponent<MM2Menu>();
            this.ResultRematches++;
            UnityEngine.GUI.FocusControl(null);
            if (this.result.Rematch == MM2RematchMode.NewOnlineRoom)
            {
                if (menu == null) return false;
                menu.RematchOnline();
                return true;
            }
            this.matchSheet = false;
            this.spacingSheet = false;
            this.PlayerRematch();
            return true;
        }

        /// <summary>
        /// Prefers the menu's new-arena rematch. Without a menu, or when it declines, the duel
        /// restarts in place with the same carrier kinds.
        /// </summary>
        private void PlayerRematch()
        {
            MM2Menu menu = this.GetComponent<MM2Menu>();
            if (menu == null || !menu.RematchNewArena()) this.duel.StartDuel(this.duel.LeftKind, this.duel.RightKind);
        }

        public bool ResultMainMenu()
        {
            if (!this.ResultShown || !this.resultGate.Armed(UnityEngine.Time.unscaledTime) || MM2Spacing.AutomationLock) return false;
            MM2Menu menu = this.GetComponent<MM2Menu>();
            if (menu == null) return false;
            this.ResultMenus++;
            UnityEngine.GUI.FocusControl(null);
            menu.OpenMain();
            return true;
        }

        /// <summary>
        /// Gives a logical rect around a carrier's visible meshes. Mesh and skinned mesh renderers,
        /// including inactive children, are cached per object. Each enabled, active renderer's
        /// world bounds contribute 8 projected corners. Points behind the camera or not finite are
        /// skipped. Returns false when no corner survives, leaving rect empty.
        /// </summary>
        private bool RenderedRect(int unit, UnityEngine.Camera cam, float scale, out UnityEngine.Rect rect)
        {
            rect = default;
            UnityEngine.GameObject go = this.duel.CarrierObject(unit);
            if (go == null || cam == null) return false;
            if (this.rendererOwner[unit] != go)
            {
                this.rendererOwner[unit] = go;
                var found = new System.Collections.Generic.List<UnityEngine.Renderer>();
                foreach (UnityEngine.Renderer candidate in go.GetComponentsInChildren<UnityEngine.Renderer>(true))
                    if (candidate is UnityEngine.MeshRenderer || candidate is UnityEngine.SkinnedMeshRenderer) found.Add(candidate);
                this.renderersOf[unit] = found.ToArray();
            }
            float minX = float.MaxValue, minY = float.MaxValue, maxX = float.MinValue, maxY = float.MinValue;
            bool any = false;
            foreach (UnityEngine.Renderer renderer in this.renderersOf[unit])
            {
                if (renderer == null || !renderer.enabled || !renderer.gameObject.activeInHierarchy) continue;
                UnityEngine.Bounds bounds = renderer.bounds;
                UnityEngine.Vector3 center = bounds.center, extents = bounds.extents;
                // Bit 0 chooses the x sign, bit 1 the y sign, bit 2 the z sign. Corner 5 is
                // therefore (+x, -y, +z).
                for (int corner = 0; corner < 8; corner++)
                {
                    UnityEngine.Vector3 point = cam.WorldToScreenPoint(center + new UnityEngine.Vector3(
                        (corner & 1) == 0 ? -extents.x : extents.x,
                        (corner & 2) == 0 ? -extents.y : extents.y,
                        (corner & 4) == 0 ? -extents.z : extents.z));
                    if (point.z <= 0f || !MM2Ballistics.Finite(point.x) || !MM2Ballistics.Finite(point.y)) continue;
                    minX = UnityEngine.Mathf.Min(minX, point.x);
                    maxX = UnityEngine.Mathf.Max(maxX, point.x);
                    minY = UnityEngine.Mathf.Min(minY, point.y);
                    maxY = UnityEngine.Mathf.Max(maxY, point.y);
                    any = true;
                }
            }
            if (!any) return false;
            float heightPx = UnityEngine.Screen.height;
            rect = new UnityEngine.Rect(minX / scale, (heightPx - maxY) / scale, (maxX - minX) / scale, (maxY - minY) / scale);
            return true;
        }

        /// <summary>
        /// Lays out and draws the finish card. The headline is measured once at 100 points and
        /// scaled to the probe layout's size: 480 wide at 100 with size 60 gives 288. Each tagged
        /// carrier adds an avoid rect and weight for the final layout. Scrim and halos are drawn on
        /// Repaint. The headline is extruded and scaled by the timeline; detail and both buttons
        /// follow unscaled.
        /// </summary>
        private void ResultScreen(in MM2CarrierOverlay.Layout l, float scale)
        {
            if (this.resultMatch < 0) return;
            float age = UnityEngine.Mathf.Max(0f, UnityEngine.Time.unscaledTime - this.resultGate.ShownAt);
            bool repaint = UnityEngine.Event.current.type == UnityEngine.EventType.Repaint;
            float headlineWidth = MM2Menu37Art.Headline(100, UnityEngine.TextAnchor.MiddleCenter).CalcSize(new UnityEngine.GUIContent(this.result.Headline)).x;
            int units = UnityEngine.Mathf.Min(this.duel.UnitCount, 8);
            int avoid = 0;
            UnityEngine.Camera cam = this.duel.ArenaCamera;
            for (int unit = 0; unit < units; unit++)
            {
                if (!this.tagUsed[unit]) continue;
                bool rendered = this.RenderedRect(unit, cam, scale, out UnityEngine.Rect model);
                bool living = this.duel.Living(unit);
                // Living carriers reserve celebration room. Downed carriers use the union of their
                // body and rendered model, or just the body when nothing renders.
                this.resultAvoid[avoid] = living ? MM2ResultLayout.CelebrationRoom(this.bodies[unit], model, rendered)
                    : rendered ? UnityEngine.Rect.MinMaxRect(
                        UnityEngine.Mathf.Min(this.bodies[unit].xMin, model.xMin), UnityEngine.Mathf.Min(this.bodies[unit].yMin, model.yMin),
                        UnityEngine.Mathf.Max(this.bodies[unit].xMax, model.xMax), UnityEngine.Mathf.Max(this.bodies[unit].yMax, model.yMax))
                    : this.bodies[unit];
                // Weights are 1 for a celebrating carrier, 0.6 for any other living one and 0.25
                // for a downed one.
                this.resultWeight[avoid++] = MM2MatchResult.CarrierCelebrates(true, this.duel.Winner, this.duel.SideOf(unit), living, this.duel.Health(unit))
                    ? 1f : living ? 0.6f : 0.25f;
            }
            MM2ResultLayout probe = MM2ResultLayout.Compute(l.World, this.result.Headline, headlineWidth);
            float measured = headlineWidth / 100f * probe.HeadlineSize;
            MM2ResultLayout layout = MM2ResultLayout.Compute(l.World, this.result.Headline, headlineWidth, this.resultAvoid, this.resultWeight,
                avoid, measured, this.result.Rematch == MM2RematchMode.NewOnlineRoom);
            this.ResultLayout = layout;
            if (repaint)
            {
                // Screen size divided by scale covers the whole screen in logical units. The
                // 2-unit margin on each side hides edge seams.
                MM2Menu37Art.Fill(new UnityEngine.Rect(-2f, -2f, UnityEngine.Screen.width / scale + 4f, UnityEngine.Screen.height / scale + 4f),
                    new Color(ResultScrim.r, ResultScrim.g, ResultScrim.b, MM2ResultTimeline.Scrim(age, this.result.Celebrates)));
                float alpha = MM2ResultTimeline.Alpha(age);
                // Three halos, largest first, each 0.14 of the timeline alpha, so their overlap
                // darkens toward the card.
                for (int ring = 0; ring < 3; ring++)
                {
                    float grow = (3 - ring) * layout.HeadlineSize * 0.12f;
                    UnityEngine.Rect halo = new UnityEngine.Rect(layout.Block.x - grow, layout.Block.y - grow * 0.6f,
                        layout.Block.width + 2f * grow, layout.Block.height + 1.2f * grow);
                    MM2Menu37Art.Round(halo, new Color(ResultScrim.r, ResultScrim.g, ResultScrim.b, 0.14f * alpha), halo.height * 0.5f, 0f);
                }
            }
            UnityEngine.Color previousColor = UnityEngine.GUI.color;
            UnityEngine.Matrix4x4 previousMatrix = UnityEngine.GUI.matrix;
            UnityEngine.GUI.color = UnityEngine.Color.white;
            // ScaleAroundPivot multiplies the current GUI matrix. The matrix is restored right
            // after the headline, so detail and buttons stay unscaled.
            UnityEngine.GUIUtility.ScaleAroundPivot(UnityEngine.Vector2.one * MM2ResultTimeline.Scale(age), layout.Headline.center);
            UnityEngine.GUIStyle headline = MM2Menu37Art.Headline(layout.HeadlineSize, UnityEngine.TextAnchor.MiddleCenter);
            bool celebrates = this.result.Celebrates;
            UnityEngine.Color lip = celebrates ? MM2Menu56Art.OrangeLip : new Color(0f, 0.14f, 0.16f);
            UnityEngine.Color deep = celebrates ? MM2Menu37Art.OrangeDeep : MM2Menu37Art.TealDeep;
            float depth = UnityEngine.Mathf.Max(3f, layout.HeadlineSize * 0.055f);
            MM2Menu37Art.Label(new UnityEngine.Rect(layout.Headline.x + depth * 0.3f, layout.Headline.y + depth + 5f, layout.Headline.width, layout.Headline.height),
                layout.HeadlineText, headline, new Color(0f, 0.03f, 0.05f, 0.3f));
            // Layers are drawn from the deepest offset up to 1, so nearer layers cover farther
            // ones. Steps above 55% of the depth use the lip colour, the rest the deep colour.
            for (float step = depth; step >= 1f; step--)
                MM2Menu37Art.Label(new UnityEngine.Rect(layout.Headline.x, layout.Headline.y + step, layout.Headline.width, layout.Headline.height),
                    layout.HeadlineText, headline, step > depth * 0.55f ? lip : deep);
            MM2Menu37Art.Label(layout.Headline, layout.HeadlineText, headline, MM2Menu37Art.Cream);
            UnityEngine.GUI.matrix = previousMatrix;
            UnityEngine.GUIStyle detail = MM2Menu37Art.Text(layout.DetailSize, UnityEngine.TextAnchor.MiddleCenter, false);
            if (layout.ShowDetail)
            {
                MM2Menu37Art.Label(new UnityEngine.Rect(layout.Detail.x, layout.Detail.y + 2f, layout.Detail.width, layout.Detail.height),
                    this.result.Detail, detail, new Color(0f, 0.03f, 0.05f, 0.4f));
                MM2Menu37Art.Label(layout.Detail, this.result.Detail, detail,
                    new Color(MM2Menu37Art.Cream.r, MM2Menu37Art.Cream.g, MM2Menu37Art.Cream.b, 0.92f));
            }
            bool previousEnabled = UnityEngine.GUI.enabled;
            // Buttons stay disabled until the gate arms and while the automation lock is set. The
            // else-if lets one event trigger at most one action.
            UnityEngine.GUI.enabled = previousEnabled && this.resultGate.Armed(UnityEngine.Time.unscaledTime) && !MM2Spacing.AutomationLock;
            if (MM2Menu56Art.Button(layout.Rematch, "Rematch", layout.ButtonSize, MM2Menu56Art.Tone.Orange, false, true, false))
            {
                this.ResultButtonRematchClicks++;
                this.ResultRematch();
            }
            else if (MM2Menu56Art.Button(layout.Menu, "Main Menu", layout.ButtonSize, MM2Menu56Art.Tone.Cream, false, true, false))
            {
                this.ResultButtonMenuClicks++;
                this.ResultMainMenu();
            }
            UnityEngine.GUI.enabled = previousEnabled;
            UnityEngine.GUI.color = previousColor;
        }

        public bool SpacingSheetOpen => this.spacingSheet;

        /// <summary>
        /// Only offline. The sheet's choice starts at the spacing already active.
        /// </summary>
        public void OpenSpacingSheet()
        {
            if (this.duel != null && !this.duel.IsNetworkMatch)
            {
                this.spacingSheet = true;
                this.sheetChoice = MM2Spacing.Active;
            }
        }

        public void CloseSpacingSheet() { this.spacingSheet = false; }

        public MM2SpacingOption SpacingSheetChoice => this.sheetChoice;

        /// <summary>
        /// Width is at most 600 and height fixed at 300. It sits 20 units above centre but at least
        /// 70 below the world top.
        /// </summary>
        public static UnityEngine.Rect SpacingSheetRect(UnityEngine.Rect world)
        {
            float width = UnityEngine.Mathf.Min(600f, world.width - 40f);
            float height = 300f;
            return new UnityEngine.Rect(world.center.x - width * 0.5f, UnityEngine.Mathf.Max(world.yMin + 70f, world.center.y - height * 0.5f - 20f), width, height);
        }

        /// <summary>
        /// Derives from text and button, so it must run after BuildStyles; every caller is reached
        /// from DrawHud after that call.
        /// </summary>
        private void EnsureSheetStyles()
        {
            if (this.sheetTitle != null) return;
            this.sheetTitle = new UnityEngine.GUIStyle(this.text) { fontSize = 20, alignment = UnityEngine.TextAnchor.MiddleLeft, clipping = UnityEngine.TextClipping.Clip };
            this.sheetBody = new UnityEngine.GUIStyle(this.text) { fontSize = 15, alignment = UnityEngine.TextAnchor.UpperLeft, wordWrap = true };
            this.sheetPill = new UnityEngine.GUIStyle(this.button) { fontSize = WindTitleFont, wordWrap = true };
        }

        /// <summary>
        /// Closes itself if the match is networked. enabled captures the caller's GUI.enabled and
        /// the automation lock once. Pills divide the width evenly, and clicking one only changes
        /// sheetChoice. The text explains what Replay will do. Replay needs a layout for the
        /// current cell or a substitute arena, and its label switches when a substitute is used.
        /// </summary>
        private void SpacingSheet(in MM2CarrierOverlay.Layout l, bool pointerHeld)
        {
            if (this.duel.IsNetworkMatch) { this.spacingSheet = false; return; }
            this.EnsureSheetStyles();
            bool enabled = UnityEngine.GUI.enabled && !MM2Spacing.AutomationLock;
            UnityEngine.Rect sheet = SpacingSheetRect(l.World);
            Panel(sheet, 10f, 0.96f, 0.35f);
            string cell = MM2Spacing.AppliedCell;
            // The arena label is empty when the applied cell cannot be split.
            string arena = MM2ArenaSuiteProof.TrySplit(cell, out string arenaId, out _, out MM2TerrainKind terrain)
                ? MM2ArenaCatalog.Label(arenaId) + " · " + MM2TerrainSelection.Label(terrain) : "";
            UnityEngine.GUI.Label(new UnityEngine.Rect(sheet.x + 18f, sheet.y + 10f, sheet.width * 0.45f, 30f), "Spacing comparison", this.sheetTitle);
            UnityEngine.GUI.Label(new UnityEngine.Rect(sheet.x + sheet.width * 0.45f, sheet.y + 12f, sheet.width * 0.55f - 18f, 26f), arena,
                new UnityEngine.GUIStyle(this.sheetBody) { alignment = UnityEngine.TextAnchor.MiddleRight, wordWrap = false });
            int count = MM2Spacing.Options.Length;
            float gap = 8f;
            // A 600-wide sheet with 4 options gives (600-36-24)/4 = 135 units per pill.
            float pill = (sheet.width - 36f - gap * (count - 1)) / count;
            float top = sheet.y + 50f;
            float pillHeight = 62f;
            for (int index = 0; index < count; index++)
            {
                MM2SpacingOption option = MM2Spacing.Options[index];
                bool fits = MM2Spacing.Fits(cell, option);
                UnityEngine.Rect rect = new UnityEngine.Rect(sheet.x + 18f + index * (pill + gap), top, pill, pillHeight);
                UnityEngine.GUI.enabled = enabled && !pointerHeld;
                // The second line reads "playing" for the active fitting option, "other arena"
                // when it does not fit, and "default" for Uniform30.
                string label = MM2Spacing.Short(option) + (option == MM2Spacing.Active && fits ? "\nplaying"
                    : !fits ? "\nother arena" : option == MM2SpacingOption.Uniform30 ? "\ndefault" : "");
                if (this.Control(rect, "hud-spacing-" + index, label, false, option == this.sheetChoice)) this.sheetChoice = option;
            }
            UnityEngine.GUI.enabled = enabled;
            string playing = "Playing: " + MM2Spacing.Label(MM2Spacing.Active) + ". " + MM2Spacing.Meaning(this.sheetChoice);
            string substitute = MM2Spacing.Fits(cell, this.sheetChoice) ? null : MM2Spacing.FindSubstitute(cell, this.sheetChoice);
            string replay = this.sheetChoice == MM2Spacing.Active
                ? "Replay restarts this arena: same crews, wind and rules."
                : substitute == null
                    ? "Replay applies " + MM2Spacing.Label(this.sheetChoice) + " to this arena from turn 1: same crews, wind and rules."
                    : MM2Spacing.Label(this.sheetChoice) + " has no layout in " + arena + ". Replay starts " + MM2Spacing.CellLabel(substitute) + " with the same crews and wind.";
            UnityEngine.GUI.Label(new UnityEngine.Rect(sheet.x + 18f, top + pillHeight + 10f, sheet.width - 36f, 92f), playing + "\n" + replay, this.sheetBody);
            float rowY = sheet.yMax - 66f;
            float rowHeight = 54f;
            UnityEngine.GUI.enabled = enabled && !pointerHeld;
            if (this.Control(new UnityEngine.Rect(sheet.x + 18f, rowY, sheet.width * 0.3f, rowHeight), IdSpacingClose, "Close", false, false))
            {
                this.spacingSheet = false;
                UnityEngine.GUI.FocusControl(null);
            }
            UnityEngine.GUI.enabled = enabled && !pointerHeld && !this.duel.InputBlocked && !this.duel.IsFlying
                                      && (!this.duel.IsComputerTurn || this.duel.IsFinished)
                                      && (MM2Spacing.Fits(cell, this.sheetChoice) || substitute != null);
            if (this.Control(new UnityEngine.Rect(sheet.x + 18f + sheet.width * 0.3f + 10f, rowY, sheet.width - 36f - sheet.width * 0.3f - 10f, rowHeight),
                IdSpacingReplay, (substitute == null ? "Replay · " : "Play other arena · ") + MM2Spacing.Short(this.sheetChoice), false, true))
                this.ReplaySpacing(this.sheetChoice);
            UnityEngine.GUI.enabled = enabled;
        }

        public bool ReplaySpacing(MM2SpacingOption choice) { return this.ReplaySpacingCore(choice, false); }

        public bool ReplaySpacingForProof(MM2SpacingOption choice) { return this.ReplaySpacingCore(choice, true); }

        /// <summary>
        /// Refuses online matches and shots in flight. The proof path sets the selection directly,
        /// while the UI path goes through TrySelectFromUi, which may refuse. The restart reuses
        /// both carrier kinds. Returns whether the restarted duel reports the requested option
        /// active.
        /// </summary>
        private bool ReplaySpacingCore(MM2SpacingOption choice, bool proof)
        {
            if (this.duel == null || this.duel.IsNetworkMatch || this.duel.IsFlying) return false;
            if (proof) MM2Spacing.Selected = choice;
            else if (!MM2Spacing.TrySelectFromUi(choice)) return false;
            this.spacingSheet = false;
            UnityEngine.GUI.FocusControl(null);
            this.duel.StartDuel(this.duel.LeftKind, this.duel.RightKind);
            return MM2Spacing.Active == choice;
        }

        public bool LabSheetOpen => this.labSheet;

        /// <summary>
        /// Opens only offline and only while a layout test is active for this match.
        /// </summary>
        public void OpenLabSheet()
        {
            if (this.duel != null && !this.duel.IsNetworkMatch && MM2LayoutLab.ActiveForMatch) this.labSheet = true;
        }

        public void CloseLabSheet() { this.labSheet = false; }

        public UnityEngine.Rect LabChipRect { get; private set; }

        /// <summary>
        /// Width is at most 760 with 16 units of margin per side. Height is at most 370 and at
        /// least 24 below the world height.
        /// </summary>
        public static UnityEngine.Rect LabSheetRect(UnityEngine.Rect world)
        {
            float width = UnityEngine.Mathf.Min(760f, world.width - 32f);
            float height = UnityEngine.Mathf.Min(world.height - 24f, 370f);
            return new UnityEngine.Rect(world.center.x - width * 0.5f, UnityEngine.Mathf.Max(world.yMin + 12f, world.center.y - height * 0.5f), width, height);
        }

        /// <summary>
        /// Centred under the wind pill and moved below the gear when the two overlap. LabChipRect
        /// is cleared whenever the chip is not drawn.
        /// </summary>
        private void LabChip(in MM2CarrierOverlay.Layout l)
        {
            if (!MM2LayoutLab.ActiveForMatch || this.duel.IsNetworkMatch) { this.LabChipRect = default; return; }
            this.EnsureSheetStyles();
            string chip = MM2LayoutLab.Chip;
            var style = new UnityEngine.GUIStyle(this.sheetBody) { alignment = UnityEngine.TextAnchor.MiddleCenter, wordWrap = false, fontSize = 14, fontStyle = UnityEngine.FontStyle.Bold };
            float width = UnityEngine.Mathf.Min(l.World.width - 40f, style.CalcSize(new UnityEngine.GUIContent(chip)).x + 28f);
            UnityEngine.Rect rect = new UnityEngine.Rect(l.World.center.x - width * 0.5f, l.Wind.yMax + 6f, width, 26f);
            if (rect.Overlaps(l.Gear)) rect.y = l.Gear.yMax + 6f;
            this.LabChipRect = rect;
            Panel(rect, 13f, 0.82f, 0f);
            UnityEngine.GUI.Label(rect, chip, style);
        }

        /// <summary>
        /// Closes itself when the match is networked or the test is no longer active. "Original"
        /// spans both grid rows. The grid maps row and column to option index 1 + row*3 + column,
        /// so row 1, column 2 is option 6. Tapping the already applied option or cell does nothing.
        /// Switching keeps whichever of option or cell was not tapped.
        /// </summary>
        private void LabSheet(in MM2CarrierOverlay.Layout l, bool pointerHeld)
        {
            if (this.duel.IsNetworkMatch || !MM2LayoutLab.ActiveForMatch) { this.labSheet = false; return; }
            this.EnsureSheetStyles();
            bool enabled = UnityEngine.GUI.enabled && !MM2Spacing.AutomationLock;
            UnityEngine.Rect sheet = LabSheetRect(l.World);
            Panel(sheet, 12f, 0.97f, 0.35f);
            UnityEngine.GUI.Label(new UnityEngine.Rect(sheet.x + 18f, sheet.y + 10f, sheet.width - 36f, 28f),
                "Layout Test · playing " + MM2LayoutLab.Label(MM2LayoutLab.AppliedOption), this.sheetTitle);
            float gap = 8f;
            float top = sheet.y + 46f;
            // Row height is half the space left after fixed content, clamped to 54..58.
            float rowHeight = UnityEngine.Mathf.Max(54f, UnityEngine.Mathf.Min(58f, (sheet.height - 204f) * 0.5f));
            float originalWidth = 110f;
            float labelWidth = 100f;
            float gridX = sheet.x + 18f + originalWidth + gap;
            // Three cells share what remains after the Original column, label column and gaps. A
            // 760-wide sheet gives (760-36-110-8-100-16)/3 ≈ 163.3 units.
            float cellWidth = (sheet.width - 36f - originalWidth - gap - labelWidth - 2f * gap) / 3f;
            UnityEngine.GUI.enabled = enabled && !pointerHeld;
            if (this.Control(new UnityEngine.Rect(sheet.x + 18f, top, originalWidth, rowHeight * 2f + gap), "hud-lab-0", "Original", false,
                    MM2LayoutLab.AppliedOption == MM2LabOption.Baseline61)
                && MM2LayoutLab.AppliedOption != MM2LabOption.Baseline61)
                this.SwitchLayoutTest(MM2LabOption.Baseline61, MM2LayoutLab.AppliedCell);
            for (int row = 0; row < 2; row++)
            {
                float y = top + row * (rowHeight + gap);
                UnityEngine.GUI.Label(new UnityEngine.Rect(gridX, y, labelWidth, rowHeight), row == 0 ? "10% closer" : "20% closer",
                    new UnityEngine.GUIStyle(this.sheetBody) { alignment = UnityEngine.TextAnchor.MiddleLeft, fontSize = 15 });
                for (int column = 0; column < 3; column++)
                {
                    int index = 1 + row * 3 + column;
                    MM2LabOption option = MM2LayoutLab.Options[index];
                    bool applied = option == MM2LayoutLab.AppliedOption;
                    UnityEngine.GUI.enabled = enabled && !pointerHeld;
                    if (this.Control(new UnityEngine.Rect(gridX + labelWidth + column * (cellWidth + gap), y, cellWidth, rowHeight),
                            "hud-lab-" + index, "+" + (10 + column * 10) + "%", false, applied) && !applied)
                        this.SwitchLayoutTest(option, MM2LayoutLab.AppliedCell);
                }
            }
            float cellsY = top + 2f * rowHeight + gap + 10f;
            float cellsHeight = 54f;
            int cells = MM2LayoutLab.Cells.Length;
            float cellPill = (sheet.width - 36f - gap * (cells - 1)) / cells;
            for (int index = 0; index < cells; index++)
            {
                string cell = MM2LayoutLab.Cells[index];
                bool applied = cell == MM2LayoutLab.AppliedCell;
                UnityEngine.GUI.enabled = enabled && !pointerHeld;
                if (this.Control(new UnityEngine.Rect(sheet.x + 18f + index * (cellPill + gap), cellsY, cellPill, cellsHeight),
                        "hud-lab-cell-" + index, MM2LayoutLab.CellShort(cell), false, applied) && !applied)
                    this.SwitchLayoutTest(MM2LayoutLab.AppliedOption, cell);
            }
            UnityEngine.GUI.enabled = enabled;
            UnityEngine.GUI.Label(new UnityEngine.Rect(sheet.x + 18f, cellsY + cellsHeight + 6f, sheet.width - 36f, 22f),
                "A tap restarts from turn 1: same crews, wind and terrain.",
                new UnityEngine.GUIStyle(this.sheetBody) { wordWrap = false, fontSize = 13 });
            UnityEngine.GUI.enabled = enabled && !pointerHeld;
            if (this.Control(new UnityEngine.Rect(sheet.x + 18f, sheet.yMax - 60f, sheet.width - 36f, 54f), IdLabClose, "Close", false, false))
            {
                this.labSheet = false;
                UnityEngine.GUI.FocusControl(null);
            }
            UnityEngine.GUI.enabled = enabled;
        }

        /// <summary>
        /// Closes every sheet, stops any hold, clears focus and counts the switch before the
        /// restart. Refuses networked matches or a missing duel, and otherwise returns the duel's
        /// restart result.
        /// </summary>
        public bool SwitchLayoutTest(MM2LabOption option, string cell)
        {
            if (this.duel == null || this.duel.IsNetworkMatch) return false;
            this.labSheet = false;
            this.matchSheet = false;
            this.spacingSheet = false;
            this.StopArrows(BlockMenu);
            UnityEngine.GUI.FocusControl(null);
            this.LabSwitches++;
            return this.duel.RestartLayoutTest(option, cell);
        }

        public int LabSwitches { get; private set; }

        /// <summary>
        /// Shown offline before the first shot, with no spacing or match sheet open and a non-empty
        /// applied reason.
        /// </summary>
        private void SpacingNotice(in MM2CarrierOverlay.Layout l)
        {
            if (this.duel.IsNetworkMatch || this.spacingSheet || this.matchSheet || MM2Spacing.AppliedReason.Length == 0 || this.duel.ShotsFired > 0) return;
            this.EnsureSheetStyles();
            float width = UnityEngine.Mathf.Min(l.World.width - 40f, 640f);
            UnityEngine.Rect rect = new UnityEngine.Rect(l.World.center.x - width * 0.5f, l.Wind.yMax + 8f, width, 48f);
            Panel(rect, 8f, 0.9f, 0f);
            UnityEngine.GUI.Label(new UnityEngine.Rect(rect.x + 10f, rect.y + 3f, rect.width - 20f, rect.height - 6f), MM2Spacing.AppliedReason,
                new UnityEngine.GUIStyle(this.sheetBody) { alignment = UnityEngine.TextAnchor.MiddleCenter, wordWrap = true, fontSize = 14 });
        }

        /// <summary>
        /// Names the control for focus tracking and draws an aqua ring 2 units out while it has
        /// focus. The face is orange for primary and ivory otherwise, grey when disabled, and
        /// lightened 18% on hover, or 5% while some control is hot. The label is drawn by the real
        /// button. repeat switches to RepeatButton, which reports true while held.
        /// </summary>
        private bool Control(UnityEngine.Rect rect, string id, string label, bool repeat = false, bool primary = false)
        {
            UnityEngine.GUI.SetNextControlName(id);
            if (UnityEngine.GUI.GetNameOfFocusedControl() == id)
                RoundFill(new UnityEngine.Rect(rect.x - 2f, rect.y - 2f, rect.width + 4f, rect.height + 4f), Aqua, 12f);
            UnityEngine.Color face = primary ? Orange : Ivory;
            if (!UnityEngine.GUI.enabled) face = new Color(0.5f, 0.62f, 0.59f, 0.5f);
            else if (rect.Contains(UnityEngine.Event.current.mousePosition))
                face = UnityEngine.Color.Lerp(face, UnityEngine.Color.white, UnityEngine.GUIUtility.hotControl != 0 ? 0.05f : 0.18f);
            RoundFill(rect, face, 11f);
            if (!repeat) return UnityEngine.GUI.Button(rect, label, primary ? this.fire : this.button);
            return UnityEngine.GUI.RepeatButton(rect, label, this.button);
        }

        /// <summary>
        /// Optional shadow offset 1 right and 4 down with a slightly larger radius, under a teal
        /// panel at the given alpha.
        /// </summary>
        private static void Panel(UnityEngine.Rect r, float radius, float alpha = 0.38f, float shadowAlpha = 0f)
        {
            if (shadowAlpha > 0f)
                RoundFill(new UnityEngine.Rect(r.x + 1f, r.y + 4f, r.width, r.height), new Color(0f, 0f, 0f, shadowAlpha), radius + 2f);
            RoundFill(r, new Color(Teal.r, Teal.g, Teal.b, alpha), radius);
        }

        /// <summary>
        /// Draws on Repaint only. The corner radius is capped at half the shorter side, so passing
        /// half the height yields a capsule.
        /// </summary>
        private static void RoundFill(UnityEngine.Rect rect, UnityEngine.Color color, float radius)
        {
            if (UnityEngine.Event.current.type != UnityEngine.EventType.Repaint) return;
            UnityEngine.GUI.DrawTexture(rect, UnityEngine.Texture2D.whiteTexture, UnityEngine.ScaleMode.StretchToFill, true, 0f, color, 0f,
                UnityEngine.Mathf.Min(radius, UnityEngine.Mathf.Min(rect.width, rect.height) * 0.5f));
        }

        /// <summary>
        /// Square fill on Repaint only. It tints through GUI.color and puts the previous colour
        /// back.
        /// </summary>
        private static void Fill(UnityEngine.Rect rect, UnityEngine.Color color)
        {
            if (UnityEngine.Event.current.type != UnityEngine.EventType.Repaint) return;
            UnityEngine.Color previous = UnityEngine.GUI.color;
            UnityEngine.GUI.color = color;
            UnityEngine.GUI.DrawTexture(rect, UnityEngine.Texture2D.whiteTexture);
            UnityEngine.GUI.color = previous;
        }
    }
}
