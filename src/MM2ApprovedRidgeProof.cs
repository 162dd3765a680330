/*
 * Drives the running game through real menu, turn and pointer flows as a development-only proof,
 * recording numbered screenshots and a JSON manifest. Attach adds the component to the scene host
 * when a launch flag is present. Update waits for the ordinary cold Main page, validates the
 * output folder once and calls Begin, which snapshots the menu selection and arena preference.
 * Guard then steps a stack of nested coroutines, so any Require that throws ends the run through
 * Finish. Finish restores the menu and the preference and writes the collected frames, shots and
 * cycles. The default mode exercises the Central Ridge, and compact mode cycles through the public
 * Standard arenas.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Moonmail2 {
    /// <summary>
    /// Execution order 1100 makes Unity run this component's Update after scripts with a lower
    /// order value in the same frame.
    /// </summary>
    [DefaultExecutionOrder(1100)]
    public sealed class MM2ApprovedRidgeProof : MonoBehaviour {
        /// <summary>
        /// Either this flag or CompactFlag makes Attach add the component.
        /// </summary>
        public const string Flag = "--mm2-approved-ridge-proof";
        /// <summary>
        /// TryOutput accepts this flag only as a separate argument followed by the path; the "="
        /// form is refused.
        /// </summary>
        public const string OutputFlag = "--mm2-approved-ridge-out";
        /// <summary>
        /// Besides attaching the proof, this flag alone selects compact mode in Attach.
        /// </summary>
        public const string CompactFlag = "--mm2-compact-standard-proof";
        /// <summary>
        /// TryCompactOutput rewrites this flag to OutputFlag, so both modes go through the same
        /// validation.
        /// </summary>
        public const string CompactOutputFlag = "--mm2-compact-standard-out";
        /// <summary>
        /// Wall-clock budget in real seconds from Begin; Update calls Finish with a failure message
        /// once it is exceeded.
        /// </summary>
        public const float MaxSeconds = 160f;
        /// <summary>
        /// Capture throws once this many screenshots have been written in the default mode.
        /// </summary>
        public const int MaxPng = 80;
        /// <summary>
        /// Compact mode gets a longer budget because it cycles through several arenas.
        /// </summary>
        public const float CompactMaxSeconds = 180f;
        public const int CompactMaxPng = 100;
        [System.Serializable]
        public sealed class Frame {
            public string file;
            public string stage;
            public string phase;
            public string arenaId;
            public string terrain;
            public string menuPage;
            /// <summary>
            /// Time.frameCount at capture, not a sequence index.
            /// </summary>
            public int frame;
            public int width;
            public int height;
            public int shots;
            public int impacts;
            public int active;
            /// <summary>
            /// Holds -2 when no HUD component is present.
            /// </summary>
            public int marker;
            public int unitCount;
            public int humanCount;
            public bool registeredRidge;
            public bool cpuTurn;
            public bool livePower;
            public bool powerBadge;
            public int owner;
            public float wind;
            public int windLevel;
            public float[] health;
            public Rect windRect;
            public Rect powerRect;
            public Rect powerBadgeRect;
            /// <summary>
            /// Holds -1 when no HUD component is present.
            /// </summary>
            public int powerPercent;
            /// <summary>
            /// Real seconds since Begin, not since startup.
            /// </summary>
            public float seconds;
            public float ortho;
            public float aspect;
            public float restLift;
            public float crest;
            /// <summary>
            /// Largest vertical gap between any of the four carrier feet and the terrain height
            /// under them.
            /// </summary>
            public float contactError;
            public Vector3 cameraPosition;
            public Rect viewport;
            public Vector3[] feet;
            /// <summary>
            /// Left at zero unless the terrain is the approved Ridge, where the foot is mapped
            /// through ridge UVs into a 1918 by 820 pixel grid with y flipped.
            /// </summary>
            public Vector2[] imageFeet;
            public Rect[] bodyBoundsLogical;
            public Rect[] hpTagsLogical;
            public float hudScale;
            public bool hdr;
            public bool diagnosticOverlay;
            /// <summary>
            /// The same 385-sample profile that Heights returns.
            /// </summary>
            public float[] heights;
            public int meshTriangles;
            public int skinRevision;
            public int debris;
            public int settledDebris;
            public int fractureTriangles;
            public int fragments;
            public int copperStubs;
            public bool fractureShaderBound;
            /// <summary>
            /// Largest gap between a fragment foot and the visible surface, with 99 used when the
            /// surface sample is NaN.
            /// </summary>
            public float fragmentSupportError;
        }

        [System.Serializable]
        public sealed class Shot {
            public int unit;
            public int turn;
            public float angle;
            public float power;
            public float wind;
            /// <summary>
            /// Contact point forecast by the aim search, compared against the actual point in
            /// PullShot.
            /// </summary>
            public Vector2 expected;
            public Vector2 actual;
            /// <summary>
            /// Area in square units found by summing each sample's height drop times the 0.125
            /// sample spacing.
            /// </summary>
            public float removedArea;
            /// <summary>
            /// Height drop at x = 24, which is sample index 192 of the profile.
            /// </summary>
            public float crestRemoval;
            public bool front;
            public bool realRelease;
        }
        [System.Serializable]
        public sealed class StandardCycle {
            public string arenaId;
            public int humans;
            public int units;
            public int humanShots;
            public int cpuShots;
            public int turns;
            public bool sawCpuThinking;
            public bool sawCpuFlight;
            public bool realRelease;
            public bool rematch;
        }
        [System.Serializable]
        private sealed class Result {
            public bool completed;
            public bool nativeAccepted = false;
            public bool artAccepted = false;
            public bool physicalInputTested = false;
            public bool diagnosticDamageInjected = false;
            public bool crestChanged;
            public bool walked;
            public bool resetClean;
            public bool switchedClean;
            public bool coldBootVerified;
            public bool compactStandard;
            public string failure;
            public string foregroundSha256;
            public string backgroundSha256;
            public string targetSha256;
            public string method;
            public float seconds;
            public int pngCount;
            public List<Frame> frames;
            public List<Shot> shots;
            public List<StandardCycle> standardCycles;
        }

        /// <summary>
        /// The three lists accumulate over the whole run and are handed to Result at Finish.
        /// </summary>
        private readonly List<Frame> frames = new List<Frame>();
        private readonly List<Shot> shots = new List<Shot>();
        private readonly List<StandardCycle> standardCycles = new List<StandardCycle>();
        /// <summary>
        /// Set on the first frame Bind succeeds, so output validation and Begin happen at most
        /// once, even after a refusal.
        /// </summary>
        private bool attempted;
        /// <summary>
        /// True from Begin until Finish; it gates the time limit, the Guard loop and re-entry into
        /// Finish.
        /// </summary>
        private bool running;
        /// <summary>
        /// True only once an output folder has been accepted; Capture writes nothing without it.
        /// </summary>
        private bool capture;
        /// <summary>
        /// Switched on around specific diagnostic captures and copied into each Frame.
        /// </summary>
        private bool diagnosticOverlay;
        /// <summary>
        /// Records whether the arena preference key existed at Begin, so Finish can delete it
        /// rather than write back an empty value.
        /// </summary>
        private bool hadArenaPreference;
        private bool compact;
        private bool coldBootVerified;
        private string savedArenaPreference;
        /// <summary>
        /// realtimeSinceStartup at Begin, the base for the limit and for every elapsed-time field.
        /// </summary>
        private float started;
        private string output;
        private MM2Menu menu;
        private MM2Duel duel;
        private MM2Scene scene;
        /// <summary>
        /// Counts screenshots written; it also supplies each file's numeric prefix.
        /// </summary>
        private int captures;
        private bool crestChanged;
        private bool walked;
        private bool resetClean;
        private bool switchedClean;
        /// <summary>
        /// Menu selections captured in Begin and re-applied by Finish.
        /// </summary>
        private MM2TerrainKind savedTerrain;
        private string savedArena;
        private int savedPeople;
        public bool Finished { get; private set; }
        public string Failure { get; private set; }
        public bool Succeeded => Finished && string.IsNullOrEmpty(Failure);
        /// <summary>
        /// Returns false outside development builds, leaving the error empty. It scans every
        /// argument: any "=" form or a second copy of the flag is refused. The argument after the
        /// flag must exist and must not start with "--". For example, the args [OutputFlag, X] give
        /// index 0 and pass X on. The path then goes to MM2MenuTerrainProof.TryOutput, re-packed as
        /// that proof's own flag pair, so both proofs share one set of path rules.
        /// </summary>
        public static bool TryOutput(string[] args, bool development, out string path, out string error) {
            path = null; error = "";
            if (!development) return false;
            int index = -1;
            for (int i = 0; i < args.Length; i++) {
                if (args[i].StartsWith("--mm2-approved-ridge-out=", System.StringComparison.Ordinal)) {
                    error = "Use a separate fresh absolute output argument.";
                    return false;
                }
                if (args[i] != OutputFlag) continue;
                if (index >= 0) { error = "Duplicate output flag."; return false; }
                index = i;
            }
            // Catches the flag as the last argument and a missing path where another flag follows
            // instead.
            if (index < 0 || index + 1 >= args.Length || args[index + 1].StartsWith("--")) {
                error = "Explicit fresh output is required.";
                return false;
            }
            return MM2MenuTerrainProof.TryOutput(new[] { "--mm2-root-menu-out", args[index + 1] }, true, out path, out error);
        }
        public static bool TryCompactOutput(string[] args, bool development, out string path, out string error) {
            // The array is cloned so the shared launch argument array is not rewritten.
            string[] mapped=(string[])args.Clone();
            for(int i=0;i<mapped.Length;i++)
                if(mapped[i]==CompactOutputFlag)mapped[i]=OutputFlag;
                else if(mapped[i].StartsWith("--mm2-compact-standard-out=",System.StringComparison.Ordinal))
                    mapped[i]="--mm2-approved-ridge-out=";
            return TryOutput(mapped,development,out path,out error);
        }
        /// <summary>
        /// Runs every frame until it succeeds. It re-resolves the sibling menu, duel and scene
        /// components and returns true only when terrain exists, the Main page is showing and the
        /// duel has started a turn.
        /// </summary>
        bool Bind() {
            menu = GetComponent<MM2Menu>(); duel = GetComponent<MM2Duel>(); scene = GetComponent<MM2Scene>();
            return menu && duel && scene && scene.Terrain && menu.Current == MM2Menu.Page.Main && duel.TurnNumber > 0;
        }
        // Opt-in: either flag puts the proof on the scene object; the compact flag picks the
        // eight-Standard mode.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Attach() {
            // The scene is searched only when a flag is present, so ordinary launches pay nothing.
            MM2Scene host = MM2LaunchArgs.Has(Flag) || MM2LaunchArgs.Has(CompactFlag) ? FindFirstObjectByType<MM2Scene>() : null;
            if (host != null) host.gameObject.AddComponent<MM2ApprovedRidgeProof>().compact = MM2LaunchArgs.Has(CompactFlag);
        }
        // Begins once on the ordinary cold Main with an accepted fresh output; the wall limit
        // then bounds the whole run.
        void Update() {
            // The limit is checked before the attempted early return so it keeps running after
            // Begin.
            float limit = compact ? CompactMaxSeconds : MaxSeconds;
            if (running && Time.realtimeSinceStartup - started > limit) Finish(limit + " s limit");
            if (attempted || !Bind()) return;
            attempted = true;
            string error;
            capture = compact ? TryCompactOutput(MM2LaunchArgs.All, true, out output, out error)
                : TryOutput(MM2LaunchArgs.All, true, out output, out error);
            // A refusal is logged and, because attempted is already set, never retried; no
            // coroutine starts and Finish is never called.
            if (!capture) { Debug.LogError((compact ? "MM2_COMPACT_STANDARD_PROOF" : "MM2_APPROVED_RIDGE_PROOF") + " FAIL refused: " + error); return; }
            Directory.CreateDirectory(output);
            Begin();
        }
        void Begin() {
            // The preference is read before any menu call so Finish can put back exactly what was
            // there.
            hadArenaPreference = PlayerPrefs.HasKey("Moonmail2.Arena.v1");
            savedArenaPreference = PlayerPrefs.GetString("Moonmail2.Arena.v1", "");
            savedTerrain = menu.SelectedTerrain; savedArena = menu.SelectedArenaId; savedPeople = menu.People;
            running = true; started = Time.realtimeSinceStartup; StartCoroutine(Guard());
        }
        /// <summary>
        /// Steps nested coroutines by hand so one try/catch covers every step, since C# forbids
        /// yield inside a try that has a catch. Each pass advances the top enumerator. A yielded
        /// IEnumerator is pushed and driven on the next pass rather than handed to Unity. Other
        /// yields such as null or WaitForEndOfFrame go to Unity, and exhausted enumerators are
        /// popped so the parent resumes. Any exception ends the run with its full text. Draining
        /// the stack while still running counts as success.
        /// </summary>
        IEnumerator Guard() {
            var stack = new Stack<IEnumerator>();
            stack.Push(FromOrdinaryBoot());
            while (running && stack.Count > 0) {
                bool moved;
                object yielded = null;
                System.Exception failed = null;
                try { moved = stack.Peek().MoveNext(); if (moved) yielded = stack.Peek().Current; }
                catch (System.Exception error) { moved = false; failed = error; }
                if (failed != null) { Finish(failed.ToString()); yield break; }
                if (!moved) { stack.Pop(); continue; }
                if (yielded is IEnumerator nested) stack.Push(nested);
                else yield return yielded;
            }
            if (running) Finish();
        }
        /// <summary>
        /// Every check in the proof throws here, and Guard turns the exception into the run's
        /// failure.
        /// </summary>
        static void Require(bool ok, string why) {
            if (!ok) throw new System.InvalidOperationException("Approved Ridge proof: " + why);
        }
        /// <summary>
        /// Waits up to 18 real seconds for the duel to settle into a ready turn. It then gives
        /// input to the active owner, lets three frames pass and demands that the active unit can
        /// act.
        /// </summary>
        IEnumerator Ready() {
            float until = Time.realtimeSinceStartup + 18f;
            while (!duel.TurnReady) {
                Require(Time.realtimeSinceStartup < until, "turn/settle timeout");
                yield return null;
            }
            duel.SelectInputOwner(duel.ActiveOwner);
            for (int i = 0; i < 3; i++) yield return null;
            Require(duel.CanAct, "ordinary input owner cannot act");
        }
        /// <summary>
        /// Samples 385 heights at 0.125 spacing, covering x from 0 to 48; index 192 is x = 24.
        /// </summary>
        float[] Heights() {
            float[] heights = new float[385];
            for (int i = 0; i < heights.Length; i++) heights[i] = scene.Terrain.HeightAt(i * .125f);
            return heights;
        }
        /// <summary>
        /// Dead carriers are moved to (-10000, -10000) so the aim search cannot count them as
        /// targets. Living ones are sampled 1.1 above their position.
        /// </summary>
        Vector2[] Bodies() {
            var bodies = new Vector2[duel.UnitCount];
            for (int i = 0; i < bodies.Length; i++)
                bodies[i] = duel.Living(i) ? ((Vector2)duel.CarrierPosition(i) + Vector2.up * 1.1f) : new Vector2(-10000, -10000);
            return bodies;
        }
        /// <summary>
        /// Confirms the untouched boot state before anything is changed: Main page, blocked input,
        /// a public selected arena, four full-health carriers and the HUD and drag components. Each
        /// carrier must stand on supported ground within .001 of the terrain height.
        /// </summary>
        IEnumerator FromOrdinaryBoot() {
            Require(menu.Current == MM2Menu.Page.Main && duel.MenuOpen && duel.InputBlocked, "ordinary cold Main boundary missing");
            Require(MM2ArenaCatalog.Public(scene.ArenaId) && scene.ArenaId == scene.SelectedArenaId && scene.ArenaId == menu.SelectedArenaId, "cold selected/public world mismatch");
            Require(duel.UnitCount == 4 && duel.TeamSize == 2 && GetComponent<MM2Hud>() && GetComponent<MM2DragLaunch>(), "ordinary cold HUD/four carriers/M17 missing");
            for (int i = 0; i < 4; i++) {
                Vector3 p = duel.CarrierPosition(i);
                Require(duel.CarrierObject(i) && duel.Living(i) && duel.Health(i) == 100f, "cold carrier missing " + i);
                Require(MM2TeamSpawns.Supported(p.x, scene.Terrain.HeightAt) && Mathf.Abs(p.y - scene.Terrain.HeightAt(p.x)) < .001f, "cold carrier is not grounded " + i);
            }
            coldBootVerified = true;
            yield return Capture("ordinary-cold-main");
            // Yielding the nested routine makes Guard push it instead of Unity running it
            // separately.
            if (compact) yield return CompactExercise();
            else yield return Exercise();
        }
        /// <summary>
        /// For each public arena id, starts a Standard match and checks its setup. It then fires
        /// one human pull shot, waits for the CPU to think and fire, checks the turn and shot
        /// counts, then rematches. The final count check expects exactly eight public ids.
        /// </summary>
        IEnumerator CompactExercise() {
            MM2SoloOpponent cpu = GetComponent<MM2SoloOpponent>();
            Require(cpu != null, "ordinary CPU component absent");
            foreach (string id in MM2ArenaCatalog.PublicIds) {
                menu.SelectTerrain(MM2TerrainKind.Standard);
                Require(menu.SelectArena(id), "compact Standard selection " + id);
                menu.ConfigureMatch(2, 1);
                Require(menu.StartPair(), "compact Standard public entry " + id);
                yield return Ready();
                for (int i = 0; i < 8; i++) yield return null;
                Require(!scene.Terrain.ApprovedRidge && scene.Layered == null && scene.Boulder == null &&
                    duel.UnitCount == 4 && duel.HumanCount == 1, "compact route is not Standard/four units/one human");
                // Units 0 and 1 must be owned by player 0 and units 2 and 3 by -1.
                for (int i = 0; i < 4; i++) Require(duel.OwnerOf(i) == (i < 2 ? 0 : -1), "compact owner " + i);
                yield return Capture("compact-standard-" + id + "-rest");
                // Counters are taken before the human shot so the handoff check can measure
                // exactly two shots and two turns.
                int botShots = cpu.BotShots, shotCount = duel.ShotsFired, turn = duel.TurnNumber;
                yield return PullShot(80, 25, "compact-standard-" + id, false, Vector2.zero);
                bool thinking = false, cpuFlight = false;
                float until = Time.realtimeSinceStartup + 20f;
                // Loops until the CPU has fired and neither a flight, settling nor a computer turn
                // remains, with a 20-second budget. Each of the thinking and flight captures is
                // taken at most once.
                while (cpu.BotShots == botShots || duel.IsFlying || duel.Phase == "Settling" || duel.IsComputerTurn) {
                    Require(Time.realtimeSinceStartup < until && !duel.IsFinished, "compact actual CPU cycle timeout " + id);
                    if (!thinking && duel.IsComputerTurn && duel.Phase == "Ready") {
                        // While the CPU is thinking, the actionable unit must be the active one
                        // yet the human side must not be able to act.
                        Require(duel.ActionableUnit == duel.ActivePlayer && !duel.CanAct, "compact CPU thinking authority " + id);
                        thinking = true;
                        yield return Capture("compact-standard-" + id + "-cpu-thinking");
                    }
                    if (!cpuFlight && cpu.BotShots > botShots && duel.IsFlying) {
                        cpuFlight = true;
                        yield return Capture("compact-standard-" + id + "-cpu-flight");
                    }
                    yield return null;
                }
                yield return Ready();
                // The expected counts work out as one human and one CPU shot, so ShotsFired rises
                // by 2 and TurnNumber by 2, while BotShots rises by exactly 1.
                Require(thinking && cpuFlight && cpu.BotShots == botShots + 1 && duel.ShotsFired == shotCount + 2 && duel.TurnNumber == turn + 2,
                    "compact actual human/CPU handoff failed " + id);
                yield return Capture("compact-standard-" + id + "-human-handoff");
                int match = duel.MatchId;
                menu.Rematch();
                yield return Ready();
                // A rematch must advance MatchId by one and reset the shot and impact counters to
                // zero.
                bool rematch = duel.MatchId == match + 1 && duel.ShotsFired == 0 && duel.ImpactsResolved == 0;
                Require(rematch, "compact rematch failed " + id);
                standardCycles.Add(new StandardCycle { arenaId = id, humans = 1, units = 4,
                    humanShots = 1, cpuShots = cpu.BotShots - botShots, turns = 2,
                    sawCpuThinking = thinking, sawCpuFlight = cpuFlight, realRelease = true,
                    rematch = rematch });
            }
            Require(standardCycles.Count == 8, "compact probe did not complete all eight Standards");
        }
        /// <summary>
        /// Runs the Central Ridge sequence. It checks the camera and spawns against the ridge data,
        /// then fires two unrecorded approach shots so normal turns reach the front carrier. Three
        /// recorded aimed shots excavate the crest, followed by a walk, a rematch that must restore
        /// the exact profile, and a switch to a Standard arena that must leave no ridge backdrop.
        /// </summary>
        IEnumerator Exercise() {
            menu.SelectTerrain(MM2TerrainKind.CentralRidge);
            menu.ConfigureMatch(2, 2);
            Require(menu.StartPair(), "public Ridge StartPair refused");
            yield return Ready();
            for (int i = 0; i < 12; i++) yield return null;
            Require(scene.Terrain.ApprovedRidge && scene.Layered == null && scene.Boulder == null && duel.UnitCount == 4, "wrong public collision/cast entry");
            // This profile is the baseline for both the crest check and the rematch comparison.
            float[] original = Heights();
            // The aspect must stay within .005 of the fixed value.
            Require(Mathf.Abs(duel.ArenaCamera.aspect - 2.3391814f) < .005f, "fixed cinematic aspect changed");
            Require(Mathf.Abs(duel.ArenaCamera.orthographicSize - MM2ApprovedRidge.Data.viewHeight * .5f) < .02f, "fixed camera zoom changed");
            Require(Vector3.Distance(duel.ArenaCamera.transform.position, new Vector3(24, 17, -46)) < .02f, "intact camera registration drift");
            for (int i = 0; i < 4; i++) Require(Mathf.Abs(duel.CarrierPosition(i).x - MM2ApprovedRidge.Data.spawns[i]) < .001f, "image spawn mismatch " + i);
            yield return Capture("intact-beauty");
            diagnosticOverlay = true; yield return Capture("intact-profile-contact-diagnostic"); diagnosticOverlay = false;
            // Each approach shot uses angle 80 at power 25 and is followed by Ready, so turn order
            // advances as in play.
            for (int i = 0; i < 2; i++) { yield return PullShot(80, 25, "approach-turn-" + i, false, Vector2.zero); yield return Ready(); }
            Require(duel.ActivePlayer == MM2Layout.FrontUnit(2, 0), "front carrier was not reached through normal turns");
            for (int i = 0; i < 3; i++) {
                // The first two shots use power 24 and the third, labelled edge, uses 14.
                float power = i < 2 ? 24 : 14;
                // Searches for an angle and power that reach contact from the active carrier. It
                // faces +1 for side 0 and -1 otherwise, and accounts for wind, the live height
                // function and the current bodies.
                MM2ApprovedRidgeAim.Choice choice = MM2ApprovedRidgeAim.Find(
                    duel.CarrierPosition(duel.ActivePlayer), duel.ActiveSide == 0 ? 1 : -1, duel.Wind,
                    scene.Terrain.HeightAt, Bodies(), power);
                Require(choice.found, "no real pull trajectory reaches " + power);
                yield return PullShot(choice.angle, choice.power, i == 0 ? "crest" : i == 1 ? "repeat-crest" : "edge", true, choice.contact);
                yield return Ready();
            }
            // original[192] is the pre-shot height at x = 24, so the crest must now be more than
            // .8 lower.
            crestChanged = original[192] - scene.Terrain.HeightAt(24) > .8f;
            Require(crestChanged, "real releases did not excavate the central crest");
            float before = duel.CarrierPosition(duel.ActivePlayer).x, budget = duel.MovesRemaining;
            // Requests 30 steps of .04 toward the opposing side, 1.2 in total, and captures
            // mid-walk at step 14.
            for (int i = 0; i < 30; i++) { duel.MoveActive((duel.ActiveSide == 0 ? 1 : -1) * .04f); yield return null; if (i == 14) yield return Capture("walk-motion"); }
            float actualDelta = Mathf.Abs(duel.CarrierPosition(duel.ActivePlayer).x - before);
            // Both the actual displacement and the spent move budget must exceed .9 of the 1.2
            // requested.
            walked = actualDelta > .9f && budget - duel.MovesRemaining > .9f;
            Require(walked, "readable grounded walk failed");
            yield return Capture("walk-settled");
            // The old terrain reference lets the reset check demand a newly built terrain object.
            MM2Terrain previous = scene.Terrain;
            menu.Rematch();
            yield return Ready();
            resetClean = previous != scene.Terrain && scene.Terrain.ApprovedRidge
                && scene.Destruction != null && scene.Destruction.Count == 0;
            float[] ready = Heights();
            // All 385 samples must match the pre-shot profile within 1e-4 for the reset to count
            // as clean.
            for (int i = 0; i < 385; i++) resetClean &= Mathf.Abs(ready[i] - original[i]) < 1e-4f;
            Require(resetClean, "rematch retained terrain/holes/debris");
            yield return Capture("rematch-intact");
            menu.SelectTerrain(MM2TerrainKind.Standard);
            Require(menu.SelectArena("lunar-purple") && menu.StartPair(), "Standard switch refused");
            yield return Ready();
            // No ridge backdrop may remain, either under the new terrain or anywhere in the scene.
            switchedClean = !scene.Terrain.ApprovedRidge && scene.Terrain.GetComponentsInChildren<MM2ApprovedRidgeBackdrop>().Length == 0
                && Object.FindObjectsByType<MM2ApprovedRidgeBackdrop>(FindObjectsSortMode.None).Length == 0;
            Require(switchedClean, "old Ridge layer survived arena switch");
            yield return Capture("standard-switch-clean");
        }
        /// <summary>
        /// Performs one shot through the real drag component: a press near the anchor, a 10-frame
        /// pull, then a release, followed by watching flight and settling. With record set, it also
        /// measures the cut, checks the forecast, debris and fragments, and appends a Shot.
        /// </summary>
        IEnumerator PullShot(float angle, float power, string label, bool record, Vector2 predicted) {
            yield return Ready();
            MM2DragLaunch drag = GetComponent<MM2DragLaunch>();
            // This first anchor query only checks that dragging is possible; the values are read
            // again below.
            Require(drag != null && duel.TryDragAnchor(out _, out _, out _), "pull adapter unavailable");
            float[] before = Heights();
            int shooter = duel.ActivePlayer, turn = duel.TurnNumber, oldShots = duel.ShotsFired,
                oldImpacts = duel.ImpactsResolved;
            float wind = duel.Wind;
            duel.TryDragAnchor(out Vector2 anchor, out float ambient, out int facing);
            // Latching yields a unit and offset, which TryHeldDragAnchor uses to follow the anchor
            // as the carrier moves.
            Require(duel.TryLatchDragAnchor(anchor, out int anchorUnit, out Vector3 anchorOffset), "latched anchor unavailable");
            Vector2 held = anchor, pressAt = anchor;
            bool usable = false;
            MM2Hud hud = GetComponent<MM2Hud>();
            float grab = Original.DragAim.GrabRadius(ambient);
            // Searches rings 0 to 8 at 32 angles spaced π/16 apart, with radius grab × ring/8 ×
            // .98. Ring 0 is the anchor itself. The first point inside the camera's pixel rect and
            // not claimed by the HUD becomes the press point.
            for (int ring = 0; ring <= 8 && !usable; ring++) for (int k = 0; k < 32 && !usable; k++) {
                float theta = k * Mathf.PI / 16;
                Vector2 candidate = anchor + new Vector2(Mathf.Cos(theta), Mathf.Sin(theta)) * grab * ring / 8f * .98f;
                if (!duel.ArenaCamera.pixelRect.Contains(candidate) || (hud && hud.OwnsPointer(candidate))) continue;
                held = candidate; usable = true;
            }
            Require(usable, "no unobscured M17 grab point in viewport anchor=" + anchor + " viewport=" + duel.ArenaCamera.pixelRect);
            // Pointer calls use phase 0 for the press, 1 for moves and 2 for the release, in that
            // order.
            drag.ProbePointer(0, held, true);
            Require(duel.PointerAimHeld, "M17 press rejected: " + drag.BeginRejection + " paused=" + drag.PullPaused
                + " hotControl=" + GUIUtility.hotControl + " anchor=" + anchor + " press=" + held);
            yield return null;
            Require(duel.PointerAimHeld, "M17 hold cancelled after acquisition: " + drag.LastCancellation);
            Require(duel.TryHeldDragAnchor(anchorUnit, anchorOffset, out anchor, out ambient, out facing), "held anchor lost before excursion");
            Vector2 sourceDirection = new Vector2(facing * Mathf.Cos(angle * Mathf.Deg2Rad), Mathf.Sin(angle * Mathf.Deg2Rad));
            // The first move jumps to full pull behind the anchor along the aim direction, since
            // the pull points away from the shot.
            held = anchor - sourceDirection * Original.DragAim.FullPull(ambient);
            drag.ProbePointer(1, held, true);
            int settleFrames = 10;
            for (int frame = 1; frame <= settleFrames; frame++) {
                Require(duel.TryHeldDragAnchor(anchorUnit, anchorOffset, out anchor, out ambient, out facing), "held anchor lost");
                float dead = Original.DragAim.Deadzone(ambient), full = Original.DragAim.FullPull(ambient);
                // Maps power linearly from MinPower..MaxPower onto Deadzone..FullPull. Power at
                // MinPower gives the deadzone length, and power halfway between gives a length
                // halfway between the two.
                float magnitude = Mathf.Lerp(dead, full, (power - Original.DragAim.MinPower) / (Original.DragAim.MaxPower - Original.DragAim.MinPower));
                float settleAngle = angle * Mathf.Deg2Rad;
                Vector2 fixedDirection = new Vector2(facing * Mathf.Cos(settleAngle), Mathf.Sin(settleAngle));
                // The pointer eases out over 10 frames, reaching the target length at frame 10.
                // The anchor is re-read each frame because it can move.
                held = anchor - fixedDirection * magnitude * (frame / (float)settleFrames);
                drag.ProbePointer(1, held, true);
                yield return null;
            }
            Require(duel.PointerAimArmed && drag.PowerReading.Live, "real pull never armed: reject=" + drag.BeginRejection
                + " cancel=" + drag.LastCancellation + " held=" + drag.PullHeld + " armed=" + drag.PullArmed);
            if (record || compact) yield return Capture(label + "-pull");
            duel.TryHeldDragAnchor(anchorUnit, anchorOffset, out anchor, out ambient, out facing);
            // The final point is recomputed from the latest anchor, and the move and release both
            // use it so the released power matches the request.
            float final = Mathf.Lerp(Original.DragAim.Deadzone(ambient), Original.DragAim.FullPull(ambient), (power - Original.DragAim.MinPower) / (Original.DragAim.MaxPower - Original.DragAim.MinPower));
            Vector2 exact = anchor - new Vector2(facing * Mathf.Cos(angle * Mathf.Deg2Rad), Mathf.Sin(angle * Mathf.Deg2Rad)) * final;
            drag.ProbePointer(1, exact, true);
            drag.ProbePointer(2, exact, true);
            // Exactly one new shot must exist and be in flight right after release.
            Require(duel.ShotsFired == oldShots + 1 && duel.IsFlying, "pull release did not create one real projectile");
            float next = Time.realtimeSinceStartup;
            int motion = 0, breakup = 0;
            bool contact = false;
            // While the shot flies or settles, it captures the first new impact once. Timed
            // captures follow at least .12 s apart, up to 5 flight and 5 breakup frames by default
            // or 1 of each in compact mode.
            while (duel.IsFlying || duel.Phase == "Settling") {
                if (record || compact) {
                    if (duel.ImpactsResolved > oldImpacts && !contact) {
                        contact = true;
                        yield return Capture(label + "-contact");
                    }
                    if (Time.realtimeSinceStartup >= next &&
                        (contact ? breakup : motion) < (compact ? 1 : 5)) {
                        yield return Capture(label + (contact ? "-breakup-" + breakup++ : "-flight-" + motion++));
                        next = Time.realtimeSinceStartup + .12f;
                    }
                }
                yield return null;
            }
            // Exactly one impact must resolve per shot.
            Require(duel.ImpactsResolved == oldImpacts + 1, "real shot missed all ground/body contact");
            if (record) {
                float removed = 0;
                for (int i = 0; i < 385; i++) removed += (before[i] - scene.Terrain.HeightAt(i * .125f)) * .125f;
                shots.Add(new Shot { unit = shooter, turn = turn, angle = angle, power = power, wind = wind,
                    expected = predicted, actual = duel.LastImpact, front = shooter == MM2Layout.FrontUnit(2, shooter / 2),
                    realRelease = true, removedArea = removed,
                    crestRemoval = before[192] - scene.Terrain.HeightAt(24) });
                Require(removed > 2, "projectile did not remove meaningful authoritative terrain area");
                // The forecast contact x must lie within .65 of the actual impact.
                Require(Mathf.Abs(predicted.x - duel.LastImpact.x) < .65f, "actual projectile contact disagrees with trajectory forecast");
                float until = Time.realtimeSinceStartup + 7f;
                while (scene.Destruction != null && !scene.Destruction.AllSettled && Time.realtimeSinceStartup < until) yield return null;
                Require(scene.Destruction != null && scene.Destruction.ActiveChunks > 0 && scene.Destruction.MaxSettledContactError < .08f,
                    "real grounded breakup missing");
                MM2ApprovedRidgeSkin skin = scene.Terrain.ApprovedSkin;
                Require(skin != null && skin.FractureTriangleCount > 0, "real cut exposed no fracture surface");
                // The edge shot only needs an exposed fracture surface; the crest shots must also
                // leave fragments.
                if (label != "edge") Require(skin.FragmentCount > 0, "real crest cut has no grounded fragments");
                for (int fragment = 0; fragment < skin.FragmentCount; fragment++) {
                    Vector3 p = skin.FragmentFoot(fragment);
                    float y = scene.Terrain.VisibleSurfaceY(p.x, p.z);
                    Require(!float.IsNaN(y) && Mathf.Abs(y - p.y) < .03f, "fracture fragment not grounded at " + p);
                }
                yield return Capture(label + "-settled-beauty");
                if (label == "crest") {
                    diagnosticOverlay = true; yield return Capture("crest-cut-profile-diagnostic"); diagnosticOverlay = false;
                }
            }
        }
        /// <summary>
        /// Without an accepted output it still yields one frame, so callers keep the same pacing.
        /// Otherwise it waits for the end of the frame so the screenshot holds the rendered image.
        /// It writes a file such as 007-stage.png, built from the zero-padded counter, and records
        /// a Frame.
        /// </summary>
        IEnumerator Capture(string stage) {
            if (!capture) { yield return null; yield break; }
            Require(captures < (compact ? CompactMaxPng : MaxPng), compact ? "100 PNG ceiling" : "80 PNG ceiling");
            yield return new WaitForEndOfFrame();
            string file = (captures++).ToString("D3") + "-" + stage + ".png";
            Texture2D image = ScreenCapture.CaptureScreenshotAsTexture();
            // The texture is destroyed in finally so a failed write does not leak it.
            try { File.WriteAllBytes(Path.Combine(output, file), image.EncodeToPNG()); } finally { Object.Destroy(image); }
            Camera camera = duel.ArenaCamera;
            MM2Presentation presentation = GetComponent<MM2Presentation>();
            MM2Hud hud = GetComponent<MM2Hud>();
            var frame = new Frame { file = file, stage = stage, phase = duel.Phase, frame = Time.frameCount,
                seconds = Time.realtimeSinceStartup - started, width = Screen.width, height = Screen.height,
                arenaId = scene.ArenaId, terrain = menu.SelectedTerrain.ToString(), menuPage = menu.Current.ToString(),
                unitCount = duel.UnitCount, humanCount = duel.HumanCount, registeredRidge = scene.Terrain.ApprovedRidge,
                cpuTurn = duel.IsComputerTurn, owner = duel.ActiveOwner, wind = duel.Wind, windLevel = duel.WindLevel,
                health = new float[4],
                livePower = hud != null && hud.LastPowerReading.Live, powerBadge = hud != null && hud.PowerBadgeShown,
                powerPercent = hud == null ? -1 : hud.PowerBadgePercent, powerRect = hud == null ? Rect.zero : hud.PowerMeterRect,
                windRect = hud == null ? Rect.zero : hud.WindRect,
                powerBadgeRect = hud == null ? Rect.zero : hud.PowerBadgeRect,
                shots = duel.ShotsFired, impacts = duel.ImpactsResolved, active = duel.ActivePlayer,
                marker = hud == null ? -2 : hud.DrawnTurnMarkerUnit, cameraPosition = camera.transform.position,
                viewport = camera.pixelRect, ortho = camera.orthographicSize, aspect = camera.aspect,
                restLift = presentation == null ? 0 : presentation.RestLift, crest = scene.Terrain.HeightAt(24),
                heights = Heights(), feet = new Vector3[4], imageFeet = new Vector2[4],
                meshTriangles = scene.Terrain.VisualTriangleCount, bodyBoundsLogical = new Rect[4], hpTagsLogical = new Rect[4],
                hudScale = MM2CarrierOverlay.Scale(Screen.width, Screen.height), hdr = camera.allowHDR,
                diagnosticOverlay = diagnosticOverlay, skinRevision = scene.Terrain.ApprovedSkin == null ? 0 : scene.Terrain.ApprovedSkin.Revision,
                debris = scene.Destruction == null ? 0 : scene.Destruction.ActiveChunks,
                settledDebris = scene.Destruction == null ? 0 : scene.Destruction.Settled };
            MM2ApprovedRidgeSkin skin = scene.Terrain.ApprovedSkin;
            if (skin != null) {
                frame.fractureTriangles = skin.FractureTriangleCount; frame.fragments = skin.FragmentCount;
                frame.copperStubs = skin.CopperStubCount; frame.fractureShaderBound = skin.FractureShaderBound;
                for (int i = 0; i < skin.FragmentCount; i++) {
                    Vector3 p = skin.FragmentFoot(i); float y = scene.Terrain.VisibleSurfaceY(p.x, p.z);
                    frame.fragmentSupportError = Mathf.Max(frame.fragmentSupportError, float.IsNaN(y) ? 99 : Mathf.Abs(y - p.y));
                }
            }
            for (int i = 0; i < 4; i++) {
                Vector3 p = duel.CarrierPosition(i); frame.feet[i] = p; frame.health[i] = duel.Health(i);
                // UV y is flipped because image rows count downward from the top.
                if (scene.Terrain.ApprovedRidge) { Vector2 uv = MM2ApprovedRidge.UV(p); frame.imageFeet[i] = new Vector2(uv.x * 1918f, (1 - uv.y) * 820f); }
                if (hud) { frame.bodyBoundsLogical[i] = hud.BodyRect(i); frame.hpTagsLogical[i] = hud.TagRect(i); }
                frame.contactError = Mathf.Max(frame.contactError, Mathf.Abs(p.y - scene.Terrain.HeightAt(p.x)));
            }
            // In compact mode during play, the drawn HUD must match the duel's state: wind level,
            // each HP tag and number, and the turn marker. Pull-stage captures also need a live
            // power badge on the active unit.
            if (compact && menu.Current == MM2Menu.Page.Playing) {
                Require(hud!=null&&hud.DrawnWindLevel==duel.WindLevel&&hud.WindRect.width>0&&hud.WindRect.height>0,
                    "compact actual Solar Wind did not render");
                for (int i=0;i<4;i++)
                    Require(hud.TagDrawn(i)&&hud.DrawnHealth(i)==MM2CarrierOverlay.HealthNumber(duel.Health(i)),
                        "compact actual HP tag disagrees with authority "+i);
                Require(hud.DrawnTurnMarkerUnit==duel.ActionableUnit,"compact rendered marker disagrees with authority");
                if(stage.EndsWith("-pull",System.StringComparison.Ordinal))
                    Require(hud.LastPowerReading.Live&&hud.PowerBadgeShown&&hud.PowerBadgeUnit==duel.ActivePlayer,
                        "compact actual live pull power did not render");
            }
            frames.Add(frame);
        }
        void OnGUI() { }
        /// <summary>
        /// Runs once, guarded by running. It stops all coroutines including Guard and releases the
        /// pointer with phase 3. It then restores the saved arena, terrain and people and starts a
        /// fresh match on Main. Restore errors are appended to Failure, so a restore problem alone
        /// makes the run fail.
        /// </summary>
        void Finish(string error = null) {
            if (!running) return;
            running = false; StopAllCoroutines(); Failure = error;
            try {
                MM2DragLaunch pointer = GetComponent<MM2DragLaunch>();
                if (pointer) pointer.ProbePointer(3, Vector2.zero, true);
                menu.SelectTerrain(MM2TerrainKind.Standard);
                // Standard is selected first so the saved arena id is applied under Standard
                // before the saved terrain kind is put back.
                menu.SelectArena(savedArena); menu.SelectTerrain(savedTerrain); menu.ConfigureMatch(2, savedPeople);
                Require(menu.StartPair(), "restore fresh ordinary match failed");
                menu.OpenMain();
            }
            catch (System.Exception e) { Failure = Failure + " restore: " + e.Message; }
            // The preference is restored after the menu calls, so the key ends as it was at Begin
            // whatever those calls stored.
            if (hadArenaPreference) PlayerPrefs.SetString("Moonmail2.Arena.v1", savedArenaPreference);
            else PlayerPrefs.DeleteKey("Moonmail2.Arena.v1");
            PlayerPrefs.Save();
            Finished = true; diagnosticOverlay = false;
            // The manifest is written only when an output was accepted. The foreground and
            // background hash fields are literal constants, while the target hash comes from the
            // ridge data.
            if (capture)
                File.WriteAllText(Path.Combine(output, "manifest.json"), JsonUtility.ToJson(new Result {
                    completed = string.IsNullOrEmpty(Failure), failure = Failure, seconds = Time.realtimeSinceStartup - started,
                    pngCount = captures, crestChanged = crestChanged, walked = walked, resetClean = resetClean, switchedClean = switchedClean,
                    coldBootVerified = coldBootVerified, compactStandard = compact,
                    frames = frames, shots = shots, standardCycles = standardCycles,
                    foregroundSha256 = "db3f0aec3959b16d9519caf680adc859c0b0f3413ad66ecfb4c7172835239f2d",
                    backgroundSha256 = "cd50105c357629398b588c7f87cccb11916854f66d2ca60a65ff7b32809b04e7",
                    targetSha256 = MM2ApprovedRidge.Data.targetSha256,
                    method = compact
                        ? "Ordinary cold Main then eight public Standard worlds and actual M17 pull/release/flight/contact/rematch"
                        : "2.5D original foreground on live heightfield columns; world UVs; true cut transparency; phase27 layered fracture face, rubble crater floor, grounded fragments and copper stubs sampled from the same pinned RGBA at 1:1 texel scale; opaque source pores are photographed recesses" }, true));
            // The log line always reports nativeAccepted=false next to PASS or FAIL.
            Debug.Log((compact ? "MM2_COMPACT_STANDARD_PROOF " : "MM2_APPROVED_RIDGE_PROOF ") + (Succeeded ? "PASS" : "FAIL " + Failure) + " nativeAccepted=false");
        }
    }
}
