/*
 * Runs a scripted, self-checking play-through of the game's menu, arenas and terrain variants,
 * capturing screenshots and a JSON report into a fresh output folder. It activates only when a
 * launch flag adds it to the scene object. Update admits a single attempt once the main menu, duel
 * and terrain are ready, and Begin then starts two coroutines. Guard drives Run, which walks the
 * Standard arenas, four terrain variants and a CPU match, failing on any mismatch.
 * ObserveRenderedTurns checks, at the end of each frame, that the HUD turn marker matches the turn
 * state LateUpdate recorded. Finish restores the saved menu choices and writes result.json exactly
 * once.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Moonmail2
{
    /// <summary>
    /// A high execution order makes Update and LateUpdate run after components with lower order, so
    /// LateUpdate sees the turn state those components settled in the same frame.
    /// </summary>
    [DefaultExecutionOrder(1000)]
    public sealed class MM2MenuTerrainProof : MonoBehaviour
    {
        public const string StartupFlag = "--mm2-root-menu-proof";
        public const string OutputFlag = "--mm2-root-menu-out";
        private bool startupRequested;
        /// <summary>
        /// Used as the output folder when no output flag is given; it still has to pass every
        /// TryOutput check.
        /// </summary>
        public const string OutputDirectory = "/Users/proof-user/Library/Application Support/ExampleStudio/workspaces/mm2-proof/delivery/root-f8-proof21";
        /// <summary>
        /// One latch per component instance, so the run is attempted at most once even though
        /// Update asks every frame.
        /// </summary>
        private readonly StartupAdmission startup = new StartupAdmission();
        public sealed class StartupAdmission
        {
            public bool Attempted { get; private set; }

            /// <summary>
            /// Returns true only for the first call in which every condition holds. Attempted is
            /// set before returning true, so it stays set even if Begin then refuses the output,
            /// and a refused attempt is never retried.
            /// </summary>
            public bool Take(bool development, bool requested, bool mainReady) {
                if (!development || !requested || !mainReady || Attempted) {
                    return false;
                }
                Attempted = true;
                return true;
            }
        }

        /// <summary>
        /// Set by TryOutput inside Begin; Capture and Finish write only under this folder.
        /// </summary>
        private string outputDirectory;
        /// <summary>
        /// menu, duel and scene are looked up again by MainReady on every Update, and the rest of
        /// the code uses these cached references.
        /// </summary>
        private MM2Menu menu;
        private MM2Duel duel;
        private MM2Scene scene;
        /// <summary>
        /// frames, trials and handoffs are handed to the Result object by reference when Finish
        /// writes the report.
        /// </summary>
        private readonly List<Frame> frames = new List<Frame>();
        private readonly List<Trial> trials = new List<Trial>();
        private readonly List<Handoff> handoffs = new List<Handoff>();
        /// <summary>
        /// Messages from stages that failed under Independent; Finish appends them to the final
        /// error, so any entry makes the run incomplete.
        /// </summary>
        private readonly List<string> failures = new List<string>();
        /// <summary>
        /// Arena ids that passed each Standard stage. As sets, repeated ids count once, and Run
        /// requires exactly 8 entries in each.
        /// </summary>
        private readonly HashSet<string> standardRest = new HashSet<string>();
        private readonly HashSet<string> standardPull = new HashSet<string>();
        private readonly HashSet<string> standardCpu = new HashSet<string>();
        /// <summary>
        /// Real-time baseline for every seconds value in the report, so times are relative to the
        /// start of the run.
        /// </summary>
        private float started;
        private bool running;
        /// <summary>
        /// savedTerrain, savedTeamSize, people and arena hold the menu choices captured in Begin,
        /// which Finish restores.
        /// </summary>
        private MM2TerrainKind savedTerrain;
        private int savedTeamSize;
        private int people;
        private string arena;
        /// <summary>
        /// observedPhase, observedUnit, observedTurn and observedMatch hold the last turn state
        /// LateUpdate saw, and observedFrame and observedSeconds hold when it changed. The null
        /// phase and the unit of -2 make the first LateUpdate always record.
        /// </summary>
        private string observedPhase;
        private int observedUnit = -2;
        private int observedTurn = -1;
        private int observedMatch = -1;
        private int observedFrame;
        private float observedSeconds;
        /// <summary>
        /// Counts handoff records; Run requires at least one.
        /// </summary>
        private int renderedTransitions;
        /// <summary>
        /// Counts the extra flight clip frames taken for the lunar-turquoise arena, capped at 24
        /// across the run.
        /// </summary>
        private int clipFrames;
        private bool standardImpact;
        private bool standardHandoff;
        /// <summary>
        /// Set once the observer records a CPU turn whose unit is shown but cannot act yet.
        /// </summary>
        private bool cpuThinking;

        /// <summary>
        /// Per terrain-variant tally. kind matches the Independent label, so a thrown failure can
        /// be written back onto its trial.
        /// </summary>
        [Serializable] private sealed class Trial {
            public string kind, failure;
            public int initialCells, shots, impacts, removed, maxFalling, settled;
            public bool breached, rematch;
        }
        /// <summary>
        /// One row per change of the displayed turn state seen while playing. frameDelay is the HUD
        /// render frame minus the frame LateUpdate saw the change.
        /// </summary>
        [Serializable] private sealed class Handoff {
            public string phase;
            public int unit, turn, match, observedFrame, renderFrame, frameDelay;
            public float observedSeconds, renderSeconds;
            public bool cpu;
        }
        /// <summary>
        /// One row per screenshot. It records game counters, the HUD marker geometry in layout
        /// units and in pixels, and the PNG size once the file is written.
        /// </summary>
        [Serializable] private sealed class Frame {
            public string path, stage, phase, arena, terrain;
            public int frame, shots, impacts, cells, falling, settled;
            public int teamSize, match, turn, active, actionable, marker, markerFrame;
            public int powerPercent, screenWidth, screenHeight;
            public bool powerLive;
            public long bytes;
            public float seconds, wind, shotWind, hudScale, markerSeconds;
            public Rect markerRect, markerPixels;
            public float[] health;
        }
        /// <summary>
        /// Top-level object for result.json. JsonUtility needs these types to be Serializable, and
        /// the HashSets are copied into the Lists here.
        /// </summary>
        [Serializable] private sealed class Result {
            public bool completed, physicalInputTested, nativeAccepted, diagnosticDamageInjected, standardImpact, standardHandoff, cpuThinking;
            public string failure;
            public float seconds;
            public List<Frame> frames;
            public List<Trial> trials;
            public List<Handoff> handoffs;
            public List<string> standardRest, standardPull, standardCpu;
        }

        /// <summary>
        /// Validates the output folder and returns it in output. When development is false it
        /// returns false with an empty error. Without the flag, output falls back to
        /// OutputDirectory. Any thrown exception becomes an "invalid output" error rather than
        /// escaping.
        /// </summary>
        public static bool TryOutput(string[] args, bool development, out string output, out string error) {
            output = OutputDirectory; error = "";
            if (!development) return false;
            int flag = -1;
            // Scans every argument so that a second copy of the flag, or the "flag=value" form, is
            // refused instead of silently choosing one.
            for (int i=0;i<args.Length;i++) {
                if (args[i].StartsWith(OutputFlag + "=", StringComparison.Ordinal)) {
                    error = "use a separate absolute output argument"; return false;
                }
                if (args[i] == OutputFlag) {
                    if (flag >= 0) { error = "duplicate output flag"; return false; }
                    flag = i;
                }
            }
            if (flag >= 0) {
                // The value must be the next argument; a missing, blank or flag-like next token is
                // refused.
                if (flag + 1 >= args.Length || string.IsNullOrWhiteSpace(args[flag + 1]) ||
                    args[flag + 1].StartsWith("--")) { error = "output requires an absolute fresh leaf"; return false; }
                output = args[flag + 1];
            }
            try {
                // Accepts only a rooted path that starts with "/", has no backslash, colon,
                // surrounding spaces or trailing slash.
                if (!Path.IsPathRooted(output) || !output.StartsWith("/", StringComparison.Ordinal) || output.IndexOf('\\') >= 0 ||
                    output.IndexOf(':') >= 0 || output != output.Trim() || output.EndsWith("/", StringComparison.Ordinal)) {
                    error = "output must be an absolute canonical leaf"; return false;
                }
                // Because the path starts with "/", parts[0] is empty. For "/a/b/c" the parts are
                // "", "a", "b", "c" (length 4, accepted), while "/a/b" gives length 3 and is
                // refused as too shallow.
                string[] parts = output.Split('/');
                if (parts.Length < 4) { error = "unsafe shallow output"; return false; }
                string[] system = { "System", "Library", "Applications", "usr", "bin", "sbin", "etc", "dev", "proc", "sys" };
                // Only the first segment after the root is compared with this list.
                if (Array.IndexOf(system, parts[1]) >= 0) { error = "system output root refused"; return false; }
                // Every segment is checked, so a protected name anywhere in the path is refused,
                // along with dot segments, names ending in -CAS or .app, and names containing
                // "frozen".
                foreach (string p in parts) {
                    if (p == "." || p == ".." || p.Equals("input", StringComparison.OrdinalIgnoreCase) ||
                        p.Equals("Assets", StringComparison.OrdinalIgnoreCase) || p.Equals("Resources", StringComparison.OrdinalIgnoreCase) ||
                        p.Equals("authority", StringComparison.OrdinalIgnoreCase) || p.Equals(".git", StringComparison.OrdinalIgnoreCase) ||
                        p.Equals("CAS", StringComparison.OrdinalIgnoreCase) || p.EndsWith("-CAS", StringComparison.OrdinalIgnoreCase) ||
                        p.IndexOf("frozen", StringComparison.OrdinalIgnoreCase) >= 0 || p.EndsWith(".app", StringComparison.OrdinalIgnoreCase)) {
                        error = "protected or noncanonical output"; return false;
                    }
                }
                // GetFullPath must return the string unchanged, so any form it would rewrite is
                // refused. An existing file or directory is refused so that no earlier run is
                // overwritten.
                if (Path.GetFullPath(output) != output || Directory.Exists(output) || File.Exists(output)) {
                    error = "output exists or is noncanonical; no replay"; return false;
                }
                // Fetching attributes succeeds for any existing entry, which is refused. Only the
                // two not-found exceptions mean the leaf is free; anything else reaches the outer
                // catch.
                try { File.GetAttributes(output); error = "output entry exists; no replay"; return false; }
                catch (FileNotFoundException) {} catch (DirectoryNotFoundException) {}
                string parent = Path.GetDirectoryName(output);
                // Only the leaf is created later, by Begin, so every ancestor must already exist.
                if (!Directory.Exists(parent)) { error = "output parent must already exist"; return false; }
                // Walks from the parent up to the root and refuses if any ancestor is a reparse
                // point. The leaf itself does not exist yet, so it is not checked.
                for (DirectoryInfo d = new DirectoryInfo(parent); d != null; d = d.Parent) {
                    if ((d.Attributes & FileAttributes.ReparsePoint) != 0) { error = "symlink output ancestor refused"; return false; }
                }
                return true;
            } catch (Exception e) { error = "invalid output: " + e.Message; return false; }
        }

        /// <summary>
        /// Awake runs inside AddComponent, before Attach sets startupRequested, so nothing here
        /// could know whether the proof was requested.
        /// </summary>
        private void Awake() {
            // No run, scene/terrain mutation, solid model, canvas creation, UI
            // event, OS event, file write, or framework object may happen here.
        }
        /// <summary>
        /// Also refreshes the menu, duel and scene references as a side effect. It is evaluated on
        /// every Update, because Update passes its result to Take.
        /// </summary>
        private bool MainReady() {
            // Components are looked up on this object, so the proof only works when it sits on the
            // same object as these components.
            menu = GetComponent<MM2Menu>(); duel = GetComponent<MM2Duel>(); scene = GetComponent<MM2Scene>();
            return menu != null && menu.Current == MM2Menu.Page.Main && duel != null && duel.MenuOpen &&
                duel.TurnNumber > 0 && scene != null && scene.Terrain != null && duel.ArenaCamera != null;
        }
        // Opt-in: only the startup flag puts the proof on the scene object, and only the flag
        // sets startupRequested.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Attach() {
            // Attaches to the first MM2Scene found, and only when the launch flag is present.
            MM2Scene host = MM2LaunchArgs.Has(StartupFlag) ? FindFirstObjectByType<MM2Scene>() : null;
            if (host != null) host.gameObject.AddComponent<MM2MenuTerrainProof>().startupRequested = true;
        }
        // Saves what Finish restores, claims the fresh output and starts the run and the marker
        // observer. A refused output ends the attempt without touching the game.
        private bool Begin() {
            string error;
            // TryOutput is called with development true, so the flag and path rules decide. On
            // refusal the game is untouched and no report is written.
            if (!TryOutput(MM2LaunchArgs.All, true, out outputDirectory, out error)) {
                Debug.LogError("MM2_MENU_TERRAIN_PROOF completed=False refused: " + error); return false;
            }
            Directory.CreateDirectory(outputDirectory);
            // These values are read before the run changes the menu, so Finish can put them back.
            savedTerrain = menu.SelectedTerrain; savedTeamSize = menu.TeamSize; people = menu.People; arena = menu.SelectedArenaId;
            started = Time.realtimeSinceStartup; running = true;
            // Guard runs the script. ObserveRenderedTurns runs alongside it, and both stop when
            // running turns false.
            StartCoroutine(Guard()); StartCoroutine(ObserveRenderedTurns());
            return true;
        }
        private void Update() {
            // Begin is called at most once, on the first frame MainReady is true.
            if (startup.Take(true, startupRequested, MainReady())) Begin();
        }
        private void LateUpdate() {
            if (!running || duel==null) return;
            // Records the first frame of each change in phase, actionable unit, turn or match,
            // which the observer later compares with the frame the HUD drew the marker.
            int unit=duel.ActionableUnit;
            if (observedPhase==duel.Phase && observedUnit==unit && observedTurn==duel.TurnNumber && observedMatch==duel.MatchId) return;
            observedPhase=duel.Phase; observedUnit=unit; observedTurn=duel.TurnNumber; observedMatch=duel.MatchId;
            observedFrame=Time.frameCount; observedSeconds=Time.realtimeSinceStartup-started;
        }
        /// <summary>
        /// Runs after rendering each frame. While a match is playing, the HUD must have drawn the
        /// turn marker in this very frame and for the current actionable unit, or the whole run
        /// finishes as failed.
        /// </summary>
        private IEnumerator ObserveRenderedTurns() {
            while (running) {
                yield return new WaitForEndOfFrame();
                if (!running) yield break;
                MM2Hud hud=GetComponent<MM2Hud>();
                if (menu.Current==MM2Menu.Page.Playing) {
                    int unit=duel.ActionableUnit;
                    if (hud==null || hud.TurnMarkerRenderFrame!=Time.frameCount || hud.DrawnTurnMarkerUnit!=unit) {
                        Finish("marker authoritative/render mismatch at frame "+Time.frameCount); yield break;
                    }
                    // A new handoff is recorded when the phase, unit, turn or match differs from
                    // the last record.
                    if (handoffs.Count==0 || handoffs[handoffs.Count-1].phase!=observedPhase || handoffs[handoffs.Count-1].unit!=unit ||
                        handoffs[handoffs.Count-1].turn!=duel.TurnNumber || handoffs[handoffs.Count-1].match!=duel.MatchId) {
                        if (handoffs.Count>=1024) { Finish("handoff record budget"); yield break; }
                        // The marker must be drawn in the same frame the turn state changed, so
                        // the recorded frameDelay is zero whenever a row is added.
                        if (hud.TurnMarkerRenderFrame!=observedFrame) {
                            Finish("marker handoff missed its observed authoritative frame"); yield break;
                        }
                        handoffs.Add(new Handoff{phase=observedPhase,unit=unit,turn=duel.TurnNumber,match=duel.MatchId,
                            observedFrame=observedFrame,observedSeconds=observedSeconds,renderFrame=hud.TurnMarkerRenderFrame,
                            renderSeconds=hud.TurnMarkerRenderSeconds-started,frameDelay=hud.TurnMarkerRenderFrame-observedFrame,
                            cpu=duel.IsComputerTurn});
                        renderedTransitions++;
                        // A unit of -1 means no one is actionable, as the flight checks expect, so
                        // this needs a real unit on a CPU turn that cannot act yet.
                        if (unit >= 0 && duel.IsComputerTurn && !duel.CanAct) cpuThinking=true;
                    }
                }
            }
        }
        /// <summary>
        /// Steps the Run enumerator by hand so that exceptions from it, or from any nested
        /// enumerator, can be caught; C# does not allow yield return inside a try with a catch. A
        /// yielded IEnumerator is pushed and run inline, and other values such as null or
        /// WaitForEndOfFrame are passed to Unity.
        /// </summary>
        private IEnumerator Guard() {
            Stack<IEnumerator> stack = new Stack<IEnumerator>(); stack.Push(Run());
            while (running && stack.Count > 0) {
                bool advanced = false; object current = null; Exception failure = null;
                try { advanced = stack.Peek().MoveNext(); if (advanced) current = stack.Peek().Current; }
                catch (Exception e) { failure = e; }
                // Any uncaught exception ends the whole run through Finish, with the exception
                // text as the error.
                if (failure != null) { Finish(failure.ToString()); yield break; }
                if (!advanced) stack.Pop();
                else if (current is IEnumerator nested) stack.Push(nested);
                else yield return current;
            }
            // Reached after Run completes; an empty error means success unless Independent
            // recorded failures.
            if (running) Finish("");
        }
        private IEnumerator Run() {
            // Stages run in this order and share game state, so each one restarts its own match.
            yield return StandardArenas();
            foreach (MM2TerrainKind kind in new[]{MM2TerrainKind.BreakableBoulder,MM2TerrainKind.Barricades,
                MM2TerrainKind.TwoLevels,MM2TerrainKind.ShelteredOutposts}) yield return Independent(Variant(kind), kind.ToString());
            yield return Independent(Computer(), "CPU");
            // Checked after all stages; a stage that failed under Independent leaves its arena out
            // of these sets, so the run still fails here.
            if (standardRest.Count!=8 || standardPull.Count!=8 ||
                standardCpu.Count!=8 || !standardImpact || !standardHandoff || !cpuThinking || renderedTransitions==0)
                throw new Exception("actual coverage incomplete: all8 REST/PULL/CPU, impact, handoff, CPU thinking required");
        }
        /// <summary>
        /// Same stepping as Guard, but a failure is recorded under label and this stage simply
        /// ends, letting the next stage run. The game is left wherever the failed stage stopped.
        /// </summary>
        private IEnumerator Independent(IEnumerator routine, string label) {
            Stack<IEnumerator> stack = new Stack<IEnumerator>(); stack.Push(routine);
            while (running && stack.Count > 0) {
                bool advanced = false; object current = null; Exception failure = null;
                try { advanced = stack.Peek().MoveNext(); if (advanced) current = stack.Peek().Current; }
                catch (Exception e) { failure = e; }
                if (failure != null) {
                    failures.Add(label + ": " + failure);
                    // Copies the failure onto every trial whose kind equals the label.
                    foreach (Trial t in trials) if (t.kind==label) t.failure=failure.ToString();
                    Debug.LogError("MM2_MENU_TERRAIN_VARIANT_FAIL "+label+": "+failure); yield break;
                }
                if (!advanced) stack.Pop();
                else if (current is IEnumerator nested) stack.Push(nested);
                else yield return current;
            }
        }
        /// <summary>
        /// Plays a 2v2 match on one terrain kind, shooting with a computed aim until the terrain is
        /// breached. It then checks that fracture and collapse happened where expected and that a
        /// rematch restores a pristine arena.
        /// </summary>
        private IEnumerator Variant(MM2TerrainKind kind) {
            menu.SelectTerrain(kind); menu.ConfigureMatch(2,2);
            if (!menu.StartPair()) throw new Exception("StartPair refused "+kind);
            // Lets the new match run for three frames before the HUD and cell count are read.
            for (int ignored=0; ignored < 3; ignored++)
                yield return null;
            RequireHud();
            // Terrains without a layered model report 0 cells.
            Trial trial=new Trial{kind=kind.ToString(),initialCells=duel.LayeredModel==null?
                0:duel.LayeredModel.CellCount};
            trials.Add(trial);
            yield return Capture(kind+"-intact");
            // Up to 32 shots. Each waits up to 600 frames for the turn, forces zero wind and aims
            // from the active owner.
            for (int shotNumber=0; shotNumber<32 && !duel.IsFinished; shotNumber++) {
                int waits=0; while (!duel.TurnReady) { if (++waits>600) throw new Exception("ready timeout"); yield return null; }
                duel.SelectInputOwner(duel.ActiveOwner); duel.SetWindLevel(0);
                MM2TerrainProofAim search=new MM2TerrainProofAim(duel,scene.Terrain,kind);
                // The aim search advances three steps per frame so it does not stall a single
                // frame.
                while(!search.Done){for(int i=0;i<3&&!search.Done;i++)search.WorkOne();yield return null;}
                // With no aim found, shooting stops and the checks below decide the result.
                if(!search.Found)break;
                duel.SetAim(search.Angle,search.Power); int impacts=duel.ImpactsResolved;
                if(!duel.Fire())throw new Exception("Actual Fire refused"); trial.shots++;
                int tick=0; bool impactFrame=false,collapseFrame=false;
                // Waits through flight and settling, up to 1800 frames. The first shot captures at
                // ticks 6, 12 and so on to 36, six frames, and the first two shots each capture
                // their first falling frame and first impact frame.
                while(duel.IsFlying||duel.Phase=="Settling"){
                    if(++tick>1800)throw new Exception("shot/settle timeout");
                    if(shotNumber==0&&tick<=36&&tick%6==0)yield return Capture(kind+"-flight-frame-"+tick);
                    if(duel.LayeredModel!=null){
                        trial.maxFalling=Math.Max(trial.maxFalling,duel.LayeredModel.FallingCount);
                        if(shotNumber<2&&!collapseFrame&&duel.LayeredModel.FallingCount>0){collapseFrame=true;
                            yield return Capture(kind+"-fracture-collapse-"+shotNumber);}
                    }
                    if(shotNumber<2&&!impactFrame&&duel.ImpactsResolved>impacts){impactFrame=true;yield return Capture(kind+"-impact-"+shotNumber);}
                    yield return null;
                }
                trial.impacts += duel.ImpactsResolved-impacts; RequireHud();
                if(duel.LayeredModel!=null){
                    trial.removed=duel.LayeredModel.RemovedCells;trial.settled=duel.LayeredModel.SettledChunks;
                    // The boulder counts as breached when its walking route opens. Other layered
                    // terrains need something to have fallen and settled, and terrain without a
                    // layered model needs both structure sides (0 and 1) breached.
                    trial.breached=kind==MM2TerrainKind.BreakableBoulder ? MM2BoulderGeometry.WalkingRouteOpen(duel.LayeredModel) :
                        trial.maxFalling>0 && trial.settled>0;
                } else trial.breached=scene.Terrain.Structure.Breached(0)&&scene.Terrain.Structure.Breached(1);
                // Stops early once breached, except that non-Barricades terrain also needs at
                // least one settled chunk.
                if(trial.breached && (kind==MM2TerrainKind.Barricades || trial.settled>0))break;
            }
            if (trial.shots == 0 || trial.impacts == 0 || !trial.breached)
                throw new Exception(kind+": actual shot/breach proof incomplete");
            // Barricades are exempt from the fracture checks, and every other kind must have
            // fallen, settled and removed cells.
            if (kind != MM2TerrainKind.Barricades) {
                if (trial.maxFalling == 0 || trial.settled == 0 || trial.removed == 0)
                    throw new Exception(kind+": actual fracture/collapse/settle proof incomplete");
            }
            yield return Capture(kind+"-settled-breached"); int match=duel.MatchId; menu.Rematch();
            // Two frames let the rematch take effect before the match id, counters, cell count and
            // barricades are compared with the first match.
            yield return null; yield return null;
            if(duel.MatchId!=match+1||duel.ShotsFired!=0||duel.ImpactsResolved!=0)throw new Exception("rematch counters");
            if (duel.LayeredModel!=null && (duel.LayeredModel.RemovedCells!=0||duel.LayeredModel.FallingCount!=0||duel.LayeredModel.CellCount!=trial.initialCells))
                throw new Exception("rematch solids not pristine");
            if (kind==MM2TerrainKind.Barricades && (scene.Terrain.Structure.Breached(0)||scene.Terrain.Structure.Breached(1))) throw new Exception("rematch barricades");
            trial.rematch=true; RequireHud(); yield return Capture(kind+"-rematch");
        }
        /// <summary>
        /// Sets up a one-person match on the boulder terrain; Finish passes people as the second
        /// ConfigureMatch argument. The person fires a fixed shot to hand the turn over, and the
        /// CPU must then fire within 20 seconds and settle within 1800 frames.
        /// </summary>
        private IEnumerator Computer() {
            menu.SelectTerrain(MM2TerrainKind.BreakableBoulder); menu.ConfigureMatch(2,1);
            if (!menu.StartPair()) throw new Exception("CPU match refused");
            yield return null; yield return null; yield return null;
            duel.SetWindLevel(0); duel.SetAim(45,80);
            if (!duel.Fire()) throw new Exception("CPU handover shot refused");
            MM2SoloOpponent cpu=GetComponent<MM2SoloOpponent>();
            int before=cpu.BotShots; float deadline=Time.realtimeSinceStartup+20;
            while (cpu.BotShots==before) {
                if (Time.realtimeSinceStartup>deadline) throw new Exception("CPU did not fire on boulder");
                yield return null;
            }
            yield return Capture("BreakableBoulder-CPU-actual-flight");
            int settle=0;
            while (duel.IsFlying||duel.Phase=="Settling") { if(++settle>1800)throw new Exception("CPU settle timeout"); yield return null; }
            RequireHud(); yield return Capture("BreakableBoulder-CPU-settled");
        }
        /// <summary>
        /// Waits up to 20 seconds of real time for an actionable turn, and throws at once if the
        /// match finishes first.
        /// </summary>
        private IEnumerator Ready() {
            float deadline=Time.realtimeSinceStartup+20;
            while (!duel.TurnReady) { if (duel.IsFinished || Time.realtimeSinceStartup>deadline) throw new Exception("actionable turn timeout"); yield return null; }
        }
        /// <summary>
        /// Each arena runs under its own Independent label, so one failing arena does not stop the
        /// rest.
        /// </summary>
        private IEnumerator StandardArenas() {
            foreach(string id in MM2SolarWindProof.Arenas) yield return Independent(StandardArena(id),id);
        }
        /// <summary>
        /// For one arena, checks a 2v2 Standard match through rest, a pointer press, a six-step
        /// pull, release, flight, impact and handoff to the next turn. It then restarts as a
        /// one-person match and checks that the CPU fires and settles.
        /// </summary>
        private IEnumerator StandardArena(string id) {
            menu.SelectTerrain(MM2TerrainKind.Standard);
            if (!menu.SelectArena(id)) throw new Exception("Standard arena unavailable: "+id);
            menu.ConfigureMatch(2,2);
            if (!menu.StartPair()) throw new Exception("Standard StartPair refused "+id);
            yield return Ready(); yield return null; RequireHud();
            if (scene.ArenaId!=id || duel.TeamSize!=2 || duel.UnitCount!=4 || duel.LayeredModel!=null)
                throw new Exception("Standard dispatch mismatch "+id);
            yield return Capture(id+"-Standard-REST"); standardRest.Add(id);
            MM2DragLaunch pointer=GetComponent<MM2DragLaunch>();
            MM2Hud drawnHud=GetComponent<MM2Hud>();
            // Needs the actual drag anchor, body size and facing from the duel, because the pull
            // is placed relative to them.
            if (pointer==null || !duel.TryDragAnchor(out Vector2 anchor,out float body,out int facing)) throw new Exception("actual drag anchor absent "+id);
            // Pointer code 0 presses, 1 moves and 2 releases, as used below.
            pointer.ProbePointer(0,anchor,true); yield return null;
            if (!duel.PointerAimHeld) throw new Exception("HELD rejected "+id);
            yield return Capture(id+"-Standard-HELD");
            // Pulls back against facing and downward. For example, facing 1 and body 40 gives an
            // offset of (-56, -36). The point is then clamped 2 pixels inside the screen.
            Vector2 pulled=anchor+new Vector2(-facing*body*1.4f,-body*0.9f);
            pulled.x=Mathf.Clamp(pulled.x,2,Screen.width-2); pulled.y=Mathf.Clamp(pulled.y,2,Screen.height-2);
            for (int i=1;i<=6;i++) { pointer.ProbePointer(1,Vector2.Lerp(anchor,pulled,i/6f),true); yield return null;
                // Only the lunar-turquoise arena adds per-step pull frames, six in all.
                if(id=="lunar-turquoise")yield return Capture("clip-pull-"+i);}
            // The drawn power badge must show the same percent the overlay computes from the
            // pointer's live fill.
            if (!duel.PointerAimArmed||!pointer.PowerReading.Live||!drawnHud.PowerBadgeShown||drawnHud.PowerBadgePercent!=MM2CarrierOverlay.PowerPercent(pointer.PowerReading.Fill))
                throw new Exception("PULL/power mismatch "+id);
            yield return Capture(id+"-Standard-PULL"); standardPull.Add(id);
            int shotsBefore=duel.ShotsFired,impacts=duel.ImpactsResolved,turn=duel.TurnNumber;
            pointer.ProbePointer(2,pulled,true);
            // Release must fire in the same frame: one more shot, flying, and no actionable unit.
            if(duel.ShotsFired!=shotsBefore+1||!duel.IsFlying||duel.ActionableUnit!=-1)throw new Exception("release/Flight mismatch "+id);
            yield return Capture(id+"-Standard-FLIGHT");
            bool impact=false; int ticks=0;
            while(duel.IsFlying||duel.Phase=="Settling"){
                if(++ticks>1800)throw new Exception("Standard settle timeout "+id);
                // No unit may become actionable until flight and settling end.
                if(duel.ActionableUnit!=-1)throw new Exception("early next marker "+id);
                if(!impact&&duel.ImpactsResolved>impacts){impact=true;standardImpact=true;yield return Capture(id+"-Standard-IMPACT");}
                // Takes a clip frame every sixth tick, for lunar-turquoise only, until the shared
                // count reaches 24.
                if(id=="lunar-turquoise"&&ticks%6==0&&clipFrames<24){clipFrames++;yield return Capture("clip-shot-"+clipFrames);}
                yield return null;
            }
            // After settling, the turn must advance by exactly one and the actionable unit must be
            // the active player.
            if(duel.TurnNumber!=turn+1||duel.ActionableUnit!=duel.ActivePlayer)throw new Exception("Standard next actionable mismatch "+id);
            standardHandoff=true; yield return Capture(id+"-Standard-HANDOFF");
            menu.ConfigureMatch(2,1);
            if(!menu.StartPair())throw new Exception("Standard CPU match refused "+id);
            yield return Ready(); yield return null; RequireHud();
            MM2SoloOpponent cpu=GetComponent<MM2SoloOpponent>();
            int botBefore=cpu.BotShots; duel.SetWindLevel(0); duel.SetAim(45,80);
            if(!duel.Fire())throw new Exception("Standard CPU handover Fire refused "+id);
            // One deadline covers both stages: 20 seconds for the CPU to fire, and 12 more for its
            // shot to settle.
            float cpuDeadline=Time.realtimeSinceStartup+20;
            while(cpu.BotShots==botBefore){if(Time.realtimeSinceStartup>cpuDeadline)throw new Exception("Standard CPU scheduler timeout "+id);yield return null;}
            if(duel.UnitCount!=4||!duel.IsFlying||duel.ActionableUnit!=-1)throw new Exception("Standard CPU Flight mismatch "+id);
            yield return Capture(id+"-Standard-CPU-FLIGHT");
            while(duel.IsFlying||duel.Phase=="Settling"){if(Time.realtimeSinceStartup>cpuDeadline+12)throw new Exception("Standard CPU settle timeout "+id);yield return null;}
            RequireHud(); standardCpu.Add(id); yield return Capture(id+"-Standard-CPU-HANDOFF");
        }
        /// <summary>
        /// Throws unless the match is 2v2 with four units, the duel's HUD overlay is present, and
        /// every health value is a number from 0 to 100.
        /// </summary>
        private void RequireHud() {
            if (duel.TeamSize != 2 || duel.UnitCount != 4) throw new Exception("public proof requires exactly 2v2");
            MM2Hud hud=duel.GetComponent<MM2Hud>(); if (hud == null || !hud.Overlay) throw new Exception("Composed HUD overlay absent");
            for (int i=0;i<duel.UnitCount;i++) if (float.IsNaN(duel.Health(i)) || duel.Health(i)<0 || duel.Health(i)>100) throw new Exception("HUD health source invalid");
        }
        /// <summary>
        /// Writes one numbered PNG and its Frame row. The prefix is the count at call time, so the
        /// first file is "000-name.png". The cap is 180 captures.
        /// </summary>
        private IEnumerator Capture(string name) {
            if (frames.Count>=180) throw new Exception("180 PNG budget exhausted");
            // Waiting for the end of the frame lets the screenshot and HUD checks see the frame as
            // rendered.
            string path=Path.Combine(outputDirectory, frames.Count.ToString("D3")+"-"+name+".png"); yield return new WaitForEndOfFrame();
            ScreenCapture.CaptureScreenshot(path);
            Frame row=new Frame{path=Path.GetFileName(path),stage=name,frame=Time.frameCount,seconds=Time.realtimeSinceStartup-started,
                phase=duel.Phase,shots=duel.ShotsFired,impacts=duel.ImpactsResolved,wind=duel.Wind,shotWind=duel.ShotWind};
            MM2Hud hud=GetComponent<MM2Hud>(); row.arena=scene.ArenaId;row.terrain=menu.SelectedTerrain.ToString();
            row.teamSize=duel.TeamSize;row.match=duel.MatchId;row.turn=duel.TurnNumber;row.active=duel.ActivePlayer;
            row.actionable=duel.ActionableUnit;row.marker=hud.DrawnTurnMarkerUnit;
            row.markerFrame=hud.TurnMarkerRenderFrame;row.markerSeconds=hud.TurnMarkerRenderSeconds-started;
            row.markerRect=hud.TurnMarkerRect;row.hudScale=hud.LastScale;
            row.markerPixels=new Rect(row.markerRect.x*row.hudScale,row.markerRect.y*row.hudScale,
                row.markerRect.width*row.hudScale,row.markerRect.height*row.hudScale);
            row.screenWidth=Screen.width;row.screenHeight=Screen.height;
            row.powerLive=hud.LastPowerReading.Live;row.powerPercent=hud.PowerBadgePercent;
            // The marker must show the actionable unit and have been drawn in this frame.
            if(row.marker!=row.actionable||row.markerFrame!=row.frame) throw new Exception("capture marker mismatch "+name);
            int living=0;
            // Each living unit needs a drawn tag with the same health number the overlay computes,
            // and when a unit has the marker, the marker must not overlap any tag.
            for(int u=0;u<duel.UnitCount;u++) if(duel.Living(u)) {
                living++;
                if(!hud.TagDrawn(u)||hud.DrawnHealth(u)!=MM2CarrierOverlay.HealthNumber(duel.Health(u)))
                    throw new Exception("rendered HP mismatch "+name);
                if(row.marker>=0 && hud.TurnMarkerRect.Overlaps(hud.TagRect(u)))
                    throw new Exception("marker overlaps HP "+name);
            }
            if(hud.DrawnTags!=living||hud.DrawnWindLevel!=duel.WindLevel) throw new Exception("rendered HUD count/wind mismatch "+name);
            // The marker must lie inside the world layout, avoid the console, sit wholly above its
            // unit's body, and not overlap a shown power badge.
            if(row.marker>=0){Rect m=hud.TurnMarkerRect,b=hud.LastLayout.World;
                if(m.xMin<b.xMin||m.xMax>b.xMax||m.yMin<b.yMin||m.yMax>b.yMax||
                    hud.LastLayout.OverlapsConsole(m)||m.yMax>=hud.BodyRect(row.marker).yMin||
                    (hud.PowerBadgeShown&&m.Overlaps(hud.PowerBadgeRect)))
                    throw new Exception("marker placement obstruction "+name);}
            row.health=new float[duel.UnitCount];
            for(int i=0;i<row.health.Length;i++)row.health[i]=duel.Health(i);
            if(duel.LayeredModel!=null){row.cells=duel.LayeredModel.CellCount;row.falling=duel.LayeredModel.FallingCount;
                row.settled=duel.LayeredModel.SettledChunks;}
            // The row is added before the file exists, so a failed write still leaves the row in
            // the report.
            frames.Add(row);
            // The screenshot file appears some frames later, so this waits up to 120 frames for it
            // and then requires at least 8 bytes.
            yield return null; yield return null;
            for (int wait=0; wait<120 && !File.Exists(path); wait++)
                yield return null;
            if (!File.Exists(path) || new FileInfo(path).Length<8) throw new Exception("PNG not written: "+row.path);
            row.bytes=new FileInfo(path).Length;
        }
        /// <summary>
        /// Ends the run exactly once, since running guards it. It stops every coroutine on this
        /// component, including the observer, then restores the saved choices and writes
        /// result.json.
        /// </summary>
        private void Finish(string error) {
            if (!running) return; running=false; StopAllCoroutines();
            // Failures recorded by Independent are joined after any direct error, so completed is
            // true only if both are empty.
            if(failures.Count>0)error=error+(error.Length>0?"; ":"")+string.Join("; ",failures.ToArray());
            try {
                // The scene selection is restored first, then the pointer is sent code 3 and the
                // duel is reset. Restore errors are appended to the error rather than thrown, so
                // the report is still written.
                scene.SelectedLayout=MM2TerrainSelection.LayoutFor(savedTerrain);
                scene.SelectedLayeredPreset=MM2TerrainSelection.LayeredFor(savedTerrain);
                scene.SelectedBoulder=savedTerrain==MM2TerrainKind.BreakableBoulder;
                scene.SelectedArenaId=arena;
                MM2DragLaunch pointer=GetComponent<MM2DragLaunch>();
                if(pointer!=null)pointer.ProbePointer(3,Vector2.zero,true);
                duel.SetSolo(people==1); duel.ConfigureTeams(savedTeamSize,people);
                menu.OpenMain(); menu.SelectArena(arena);
                menu.SelectTerrain(savedTerrain); menu.ConfigureMatch(savedTeamSize,people);
            } catch (Exception e) { error=error+" reset: "+e; }
            try {
                // The HashSets are copied into Lists because JsonUtility does not serialize
                // HashSet.
                Result result=new Result{completed=error.Length==0,failure=error,frames=frames,trials=trials,handoffs=handoffs,
                    standardRest=new List<string>(standardRest),standardPull=new List<string>(standardPull),
                    standardCpu=new List<string>(standardCpu),standardImpact=standardImpact,standardHandoff=standardHandoff,
                    cpuThinking=cpuThinking,seconds=Time.realtimeSinceStartup-started};
                File.WriteAllText(Path.Combine(outputDirectory,"result.json"),JsonUtility.ToJson(result,true));
            } catch (Exception e) { Debug.LogException(e); }
            // Logged even when writing the report failed, so the outcome is always visible in the
            // log.
            Debug.Log("MM2_MENU_TERRAIN_PROOF completed="+(error.Length==0)+" physicalInputTested=false "+error);
        }
        /// <summary>
        /// Disabling the component mid-run still restores the game and writes a failed report.
        /// </summary>
        private void OnDisable() { if(running)Finish("proof disabled"); }
    }
}
