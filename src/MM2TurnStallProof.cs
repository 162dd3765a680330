/*
 * Runs a scripted proof of a solo 2v2 match that times itself and quits with exit code 0 or 1.
 * Start checks the output directory, saves the two PlayerPrefs keys the menu may overwrite and
 * fixes the frame rate. It then steps the Run iterator by hand so that any failed Check ends in
 * Finish. Run first builds a terrain fixture around the computer's carrier for two movement
 * budgets and requires one computer shot with no walking. It then plays five terrain layouts with
 * planned human shots, watching for idle Ready states and horizontal drift, and Finish restores
 * preferences and writes turn-stall.json.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Moonmail2
{
    // Committed render proof for the reported state: the CPU finishes choosing,
    // issues its fire request, Game Controller receives Ready, yet no Projectile exists.
    // This drives real MM2Duel arithmetic and real MM2SoloOpponent.Update. Its movement
    // budget values are fixture conditions; the computer never walks during it.
    [DefaultExecutionOrder(1200)]
    public sealed class MM2TurnStallProof : MonoBehaviour
    {
        /// <summary>
        /// Requested reports whether this flag is present; the run also needs --mm2-turn-stall-out
        /// followed by a directory path.
        /// </summary>
        public const string Flag = "--mm2-turn-stall-proof";
        /// <summary>
        /// One row of the JSON report; its public fields are what JsonUtility serializes.
        /// </summary>
        [Serializable] public sealed class Case
        {
            public string label, method;
            public bool passed;
            public int shots, botShots, restarts;
            public float maxBotReadySeconds, elapsed;
            public string finalPhase;
        }
        /// <summary>
        /// Filled by Finish; passed is true only with empty failure text and exactly seven cases
        /// recorded.
        /// </summary>
        [Serializable] public sealed class Report
        {
            public bool passed, preferencesRestored;
            public string unity, failure = "";
            public List<Case> cases = new List<Case>();
            public List<string> screenshots = new List<string>();
        }
        /// <summary>
        /// All four are read with GetComponent in Start, so this component must sit on the same
        /// GameObject as them.
        /// </summary>
        private MM2Scene scene; private MM2Duel duel; private MM2Menu menu; private MM2SoloOpponent bot;
        private string output; private bool done, hadArena, hadTerrain; private string arenaPref;
        private int terrainPref, captureRate; private readonly Report report = new Report();
        public static bool Requested { get { return MM2LaunchArgs.Has(Flag); } }
        /// <summary>
        /// Output and preference snapshots are taken before any menu call, so Finish can restore
        /// the earlier values even if the first Check fails.
        /// </summary>
        private IEnumerator Start()
        {
            string[] args = Environment.GetCommandLineArgs();
            int at = Array.IndexOf(args, "--mm2-turn-stall-out");
            // A missing flag, or a flag with no following value, quits with code 1 before anything
            // is written.
            if (at < 0 || at + 1 >= args.Length) { Debug.LogError("Missing turn-stall output"); Application.Quit(1); yield break; }
            output = Path.GetFullPath(args[at + 1]);
            // A non-empty existing directory is refused, so this run's screenshots and report are
            // not mixed with older files.
            if (Directory.Exists(output) && Directory.GetFileSystemEntries(output).Length != 0) { Debug.LogError("Turn-stall output already exists"); Application.Quit(1); yield break; }
            Directory.CreateDirectory(output); report.unity = Application.unityVersion;
            // The HasKey results separate a stored value from an absent key, so Finish can delete
            // keys that did not exist instead of writing defaults back.
            hadArena = PlayerPrefs.HasKey("Moonmail2.Arena.v1");
            arenaPref = PlayerPrefs.GetString("Moonmail2.Arena.v1");
            hadTerrain = PlayerPrefs.HasKey("mm2.terrain.approved.v1");
            terrainPref = PlayerPrefs.GetInt("mm2.terrain.approved.v1");
            // With captureFramerate at 60, Time.deltaTime advances by exactly 1/60 per frame, so
            // every seconds limit below is a frame count: 3 s is 180 frames and the 30 s stall
            // limit is 1800.
            captureRate = Time.captureFramerate; Time.captureFramerate = 60; AudioListener.pause = true;
            scene = GetComponent<MM2Scene>(); duel = GetComponent<MM2Duel>(); menu = GetComponent<MM2Menu>(); bot = GetComponent<MM2SoloOpponent>();
            yield return null;
            // C# forbids yield return inside a try block that has a catch, so the iterator is
            // advanced inside try and its value yielded outside; an exception from Check becomes
            // the failure text given to Finish.
            IEnumerator run = Run();
            while (!done)
            {
                bool more = false; object current = null;
                try { more = run.MoveNext(); if (more) current = run.Current; }
                catch (Exception ex) { Finish(ex.ToString()); yield break; }
                if (!more) { Finish(""); yield break; }
                yield return current;
            }
        }
        /// <summary>
        /// Each failed expectation throws, which unwinds Run and is caught in Start.
        /// </summary>
        private static void Check(bool ok, string why) { if (!ok) throw new InvalidOperationException("MM2_TURN_STALL " + why); }
        /// <summary>
        /// The bot is switched off first so the computer cannot act while the menu builds the
        /// match; callers turn it on when they want its turns. The arena is chosen while Standard
        /// terrain is set, and only then is the requested kind applied.
        /// </summary>
        private void StartMatch(MM2TerrainKind kind)
        {
            bot.enabled = false;
            menu.SelectTerrain(MM2TerrainKind.Standard);
            Check(menu.SelectArena("lunar-brutalist-v2"), "Blacksite selection");
            menu.SelectTerrain(kind);
            menu.SelectMode(true); menu.ConfigureMatch(2, 1); menu.Select(CarrierKind.Post); menu.OpenSelector(1);
            menu.Select(CarrierKind.Cargo); Check(menu.StartPair(), "start pair");
            Check(duel.UnitCount == 4 && duel.Solo, "real 2v2 solo");
        }
        private IEnumerator Run()
        {
            // Budgets 0 and 3 repeat the same fixture; with 3 the human first proves that manual
            // movement still works, and the computer must still fire without spending any of it.
            foreach (float budget in new[] { 0f, 3f })
            {
                StartMatch(MM2TerrainKind.Standard);
                float unlock = 0f; while (!duel.CanAct) { unlock += Time.deltaTime; Check(unlock < 3f, "menu releases the first human turn"); yield return null; }
                if (budget > 0f)
                {
                    float before = duel.CarrierPosition(duel.ActivePlayer).x;
                    // A move request of -0.75 must shift the carrier's x by more than 0.5 units
                    // after one frame.
                    duel.MoveActive(-0.75f); yield return null;
                    Check(Mathf.Abs(duel.CarrierPosition(duel.ActivePlayer).x - before) > .5f, "manual left/right movement remains available");
                }
                unlock = 0f;
                while (!duel.CanAct) { unlock += Time.deltaTime; Check(unlock < 3f, "manual movement lands before firing"); yield return null; }
                // Aim 80 with power 10 is the fixed human shot that hands the turn over; the loop
                // then allows up to 15 s for the computer's turn to be Ready.
                duel.SetAim(80, 10); Check(duel.Fire(), "human starts fixture turn");
                float wait = 0f;
                while (!duel.IsComputerTurn || !duel.TurnReady) { wait += Time.deltaTime; Check(wait < 15, "first human shot resolves"); yield return null; }
                // Fixture: a low Ready lip and a high trailing wall reproduce the stalled state.
                MM2LayeredTerrain land = duel.LayeredModel; land.Clear(); land.Fill(0, -8, 40, 0); land.Fill(41, -8, 48, 5);
                // The private layeredBodies array is reached by reflection so its entries can be
                // replaced in place; each carrier transform is moved to the same point so the
                // rendered carriers match the bodies.
                var field = typeof(MM2Duel).GetField("layeredBodies", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                Check(field != null, "fixture body access");
                // Units 0 and 1 stand at x 4 and 7 on height 0, unit 2 at x 40.1 just before the
                // raised block that starts at 41, and unit 3 at x 44 on top of it at height 5.
                MM2LayeredBody[] bodies = (MM2LayeredBody[])field.GetValue(duel); float[] xs = { 4, 7, 40.1f, 44f }; float[] ys = { 0, 0, 0, 5 };
                for (int i = 0; i < 4; i++) { bodies[i] = new MM2LayeredBody(new MM2LayeredSpawn { UnitId = i, X = xs[i], Y = ys[i] }); duel.CarrierObject(i).transform.position = new Vector3(xs[i], ys[i], 0); }
                // MovesRemaining is set through reflection to the budget under test, and the check
                // after the shot compares against it to show that none was spent.
                typeof(MM2Duel).GetProperty("MovesRemaining").SetValue(duel, budget);
                // Four frames let the replaced bodies settle before grounding is checked.
                for (int frame = 0; frame < 4; frame++) yield return null;
                Check(duel.UnitGrounded(2) && bodies[2].X == 40.1f, "computer supported beside wall");
                // Baselines are taken before the bot is turned on, so the wait ends on the first
                // computer shot fired after this point.
                int old = duel.ShotsFired; int oldBot = bot.BotShots; float seconds = 0f; bot.enabled = true;
                while (bot.BotShots == oldBot) { seconds += Time.deltaTime; Check(seconds < 5f, "braced computer did not fire: budget=" + budget + " phase=" + duel.Phase + " wait=" + bot.Wait); yield return null; }
                // The duel's shot count must rise by exactly one, and unit 2's x and the movement
                // budget must be unchanged.
                Check(duel.ShotsFired == old + 1, "exactly one bot shot"); Check(bodies[2].X == 40.1f && duel.MovesRemaining == budget, "computer never walks or spends movement");
                report.cases.Add(new Case { label = "stationary lip budget " + budget, method = "controlled physics fixture; actual MM2Duel and MM2SoloOpponent updates; no automatic X movement", passed = true, shots = duel.ShotsFired, botShots = 1, restarts = bot.TurnRestarts, elapsed = seconds, finalPhase = duel.Phase });
                Debug.Log("MM2_TURN_STALL_FIXTURE PASS budget=" + budget + " shotAfter=" + seconds + " restarts=" + bot.TurnRestarts);
            }
            // Each of the five layouts is played from a fresh match, with the bot active from its
            // first frame.
            foreach (MM2TerrainKind kind in new[] { MM2TerrainKind.Standard, MM2TerrainKind.CentralRidge, MM2TerrainKind.Barricades, MM2TerrainKind.TwinBulwarks, MM2TerrainKind.TwoLevels })
            {
                StartMatch(kind); bot.enabled = true; yield return null;
                Case c = new Case { label = "Blacksite / " + kind, method = "registered arena; ordinary human Fire inputs and automatic computer turns" };
                // No input moves carriers in this phase, so any later x drift over 0.0001 units
                // from these starting values fails.
                float[] startX = new float[duel.UnitCount];
                for (int i = 0; i < startX.Length; i++) startX[i] = duel.CarrierPosition(i).x;
                int computerStartShots = bot.BotShots, lastTurn = -1; MM2SoloOpponent.Planner plan = null;
                float noFire = 0f, readyTime = 0f;
                while (duel.ShotsFired < 8 && !duel.IsFinished)
                {
                    c.elapsed += Time.deltaTime; noFire += Time.deltaTime;
                    for (int i = 0; i < startX.Length; i++)
                    {
                        Check(Mathf.Abs(duel.CarrierPosition(i).x - startX[i]) < .0001f, "carrier moved horizontally without input");
                        MM2CarrierMotion motion = duel.CarrierObject(i).GetComponent<MM2CarrierMotion>();
                        // A carrier with no motion component passes; one that has it must report
                        // no steps, no wheel rotation and terrain reaction "none".
                        Check(motion == null || (motion.StepsTaken == 0 && motion.WheelRotationDegrees == 0 && motion.TerrainReactionPhase == "none"),
                            "walking or terrain recovery animation still active");
                    }
                    // noFire is reset whenever ShotsFired changes, so this fails only if 30 s pass
                    // without any shot.
                    Check(noFire < 30f, "turn stuck in " + kind + " phase=" + duel.Phase + " wait=" + bot.Wait);
                    // readyTime counts an unbroken run of Ready computer frames and resets
                    // otherwise; the longest run is kept for the report and must stay under 3 s.
                    if (duel.IsComputerTurn && duel.TurnReady) { readyTime += Time.deltaTime; c.maxBotReadySeconds = Mathf.Max(c.maxBotReadySeconds, readyTime); Check(readyTime < 3f, "computer stayed Ready without firing"); }
                    else readyTime = 0f;
                    if (duel.ShotsFired != c.shots) { c.shots = duel.ShotsFired; noFire = 0f; }
                    if (duel.CanAct)
                    {
                        // One planner from the solo opponent is made per turn number for the
                        // active human side; it does four work steps per frame, and the human
                        // fires its angle and power once it reports done.
                        if (lastTurn != duel.TurnNumber) { lastTurn = duel.TurnNumber; plan = new MM2SoloOpponent.Planner(duel, scene.Terrain, duel.ActivePlayer); }
                        for (int i = 0; i < 4 && !plan.Done; i++) plan.WorkOne();
                        if (plan.Done) { duel.SetAim(plan.Angle, plan.Power); Check(duel.Fire(), "human proof shot rejected"); }
                    }
                    yield return null;
                }
                // With the bot off no new computer turn is taken, and the last shot gets up to 20
                // s to settle.
                bot.enabled = false;
                float wait = 0; while (!duel.TurnReady && !duel.IsFinished) { wait += Time.deltaTime; Check(wait < 20, "final shot settles"); yield return null; }
                c.shots = duel.ShotsFired; c.botShots = bot.BotShots - computerStartShots; c.restarts = bot.TurnRestarts; c.finalPhase = duel.Phase;
                Check(c.botShots >= 2, "two real computer turns per layout"); c.passed = true; report.cases.Add(c);
                // Duel and bot are paused so the end-of-frame screenshot shows the settled state;
                // the duel is turned back on a frame later.
                bot.enabled = false; duel.enabled = false;
                yield return new WaitForEndOfFrame(); string shot = kind + "-after-real-shots.png"; ScreenCapture.CaptureScreenshot(Path.Combine(output, shot)); report.screenshots.Add(shot);
                yield return null; duel.enabled = true;
                Debug.Log("MM2_TURN_STALL_LAYOUT PASS " + kind + " shots=" + c.shots + " botShots=" + c.botShots + " maxReady=" + c.maxBotReadySeconds);
                plan = null;
            }
        }
        /// <summary>
        /// The done flag lets only the first call take effect. Each key gets its saved value back,
        /// or is deleted if it was absent before, and is saved to disk; two fixture cases plus five
        /// layouts give the seven cases needed to pass, and the exit code follows passed.
        /// </summary>
        private void Finish(string failure)
        {
            if (done) return; done = true; bot.enabled = false; duel.enabled = false;
            report.failure = failure; report.passed = failure.Length == 0 && report.cases.Count == 7;
            if (hadArena) PlayerPrefs.SetString("Moonmail2.Arena.v1", arenaPref); else PlayerPrefs.DeleteKey("Moonmail2.Arena.v1");
            if (hadTerrain) PlayerPrefs.SetInt("mm2.terrain.approved.v1", terrainPref); else PlayerPrefs.DeleteKey("mm2.terrain.approved.v1");
            PlayerPrefs.Save(); report.preferencesRestored = true; Time.captureFramerate = captureRate;
            File.WriteAllText(Path.Combine(output, "turn-stall.json"), JsonUtility.ToJson(report, true));
            Debug.Log("MM2_TURN_STALL_COMPLETE passed=" + report.passed + " " + failure);
            Application.Quit(report.passed ? 0 : 1);
        }
    }
}
