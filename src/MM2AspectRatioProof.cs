/*
 * Renders and logs, for each requested arena cell, how one orthographic arena camera frames the
 * fixed arena art at six pixel shapes, setting the shipped cover-fit overview beside a proposed
 * carrier-following closer camera. Once the menu reaches its main page with a live turn, Update
 * saves the selection and preferences, parses the launch arguments, runs pure camera checks and
 * starts Drive. Drive steps nested coroutines by hand, so a failed Require anywhere ends the run
 * through Finish. Each cell starts a 2x2 match, picks a wind-free aim from read-only traces and
 * fires. Every simulated frame it advances each ratio's closer camera, and RenderView briefly
 * re-poses the production camera to write PNGs at each stage and on even frames. Finish restores
 * the menu, preferences and capture frame rate, then writes manifest.json.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace Moonmail2
{
    /// <summary>
    /// Native descriptive comparison of what the 6336x2688 arena art shows at the
    /// phone/TV/laptop/tablet/ultrawide pixel ratios (16:10, 4:3, 16:9, 21:9,
    /// 19.5:9 landscape, 9:19.5 portrait).
    ///
    /// The arena stage is ONE orthographic camera between the world and the screen,
    /// and the production framing is deliberately isotropic: one world unit spans
    /// the same number of physical pixels across and up. A frame taken at one pixel
    /// shape therefore never contains a stretched frame of another shape - each
    /// ratio is re-posed and re-rendered from the SAME production pose (URP
    /// <see cref="UniversalRenderPipeline.SingleCameraRequest"/>, destination =
    /// PNG-sized RenderTexture, <c>targetTexture</c> restored in the same frame).
    /// Camera-contained content never enters a stretched frame; IMGUI/HUD layout
    /// does and is only estimated per native size through
    /// <see cref="MM2CarrierOverlay"/>.
    ///
    /// The policy is a PROPOSAL, reported not applied: the registered art is finite
    /// (48 arena units x 20.36 units at 6336x2688; nothing exists beyond its edges),
    /// so the centred whole-arena overview covers 99% of the frame width at 21:9 but
    /// only 68%/57%/75% at 16:10/4:3/16:9 — those shapes need either an
    /// active-carrier (turn) camera or extra art. Every rendered frame is inside the
    /// registered art (<c>insideArt</c>); visibility (whole arena vs partial vs
    /// cover-crop) is logged per ratio and per stage.
    ///
    /// Fixture only: no promotion setter is called and the production framing is
    /// left untouched. It reuses the <see cref="MM2ArenaSuiteProof"/> cell idiom:
    /// menu arena, 2x2 match, real <see cref="MM2Duel.Fire"/>,
    /// <see cref="MM2ShotVisual"/> for the live ball, read-only
    /// <see cref="MM2LayeredFlight.Trace"/> prediction, PlayerPrefs restore on finish.
    ///
    /// PNGs are camera-only RenderTexture reads (they cannot include the IMGUI HUD);
    /// the native window itself is captured once per cell with the ACTUAL HUD
    /// (downscaled to 2560 wide when larger).
    ///
    /// Launch (required):
    /// <code>--mm2-aspect-proof</code>  (flag, no value)
    /// <code>--mm2-aspect-out=/abs/fresh/dir</code>  (exactly one)
    /// optional:
    /// <code>--mm2-aspect-cells=lunar-turquoise--standard,lunar-turquoise--matched-two-levels</code>
    /// <code>--mm2-aspect-seq=16x10,4x3,16x9</code>   (stride-2 tile strips + ffconcat for ffmpeg)
    /// <code>--mm2-aspect-seq-width=1280</code>
    /// <code>--mm2-aspect-exit</code>
    /// </summary>
    [DefaultExecutionOrder(1103)]
    public sealed class MM2AspectRatioProof : MonoBehaviour
    {
        /// <summary>
        /// The four value flags must be written as flag=value and are matched by prefix. The bare
        /// forms of OutFlag, CellsFlag and SeqFlag are rejected by TryParse. Flag and ExitFlag are
        /// plain switches matched exactly.
        /// </summary>
        public const string Flag = "--mm2-aspect-proof";
        public const string OutFlag = "--mm2-aspect-out";
        public const string CellsFlag = "--mm2-aspect-cells";
        public const string SeqFlag = "--mm2-aspect-seq";
        public const string SeqWidthFlag = "--mm2-aspect-seq-width";
        public const string ExitFlag = "--mm2-aspect-exit";
        public const string Log = "MM2_ASPECT_PROOF";
        /// <summary>
        /// SimFps is both the Time.captureFramerate used while running and the divisor that turns
        /// frame counts since Fire into seconds, so 120 frames is 2 simulated seconds. With
        /// SeqStride 2 a sequence frame is rendered on every even frame count, giving 30 frames per
        /// simulated second, which matches the 30 fps durations written to the ffconcat.
        /// </summary>
        public const int SimFps = 60;
        public const int SeqStride = 2;
        /// <summary>
        /// NextTurnFrames is one simulated second after the turn passes. MinAftermathFrames, 75
        /// frames, holds the aftermath stage back for 1.25 simulated seconds after impact.
        /// </summary>
        public const int NextTurnFrames = 60;
        public const int MinAftermathFrames = 75;
        /// <summary>
        /// StripTileHeight fixes each strip tile's pixel height, and its width follows the ratio:
        /// 180 high at 16:9 gives round(320.0) = 320 wide. MaxStripWidth caps the sample frame
        /// widths in RunChecks, and the native window capture is downscaled to it when wider.
        /// </summary>
        public const int StripTileHeight = 180;
        public const int MaxStripWidth = 2560;
        /// <summary>
        /// Measured in real time from the moment Update starts the run, and checked on every frame
        /// of the shot loop; 900 seconds is fifteen minutes.
        /// </summary>
        public const float WatchdogSeconds = 900f;

        /// <summary>
        /// Used only when no CellsFlag is given; any CellsFlag clears this list and replaces it.
        /// </summary>
        public static readonly string[] DefaultCells =
        {
            "lunar-turquoise--standard",
            "lunar-turquoise--matched-two-levels"
        };

        // 16:10 and 4:3 stress the left/right cover crop of the finite art; 16:9
        // matches the flagship; 19.5:9 is the inclusive landscape phone;
        // 9:19.5 portrait is diagnostic only (not a supported play shape).
        public static readonly Ratio[] Ratios =
        {
            new Ratio { id = "16x10", label = "16:10", device = "Mac laptop (16:10 family)", priority = "primary", width = 2560, height = 1600, zoom = 1.25f },
            new Ratio { id = "4x3", label = "4:3", device = "iPad (4:3 family)", priority = "primary", width = 2048, height = 1536, zoom = 1.20f },
            new Ratio { id = "16x9", label = "16:9", device = "Apple TV / TV / 16:9 laptop", priority = "primary", width = 2560, height = 1440, zoom = 1.25f },
            new Ratio { id = "21x9", label = "21:9", device = "Ultrawide display", priority = "secondary", width = 2560, height = 1097, zoom = 1.25f },
            new Ratio { id = "19.5x9", label = "19.5:9", device = "Landscape phone representative (iPhone/Android family; no model promised)", priority = "secondary", width = 2560, height = 1182, zoom = 1.30f },
            new Ratio { id = "9x19.5", label = "9:19.5", device = "Portrait phone (DIAGNOSTIC ONLY; not a supported play shape)", priority = "diagnostic", width = 1182, height = 2560, zoom = 1f }
        };

        /// <summary>
        /// Stage names in capture order. Rest is taken before Fire. Flight, impact and aftermath
        /// come from events in the shot loop, and next-turn is taken on the last of the
        /// NextTurnFrames after the turn passes.
        /// </summary>
        public static readonly string[] Stages = { "rest", "flight", "impact", "aftermath", "next-turn" };

        /// <summary>
        /// One sample pixel shape. Aspect is width over height: 2560x1600 gives 1.6, 2048x1536
        /// gives 1.3333 and 1182x2560 about 0.4617. The priority string is copied into captures and
        /// policy rows, and the value "diagnostic" switches the note and policy wording.
        /// </summary>
        public sealed class Ratio
        {
            public string id;
            public string label;
            public string device;
            public string priority;
            public int width;
            public int height;
            /// <summary>
            /// CloserSize divides the isotropic fit's orthographic size by zoom, so 1.25 shows
            /// 1/1.25 = 80% of the fitted height and width. Values below 1 act as 1.
            /// </summary>
            public float zoom;
            public float Aspect { get { return (float)width / height; } }
        }

        /// <summary>
        /// JsonUtility serialises this in Finish as manifest.json. completed is true only when
        /// there is no error string, no Check failed, preferences were restored and at least one
        /// shot was recorded.
        /// </summary>
        [Serializable]
        public sealed class Manifest
        {
            public string schema = "mm2-aspect-proof/v1";
            public string title = "Moonmail 2 aspect-ratio camera comparison (native)";
            public string proposedCameraPolicy;
            public string renderMethod;
            public string hudTruth;
            public string artBoundary;
            public string unityVersion;
            public string gpu;
            public string commandLine;
            public bool completed;
            public bool nativeVisualAccepted;
            public bool physicalDeviceTested;
            public bool productionFramingChanged; // must stay false
            public bool preferencesRestored;
            public int windowWidth;
            public int windowHeight;
            public int captureCount;
            /// <summary>
            /// checks and failures count every Check call, including failures past the first 64,
            /// whose messages are no longer kept in checkFailures.
            /// </summary>
            public int checks;
            public int failures;
            /// <summary>
            /// Real seconds from setup in Update to Finish.
            /// </summary>
            public float seconds;
            public List<Capture> captures = new List<Capture>();
            public List<Clip> clips = new List<Clip>();
            public List<PendingClip> pendingClips = new List<PendingClip>();
            public List<ShotEvidence> shots = new List<ShotEvidence>();
            public List<RatioPolicy> policy = new List<RatioPolicy>();
            public Policy closerPolicy = new Policy();
            public string failure = "";
            public List<string> skippedCells = new List<string>();
            public List<string> checkFailures = new List<string>();
        }

        /// <summary>
        /// One row per written PNG. The evidence fields below are filled only by Emit for overview
        /// and closer renders; strip and window rows keep their default values.
        /// </summary>
        [Serializable]
        public sealed class Capture
        {
            public string id;
            public string ratio;        // human ratio label
            public string ratioId;
            public string device;
            public string priority;     // primary | secondary | diagnostic | reference
            public string mode;         // overview | closer | closer-pan-strip | window-actual-ui
            public string stage;
            public string src;
            public string note;
            public int width;
            public int height;
            public string cell;
            public bool cameraOnly;     // PNG lacks the IMGUI HUD
            public bool hudIncluded;
            public string render;       // method description
            // exhaustive evidence (what the policy must justify)
            public bool postProcessing;
            public bool insideArt;
            public bool allActorsVisible;
            public bool wholeArenaVisible;
            public bool ballVisible;
            public bool impactVisible;
            /// <summary>
            /// Each fraction divides the view's extent by the art's fitted extent, 2*halfW across
            /// or 2*halfH up, so 1 means the whole span on that axis. wholeArenaVisible needs both
            /// at 0.999 or more.
            /// </summary>
            public float visibleWidthFraction;
            public float visibleHeightFraction;
            public float orthoSize;
            /// <summary>
            /// viewCentreX adds 24, the registration centre x that Cell checks the base pose looks
            /// at, to the view-plane offset. viewCentreY stays a plain view-plane offset.
            /// </summary>
            public float viewCentreX;
            public float viewCentreY;
            public float shotLift;      // proposal vs the frame's rest lift
            public float panFromRest;   // proposal lateral pan vs the shooter
            /// <summary>
            /// Visibility fills these counters and unitVisibility. Knocked-out carriers are listed
            /// as "i:KO" and left out of every count.
            /// </summary>
            public int unitsFull;
            public int unitsPartial;
            public int unitsOff;
            public int livingUnits;
            public int hudOverlapUnitsEstimate;
            public int simFrame;
            public int framesSinceFire;
            public Vector3 cameraPosition;
            public Quaternion cameraRotation;
            public List<string> unitVisibility = new List<string>();
        }

        [Serializable]
        public sealed class Clip
        {
            public string src;
            public string label;
        }

        // Stride-2 PNG sequence written for ffmpeg; the manifest records the
        // ffconcat, the encode command and the first frame. The MP4 encode itself
        // still has to run on a host that has an encoder.
        [Serializable]
        public sealed class PendingClip
        {
            public string src;
            public string label;
            public string cell;
            public string ratio;
            public string concat;
            public string encodeCommand;
            public string firstFrame;
            public int frames;
            public int width;
            public int height;
            public int fps = 30;
        }

        /// <summary>
        /// One record per exercised cell. The impact and aftermath frame counts keep -1 until the
        /// shot loop has stored the frames it saw.
        /// </summary>
        [Serializable]
        public sealed class ShotEvidence
        {
            public string cell;
            public int shooter;
            public int shooterSide;
            public int windLevelBefore;
            public int windLevel;
            public int fireFrame;
            /// <summary>
            /// Frames from Fire to the highest sampled arc point. Cell clamps it to at least 1 and
            /// to no later than six frames before the predicted impact frame.
            /// </summary>
            public int apexFrameSinceFire;
            public float angle;
            public float power;
            public Vector2 muzzle;
            public Vector2 velocity;
            public float predictedTime;
            public Vector2 predictedImpact;
            public float apexY;
            public bool realContact;
            public int impactFramesSinceFire = -1;
            public int aftermathFramesSinceFire = -1;
            public Vector2 actualImpact;
            public List<float> healthBefore = new List<float>();
            public List<float> healthAfter = new List<float>();
            public bool turnAdvanced;
            /// <summary>
            /// Set once any flight frame finds a live shot visual within 3 units of the predicted
            /// arc point.
            /// </summary>
            public bool ballFromVisual;
            /// <summary>
            /// Distance between the live LastImpact and the read-only prediction; the cell check
            /// requires less than 0.05 units.
            /// </summary>
            public float impactError;
        }

        /// <summary>
        /// One row per ratio. BuildPolicy builds the rows from the first exercised cell's frame
        /// only, because later cells find the list already filled.
        /// </summary>
        [Serializable]
        public sealed class RatioPolicy
        {
            public string ratio;
            public string device;
            public string priority;
            public string overview;
            public string closer;
            public float overviewVisibleWidth;
            public float overviewVisibleFraction;
            public float productionLiftUp;
            public float productionLiftDown;
            public float closerZoom;
            public float closerSize;
            public float closerLiftRoom;
            public string limitation;
        }

        // --------------------------------------------------------------- parsing

        public struct Options
        {
            /// <summary>
            /// After a successful TryParse, output is the canonical absolute path. cells and seq
            /// keep their given order, seqWidth lies in 320..1920, and exit is true whenever
            /// ExitFlag appeared.
            /// </summary>
            public string output;
            public List<string> cells;
            public List<string> seq;
            public int seqWidth;
            public bool exit;
        }

        /// <summary>
        /// Matches the exact, case-sensitive id against Ratios and returns null when none matches.
        /// TryParse turns a null into an error, so parsed sequence ids always resolve.
        /// </summary>
        public static Ratio FindRatio(string id)
        {
            foreach (Ratio r in Ratios)
            {
                if (r.id == id)
                {
                    return r;
                }
            }
            return null;
        }

        /// <summary>
        /// Defaults are filled before anything else, so a run with only the required flags uses
        /// both default cells and 16x10/4x3/16x9 sequences at width 1280. The parse fails with an
        /// error when the proof flag is absent, another proof flag is present, any value is bad, or
        /// the output is not exactly one absolute path naming a missing or empty directory outside
        /// the assets folder.
        /// </summary>
        public static bool TryParse(string[] args, string assetsPath, out Options o, out string error)
        {
            o = default(Options);
            o.cells = new List<string>(DefaultCells);
            o.seq = new List<string> { "16x10", "4x3", "16x9" };
            o.seqWidth = 1280;
            error = null;
            if (args == null || Array.IndexOf(args, Flag) < 0)
            {
                error = "--mm2-aspect-proof not requested";
                return false;
            }
            // Any of these other proof flags anywhere in the arguments fails the parse, so only
            // one native proof runs in a process.
            string[] conflictingProofs = { "--mm2-suite-proof", "--mm2-hud-overlay-capture", "--mm2-framing-capture", "--mm2-layout-proof" };
            foreach (string n in conflictingProofs)
            {
                if (Array.IndexOf(args, n) >= 0)
                {
                    error = "choose one native proof per process (" + n + ")";
                    return false;
                }
            }
            int outCount = 0;
            // Arguments are scanned in order, and unrecognised ones are ignored. Prefix tests
            // ignore case, while ExitFlag and the bare-flag test compare exactly. SeqFlag's "="
            // prefix never matches "--mm2-aspect-seq-width=", because the character after "seq"
            // there is "-", so the two branches do not collide.
            foreach (string a in args)
            {
                if (a == ExitFlag) o.exit = true;
                else if (a.StartsWith(OutFlag + "=", StringComparison.OrdinalIgnoreCase))
                {
                    // Everything after "=" is taken as the path, with surrounding double quotes
                    // trimmed. Each occurrence is counted, so a repeated OutFlag fails the check
                    // below.
                    o.output = a.Substring(OutFlag.Length + 1).Trim('"');
                    outCount++;
                }
                else if (a.StartsWith(CellsFlag + "=", StringComparison.OrdinalIgnoreCase))
                {
                    // Each CellsFlag clears the list first, so the last one given wins. Every id
                    // must split into a known suite cell, and duplicates are dropped keeping first
                    // order: "a,b,a" gives a,b.
                    o.cells.Clear();
                    foreach (string c in a.Substring(CellsFlag.Length + 1).Split(','))
                    {
                        string id = c.Trim();
                        string arena;
                        string terrain;
                        MM2TerrainKind kind;
                        if (!MM2ArenaSuiteProof.TrySplit(id, out arena, out terrain, out kind))
                        {
                            error = "unknown suite cell " + id;
                            return false;
                        }
                        if (!o.cells.Contains(id))
                        {
                            o.cells.Add(id);
                        }
                    }
                }
                else if (a.StartsWith(SeqFlag + "=", StringComparison.OrdinalIgnoreCase))
                {
                    o.seq.Clear();
                    string v = a.Substring(SeqFlag.Length + 1).Trim();
                    // The value "none" leaves seq empty, which turns off sequence frames, tile
                    // strips and pending clips. Other ids must name a Ratio but are not
                    // de-duplicated.
                    if (v != "none")
                    {
                        foreach (string r in v.Split(','))
                        {
                            Ratio found = FindRatio(r.Trim());
                            if (found == null)
                            {
                                error = "unknown ratio " + r;
                                return false;
                            }
                            o.seq.Add(r.Trim());
                        }
                    }
                }
                else if (a.StartsWith(SeqWidthFlag + "=", StringComparison.OrdinalIgnoreCase))
                {
                    // Non-integers and values outside 320..1920 fail. Heights follow each ratio,
                    // so 1280 gives 720-high frames at 16:9 and 960-high frames at 4:3.
                    if (!int.TryParse(a.Substring(SeqWidthFlag.Length + 1), out o.seqWidth)
                        || o.seqWidth < 320 || o.seqWidth > 1920)
                    {
                        error = SeqWidthFlag + " must be 320..1920";
                        return false;
                    }
                }
                else if (a == OutFlag || a == CellsFlag || a == SeqFlag)
                {
                    error = a + " requires =value";
                    return false;
                }
            }
            // Zero or several OutFlags, an empty value, or a relative path all fail here.
            if (outCount != 1 || string.IsNullOrEmpty(o.output) || !Path.IsPathRooted(o.output))
            {
                error = "exactly one " + OutFlag + "=<fresh absolute dir> is required";
                return false;
            }
            string full = Path.GetFullPath(o.output);
            // A path naming a file, or a directory that already has entries, is refused, so PNGs
            // from an earlier run never mix with this run's output.
            if (File.Exists(full) || (Directory.Exists(full)
                && Directory.GetFileSystemEntries(full).Length != 0))
            {
                error = "output must be missing or empty: " + full;
                return false;
            }
            // The trailing separator is trimmed so both the assets path itself and anything below
            // it are caught, ignoring case. A sibling whose name only begins with the same text
            // does not match, because a separator must follow the prefix.
            string assets = Path.GetFullPath(assetsPath).TrimEnd(Path.DirectorySeparatorChar);
            if (full == assets
                || full.StartsWith(assets + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            {
                error = "output must not be inside project assets";
                return false;
            }
            // The canonical full path is stored, so every later Path.Combine yields an absolute
            // output path.
            o.output = full;
            return true;
        }

        // --------------------------------------------------------------- policy

        // ONE proposed camera policy, described and evidenced per ratio: keep the
        // production overview (whole cover-fit registration, rest lift) for menus,
        // turn start and 21:9, and use an active-carrier CLOSER camera for phone/
        // tablet (and TV/16:10 where the finite art crops the overview) so gameplay
        // stays readable without revealing anything outside the registered art.
        // Constraints the art imposes (reported per ratio/stage, nothing rewritten):
        //   * Registration fixes the art: 6336x2688, centred. Nothing exists beyond
        //     its edges, so the whole 48-unit arena cannot be contained at 16:10,
        //     4:3, 16:9 or 19.5:9 without inventing art. At those shapes the
        //     overview is a horizontal cover-CROP.
        // The proposal is therefore a ZOOM camera anchored to the acting carrier:
        //   * anchored about the ACTIVE carrier (shooter at rest and in flight,
        //     crater on aftermath, next carrier on the new turn), clamped into the
        //     registered art (at the arena ends the art edge wins);
        //   * lead toward the target keeps the arc/crater ahead of the player;
        //   * ball pan 35% of its offset, <= 0.40 half-width; lift <= +1.6 units
        //     (a high launch may legitimately leave the top of the frame);
        //   * eases back to the crater, then pans toward the next carrier.
        [Serializable]
        public sealed class Policy
        {
            public float lead = 0.18f;          // of half-width toward target
            public float flightPan = 0.35f;     // of (ball - anchor) lateral
            public float panLimit = 0.40f;      // clamp on camera move, half-widths
            public float aftermathPan = 0.75f;  // ease toward the crater
            public float maxLift = 1.6f;        // closer lift above the rest target
            public float panRate = 2.6f;        // 1/s, lateral smoothing
            public float liftRiseRate = 3.5f;   // 1/s, lift UP
            public float liftFallRate = 4.5f;   // 1/s, lift DOWN
            /// <summary>
            /// Target raises the view centre by (0.5 - 0.305) * 2 * size = 0.39 * size above the
            /// support. With size 8 that is 3.12, which puts the view bottom 4.88 below the
            /// support, and 4.88 / 16 = 0.305 of the view height.
            /// </summary>
            public float restSupport = 0.305f;  // support height as fraction of view height
        }

        // ----------------------------------------------------------------- view

        public struct View
        {
            /// <summary>
            /// px and py move the camera along the base pose's right and up vectors, so Rect is the
            /// view's extent in that same plane. Example: size 10 at aspect 1.6 centred on 0 spans
            /// -16..16 across and -10..10 up.
            /// </summary>
            public float px; // view-plane offset from the base pose
            public float py;
            public float size;  // orthographic size (half height)
            public float aspect;
            public float HalfWidth { get { return size * aspect; } }
            public Rect Rect { get { return new Rect(px - size * aspect, py - size, 2f * size * aspect, 2f * size); } }
        }

        public struct Bounds2
        {
            /// <summary>
            /// halfW and halfH are half the art's image span and half its fitted view height. above
            /// and below are the extra art beyond that fitted height at the top and bottom, so the
            /// vertical limits are asymmetric while the horizontal ones are not.
            /// </summary>
            public float halfW, halfH, above, below, maxLift;
        }

        /// <summary>
        /// Halves the frame's full span and height so the bounds sit symmetric about the
        /// registration centre, then copies the extra art above and below and the production
        /// shot-lift limit.
        /// </summary>
        public static Bounds2 BoundsOf(MM2CameraFraming.SuiteFrame f)
        {
            return new Bounds2
            {
                halfW = f.ImageSpan * 0.5f,
                halfH = f.ViewHeight * 0.5f,
                above = f.ArtAbove,
                below = f.ArtBelow,
                maxLift = f.MaxShotLift
            };
        }

        /// <summary>
        /// True when the view rectangle lies within ±halfW across and between -(halfH + below) and
        /// halfH + above vertically, with eps of slack on every edge for float error. RunChecks and
        /// Emit use it as the no-outside-reveal test.
        /// </summary>
        public static bool InsideArt(View v, Bounds2 b, float eps = 0.001f)
        {
            Rect r = v.Rect;
            return r.xMin >= -b.halfW - eps && r.xMax <= b.halfW + eps
                && r.yMin >= -b.halfH - b.below - eps && r.yMax <= b.halfH + b.above + eps;
        }

        /// <summary>
        /// Moves only the view centre, never its size. A view at least as wide as the art is
        /// centred at px 0, because no offset could fit it. Otherwise px is limited so both sides
        /// stay inside: with halfW 24 and half-width 10, px stays in -14..14. A view taller than
        /// the vertical range is put at the midpoint of the limits.
        /// </summary>
        public static void ClampToArt(ref View v, Bounds2 b)
        {
            float hw = v.HalfWidth;
            v.px = hw >= b.halfW ? 0f : Mathf.Clamp(v.px, -b.halfW + hw, b.halfW - hw);
            float lo = -b.halfH - b.below + v.size;
            float hi = b.halfH + b.above - v.size;
            v.py = lo > hi ? (lo + hi) * 0.5f : Mathf.Clamp(v.py, lo, hi);
        }

        // The shipped 48-unit whole-arena overview: production FitSuite cover fit
        // at the frame's isotropic pixel aspect and the given rest lift.
        public static View Overview(MM2CameraFraming.SuiteFrame f, float aspect, float restLift)
        {
            // The overview never pans sideways: px is always 0, and only the lift returned by
            // FitSuite moves it vertically.
            MM2CameraFraming.Fit fit = MM2CameraFraming.FitSuite(f, aspect, restLift, float.NaN, 0f);
            return new View { px = 0f, py = fit.Lift, size = fit.Size, aspect = aspect };
        }

        // Headroom the registration already grants for the production shot lift
        // (rest lift -> max shot lift), which is how the old shape pans up for arcs.
        public static void LiftRoom(MM2CameraFraming.SuiteFrame f, float aspect, out float up, out float down)
        {
            // Fits with zero lift. halfH - rest.Size is the slack between the art's fitted half
            // height and the fitted view's half height. Adding ArtAbove or ArtBelow gives how far
            // the centre can move up or down before the view leaves the art. Upward room is
            // further capped by the production shot lift, which counts as 0 when negative.
            MM2CameraFraming.Fit rest = MM2CameraFraming.FitSuite(f, aspect, 0f, float.NaN, 0f);
            float halfH = f.ViewHeight * 0.5f;
            up = Mathf.Min(halfH - rest.Size + f.ArtAbove, Mathf.Max(0f, f.MaxShotLift));
            down = halfH - rest.Size + f.ArtBelow;
        }

        // ---- PROPOSED closer camera (pure; exhaustively tested) -------------

        public enum CamPhase { Aim, Flight, Aftermath, NextTurn }

        /// <summary>
        /// One frame's input, shared by every ratio. Positions are view-plane coordinates from
        /// ViewX and ViewY, so only size and aspect differ between the six cameras.
        /// </summary>
        public struct CamInput
        {
            public CamPhase phase;
            public int facing; // +1 toward +x foes, -1 toward -x
            // Active-carrier support and ball positions in the render view's axes.
            public float activeX, activeSupportY;
            public bool hasBall;
            public float ballX, ballY;
            /// <summary>
            /// impactX is read only in the Aftermath phase; the ball fields only in Flight with
            /// hasBall set.
            /// </summary>
            public float impactX;
        }

        /// <summary>
        /// Smoothing state for one ratio. A default value counts as uninitialised, so the next Step
        /// snaps straight to its clamped target; Cell resets all of them before the rest stage.
        /// </summary>
        public struct CloserCam
        {
            public bool initialised;
            public float px;
            public float py;
        }

        // Target of the proposal for one frame (before clamping/smoothing): the
        // active carrier's support point with a lateral lead toward the target
        // and, in flight, a gentle pan/lift toward the ball.
        public static void Target(in CamInput i, Policy p, float size, float aspect,
            out float tx, out float ty)
        {
            // Example: size 8 and aspect 1.6 give hw 12.8, and facing +1 with activeX 0 puts the
            // lead at 0.18 * 12.8 = 2.304 toward the target. In Aim and NextTurn the target is
            // just this lead at the rest height.
            float hw = size * aspect;
            float lead = i.activeX + i.facing * p.lead * hw;
            float restY = i.activeSupportY + (0.5f - p.restSupport) * 2f * size;
            tx = lead;
            ty = restY;
            if (i.phase == CamPhase.Flight && i.hasBall)
            {
                // The lateral pan is 35% of the ball's offset from the lead, clamped to ±0.4
                // half-width. With the ball 20 units ahead, 0.35 * 17.696 = 6.19 is cut to 5.12,
                // so tx = 7.424.
                tx = lead + Mathf.Clamp(p.flightPan * (i.ballX - lead), -p.panLimit * hw, p.panLimit * hw);
                // Lift starts only once the ball is more than 0.64 * size above the rest height,
                // and it never goes below 0. With size 8 and the ball 10 above rest, (10 - 5.12) *
                // 0.32 = 1.56; from 10.12 above, the 1.6 cap applies.
                ty = restY + Mathf.Clamp((i.ballY - restY - size * 0.64f) * 0.32f, 0f, p.maxLift);
            }
            else if (i.phase == CamPhase.Aftermath)
            {
                // The crater pull covers 75% of the gap from the lead to the impact, with no lift.
                tx = lead + p.aftermathPan * (i.impactX - lead);
            }
        }

        // Stateful step: lateral follows at the pan rate; lift rises and falls at
        // their own rates. Every frame is clamped into the registered art.
        public static View Step(ref CloserCam c, in CamInput i, Policy p, float size, float aspect,
            Bounds2 b, float dt, bool snap)
        {
            float tx, ty;
            Target(in i, p, size, aspect, out tx, out ty);
            // The target is clamped before smoothing, so the camera never eases toward a point
            // outside the art.
            var v = new View { px = tx, py = ty, size = size, aspect = aspect };
            ClampToArt(ref v, b);
            // A snap, or the first step after a reset, jumps straight to the clamped target
            // without easing.
            if (snap || !c.initialised)
            {
                c.px = v.px; c.py = v.py; c.initialised = true;
            }
            else
            {
                // Exponential easing keeps the response tied to dt rather than to the frame count.
                // At dt 1/60 the lateral gap closes 4.24% per frame, a rising lift 5.67% and a
                // falling lift 7.23%.
                float kx = 1f - Mathf.Exp(-p.panRate * dt);
                c.px = Mathf.Lerp(c.px, v.px, kx);
                bool rising = v.py > c.py;
                c.py = Mathf.Lerp(c.py, v.py, 1f - Mathf.Exp(-(rising ? p.liftRiseRate : p.liftFallRate) * dt));
            }
            var result = new View { px = c.px, py = c.py, size = size, aspect = aspect };
            // Clamped again after easing and written back, so the stored state never drifts
            // outside the art. RunChecks verifies over 64 steps that the result stays inside the
            // art and keeps its size.
            ClampToArt(ref result, b);
            c.px = result.px;
            c.py = result.py;
            return result;
        }

        // Orthographic size of the production isotropic fit divided by the ratio's
        // zoom (never below 1), so the closer view is undistorted at every aspect.
        public static float CloserSize(MM2CameraFraming.SuiteFrame f, float aspect, float zoom)
        {
            return MM2CameraFraming.FitSuite(f, aspect, 0f, float.NaN, 0f).Size / Mathf.Max(1f, zoom);
        }

        public enum Seen { Full, Partial, Off }

        // Visibility of one axis-aligned actor box vs the render view.
        public static Seen Classify(Rect view, Rect box)
        {
            // Full uses inclusive edges, so a box lying exactly on the frame edge counts as Full.
            // Any other box that shares area with the view is Partial.
            if (box.xMin >= view.xMin && box.xMax <= view.xMax && box.yMin >= view.yMin && box.yMax <= view.yMax)
            {
                return Seen.Full;
            }
            if (!box.Overlaps(view))
            {
                return Seen.Off;
            }
            return Seen.Partial;
        }

        // Logical (IMGUI-point) rect of a world box for the exact native size the
        // frame was rendered at.
        public static Rect ToLogical(Rect view, Rect box, int width, int height, float scale)
        {
            // The world box is mapped to pixels and y is flipped, because IMGUI counts down from
            // the top. Example: view (-10,-5,20,10), box (-1,-1,2,2), 2000x1000 pixels at scale 2.
            // x runs 900..1100 and top/bottom run 400..600 pixels, giving logical
            // (450,200,100,100).
            float x0 = (box.xMin - view.xMin) / view.width * width;
            float x1 = (box.xMax - view.xMin) / view.width * width;
            float top = (1f - (box.yMax - view.yMin) / view.height) * height;
            float bot = (1f - (box.yMin - view.yMin) / view.height) * height;
            return new Rect(x0 / scale, top / scale, (x1 - x0) / scale, (bot - top) / scale);
        }

        // --------------------------------------------------------------- checks

        public static int RunChecks(Action<string> log)
        {
            // Pure checks that need no scene. Each check bumps n, and each failure is logged. The
            // result is 0 when all pass, 1 otherwise. Across six ratios this makes 134 checks each
            // plus two global ones, 806 in all.
            int fail = 0;
            int n = 0;
            Action<bool, string> check = (ok, what) =>
            {
                n++;
                if (!ok)
                {
                    fail++;
                    log("FAIL " + what);
                }
            };

            // Uses the approved static frame, not the active cell's frame, so these checks hold
            // before any match starts.
            MM2CameraFraming.SuiteFrame f = MM2CameraFraming.SuiteFrame.Approved;
            Bounds2 b = BoundsOf(f);
            Policy cp = new Policy();

            // Registration ground truth is the shipped 6336x2688 approved frame.
            check(Mathf.Abs(f.ViewHeight - 20.363636f) < 0.0001f, "approved registration 6336x2688 -> viewHeight 20.3636");

            foreach (Ratio r in Ratios)
            {
                // Every sample frame must fit the 2560 cap, and the 4:3 sample must be exactly
                // 2048 wide.
                check(r.width <= MaxStripWidth && !(r.id == "4x3" && r.width != 2048), r.id + " frame width cap");
                float aspect = r.Aspect;
                View ov = Overview(f, aspect, 0f);
                // No outside-the-arena reveal: the production whole-arena overview
                // itself stays inside the registered art at every pixel shape.
                check(InsideArt(ov, b, 0.001f),
                    r.id + " production overview stays inside the registered art (no outside reveal)");

                // Isotropic pixels (no stretch): view aspect == pixel aspect exactly.
                check(Mathf.Abs(ov.Rect.width / ov.Rect.height - aspect) < 0.0001f,
                    r.id + " isotropic (no stretch): view aspect == pixel aspect");

                float up, down;
                LiftRoom(f, aspect, out up, out down);
                check(up >= -0.0001f && down >= -0.0001f, r.id + " lift room non-negative");

                // Descriptive metrics (logged; no promotion, no assumed device truth).
                float seenWFrac = ov.Rect.width / MM2CameraFraming.WorldWidth;
                log(string.Format(CultureInfo.InvariantCulture,
                    "{0,-7} overview size={1:0.000} visibleWidth={2:0.00}/48 ({3:0}%) visibleHeight={4:0.00}/{5:0.00} productionLiftRoom up={6:0.000} down={7:0.000}",
                    r.label, ov.size, ov.Rect.width, seenWFrac * 100f, ov.Rect.height, f.ViewHeight, up, down));

                float cSize = CloserSize(f, aspect, r.zoom);
                CloserCam cam = default(CloserCam);
                // A synthetic sweep: phases cycle Aim, Flight, Aftermath, NextTurn via k % 4,
                // facing alternates, and activeX walks from -26 to about 26.3. That reaches past
                // both art ends (±24), so the lateral clamps are exercised at each ratio.
                for (int k = 0; k < 64; k++)
                {
                    int facing = k % 2 == 0 ? 1 : -1;
                    var input = new CamInput
                    {
                        phase = (CamPhase)(k % 4),
                        facing = facing,
                        activeX = -26f + k * 0.83f,
                        activeSupportY = -9f + (k % 9) * 1.5f,
                        hasBall = true,
                        ballX = -30f + k * 1.1f,
                        ballY = -5f + k * 0.9f,
                        impactX = 30f - k
                    };
                    // Only the first step snaps; the other 63 ease, so the clamp after smoothing
                    // is tested as well.
                    View cv = Step(ref cam, input, cp, cSize, aspect, b, 1f / SimFps, k == 0);
                    check(InsideArt(cv, b, 0.001f),
                        r.id + " closer camera never reveals outside the art (step " + k + ")");
                    check(Mathf.Abs(cv.size - cSize) < 0.000001f, r.id + " closer camera keeps its size (no zoom pumping)");
                }

                // Lift clamps: the shot lift is bounded; the crater is the safety zone.
                var aim = new CamInput { phase = CamPhase.Aim, facing = 1, activeX = -10f, activeSupportY = -5f };
                var flight = aim;
                flight.phase = CamPhase.Flight;
                flight.hasBall = true;
                flight.ballX = 0f;
                flight.ballY = 40f;
                float restY, shotY, restX, shotX;
                Target(in aim, cp, cSize, aspect, out restX, out restY);
                Target(in flight, cp, cSize, aspect, out shotX, out shotY);
                check(shotY - restY <= cp.maxLift + 0.0001f, r.id + " shot lift <= " + cp.maxLift);
                check(Mathf.Abs(shotX - (-10f + cp.lead * cSize * aspect))
                    <= cp.panLimit * cSize * aspect + 0.0001f, r.id + " flight pan <= panLimit of half-width");
            }

            // Visibility classifier (hand truth).
            Rect view = new Rect(-10f, -5f, 20f, 10f);
            // Hand cases against a 20x10 view: a box well inside, one crossing the right edge, and
            // one wholly to its right.
            check(Classify(view, new Rect(-1f, -1f, 2f, 2f)) == Seen.Full
                && Classify(view, new Rect(9f, 0f, 2f, 2f)) == Seen.Partial
                && Classify(view, new Rect(11f, 0f, 2f, 2f)) == Seen.Off, "visibility classes");

            log("MM2_ASPECT_CHECKS " + (fail == 0 ? "OK" : "FAIL") + " passed=" + (n - fail) + " failed=" + fail);
            return fail == 0 ? 0 : 1;
        }

        // Opt-in: only the flag puts the proof on the scene object, beside the menu and duel.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot()
        {
            // Runs after the first scene load. The component is added only when the launch flag is
            // present and an MM2Scene exists, and the static instance stops a second copy.
            MM2Scene host = MM2LaunchArgs.Has(Flag) ? FindFirstObjectByType<MM2Scene>() : null;
            if (host != null && instance == null)
            {
                instance = host.gameObject.AddComponent<MM2AspectRatioProof>();
            }
        }

        static MM2AspectRatioProof instance;

        /// <summary>
        /// Failures are logged and counted but never stop the run; only Require throws.
        /// </summary>
        void Check(bool ok, string what)
        {
            manifest.checks++;
            if (!ok)
            {
                manifest.failures++;
                if (manifest.checkFailures.Count < 64)
                {
                    manifest.checkFailures.Add(what);
                }
                Debug.LogError(Log + " CHECK-FAIL " + what);
            }
        }

        /// <summary>
        /// The thrown exception ends the run: Drive catches it and passes the message to Finish,
        /// prefixed by the current cell id.
        /// </summary>
        static void Require(bool ok, string why)
        {
            if (!ok)
            {
                throw new InvalidOperationException(why);
            }
        }

        Options options;
        string assetsDir;
        readonly Manifest manifest = new Manifest();
        MM2Menu menu;
        MM2Duel duel;
        MM2Scene scene;
        MM2Presentation presentation;
        bool attempted;
        bool running;
        bool finished;
        float started;
        /// <summary>
        /// Everything from savedCaptureFramerate to terrainPref is captured once in Update and put
        /// back by Finish.
        /// </summary>
        int savedCaptureFramerate;
        string savedArena;
        MM2TerrainKind savedTerrain;
        int savedSize, savedPeople;
        bool hadArenaPref, hadTerrainPref;
        string arenaPref;
        int terrainPref;

        // Base pose captured per cell; every render re-poses a COPY of this view
        // around it (the production camera is never rotated).
        Vector3 basePos;
        Quaternion baseRot;
        Vector3 baseRight;
        Vector3 baseUp;
        MM2CameraFraming.SuiteFrame frame;
        Bounds2 art;
        /// <summary>
        /// cams and closerViews are indexed like Ratios, so index i always means the same ratio.
        /// </summary>
        readonly CloserCam[] cams = new CloserCam[Ratios.Length];
        /// <summary>
        /// Keyed "cell|ratioId". The tile textures stay alive until WriteSequences stacks them into
        /// a strip, or Finish destroys whatever remains.
        /// </summary>
        readonly Dictionary<string, List<Texture2D>> stripTiles = new Dictionary<string, List<Texture2D>>();
        /// <summary>
        /// Shares the tile key. Entries from earlier cells remain, and WriteSequences skips them by
        /// cell and by an already-written concat.
        /// </summary>
        readonly Dictionary<string, PendingClip> sequences = new Dictionary<string, PendingClip>();
        readonly List<string> concatLines = new List<string>();

        // Waits for the ordinary Main (menu, duel, first turn), saves exactly what Finish
        // restores, then parses the launch, runs the pure checks and starts Drive.
        void Update()
        {
            // The setup runs once. Until it does, every frame re-fetches the components and waits
            // for the main menu page with a started turn.
            if (attempted)
            {
                return;
            }
            menu = GetComponent<MM2Menu>();
            duel = GetComponent<MM2Duel>();
            scene = GetComponent<MM2Scene>();
            if (menu == null || duel == null || scene == null || menu.Current != MM2Menu.Page.Main || duel.TurnNumber == 0)
            {
                return;
            }
            attempted = true;
            // The selection and both preference keys are saved before parsing, so Finish can
            // restore them even when the arguments are rejected.
            savedArena = menu.SelectedArenaId;
            savedTerrain = menu.SelectedTerrain;
            savedSize = menu.TeamSize;
            savedPeople = menu.People;
            hadArenaPref = PlayerPrefs.HasKey("Moonmail2.Arena.v1");
            arenaPref = PlayerPrefs.GetString("Moonmail2.Arena.v1", "");
            hadTerrainPref = PlayerPrefs.HasKey("mm2.terrain.approved.v1");
            terrainPref = PlayerPrefs.GetInt("mm2.terrain.approved.v1", 0);
            savedCaptureFramerate = Time.captureFramerate;
            started = Time.realtimeSinceStartup;
            string error;
            // A rejected launch goes straight to Finish, which restores state and writes a
            // manifest only if an output path was parsed.
            if (!TryParse(MM2LaunchArgs.All, Application.dataPath, out options, out error))
            {
                Finish(error);
                return;
            }
            assetsDir = Path.Combine(options.output, "assets");
            Directory.CreateDirectory(assetsDir);
            manifest.unityVersion = Application.unityVersion;
            manifest.gpu = SystemInfo.graphicsDeviceName;
            manifest.commandLine = string.Join(" ", MM2LaunchArgs.All);
            manifest.windowWidth = Screen.width;
            manifest.windowHeight = Screen.height;
            // Failing pure checks are recorded as one Check failure; the native run still goes
            // ahead.
            Check(RunChecks(line => Debug.Log(Log + " " + line)) == 0, "MM2_ASPECT_CHECKS pure camera checks");
            // Every frame is one simulated step, so frame counts since Fire are simulated time.
            Time.captureFramerate = SimFps;
            running = true;
            StartCoroutine(Drive());
        }

        /// <summary>
        /// Per-frame state written by Cell and UpdateBall and read by Input, StepCams and
        /// Visibility. phase picks the Target branch. fireFrame -1 means before Fire, so
        /// impactVisible stays false in the rest captures.
        /// </summary>
        CamPhase phase;
        Vector2 impactPoint;
        int fireFrame = -1;
        int shooter;
        Vector2 ball;
        bool hasBall;
        readonly View[] closerViews = new View[Ratios.Length];
        string cellId;

        IEnumerator Drive()
        {
            // Nested IEnumerators are stepped by hand on a stack because a yield return cannot sit
            // inside a try/catch. Stepping them here lets one catch see exceptions from All, Cell
            // and Ready alike.
            var stack = new Stack<IEnumerator>();
            stack.Push(All());
            while (stack.Count > 0 && running)
            {
                object yielded = null;
                bool advanced;
                Exception thrown = null;
                try
                {
                    // MoveNext runs the coroutine up to its next yield; any Require failing there
                    // surfaces here.
                    advanced = stack.Peek().MoveNext();
                    if (advanced)
                    {
                        yielded = stack.Peek().Current;
                    }
                }
                catch (Exception ex)
                {
                    thrown = ex;
                    advanced = false;
                }
                if (thrown != null)
                {
                    // The run ends with the cell id and the exception message as its error, and no
                    // later cell is attempted.
                    Finish(cellId + ": " + thrown.Message);
                    yield break;
                }
                if (!advanced)
                {
                    stack.Pop();
                    continue;
                }
                // A yielded IEnumerator is run inline before its parent continues, which is how
                // "yield return Ready()" waits for readiness.
                var nested = yielded as IEnumerator;
                if (nested != null)
                {
                    stack.Push(nested);
                    continue;
                }
                // Everything else, such as null or WaitForEndOfFrame, goes back to Unity's
                // scheduler.
                yield return yielded;
            }
            // Normal completion; if Finish already ran, running is false and this is skipped.
            if (running)
            {
                Finish(null);
            }
        }

        IEnumerator All()
        {
            // Cells are run in the parsed order. A cell refused by Preflight is recorded as
            // skipped rather than failed.
            foreach (string cell in options.cells)
            {
                string skip = MM2ArenaSuiteProof.Preflight(cell);
                if (skip != null)
                {
                    manifest.skippedCells.Add(cell + ": " + skip);
                    continue;
                }
                yield return Cell(cell);
            }
            // Fails the run when every cell was skipped, listing the skip reasons.
            Require(manifest.shots.Count > 0, "no requested cell could be exercised: " + string.Join("; ", manifest.skippedCells.ToArray()));
        }

        IEnumerator Ready()
        {
            // Waits in real time, up to 30 s, until the turn is ready with no terrain falling. It
            // then hands input to the active owner, waits two frames, and leaves only if the duel
            // can act and nothing is falling; otherwise it loops.
            float wait = Time.realtimeSinceStartup;
            while (true)
            {
                Require(!duel.IsFinished, "match finished before objective");
                Require(Time.realtimeSinceStartup - wait < 30f, "turn never became ready");
                if (!duel.TurnReady || (duel.LayeredModel != null && duel.LayeredModel.FallingCount > 0))
                {
                    yield return null;
                    continue;
                }
                duel.SelectInputOwner(duel.ActiveOwner);
                yield return null;
                yield return null;
                if (duel.CanAct && (duel.LayeredModel == null || duel.LayeredModel.FallingCount == 0))
                {
                    break;
                }
            }
        }

        IEnumerator Cell(string cell)
        {
            cellId = cell;
            string arena;
            string terrainName;
            MM2TerrainKind terrain;
            MM2ArenaSuiteProof.TrySplit(cell, out arena, out terrainName, out terrain);

            // Terrain goes to Standard before the arena is chosen, and the requested terrain is
            // applied only after; the Require then confirms the resulting selection matches the
            // cell.
            menu.SelectTerrain(MM2TerrainKind.Standard);
            Require(menu.SelectArena(arena), "arena selection refused: " + arena);
            if (terrain != MM2TerrainKind.Standard)
            {
                menu.SelectTerrain(terrain);
            }
            Require(menu.SelectedArenaId == arena && menu.SelectedTerrain == terrain,
                "runtime selection is not " + cell);
            // A 2x2 match is started, and the cell proceeds only once its first turn is ready.
            menu.ConfigureMatch(2, 2);
            Require(menu.StartPair(), "StartPair failed for " + cell);
            yield return Ready();

            Require(scene.Suite != null && scene.Suite.CellId == cell, "active suite cell is not " + cell);
            Require(MM2CameraFraming.SuiteFrameActive, "suite frame inactive");

            // ------------------------------------------------ ground truth
            var d = scene.Suite.Data;
            // A mismatched registration size is recorded as a failure, but the cell continues.
            Check(d.width == 6336 && d.height == 2688,
                cell + " registration is the approved 6336x2688 art (got " + d.width + "x" + d.height + ")");
            frame = MM2CameraFraming.ActiveSuiteFrame;
            art = BoundsOf(frame);

            presentation = scene.GetComponent<MM2Presentation>();
            Camera sceneCamera = duel.ArenaCamera;
            Require(sceneCamera != null && sceneCamera.orthographic, "production orthographic SceneCamera missing");
            // Base pose: the registered CameraHome pose (rest state), repositioned
            // by the pure orthographic translation below — rotation never changes.
            MM2CameraHome home = sceneCamera.GetComponent<MM2CameraHome>();
            // Without a CameraHome the fallback pose sits at (24,17,-46) looking along (0,-10,46).
            // That ray reaches (24,7,0), so the centre check below still passes.
            basePos = home != null ? home.position : new Vector3(24f, 17f, -46f);
            baseRot = home != null ? home.rotation : Quaternion.LookRotation(new Vector3(0f, -10f, 46f));
            baseRight = baseRot * Vector3.right;
            baseUp = baseRot * Vector3.up;
            // The registration centre (24,7,0) must project to view-plane (0,0); every view offset
            // and viewCentreX depends on this.
            Check(Mathf.Abs(ViewY(new Vector3(24f, 7f, 0f))) < 0.001f && Mathf.Abs(ViewX(new Vector3(24f, 7f, 0f))) < 0.001f,
                cell + " base pose looks at the registration centre (24,7)");

            if (manifest.policy.Count == 0)
            {
                BuildPolicy();
            }

            // ------------------------------------------------ shot (wind pinned
            // to 0: the camera evidence must not depend on wind level).
            var shot = new ShotEvidence { cell = cell, windLevelBefore = duel.WindLevel };
            // Wind is pinned to 0 before aiming, so the trace used by ChooseAim matches the live
            // flight; the prior level is kept in the evidence.
            Require(duel.SetWindLevel(0), "wind pin refused");
            shot.windLevel = duel.WindLevel;
            shooter = duel.ActivePlayer;
            shot.shooter = shooter;
            shot.shooterSide = duel.SideOf(shooter);
            for (int i = 0; i < duel.UnitCount; i++)
            {
                shot.healthBefore.Add(duel.HealthOf(i));
            }
            float bestAngle, bestPower, apexT, apexY;
            MM2LayeredFlight.Result hit;
            Vector2 muzzle, velocity;
            // Fails the cell when no wind-free aim in the grid digs terrain without hitting,
            // killing or detaching a carrier.
            Require(ChooseAim(out bestAngle, out bestPower, out hit, out muzzle, out velocity, out apexT, out apexY),
                "no legal wind-off aim reaches destructible terrain");
            shot.angle = bestAngle;
            shot.power = bestPower;
            shot.muzzle = muzzle;
            shot.velocity = velocity;
            shot.predictedImpact = hit.Point;
            shot.predictedTime = hit.Time;
            // Example for the apex clamp below: an apex at 1.2 s with impact at 2.0 s gives 72,
            // inside 1..114, so 72; an apex at time 0 still gives frame 1.
            shot.apexY = apexY;
            // Stages are defined by the SHOT (apex/impact/aftermath): the apex is
            // the highest sample before contact.
            shot.apexFrameSinceFire = Mathf.Clamp(Mathf.RoundToInt(apexT * SimFps), 1,
                Mathf.Max(1, Mathf.RoundToInt(hit.Time * SimFps) - 6));
            duel.SetAim(bestAngle, bestPower);
            // Both the 3-D and 2-D forms are compared, so the check passes whenever x and y match
            // even if the live muzzle has a nonzero z.
            Check((duel.MuzzlePosition - (Vector3)muzzle).sqrMagnitude < 0.000001f
                || ((Vector2)duel.MuzzlePosition - muzzle).sqrMagnitude < 0.000001f,
                cell + " prediction muzzle == live muzzle");

            // State reset for the rest stage. Cameras snap to their aim targets, so rest frames
            // show the settled pose with no easing.
            phase = CamPhase.Aim;
            hasBall = false;
            fireFrame = -1;
            for (int q = 0; q < cams.Length; q++)
            {
                cams[q] = default(CloserCam);
            }
            StepCams(true);
            // Rendering waits for the end of the frame, after the normal frame has drawn, so the
            // window capture includes the HUD.
            yield return new WaitForEndOfFrame();
            // The window capture with the real HUD is taken only at rest, once per cell.
            WindowCapture("rest");
            RenderStage("rest", -1);

            // Counters taken just before Fire, so a later increase of ImpactsResolved marks this
            // shot's impact.
            int impacts = duel.ImpactsResolved;
            int turn = duel.TurnNumber;
            int fired = duel.ShotsFired;
            Require(duel.Fire(), "MM2Duel.Fire refused");
            Require(duel.ShotsFired == fired + 1, "Fire did not create a shot");
            // Frame counts since this value are simulated 60 fps frames, because of
            // captureFramerate.
            fireFrame = Time.frameCount;
            shot.fireFrame = fireFrame;
            phase = CamPhase.Flight;

            bool flightDone = false;
            bool impactDone = false;
            int impactAt = -1;
            int aftermathAt = -1;
            while (true)
            {
                // Two limits apply: the real-time watchdog, and a cap of 25 simulated seconds
                // (1500 frames) for the shot to settle.
                Require(Time.realtimeSinceStartup - started < WatchdogSeconds, "watchdog");
                int f = Time.frameCount - fireFrame;
                Require(f < 25 * SimFps, "shot did not settle within 25 simulated seconds");
                // hasBall follows the duel's flight state, and the ball position comes from the
                // nearest shot visual or the predicted arc.
                UpdateBall(muzzle, velocity, f, shot);
                // The impact is detected once, and the phase switches to Aftermath before the
                // cameras step, so the impact frame's closer view already eases toward the crater.
                if (impactAt < 0 && duel.ImpactsResolved > impacts)
                {
                    impactAt = f;
                    impactPoint = duel.LastImpact;
                    phase = CamPhase.Aftermath;
                    hasBall = false;
                }
                StepCams(false);
                string stage = null;
                // Flight is captured at the apex frame only if no impact has happened yet; an
                // impact before the apex leaves flightDone false, and the check after the loop
                // records that.
                if (!flightDone && impactAt < 0 && f >= shot.apexFrameSinceFire)
                {
                    flightDone = true;
                    stage = "flight";
                }
                else if (!impactDone && impactAt >= 0)
                {
                    impactDone = true;
                    stage = "impact";
                }
                // Aftermath needs at least 75 frames since impact, a ready turn, no falling
                // terrain and no fracture pieces; only then does the loop end.
                if (impactAt >= 0 && f - impactAt >= MinAftermathFrames && duel.TurnReady
                    && duel.LayeredModel.FallingCount == 0 && scene.Suite.ActiveFracturePieces == 0
                    && aftermathAt < 0)
                {
                    aftermathAt = f;
                    stage = "aftermath";
                }
                // Sequence frames are taken on even frame counts, including frame 0 and any frame
                // that also holds a stage capture.
                bool seq = f % SeqStride == 0;
                if (stage != null || seq)
                {
                    // Stage and sequence renders wait for the end of the frame, after the
                    // simulation and cameras have stepped.
                    yield return new WaitForEndOfFrame();
                    if (stage != null)
                    {
                        RenderStage(stage, f);
                    }
                    if (seq)
                    {
                        RenderSequence(f);
                    }
                }
                if (aftermathAt >= 0)
                {
                    break;
                }
                yield return null;
            }
            // Evidence is stored after the loop; realContact is true here whenever the loop ended
            // normally, since aftermath needs an impact.
            Check(flightDone, cell + " flight stage captured before impact");
            shot.realContact = impactAt >= 0;
            shot.impactFramesSinceFire = impactAt;
            shot.aftermathFramesSinceFire = aftermathAt;
            shot.actualImpact = duel.LastImpact;
            shot.impactError = Vector2.Distance(duel.LastImpact, hit.Point);
            Check(shot.realContact && shot.impactError < 0.05f,
                cell + " live impact matches the read-only prediction (" + shot.impactError.ToString("0.000") + ")");

            yield return Ready();
            // The turn counts as advanced only when the turn number rose by exactly one and the
            // active side differs from the shooter's side.
            shot.turnAdvanced = duel.TurnNumber == turn + 1 && duel.SideOf(duel.ActivePlayer) != shot.shooterSide;
            Check(shot.turnAdvanced, cell + " turn passed to the opponent after the shot");
            for (int i = 0; i < duel.UnitCount; i++)
            {
                shot.healthAfter.Add(duel.HealthOf(i));
            }

            // ------------------------------------------------ next-turn beat
            phase = CamPhase.NextTurn;
            // One simulated second with the phase on NextTurn, so Input follows the new active
            // player. Sequence frames continue, and the next-turn stage is taken on the last
            // frame.
            for (int k = 1; k <= NextTurnFrames; k++)
            {
                yield return null;
                // Frames are still counted from Fire, so sequence parity and framesSinceFire stay
                // continuous with the flight.
                int f = Time.frameCount - fireFrame;
                StepCams(false);
                bool seq = f % SeqStride == 0;
                bool last = k == NextTurnFrames;
                if (last || seq)
                {
                    yield return new WaitForEndOfFrame();
                    if (last)
                    {
                        RenderStage("next-turn", f);
                    }
                    if (seq)
                    {
                        RenderSequence(f);
                    }
                }
            }
            // The shot is recorded before the clips are written; All needs at least one recorded
            // shot.
            manifest.shots.Add(shot);
            WriteSequences(cell);

            // ------------------------------------------------ reset clean
            menu.Rematch();
            // After the rematch, the board must have no shots, removed cells or fracture pieces
            // before the next cell starts.
            yield return Ready();
            Check(duel.ShotsFired == 0 && duel.LayeredModel.RemovedCells == 0
                && scene.Suite.ActiveFracturePieces == 0, cell + " rematch clears craters/fragments");
            Check(!manifest.productionFramingChanged && MM2CameraFraming.SuiteFrameActive,
                cell + " production framing untouched");
        }

        // Picks the wind-off aim that digs destructible terrain at a distance
        // without hitting, killing or detaching a carrier.
        bool ChooseAim(out float bestAngle, out float bestPower, out MM2LayeredFlight.Result bestHit,
            out Vector2 bestMuzzle, out Vector2 bestVelocity, out float apexT, out float apexY)
        {
            // Scores a grid of angles 40..72 and powers 40..100, both in steps of 4: 9 x 16 = 144
            // read-only traces using the live wind, pinned to 0 here.
            MM2LayeredTerrain model = duel.LayeredModel;
            // Side 0 fires toward +x and other sides toward -x, unless the drag anchor below
            // overrides it.
            int facing = duel.SideOf(shooter) == 0 ? 1 : -1;
            int screenFacing;
            Vector2 anchor;
            float bodyPixels;
            // A drag anchor, when present, overrides the side-based facing. Side 0 otherwise fires
            // toward +x. The anchor's facing is a screen direction, so ViewDirection turns it back
            // into the world direction when the pass-and-play view is mirrored.
            if (duel.TryDragAnchor(out anchor, out bodyPixels, out screenFacing))
            {
                facing = duel.ViewDirection(screenFacing);
            }
            // Non-living carriers are placed at (-10000,-10000), far from any arena point.
            Vector2[] positions = new Vector2[duel.UnitCount];
            for (int i = 0; i < positions.Length; i++)
            {
                positions[i] = duel.Living(i) ? (Vector2)duel.CarrierPosition(i) : new Vector2(-10000f, -10000f);
            }
            Vector2 selfPos = positions[shooter];
            float bestScore = float.NegativeInfinity;
            apexY = apexT = bestPower = bestAngle = 0f;
            bestHit = default(MM2LayeredFlight.Result);
            bestVelocity = bestMuzzle = Vector2.zero;
            for (int ang = 40; ang <= 72; ang += 4)
            {
                for (int p = 40; p <= 100; p += 4)
                {
                    Vector2 muz = MM2LayeredFlight.Muzzle(model, selfPos, ang, facing);
                    Vector2 vel = MM2Ballistics.Launch(ang, p, facing);
                    MM2LayeredFlight.Result hitCandidate = MM2LayeredFlight.Trace(model, muz, vel, duel.Wind,
                        positions, shooter, duel.TeamSize);
                    // Candidates are dropped if they make no contact, hit a carrier, or land
                    // within 0.6 s.
                    if (!hitCandidate.Contact || hitCandidate.Unit >= 0 || hitCandidate.Time < 0.6f)
                    {
                        continue;
                    }
                    // Impacts less than 8 units ahead of the shooter, in the facing direction, are
                    // dropped.
                    float distanceAhead = (hitCandidate.Point.x - selfPos.x) * facing;
                    if (distanceAhead < 8f)
                    {
                        continue;
                    }
                    float apex = muz.y;
                    float apexAt = 0f;
                    // The apex is sampled every 1/120 s up to the contact time; apexAt stays 0 if
                    // the arc never rises above the muzzle.
                    for (float s = 0f; s < hitCandidate.Time; s += 1f / (2 * SimFps))
                    {
                        float h = MM2Ballistics.Position(muz, vel, s, duel.Wind).y;
                        if (h > apex)
                        {
                            apex = h;
                            apexAt = s;
                        }
                    }
                    // The score favours distance, up to 22 units and weighted x3, and arc height
                    // above the shooter, up to 14 units and weighted x2. A shot 15 units ahead with
                    // a 10-unit apex scores 45 + 20 = 65, before damage penalties.
                    float score = Mathf.Min(distanceAhead, 22f) * 3f + Mathf.Min(apex - selfPos.y, 14f) * 2f;
                    // Each living carrier costs twice its splash damage. A candidate whose impact
                    // would detach a nearby carrier's support loses 200 more.
                    bool lethal = false;
                    for (int i = 0; i < positions.Length; i++)
                    {
                        if (!duel.Living(i))
                        {
                            continue;
                        }
                        // A candidate that would kill any living carrier is dropped below,
                        // whatever its score.
                        float dmg = MM2Ballistics.SplashDamage(Vector2.Distance(hitCandidate.Point, MM2BodyGeometry.Center(positions[i])), false);
                        if (dmg >= duel.HealthOf(i))
                        {
                            lethal = true;
                        }
                        score -= dmg * 2f;
                        if (Mathf.Abs(positions[i].x - hitCandidate.Point.x)
                            < 2.0463383f + MM2LayeredBody.HalfWidth + 1f
                            && model.PreviewSupportLoss(hitCandidate.TerrainHit, positions[i].x, positions[i].y,
                                MM2LayeredBody.HalfWidth).Detached)
                        {
                            score -= 200f;
                        }
                    }
                    // Candidates that remove no terrain within 0.9 units of the impact are
                    // dropped, as are lethal ones.
                    if (lethal || model.PreviewSupportLoss(hitCandidate.TerrainHit, hitCandidate.Point.x, hitCandidate.Point.y,
                        0.9f).Removed <= 0)
                    {
                        continue;
                    }
                    if (score > bestScore)
                    {
                        bestScore = score;
                        bestAngle = ang;
                        bestPower = p;
                        bestHit = hitCandidate;
                        bestMuzzle = muz;
                        bestVelocity = vel;
                        apexT = apexAt;
                        apexY = apex;
                    }
                }
            }
            // False when no candidate survived, which fails the cell through Require.
            return !float.IsNegativeInfinity(bestScore);
        }

        void UpdateBall(Vector2 muzzle, Vector2 velocity, int framesSinceFire, ShotEvidence shot)
        {
            // While the duel reports no flight, hasBall is false and the ball position keeps its
            // last value.
            this.hasBall = duel.IsFlying;
            if (!hasBall)
            {
                return;
            }
            Vector2 arc = MM2Ballistics.Position(muzzle, velocity, framesSinceFire / (float)SimFps, duel.Wind);
            MM2ShotVisual visual = null;
            // Only a visual within 3 units of the predicted arc point is taken, since the squared
            // distance must be under 9; otherwise the arc point itself is used.
            float best = 9f;
            foreach (var v in FindObjectsByType<MM2ShotVisual>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
            {
                float dist = ((Vector2)v.transform.position - arc).sqrMagnitude;
                if (dist < best)
                {
                    best = dist;
                    visual = v;
                }
            }
            ball = visual != null ? (Vector2)visual.transform.position : arc;
            if (visual != null)
            {
                shot.ballFromVisual = true;
            }
        }

        /// <summary>
        /// Projects a world point onto the base pose's right axis relative to the base position.
        /// The camera is orthographic and never rotates, so depth drops out.
        /// </summary>
        float ViewX(Vector3 p)
        {
            return Vector3.Dot(p - basePos, baseRight);
        }

        float ViewY(Vector3 p)
        {
            return Vector3.Dot(p - basePos, baseUp);
        }

        // Rest lift used by the (unmodified) shipped overview.
        float RestLift()
        {
            // Falls back to 0 when the scene has no MM2Presentation.
            return presentation != null ? presentation.RestLift : 0f;
        }

        CamInput Input()
        {
            // During NextTurn the camera follows the new active player; in every other phase it
            // follows the shooter chosen at rest.
            int who = phase == CamPhase.NextTurn ? duel.ActivePlayer : shooter;
            Vector3 wp = duel.CarrierPosition(who);
            int facing = duel.SideOf(who) == 0 ? 1 : -1;
            return new CamInput
            {
                phase = phase,
                facing = facing,
                activeX = ViewX(wp),
                activeSupportY = ViewY(wp),
                hasBall = hasBall,
                ballX = ViewX(new Vector3(ball.x, ball.y, 0f)),
                ballY = ViewY(new Vector3(ball.x, ball.y, 0f)),
                impactX = ViewX(new Vector3(impactPoint.x, impactPoint.y, 0f))
            };
        }

        void StepCams(bool snap)
        {
            // One shared input feeds all six ratios, each with its own closer size and smoothing
            // state.
            CamInput input = Input();
            for (int i = 0; i < Ratios.Length; i++)
            {
                float aspect = Ratios[i].Aspect;
                float size = CloserSize(frame, aspect, Ratios[i].zoom);
                closerViews[i] = Step(ref cams[i], input, manifest.closerPolicy, size, aspect, art,
                    1f / SimFps, snap);
            }
        }

        // ------------------------------------------------------------- rendering

        void RenderStage(string stage, int framesSinceFire)
        {
            // Each stage writes 12 PNGs: an overview and a closer view for each of the six ratios.
            for (int i = 0; i < Ratios.Length; i++)
            {
                Ratio r = Ratios[i];
                View ov = Overview(frame, r.Aspect, RestLift());
                Emit(r, "overview", stage, ov, r.width, r.height, framesSinceFire, null);
                Emit(r, "closer", stage, closerViews[i], r.width, r.height, framesSinceFire, null);
            }
        }

        // Stride-2 clips per ratio; frames are numbered continuously per clip and
        // the ffconcat preserves ORDER.
        void RenderSequence(int framesSinceFire)
        {
            foreach (string id in options.seq)
            {
                // Ids were validated by TryParse, so r is never null and i is its index in Ratios.
                Ratio r = FindRatio(id);
                int i = Array.IndexOf(Ratios, r);
                // Sequence frames share the requested width at the ratio's own aspect.
                int width = options.seqWidth;
                // Example: width 1280 at 16:10 gives 800 rows, at 4:3 960, and at 16:9 720.
                int height = Mathf.RoundToInt(width / r.Aspect);
                string key = cellId + "|" + id;
                PendingClip clip;
                if (!sequences.TryGetValue(key, out clip))
                {
                    clip = new PendingClip
                    {
                        cell = cellId,
                        ratio = r.label,
                        width = width,
                        height = height,
                        label = r.device + " " + r.label + " closer camera pan: fire -> impact -> aftermath -> next carrier (" + cellId + ")"
                    };
                    sequences[key] = clip;
                }
                // Frame numbers count up per clip, with four digits, independent of
                // framesSinceFire, so the concat list has no gaps.
                string rel = "seq/" + cellId + "/" + id + "/f" + clip.frames.ToString("D4") + ".png";
                Vector3 posedAt;
                Texture2D tex = RenderView(closerViews[i], width, height, out posedAt);
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(assetsDir, rel)));
                File.WriteAllBytes(Path.Combine(assetsDir, rel), tex.EncodeToPNG());
                // The first frame's path is kept for the manifest; frames is bumped only after the
                // file is written.
                if (clip.frames == 0)
                {
                    clip.firstFrame = "assets/" + rel;
                }
                clip.frames++;
                UnityEngine.Object.Destroy(tex);
                // Tile strips for the reviewer: every eighth sequence frame is also
                // rendered as a small tile.
                if (clip.frames % 8 != 1)
                {
                    continue;
                }
                // A tile is rendered on sequence frames 0, 8, 16 and so on, because frames has
                // already been incremented when the modulo test runs.
                int tileHeight = StripTileHeight;
                int tileWidth = Mathf.RoundToInt(tileHeight * r.Aspect);
                List<Texture2D> tiles;
                if (!stripTiles.TryGetValue(key, out tiles))
                {
                    stripTiles[key] = tiles = new List<Texture2D>();
                }
                tiles.Add(RenderView(closerViews[i], tileWidth, tileHeight, out posedAt));
            }
        }

        // Writes each finished clip's ffconcat and encode command, then stacks
        // its sampled tiles into one width-capped strip.
        void WriteSequences(string cell)
        {
            foreach (var pair in sequences)
            {
                PendingClip clip = pair.Value;
                // Each clip is written once: those of other cells, empty clips, and clips whose
                // concat is already set are skipped.
                if (clip.cell != cell || clip.frames == 0 || !string.IsNullOrEmpty(clip.concat))
                {
                    continue;
                }
                string id = pair.Key.Substring(pair.Key.IndexOf('|') + 1);
                string rel = "seq/" + cell + "/" + id;
                // Every frame lasts 1/30 s, written as 0.033333, and the last frame is listed once
                // more at the end without a duration.
                StringBuilder concat = new StringBuilder("ffconcat version 1.0\n");
                for (int k = 0; k < clip.frames; k++)
                {
                    concat.Append("file 'f").Append(k.ToString("D4")).Append(".png'\nduration ")
                        .Append((1f / 30f).ToString("0.######", CultureInfo.InvariantCulture)).Append('\n');
                }
                concat.Append("file 'f").Append((clip.frames - 1).ToString("D4")).Append(".png'\n");
                clip.concat = "assets/" + rel + "/sequence.ffconcat";
                File.WriteAllText(Path.Combine(options.output, clip.concat), concat.ToString());
                clip.src = "assets/pan-" + cell + "-" + id + ".mp4";
                // The encode command is only recorded in the pending clip, never run here.
                clip.encodeCommand = "cd '" + Path.Combine(assetsDir, rel) + "' && ffmpeg -f concat -safe 0 -i sequence.ffconcat "
                    + "-fps_mode vfr -pix_fmt yuv420p -c:v libx264 '" + Path.Combine(options.output, clip.src) + "'";
                manifest.pendingClips.Add(clip);

                List<Texture2D> tiles;
                if (!stripTiles.TryGetValue(pair.Key, out tiles) || tiles.Count == 0)
                {
                    continue;
                }
                Ratio r = FindRatio(id);
                int tileWidth = tiles[0].width;
                int tileHeight = tiles[0].height;
                // Columns fit a 2556-pixel span with 4-pixel gutters. Example: 16:9 tiles 320 wide
                // give 2556/324 = 7 columns and a 2272-wide canvas, and 16:10 tiles 288 wide give
                // 8 columns and 2340.
                int cols = Mathf.Min(tiles.Count, Mathf.Max(1, 2556 / (tileWidth + 4)));
                int canvasWidth = cols * (tileWidth + 4) + 4;
                int canvasHeight = tileHeight + 8;
                Texture2D strip = new Texture2D(canvasWidth, canvasHeight, TextureFormat.RGB24, false);
                Color32[] fill = new Color32[canvasWidth * canvasHeight];
                for (int i = 0; i < fill.Length; i++)
                {
                    fill[i] = new Color32(0x12, 0x16, 0x1a, 0xff);
                }
                strip.SetPixels32(fill);
                for (int i = 0; i < cols; i++)
                {
                    // Spread the sampled frames left->right in time.
                    Texture2D tile = tiles[cols == 1 ? 0 : Mathf.RoundToInt((float)i * (tiles.Count - 1) / (cols - 1))];
                    // Example: 12 tiles over 7 columns picks tiles 0,2,4,6,7,9,11, since 5.5
                    // rounds to even.
                    strip.SetPixels32(4 + i * (tileWidth + 4), 4, tileWidth, tileHeight, tile.GetPixels32());
                }
                strip.Apply();
                string stripRel = "assets/" + cell + "-" + id + "-closer-pan-strip.png";
                File.WriteAllBytes(Path.Combine(options.output, stripRel), strip.EncodeToPNG());
                UnityEngine.Object.Destroy(strip);
                manifest.captures.Add(new Capture
                {
                    id = cell + "/" + id + "/closer-pan/strip",
                    ratio = r.label,
                    ratioId = id,
                    device = r.device,
                    priority = r.priority,
                    mode = "closer-pan-strip",
                    stage = "pan-strip",
                    width = canvasWidth,
                    height = canvasHeight,
                    src = stripRel,
                    cell = cell,
                    cameraOnly = true,
                    hudIncluded = false,
                    render = "URP SingleCameraRequest tiles",
                    note = cols + " evenly spaced 30 fps frames, left->right, of the proposed closer camera from Fire to the next carrier (each tile "
                        + tileWidth + "x" + tileHeight + "). Camera-only, no HUD."
                });
                // Once the strip is written the tiles are destroyed and the list is emptied, so
                // Finish finds nothing left to free for this clip.
                foreach (Texture2D tile in tiles)
                {
                    UnityEngine.Object.Destroy(tile);
                }
                tiles.Clear();
            }
        }

        // Re-poses a COPY of the production pose (orthographic translation only:
        // rotation never changes, the whole view moves as a 2-D transform in the
        // shared view plane) and renders it into a PNG-sized RenderTexture through
        // URP, then restores the production pose and targetTexture in the same
        // frame.
        Texture2D RenderView(View v, int width, int height, out Vector3 posedAt)
        {
            // Every camera setting changed below is saved first and put back in the finally block,
            // even when the render throws.
            Camera cam = duel.ArenaCamera;
            Transform t = cam.transform;
            Vector3 persistedPosition = t.position;
            Quaternion persistedRotation = t.rotation;
            Rect persistedRect = cam.rect;
            float persistedSize = cam.orthographicSize;
            float persistedAspect = cam.aspect;
            RenderTexture persistedTarget = cam.targetTexture;
            // A new RenderTexture with a 24-bit depth buffer is made for each render and released
            // in the finally block.
            var target = new RenderTexture(width, height, 24, RenderTextureFormat.ARGB32);
            target.Create();
            try
            {
                // Only the position changes, along the base right and up axes; the rotation stays
                // baseRot.
                posedAt = basePos + baseRight * v.px + baseUp * v.py;
                t.SetPositionAndRotation(posedAt, baseRot);
                cam.rect = new Rect(0f, 0f, 1f, 1f);
                cam.orthographicSize = v.size;
                // The camera aspect equals the target's pixel aspect, so world units stay square
                // in every PNG.
                cam.aspect = (float)width / height;
                UniversalRenderPipeline.SingleCameraRequest request = new UniversalRenderPipeline.SingleCameraRequest
                {
                    destination = target
                };
                // The render request writes straight into the target; the texture is then read
                // back through RenderTexture.active, which is restored afterwards.
                RenderPipeline.SubmitRenderRequest(cam, request);
                RenderTexture prev = RenderTexture.active;
                RenderTexture.active = target;
                var tex = new Texture2D(width, height, TextureFormat.RGB24, false);
                tex.ReadPixels(new Rect(0f, 0f, width, height), 0, 0);
                tex.Apply();
                RenderTexture.active = prev;
                return tex;
            }
            finally
            {
                // Restored in the same frame, so the live camera never shows a re-posed view on
                // screen.
                t.SetPositionAndRotation(persistedPosition, persistedRotation);
                cam.rect = persistedRect;
                cam.orthographicSize = persistedSize;
                cam.aspect = persistedAspect;
                cam.targetTexture = persistedTarget;
                target.Release();
                UnityEngine.Object.Destroy(target);
            }
        }

        // Records one evidence row for a render view.
        void Emit(Ratio r, string mode, string stage, View v, int width, int height, int framesSinceFire, string extra)
        {
            // Both checks run before the render, so a view outside the art or a wrong pixel aspect
            // is recorded even though the PNG is still written.
            Check(InsideArt(v, art), cellId + " " + r.id + " " + mode + " " + stage + " inside registered art");
            Check(Mathf.Abs(width / (float)height - r.Aspect) < 0.0001f, r.id + " pixel aspect");

            // Names are unique per cell, ratio, mode and stage, so no render overwrites another.
            string src = "assets/" + cellId + "-" + r.id + "-" + mode + "-" + stage + ".png";
            Vector3 posedAt;
            Texture2D tex = RenderView(v, width, height, out posedAt);
            File.WriteAllBytes(Path.Combine(options.output, src), tex.EncodeToPNG());
            UnityEngine.Object.Destroy(tex);

            var cap = new Capture
            {
                id = cellId + "/" + r.id + "/" + mode + "/" + stage,
                ratio = r.label,
                ratioId = r.id,
                device = r.device,
                priority = r.priority,
                mode = mode,
                stage = stage,
                width = width,
                height = height,
                src = src,
                cell = cellId,
                cameraOnly = true, // render-camera-only read; IMGUI HUD never in it
                hudIncluded = false,
                render = "URP SingleCameraRequest -> RenderTexture "
                    + width + "x" + height + " (production SceneCamera re-posed, restored same frame)",
                postProcessing = duel.ArenaCamera.GetUniversalAdditionalCameraData().renderPostProcessing,
                insideArt = InsideArt(v, art),
                orthoSize = v.size,
                viewCentreX = 24f + v.px,
                viewCentreY = v.py,
                visibleWidthFraction = v.Rect.width / (2f * art.halfW),
                visibleHeightFraction = v.Rect.height / (2f * art.halfH),
                simFrame = Time.frameCount,
                framesSinceFire = framesSinceFire,
                cameraPosition = posedAt,
                cameraRotation = baseRot
            };
            // shotLift is measured differently by mode. Closer views compare with the rest target
            // of the current active carrier; overviews compare with a freshly computed overview at
            // the current rest lift.
            View ov = Overview(frame, r.Aspect, RestLift());
            cap.shotLift = mode == "closer" ? v.py - (Input().activeSupportY
                + (0.5f - manifest.closerPolicy.restSupport) * 2f * v.size) : v.py - ov.py;
            cap.panFromRest = v.px;
            Visibility(cap, v, width, height);
            // The whole arena counts as visible only when both fractions reach 0.999, which is why
            // cover-cropped overviews are reported as partial.
            cap.wholeArenaVisible = cap.visibleWidthFraction >= 0.999f && cap.visibleHeightFraction >= 0.999f;

            // The note is built from fixed sentences and the counts above, in a fixed order, and
            // joined with spaces.
            var notes = new List<string>();
            notes.Add(mode == "overview"
                ? "Production FitSuite frame (centred registration, rest lift; shot pan room here up=" + Fmt(LiftUp(r)) + ")."
                : "PROPOSED closer camera x" + r.zoom.ToString("0.00", CultureInfo.InvariantCulture)
                  + " (proof-only, not production).");
            notes.Add("Shows " + Mathf.RoundToInt(cap.visibleWidthFraction * 100f) + "% of arena width, "
                + Mathf.RoundToInt(cap.visibleHeightFraction * 100f) + "% of art height"
                + (cap.wholeArenaVisible ? "." : " (cover crop; NOT whole arena)."));
            if (!cap.allActorsVisible)
            {
                notes.Add("Not all actors visible: " + cap.unitsPartial + " carrier(s) clipped, " + cap.unitsOff + " off-screen.");
            }
            else
            {
                notes.Add("All " + cap.livingUnits + " living carriers fully in frame.");
            }
            if (stage == "flight")
            {
                notes.Add(cap.ballVisible ? "Ball in frame." : "Ball has left the frame (allowed by the modest-lift policy).");
            }
            if (stage == "impact" || stage == "aftermath")
            {
                notes.Add(cap.impactVisible ? "Impact point in frame." : "Impact point outside this frame.");
            }
            if (cap.hudOverlapUnitsEstimate > 0)
            {
                notes.Add("Estimated " + cap.hudOverlapUnitsEstimate
                    + " carrier(s) under HUD consoles at this size (HUD not drawn; geometry estimate).");
            }
            notes.Add("Camera-only render: IMGUI HUD/tags not included"
                + (cap.postProcessing ? "; production post-processing on." : "; post-processing off."));
            if (r.priority == "diagnostic")
            {
                notes.Add("Diagnostic shape only.");
            }
            if (extra != null)
            {
                notes.Add(extra);
            }
            cap.note = string.Join(" ", notes.ToArray());
            manifest.captures.Add(cap);
        }

        float LiftUp(Ratio r)
        {
            float up, down;
            LiftRoom(frame, r.Aspect, out up, out down);
            return up;
        }

        static string Fmt(float v)
        {
            return v.ToString("0.00", CultureInfo.InvariantCulture);
        }

        void Visibility(Capture cap, View v, int width, int height)
        {
            Rect view = v.Rect;
            // The HUD layout is computed in logical points for this PNG's pixel size, not for the
            // window, so overlap is only an estimate for that size.
            float scale = MM2CarrierOverlay.Scale(width, height);
            MM2CarrierOverlay.Layout hud = MM2CarrierOverlay.Compute(new Rect(0f, 0f, width / scale, height / scale));
            for (int i = 0; i < duel.UnitCount; i++)
            {
                if (!duel.Living(i))
                {
                    cap.unitVisibility.Add(i + ":KO");
                    continue;
                }
                cap.livingUnits++;
                Vector3 wp = duel.CarrierPosition(i);
                // Each carrier box spans from its support point to its scaled roster height,
                // MM2LayeredBody.HalfWidth to either side, in view-plane coordinates.
                float carrierHeight = MM2Roster.Height(duel.KindOf(i)) * MM2CameraFraming.CarrierHeightScale;
                float top = ViewY(wp + Vector3.up * carrierHeight);
                float mid = ViewX(wp);
                float bottom = ViewY(wp);
                var box = new Rect(mid - MM2LayeredBody.HalfWidth, Mathf.Min(bottom, top),
                    2 * MM2LayeredBody.HalfWidth, Mathf.Abs(top - bottom));
                Seen seen = Classify(view, box);
                if (seen == Seen.Full)
                {
                    cap.unitsFull++;
                }
                else if (seen == Seen.Partial)
                {
                    cap.unitsPartial++;
                }
                else
                {
                    cap.unitsOff++;
                }
                // HUD overlap is tested only for carriers at least partly in frame, and only
                // against the consoles.
                bool overlap = seen != Seen.Off && hud.OverlapsConsole(ToLogical(view, box, width, height, scale));
                if (overlap)
                {
                    cap.hudOverlapUnitsEstimate++;
                }
                cap.unitVisibility.Add(i + ":side" + duel.SideOf(i) + ":" + seen + (overlap ? ":hud-overlap-est" : ""));
            }
            // True only when every living carrier is fully in frame; one clipped carrier makes it
            // false.
            cap.allActorsVisible = cap.unitsFull == cap.livingUnits;
            // The ball counts only while it is flying; its view-plane point must lie in the view
            // rectangle.
            cap.ballVisible = hasBall
                && view.Contains(new Vector2(ViewX(new Vector3(ball.x, ball.y, 0f)), ViewY(new Vector3(ball.x, ball.y, 0f))));
            // Before Fire, impactPoint is stale or zero, so fireFrame gates the impact test.
            cap.impactVisible = fireFrame >= 0 && view.Contains(new Vector2(ViewX(new Vector3(impactPoint.x, impactPoint.y, 0f)),
                ViewY(new Vector3(impactPoint.x, impactPoint.y, 0f))));
        }

        // ----------------------------------------------------------- native window

        void WindowCapture(string stage)
        {
            Texture2D snap = null;
            Texture2D dst = null;
            try
            {
                // This is the real backbuffer, so unlike the RenderTexture frames it includes the
                // IMGUI HUD.
                snap = ScreenCapture.CaptureScreenshotAsTexture();
                int width = snap.width;
                int height = snap.height;
                var src = snap;
                // Example: a 3840x2160 window is scaled to 2560 x round(1440) = 1440, keeping its
                // shape.
                if (width > MaxStripWidth)
                {
                    int targetHeight = Mathf.RoundToInt(height * (float)MaxStripWidth / width);
                    RenderTexture tmp = RenderTexture.GetTemporary(MaxStripWidth, targetHeight, 0, RenderTextureFormat.ARGB32);
                    Graphics.Blit(snap, tmp);
                    RenderTexture prev = RenderTexture.active;
                    RenderTexture.active = tmp;
                    dst = new Texture2D(MaxStripWidth, targetHeight, TextureFormat.RGB24, false);
                    dst.ReadPixels(new Rect(0f, 0f, MaxStripWidth, targetHeight), 0, 0);
                    dst.Apply();
                    RenderTexture.active = prev;
                    RenderTexture.ReleaseTemporary(tmp);
                    src = dst;
                }
                var rel = "assets/" + cellId + "-window-actual-ui-" + stage + ".png";
                File.WriteAllBytes(Path.Combine(options.output, rel), src.EncodeToPNG());
                // The window's shape is recorded as width over height, for example 1.778:1, with
                // the height floored at 1.
                float aspect = (float)Screen.width / Mathf.Max(1, Screen.height);
                manifest.captures.Add(new Capture
                {
                    id = cellId + "/window/actual-ui/" + stage,
                    ratio = aspect.ToString("0.000", CultureInfo.InvariantCulture) + ":1",
                    ratioId = "window",
                    device = "Current native window " + Screen.width + "x" + Screen.height,
                    priority = "reference",
                    mode = "window-actual-ui",
                    stage = stage,
                    width = src.width,
                    height = src.height,
                    src = rel,
                    cell = cellId,
                    cameraOnly = false,
                    hudIncluded = true,
                    render = "ScreenCapture.CaptureScreenshotAsTexture (backbuffer incl. IMGUI HUD)"
                        + (dst != null ? ", downscaled to 2560 wide" : ""),
                    note = "Actual game window with the real HUD at its own shape (not one of the sample ratios); production camera incl. live presentation state."
                });
            }
            catch (Exception ex)
            {
                // A failed capture is recorded as a check failure and the cell continues.
                Check(false, cellId + " window capture: " + ex.Message);
            }
            finally
            {
                if (snap) UnityEngine.Object.Destroy(snap);
                if (dst) UnityEngine.Object.Destroy(dst);
            }
        }

        // ---------------------------------------------------------------- policy

        void BuildPolicy()
        {
            // The policy rows come from the current frame with zero rest lift, so they describe
            // geometry alone and do not depend on presentation state.
            foreach (Ratio r in Ratios)
            {
                View ov = Overview(frame, r.Aspect, 0f);
                float up, down;
                LiftRoom(frame, r.Aspect, out up, out down);
                float size = CloserSize(frame, r.Aspect, r.zoom);
                // closerLiftRoom is the art above the fitted half height minus the closer half
                // height, floored at 0. The closer text quotes the shot lift as the smaller of
                // maxLift and halfH - size.
                manifest.policy.Add(new RatioPolicy
                {
                    ratio = r.label,
                    device = r.device,
                    priority = r.priority,
                    overviewVisibleWidth = ov.Rect.width,
                    overviewVisibleFraction = (ov.Rect.width / (2f * art.halfW)),
                    productionLiftUp = up,
                    productionLiftDown = down,
                    closerZoom = r.zoom,
                    closerSize = size,
                    closerLiftRoom = Mathf.Max(0f, art.halfH + art.above - size),
                    overview = "Production cover fit: full art height, "
                        + Mathf.RoundToInt((ov.Rect.width / (2f * art.halfW)) * 100f)
                        + "% of the 48-unit width centred; shot lift room " + Fmt(up) + ".",
                    closer = r.priority == "diagnostic"
                        ? "Diagnostic only: same height, lateral follow of the active carrier."
                        : "Active-carrier camera x" + r.zoom.ToString("0.00", CultureInfo.InvariantCulture)
                        + " (" + Mathf.RoundToInt(size * 2f * r.Aspect) + " units wide), lead "
                        + manifest.closerPolicy.lead + " of half-width, flight pan <= "
                        + manifest.closerPolicy.panLimit + " half-width, shot lift <= "
                        + Fmt(Mathf.Min(manifest.closerPolicy.maxLift, art.halfH - size)) + ".",
                    limitation = (ov.Rect.width / (2f * art.halfW)) >= 0.999f
                        ? "None horizontally."
                        : "The registered art is finite (6336x2688, no art beyond its edges): at "
                            + r.label + " the overview cannot contain the whole 48-unit arena without letterboxing or new side art; carriers near the ends can be clipped (see per-frame unitVisibility)."
                });
            }
            // These texts are fixed strings, apart from the art figures formatted into
            // artBoundary.
            manifest.renderMethod =
                "Per stage, one end-of-frame: production SceneCamera re-posed (orthographic translation of the fixed registration pose; rotation unchanged) and rendered by URP SingleCameraRequest into an RGB RenderTexture at each sample ratio, then restored before the next simulated frame. Pixels are never stretched: camera aspect == RenderTexture aspect.";
            manifest.hudTruth =
                "RenderTexture frames are CAMERA-ONLY: the IMGUI HUD, health tags and power badge are not drawn. HUD overlap is a geometric estimate from MM2CarrierOverlay.Compute at each pixel size. One window-actual-ui frame per cell is a real backbuffer capture with the HUD at the native window's own shape.";
            manifest.artBoundary = "Approved art 6336x2688 at fixed registration (48 x 20.364 units centred on (24,7)); ArtAbove/ArtBelow = "
                + Fmt(art.above) + "/" + Fmt(art.below) + ". Every frame is clamped inside it (insideArt); nothing outside the source art is revealed.";
            manifest.proposedCameraPolicy =
                "PROPOSAL (not applied to production). "
                + "1) Keep the production FitSuite overview for menus/turn start and on 21:9 (99% width). "
                + "2) Mac 16:10, iPad 4:3 and TV 16:9 are horizontally cropped by the finite art (68%/57%/75% width): use an active-carrier turn camera at x1.2-1.25 that leads 0.18 half-width toward the target, pans gently (<=0.4 half-width, 35% of the ball's offset) during flight, lifts at most 1.6 units (the ball may leave the top), eases to the crater for the aftermath and then laterally to the next carrier. Treat the arena as larger than the view; do not claim the overview shows everyone at these ratios. "
                + "3) Landscape phones (19.5:9, 92% width): same camera at x1.3 for readability. "
                + "4) Portrait is diagnostic only. "
                + "5) Containing every carrier at 4:3 would need either letterboxing or extra registered side art; neither exists today.";
        }

        void Finish(string error)
        {
            // Finish runs only once, however many paths call it: an error, normal completion, or
            // application quit.
            if (finished)
            {
                return;
            }
            finished = true;
            running = false;
            // Coroutines are stopped before any restore, so Drive cannot go on moving the menu or
            // duel.
            StopAllCoroutines();
            Time.captureFramerate = savedCaptureFramerate;
            try
            {
                // The saved arena and terrain are reselected in the same order Cell uses, and a
                // match with the saved sizes is restarted before the main menu opens. A failure
                // here is appended to the error.
                if (menu != null && duel != null)
                {
                    menu.SelectTerrain(MM2TerrainKind.Standard);
                    menu.SelectArena(savedArena);
                    if (savedTerrain != MM2TerrainKind.Standard)
                    {
                        menu.SelectTerrain(savedTerrain);
                    }
                    menu.ConfigureMatch(savedSize, savedPeople);
                    menu.StartPair();
                    menu.OpenMain();
                }
            }
            catch (Exception ex)
            {
                error = error + " restore: " + ex.Message;
            }
            // Each key is restored to its saved value, or deleted if it did not exist before.
            if (hadArenaPref)
            {
                PlayerPrefs.SetString("Moonmail2.Arena.v1", arenaPref);
            }
            else
            {
                PlayerPrefs.DeleteKey("Moonmail2.Arena.v1");
            }
            if (hadTerrainPref)
            {
                PlayerPrefs.SetInt("mm2.terrain.approved.v1", terrainPref);
            }
            else
            {
                PlayerPrefs.DeleteKey("mm2.terrain.approved.v1");
            }
            PlayerPrefs.Save();
            // Compared with the same defaults used when saving, so an absent key that stays absent
            // also counts as restored.
            manifest.preferencesRestored = PlayerPrefs.GetString("Moonmail2.Arena.v1", "") == arenaPref
                && PlayerPrefs.GetInt("mm2.terrain.approved.v1", 0) == terrainPref;
            // Frees tiles that never reached a strip, for example when a cell ended early.
            foreach (var tiles in stripTiles.Values)
            {
                foreach (Texture2D t in tiles)
                {
                    if (t) UnityEngine.Object.Destroy(t);
                }
            }
            manifest.failure = error ?? "";
            manifest.captureCount = manifest.captures.Count;
            manifest.seconds = Time.realtimeSinceStartup - started;
            // A run with zero recorded shots is never complete, even if nothing failed.
            manifest.completed = error == null && manifest.failures == 0 && manifest.preferencesRestored && manifest.shots.Count > 0;
            try
            {
                // The manifest is written only when an output path was parsed. A write failure is
                // logged and does not change the pass or fail line.
                if (options.output != null)
                {
                    Directory.CreateDirectory(options.output);
                    File.WriteAllText(Path.Combine(options.output, "manifest.json"), JsonUtility.ToJson(manifest, true));
                }
            }
            catch (Exception ex)
            {
                Debug.LogError(Log + " manifest write: " + ex.Message);
            }
            Debug.Log(Log + " " + (manifest.completed ? "PASS" : "FAIL") + " captures="
                + manifest.captureCount + " checks=" + manifest.checks + " failures=" + manifest.failures
                + " pendingClips=" + manifest.pendingClips.Count + " nativeVisualAccepted=false out="
                + options.output + (error != null ? " error=" + error : ""));
            // The process quits only when ExitFlag was given, with exit code 0 on a complete run
            // and 1 otherwise.
            if (options.exit)
            {
                Application.Quit(manifest.completed ? 0 : 1);
            }
        }

        void OnApplicationQuit()
        {
            // Quitting mid-run still restores state and writes a failed manifest.
            if (running)
            {
                Finish("application quit before completion");
            }
        }
    }
}
