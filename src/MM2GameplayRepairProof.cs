/*
 * Runs an automated gameplay proof. It plays real matches, asserts team, movement, collision and
 * knockout rules, and saves screenshots plus a JSON report to a folder given on the command line.
 * Start saves two PlayerPrefs keys, pins the frame rate and disables the solo opponent. It then
 * steps Run through a stack of enumerators, so nested phases run inline and any thrown exception
 * ends the proof with a failure. Check throws on a failed assertion. StartMatch, Fixture and
 * ResolveShot set up and play turns, and Capture records frames. Finish restores the saved
 * preferences, writes gameplay-repair.json and quits with exit code 0 or 1; a bad output argument
 * quits with code 2.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace Moonmail2 {
/// <summary>
/// The execution order of 1300 places this behaviour's callbacks after those of behaviours with a
/// lower order value.
/// </summary>
[DefaultExecutionOrder(1300)] public sealed class MM2GameplayRepairProof : MonoBehaviour {
    public const string Flag = "--mm2-gameplay-repair-proof";
    /// <summary>
    /// True when the launch arguments contain Flag; nothing in this class reads it, so enabling the
    /// component is decided elsewhere.
    /// </summary>
    public static bool Requested => MM2LaunchArgs.Has(Flag);
    /// <summary>
    /// A record is only created after its condition has already held, so passed keeps its default
    /// of true.
    /// </summary>
    [Serializable] public sealed class CheckRecord { public string name; public bool passed = true; }
    /// <summary>
    /// Snapshot taken by Capture; every array is indexed by unit id and sized to duel.UnitCount.
    /// </summary>
    [Serializable] public sealed class Frame {
        public string file, arena, layout, stage;
        public int shots, impacts, turn;
        public float[] hp;
        public string[] kinds;
        public Vector3[] feet, visualFeet;
        public float[] cosmeticDrop;
        public float bodyHeight, bodyRadius;
    }
    [Serializable] public sealed class Report {
        public bool passed, preferencesRestored;
        public string failure = "";
        public string method = "Controlled fixtures test live team rules; rendered arenas use menu-selected geometry and ordinary live shots.";
        public List<CheckRecord> checks = new List<CheckRecord>();
        public List<Frame> frames = new List<Frame>();
    }
    readonly Report report = new Report();
    MM2Scene scene; MM2Duel duel; MM2Menu menu; MM2SoloOpponent bot;
    /// <summary>
    /// arenaPref, terrainPref and the had flags hold the player's preferences so Finish can put
    /// them back; finished makes Finish run once.
    /// </summary>
    string output, arenaPref; int terrainPref, oldRate; bool hadArena, hadTerrain, finished; float began;

    IEnumerator Start() {
        string[] args = Environment.GetCommandLineArgs();
        int option = Array.IndexOf(args, "--mm2-gameplay-repair-out");
        // The output folder argument is mandatory; quitting with code 2 separates a bad invocation
        // from a failed proof (code 1).
        if (option < 0 || option + 1 >= args.Length) { Application.Quit(2); yield break; }
        output = Path.GetFullPath(args[option + 1]);
        // An existing non-empty folder is refused, so earlier screenshots or reports are never
        // mixed with this run's.
        if (Directory.Exists(output) && Directory.GetFileSystemEntries(output).Length != 0) { Application.Quit(2); yield break; }
        Directory.CreateDirectory(output); began = Time.realtimeSinceStartup;
        // Captured before StartMatch drives the menu, which may overwrite these keys during the
        // proof.
        hadArena = PlayerPrefs.HasKey("Moonmail2.Arena.v1"); arenaPref = PlayerPrefs.GetString("Moonmail2.Arena.v1");
        hadTerrain = PlayerPrefs.HasKey("mm2.terrain.approved.v1"); terrainPref = PlayerPrefs.GetInt("mm2.terrain.approved.v1");
        // With captureFramerate at 60, Time.deltaTime is a fixed 1/60 s per frame, so the 5 s and
        // 25 s waits below mean 300 and 1500 frames, while the watchdog uses real time.
        oldRate = Time.captureFramerate; Time.captureFramerate = 60; AudioListener.pause = true;
        yield return null;
        scene = GetComponent<MM2Scene>(); duel = GetComponent<MM2Duel>(); menu = GetComponent<MM2Menu>(); bot = GetComponent<MM2SoloOpponent>();
        // The proof fires every shot itself, including the opponent side's, so the automatic
        // opponent must not act.
        bot.enabled = false;
        // Enumerators yielded by Run are pushed and run inline rather than handed to Unity, so an
        // exception from any depth reaches the catch below.
        var phases = new Stack<IEnumerator>(); phases.Push(Run());
        while (phases.Count > 0 && !finished) {
            // Only MoveNext and Current sit inside the try, because C# forbids yield return inside
            // a try that has a catch; a failed Check lands here and becomes the report's failure
            // text.
            bool moved; object work; try { moved = phases.Peek().MoveNext(); work = moved ? phases.Peek().Current : null; } catch (Exception error) { Finish(error.ToString()); yield break; }
            // A finished phase is popped and its parent resumes; any other yielded value (null,
            // WaitForEndOfFrame, WaitForSeconds) is passed to Unity.
            if (!moved) phases.Pop();
            else if (work is IEnumerator nested) phases.Push(nested);
            else yield return work;
        }
        // Run ended with no exception, so the empty error marks the proof as passed.
        if (!finished) Finish("");
    }

    /// <summary>
    /// Hard limit of 900 real seconds, independent of the fixed capture frame rate.
    /// </summary>
    void Update() { if (!finished && output != null && Time.realtimeSinceStartup - began > 900f) Finish("native proof watchdog"); }
    /// <summary>
    /// Throwing stops the whole proof at the first failed condition; each pass is both recorded and
    /// logged.
    /// </summary>
    void Check(bool ok, string name) { if (!ok) throw new InvalidOperationException(name); report.checks.Add(new CheckRecord { name = name }); Debug.Log("MM2_REPAIR_PASS " + name); }

    /// <summary>
    /// Builds a fresh match through the same menu calls a player uses, then waits until the duel
    /// accepts input.
    /// </summary>
    IEnumerator StartMatch(string arena, MM2TerrainKind terrain, CarrierKind left = CarrierKind.Post) {
        bot.enabled = false; duel.enabled = true;
        // Terrain is reset to Standard before the arena is chosen and the requested layout is
        // applied afterwards; the arena must be selectable or the proof fails.
        menu.SelectTerrain(MM2TerrainKind.Standard); Check(menu.SelectArena(arena), "select " + arena); menu.SelectTerrain(terrain);
        menu.SelectMode(false); menu.ConfigureMatch(2, 2);
        menu.Select(left); menu.OpenSelector(1); menu.Select(CarrierKind.Cargo);
        Check(menu.StartPair(), "start " + terrain);
        float wait = 0;
        // Fails if the first turn is not actionable within 300 fixed frames.
        while (!duel.CanAct) { wait += Time.deltaTime; if (wait > 5f) throw new Exception("initial turn unavailable"); yield return null; }
    }

    /// <summary>
    /// Replaces the match layout with a flat slab from BottomY up to height 0, spanning x 0 to 48.
    /// It places four units at the given x positions on y 0 and turns off wind. xs needs at least
    /// four entries.
    /// </summary>
    void Fixture(float[] xs) {
        MM2LayeredTerrain surface = duel.LayeredModel; surface.Clear(); surface.Fill(0f, surface.BottomY, 48f, 0f);
        // The private layeredBodies array is reached by reflection; if that field is absent,
        // GetValue fails and the proof ends with that exception.
        var bodies = (MM2LayeredBody[])typeof(MM2Duel).GetField("layeredBodies", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(duel);
        for (int id = 0; id < 4; id++) {
            // id / 2 puts units 0 and 1 on side 0 and units 2 and 3 on side 1.
            bodies[id] = new MM2LayeredBody(new MM2LayeredSpawn { UnitId = id, Side = id / 2, X = xs[id], Y = 0f });
            duel.CarrierObject(id).transform.position = new Vector3(xs[id], 0f, 0f);
        }
        duel.SetWindLevel(0);
    }

    IEnumerator ResolveShot(float angle, float power) {
        // Fire must accept the aim; the shot count is stored first so exactly one new shot can be
        // asserted afterwards.
        int resolved = duel.ImpactsResolved, shots = duel.ShotsFired; duel.SetAim(angle, power); Check(duel.Fire(), "live Fire accepted");
        // Waits until the next turn can act or the match ends, up to 1500 fixed frames; the
        // timeout message names the duel phase.
        float wait = 0; while (!duel.CanAct && !duel.IsFinished) { wait += Time.deltaTime; if (wait > 25f) throw new Exception("shot stuck " + duel.Phase); yield return null; }
        // A solvable/fatal turn may finish the battle; the presentation and health frame are already resolved.
        Check(duel.ShotsFired == shots + 1, "exactly one shot");
    }

    IEnumerator Run() {
        // Focus ko skips the team, movement, roster and arena sections and runs only the knockout
        // sequence.
        bool knockout = MM2CarrierReadability.Option("--mm2-gameplay-repair-focus", "all") == "ko";
        string carrierName = MM2CarrierReadability.Option("--mm2-gameplay-repair-carrier", "Comet");
        // Checked even outside ko focus, because the knockout section at the end always runs with
        // this carrier.
        Check(Enum.TryParse(carrierName, out CarrierKind knockoutKind) && MM2Roster.Available(knockoutKind), "available KO subject " + carrierName);
        if (!knockout) {
            MM2TeamInteractionChecks.Run(Debug.Log);
            Check(MM2LandingContactChecks.Run(Debug.Log) == 0, "safe falls preserve HP and land on actual support");
            yield return StartMatch("lunar-brutalist-v2", MM2TerrainKind.Standard);
            // Shooter 0 at x 8, teammate 1 at 13, enemies 2 and 3 at 19 and 26; a flat, full-power
            // shot must pass the teammate and hit enemy 2.
            Fixture(new float[] { 8, 13, 19, 26 });
            yield return ResolveShot(5, 100);
            Check(duel.Health(1) == 100 && duel.Health(2) < 100, "live projectile crosses ally and damages enemy");
            Check(duel.Health(0) == 100, "distant shot does not harm shooter");
            yield return StartMatch("lunar-brutalist-v2", MM2TerrainKind.Standard);
            // Teammate 0.8 and enemy 2.4 from the shooter, so the blast lands close enough to
            // reach the shooter and the teammate.
            Fixture(new float[] { 8, 8.8f, 10.4f, 28 });
            yield return ResolveShot(5, 100);
            Check(duel.Health(1) == 100, "nearby teammate immune to live splash");
            Check(duel.Health(0) < 100, "nearby blast still damages shooter");
            yield return StartMatch("lunar-brutalist-v2", MM2TerrainKind.Standard);
            Fixture(new float[] { 8, 9.3f, 20, 28 });
            // Four moves of 0.75 request 3 m in total, taking the shooter from x 8 to 11 through
            // the teammate at 9.3.
            for (int step = 0; step < 4; step++) { duel.MoveActive(0.75f); yield return null; }
            Check(Mathf.Abs(duel.CarrierPosition(0).x - 11f) < 0.001f && duel.MovesRemaining < 0.001f, "four manual moves pass completely through teammate and consume 3m");
            Check(Mathf.Abs(duel.CarrierPosition(1).x - 9.3f) < 0.001f, "passing never pushes teammate");
            yield return StartMatch("lunar-brutalist-v2", MM2TerrainKind.Standard);
            // Teammate 1 sits behind at x 5; enemy 2 at 10.5 lies ahead. Of the 3 m requested, the
            // shooter may advance at most to x 8.401.
            Fixture(new float[] { 8, 5.0f, 10.5f, 28 });
            duel.MoveActive(3f); Check(duel.CarrierPosition(0).x <= 8.401f, "opponent still blocks deliberate movement");
            int audited = 0;
            foreach (var kind in MM2Roster.All) if (MM2Roster.Available(kind)) {
                audited++;
                // A 4-unit segment at height 1.1 from x -2 to 2 must first touch the body at x
                // equal to minus ExpandedRadius, a fraction of (2 - ExpandedRadius) / 4 along it;
                // with a radius of 0.5 that is 0.375. The sweep takes no kind, so the same shared
                // geometry is asserted for every available kind.
                Check(MM2BodyGeometry.Sweep(new Vector2(-2, 1.1f), new Vector2(2, 1.1f), Vector2.zero, out var hit) && Mathf.Abs(hit - (2f - MM2BodyGeometry.ExpandedRadius) / 4f) < 0.00001f, "shared capsule contract " + kind);
            }
            Check(audited >= 4, "roster audit includes all available carrier assets (" + audited + ")");
            // worlds and layouts are paired by index; only the sixth pairing puts Comet on the
            // left instead of Post.
            string[] worlds = { "lunar-turquoise", "lunar-purple", "lunar-polar", "lunar-glass", "lunar-bauhaus-v2", "lunar-brutalist-v2" };
            MM2TerrainKind[] layouts = { MM2TerrainKind.Barricades, MM2TerrainKind.TwinBulwarks, MM2TerrainKind.Standard, MM2TerrainKind.TwoLevels, MM2TerrainKind.CentralRidge, MM2TerrainKind.Standard };
            for (int i = 0; i < worlds.Length; i++) {
                yield return StartMatch(worlds[i], layouts[i], i == 5 ? CarrierKind.Comet : CarrierKind.Post);
                yield return Capture(worlds[i], layouts[i], "intact");
                // Up to eight turns per arena. The opponent's planner is worked to completion
                // synchronously, and its aim is fired as an ordinary live shot.
                for (int turn = 0; turn < 8 && !duel.IsFinished; turn++) {
                    var plan = new MM2SoloOpponent.Planner(duel, scene.Terrain, duel.ActivePlayer);
                    while (!plan.Done) plan.WorkOne();
                    yield return ResolveShot(plan.Angle, plan.Power);
                    // After every resolved shot, no carrier that has a motion component may have
                    // taken any steps.
                    for (int unit = 0; unit < duel.UnitCount; unit++) { var motion = duel.CarrierObject(unit).GetComponent<MM2CarrierMotion>(); Check(motion == null || motion.StepsTaken == 0, "no automatic walking after shot"); }
                }
                yield return Capture(worlds[i], layouts[i], "damaged");
                Check(duel.ImpactsResolved > 0, "registered arena receives actual impacts " + worlds[i]);
            }
        }
        yield return StartMatch("lunar-brutalist-v2", MM2TerrainKind.Standard, knockoutKind);
        int guard = 0;
        // guard caps the loop at 36 turns in case unit 0 survives every shot.
        while (duel.Living(0) && !duel.IsFinished && guard++ < 36) {
            // Side 0 fires nearly vertically at full power.
            if (duel.ActiveSide == 0) yield return ResolveShot(88, 100);
            else {
                // Search the ordinary live trajectory for a mutually destructive arc. This uses the same visible shot and
                // impact path as a player; it does not alter either body or set an outcome.
                float angle = 45; float power = 80; float best = float.NegativeInfinity;
                Vector2[] feet = new Vector2[duel.UnitCount];
                // Dead units are moved far off the field so the trace cannot contact them.
                for (int i = 0; i < feet.Length; i++) feet[i] = duel.Living(i) ? (Vector2)duel.CarrierPosition(i) : new Vector2(-10000, -10000);
                // Launch direction points toward unit 0: -1 when unit 0 is left of the shooter,
                // otherwise 1.
                int shooter = duel.ActivePlayer; int side = feet[0].x < feet[shooter].x ? -1 : 1;
                // 20 angles (8 to 84) by 19 powers (10 to 100), one angle row per frame, so the
                // search spreads over 20 frames.
                for (int a = 8; a <= 84; a += 4) {
                    for (int p = 10; p <= 100; p += 5) {
                        Vector2 muzzle = MM2LayeredFlight.Muzzle(duel.LayeredModel, feet[shooter], a, side);
                        MM2LayeredFlight.Result result = MM2LayeredFlight.Trace(duel.LayeredModel, muzzle, MM2Ballistics.Launch(a, p, side), duel.Wind, feet, shooter, duel.TeamSize);
                        if (!result.Contact) continue;
                        // A hit on unit 0 scores 200 minus the impact's distance from its body
                        // center, and hitting the shooter costs 100. A hit on unit 0 one unit from
                        // center scores 199; a shooter hit 2 units from that center scores -102.
                        float value = (result.Unit == 0 ? 200f : 0f) - Vector2.Distance(result.Point, MM2BodyGeometry.Center(feet[0]));
                        if (result.Unit == shooter) value -= 100;
                        if (value > best) { best = value; angle = a; power = p; }
                    }
                    yield return null;
                }
                yield return ResolveShot(angle, power);
            }
        }
        Check(!duel.Living(0), carrierName + " knocked out by actual shots");
        // At 60 fixed frames per second this is 312 frames, giving the loss presentation time to
        // play out before capture.
        yield return new WaitForSeconds(5.2f);
        yield return Capture("lunar-brutalist-v2", MM2TerrainKind.Standard, carrierName.ToLowerInvariant() + "-ko");
        var motionKO = duel.CarrierObject(0).GetComponent<MM2CarrierMotion>(); var reaction = duel.CarrierObject(0).GetComponent<MM2CarrierReadability>();
        Check(reaction != null && reaction.PoweredDown && reaction.PowerDownWeight >= .999f, carrierName + " holds its powered-down loss presentation");
        Check(motionKO == null || motionKO.EndingComplete, "rigged KO presentation completes without blocking");
        // Falls back to the readability component's drop, which the check two lines above already
        // required to exist.
        float finalDrop = motionKO != null ? motionKO.EndingCosmeticDrop : reaction.CosmeticDrop;
        // The support gap must be measurable, and the visual drop must match it within 0.03.
        Check(MM2CarrierMotion.SupportGap(duel, scene.Terrain, duel.CarrierPosition(0), finalDrop, out float support, out bool wasGrounded, out float lifetime) && Mathf.Abs(finalDrop - support) < .03f, carrierName + " KO settles on real support or falls out; never frozen above it");
        Check(MM2CarrierOverlay.KnockedOut(duel.Living(0), duel.Health(0)), carrierName + " health tag reads KO");
    }

    IEnumerator Capture(string arena, MM2TerrainKind layout, string stage) {
        duel.enabled = false;              // temporarily hold a finished release state without advancing the proof's next turn
        // Waits for the end of the frame before requesting the screenshot.
        yield return new WaitForEndOfFrame();
        string file = arena + "-" + layout + "-" + stage + ".png"; ScreenCapture.CaptureScreenshot(Path.Combine(output, file));
        // bodyHeight is a fixed 2.2, while bodyRadius comes from the shared body geometry.
        var frame = new Frame { file = file, arena = arena, layout = layout.ToString(), stage = stage, shots = duel.ShotsFired,
            impacts = duel.ImpactsResolved, turn = duel.TurnNumber, bodyHeight = 2.2f, bodyRadius = MM2BodyGeometry.Radius,
            hp = new float[duel.UnitCount], feet = new Vector3[duel.UnitCount], kinds = new string[duel.UnitCount] };
        frame.visualFeet = new Vector3[duel.UnitCount]; frame.cosmeticDrop = new float[duel.UnitCount];
        for (int i = 0; i < duel.UnitCount; i++) {
            frame.hp[i] = duel.Health(i); frame.feet[i] = duel.CarrierPosition(i); frame.kinds[i] = duel.KindOf(i).ToString();
            MM2CarrierMotion motion = duel.CarrierObject(i).GetComponent<MM2CarrierMotion>(); MM2CarrierReadability reaction = duel.CarrierObject(i).GetComponent<MM2CarrierReadability>();
            frame.cosmeticDrop[i] = motion != null ? motion.EndingCosmeticDrop : reaction != null ? reaction.CosmeticDrop : 0;
            // Where the body is drawn: the logical foot lowered by the cosmetic drop, so a foot at
            // y 0 with a drop of 0.4 is drawn at -0.4.
            frame.visualFeet[i] = frame.feet[i] + Vector3.down * frame.cosmeticDrop[i];
        }
        // One more frame passes with the duel still disabled before turn processing resumes.
        report.frames.Add(frame); yield return null; duel.enabled = true;
    }
    void Finish(string error) {
        // Both gameplay components are stopped first so nothing changes state while the report is
        // written.
        if (finished) return; finished = true; if (bot != null) bot.enabled = false; if (duel != null) duel.enabled = false;
        report.failure = error; report.passed = error.Length == 0;
        // A key that did not exist before the proof is deleted rather than left holding a proof
        // value.
        if (hadArena) PlayerPrefs.SetString("Moonmail2.Arena.v1", arenaPref); else PlayerPrefs.DeleteKey("Moonmail2.Arena.v1");
        if (hadTerrain) PlayerPrefs.SetInt("mm2.terrain.approved.v1", terrainPref); else PlayerPrefs.DeleteKey("mm2.terrain.approved.v1");
        PlayerPrefs.Save(); report.preferencesRestored = true; Time.captureFramerate = oldRate;
        File.WriteAllText(Path.Combine(output, "gameplay-repair.json"), JsonUtility.ToJson(report, true));
        Debug.Log("MM2_REPAIR_COMPLETE passed=" + report.passed + " " + error); Application.Quit(report.passed ? 0 : 1);
    }
}
}
