/*
 * Runs a scripted play-through of solo mode as a scene component. Run drives the menu and duel
 * through setups, pauses, restarts and mode switches, with DriveHuman playing player 0 by reusing
 * the computer's Planner. Check counts and logs each assertion and throws on failure. Start steps
 * Run by hand so any exception becomes a failure, while LateUpdate adds a deadline and per-shot
 * checks. Complete writes the Evidence, including screenshot paths, as JSON and quits with exit
 * code 0 on pass or 1 on failure.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Moonmail2
{
    public sealed class MM2SoloProof : MonoBehaviour
    {
        /// <summary>
        /// Snapshot of duel state at one logged moment; the fields are public so JsonUtility writes
        /// them.
        /// </summary>
        [Serializable] public sealed class Entry
        {
            public string action, phase;
            public int match, turn, player, shots, version;
            public float seconds, angle, power, hp0, hp1, botWallResponseSeconds;
        }
        /// <summary>
        /// Whole-run result, written out as solo-proof.json.
        /// </summary>
        [Serializable] public sealed class Evidence
        {
            public bool passed;
            public string failure, unityVersion;
            public float elapsedSeconds, botResponseSeconds, botWallResponseSeconds;
            public double maxPlanningFrameMs;
            public int botShots, botActions, completedMatch, resultWinner, resultTurns, assertions;
            public List<Entry> events = new List<Entry>();
            public List<string> screenshots = new List<string>();
        }

        private readonly Evidence evidence = new Evidence();
        /// <summary>
        /// Holds one match:turn key per observed shot, so a second shot in the same turn fails the
        /// Add.
        /// </summary>
        private readonly HashSet<string> shotTurns = new HashSet<string>();
        private MM2Duel duel;
        private MM2Menu menu;
        private MM2SoloOpponent bot;
        private MM2Terrain terrain;
        private MM2SoloOpponent.Planner humanPlan;
        /// <summary>
        /// Match and turn that the current humanPlan was built for.
        /// </summary>
        private int humanMatch = -1, humanTurn = -1;
        /// <summary>
        /// Last match seen by LateUpdate and its shot count at the previous frame.
        /// </summary>
        private int observedMatch = -1, observedShots;
        private float started;
        private bool completed;
        private string output;

        /// <summary>
        /// Advances Run inside try/catch, because a yield cannot sit in a try block that has a
        /// catch. An exception ends the run as a failure, and the loop also stops once completed is
        /// set elsewhere, for example by the deadline.
        /// </summary>
        IEnumerator Start()
        {
            yield return null;
            var run = Run();
            bool more = true;
            while (more && !completed)
            {
                object current = null;
                try { more = run.MoveNext(); if (more) current = run.Current; }
                catch (Exception exception) { Complete(false, exception.ToString()); more = false; }
                if (more && !completed) yield return current;
            }
        }

        IEnumerator Run()
        {
            started = Time.realtimeSinceStartup;
            // Output defaults to a folder under persistentDataPath. --mm2-solo-output followed by
            // a path overrides it; the flag is ignored when no value follows.
            output = Path.Combine(Application.persistentDataPath, "MM2SoloProof");
            var args = Environment.GetCommandLineArgs();
            int option = Array.IndexOf(args, "--mm2-solo-output");
            if (option >= 0 && option + 1 < args.Length) output = Path.GetFullPath(args[option + 1]);
            Directory.CreateDirectory(output);
            duel = GetComponent<MM2Duel>(); menu = GetComponent<MM2Menu>();
            menu.ConfigureMatch(1, 1);
            bot = GetComponent<MM2SoloOpponent>();
            terrain = GetComponent<MM2Scene>().Terrain;
            Check(duel != null && menu != null && bot != null && terrain != null, "native-components");
            // Expects the menu open, local mode and 12 roster entries at the start.
            Check(menu.IsOpen && !duel.Solo && MM2Roster.All.Length == 12, "initial-local-and-all-carriers");
            yield return new WaitForEndOfFrame(); Capture("01-main");

            menu.SelectMode(true);
            menu.Select(CarrierKind.Post);
            menu.OpenSelector(1);
            menu.Select(CarrierKind.Cargo);
            Check(menu.SoloMode && menu.P1 == CarrierKind.Post && menu.P2 == CarrierKind.Cargo, "solo-selection");
            yield return new WaitForEndOfFrame(); Capture("02-selector");
            Check(menu.StartPair(), "start-solo");
            while (!duel.CanAct) yield return null;
            Check(duel.Solo && duel.PlayerLabel(0) == "You" && duel.PlayerLabel(1) == "Computer", "solo-labels");
            yield return new WaitForEndOfFrame(); Capture("03-human-outside-hud");

            // Plays human turns until the bot begins its aim sweep, which shows it finished
            // planning on its own turn.
            while (!bot.IsAiming) { DriveHuman(); yield return null; }
            Check(duel.IsComputerTurn && !duel.CanAct, "computer-owns-turn");
            float angle = duel.AimDegrees, power = duel.Power, moves = duel.MovesRemaining;
            Vector3 position = duel.CarrierPosition(1); int shots = duel.ShotsFired;
            // These human-facing calls must all be refused on the computer's turn; every value is
            // compared against the snapshot above.
            duel.SetAim(10, 10); duel.MoveActive(1);
            Check(!duel.Fire() && duel.ShotsFired == shots && duel.AimDegrees == angle &&
                  duel.Power == power && duel.MovesRemaining == moves &&
                  duel.CarrierPosition(1) == position, "human-api-rejected-on-computer");
            var hud = GetComponent<MM2Hud>();
            Check(hud != null && !hud.Overlay, "hud-outside-rails-only");
            yield return new WaitForEndOfFrame(); Capture("04-computer-outside-hud");

            // Opening the menu while the bot aims must release its claim and leave aim, position
            // and shot count unchanged.
            menu.OpenMain(); Log("pause-planned-computer");
            int version = duel.ActionVersion;
            angle = duel.AimDegrees; position = duel.CarrierPosition(1);
            yield return new WaitForSecondsRealtime(0.45f);
            Check(duel.MenuOpen && !bot.Pending && duel.ShotsFired == shots &&
                  duel.AimDegrees == angle && duel.CarrierPosition(1) == position,
                  "pause-cancels-planned-action");
            yield return new WaitForEndOfFrame(); Capture("05-paused");
            menu.Resume();
            while (!bot.IsAiming) yield return null;
            // After resume the bot must work under a newer action version, so its earlier plan
            // cannot be used.
            Check(duel.ActionVersion > version, "resume-invalidates-old-plan");

            int oldMatch = duel.MatchId, oldBotShots = bot.BotShots;
            // A rematch during the bot's aim must reset the match, and 0.9 s later no shot from
            // the old claim may appear.
            menu.Rematch(); Log("restart-during-computer-aim");
            Check(duel.MatchId > oldMatch && duel.ShotsFired == 0 && duel.Health(0) == 100 &&
                  duel.Health(1) == 100 && duel.ActivePlayer == 0,
                  "restart-resets-real-match");
            yield return new WaitForSecondsRealtime(0.9f);
            Check(bot.BotShots == oldBotShots && duel.ShotsFired == 0 && !bot.Pending,
                  "no-stale-fire-after-restart");
            while (!bot.IsAiming) { DriveHuman(); yield return null; }
            // Switching to local mode while the bot has a plan must cancel it and leave input
            // blocked.
            menu.SelectMode(false); shots = duel.ShotsFired; Log("mode-change-with-planned-bot");
            yield return new WaitForSecondsRealtime(0.45f);
            Check(!bot.Pending && duel.InputBlocked && duel.ShotsFired == shots &&
                  bot.BotShots == oldBotShots,
                  "mode-change-cancels-planned-bot");
            Check(menu.StartPair(), "start-local");
            while (!duel.CanAct) yield return null;
            Check(!duel.Solo, "local-mode");
            // In local mode both players fire by hand, and the bot must stay idle through player
            // two's turn.
            duel.SetAim(80, 10); duel.MoveActive(0.1f);
            Check(duel.Fire(), "local-player-one-fire");
            while (duel.Phase != "Ready") yield return null;
            Check(duel.ActivePlayer == 1 && duel.CanAct, "local-player-two-controls");
            shots = duel.ShotsFired;
            yield return new WaitForSecondsRealtime(0.9f);
            Check(bot.BotShots == oldBotShots && duel.ShotsFired == shots, "bot-inactive-in-local");
            duel.SetAim(80, 10); Check(duel.Fire(), "local-player-two-fire");
            // Starting solo while player two's shell is still in flight must clear the flight and
            // reset the shot count.
            menu.SelectMode(true);
            Check(menu.StartPair(), "solo-switch-during-flight");
            Check(duel.Solo && duel.ShotsFired == 0 && duel.ActivePlayer == 0,
                  "mode-switch-clears-flight");
            // Plays the whole match; going past 40 turns fails the run.
            while (!duel.IsFinished)
            {
                Check(duel.TurnNumber <= 40, "bounded-match-turns");
                DriveHuman();
                yield return null;
            }
            evidence.completedMatch = duel.MatchId;
            evidence.resultWinner = duel.Winner;
            evidence.resultTurns = duel.TurnNumber;
            Check(duel.Health(0) <= 0 || duel.Health(1) <= 0, "real-lethal-result");
            // Expected winner is -1 when both players are at or below 0 health, otherwise 0 if
            // player 0 still has health, else 1.
            Check(duel.Winner == (duel.Health(0) <= 0 && duel.Health(1) <= 0 ? -1 :
                duel.Health(0) > 0 ? 0 : 1), "winner-matches-health");
            // The bot must have fired at least twice in total, and no one may act after the
            // finish.
            Check(bot.BotShots >= 2 && !duel.CanAct, "automatic-bot-turns-observed");
            shots = duel.ShotsFired;
            yield return new WaitForSecondsRealtime(0.8f);
            // A finished match must refuse fire and keep the bot idle.
            Check(duel.ShotsFired == shots && !bot.Pending && !duel.Fire(), "finished-gates-actions");
            yield return new WaitForEndOfFrame(); Capture("06-result");

            oldMatch = duel.MatchId; menu.Rematch();
            Check(duel.MatchId > oldMatch && duel.Solo &&
                  duel.TurnNumber == 1 && duel.Winner == -1 &&
                  duel.ShotsFired == 0 && duel.Health(0) == 100 && duel.Health(1) == 100,
                  "result-rematch");
            while (!duel.CanAct) yield return null;
            yield return new WaitForEndOfFrame(); Capture("07-rematch");

            oldBotShots = bot.BotShots;
            // Plays human turns until the bot's shot count rises, so the pause below lands during
            // a real computer flight.
            while (bot.BotShots == oldBotShots) { DriveHuman(); yield return null; }
            Check(duel.IsFlying && duel.IsComputerTurn, "rematch-bot-real-flight");
            shots = duel.ShotsFired; int turn = duel.TurnNumber;
            menu.OpenMain();
            float hp0 = duel.Health(0), hp1 = duel.Health(1);
            yield return new WaitForSecondsRealtime(0.45f);
            // The pause must freeze the flight, the turn, the shot count and both health values.
            Check(duel.IsFlying && duel.TurnNumber == turn && duel.ShotsFired == shots &&
                  duel.Health(0) == hp0 && duel.Health(1) == hp1, "pause-freezes-real-flight");
            menu.Resume();
            while (duel.TurnNumber == turn && !duel.IsFinished) yield return null;
            Check(duel.TurnNumber == turn + 1 && duel.ShotsFired == shots,
                  "one-shot-one-completed-turn");
            // LastResponseSeconds is capped frame time, and the bot's firing gate keeps it at 0.62
            // s or more. It must fall in 0.6..1.1 s, with wall time in 0.5..1.5 s.
            Check(bot.LastResponseSeconds >= 0.6f && bot.LastResponseSeconds <= 1.1f,
                  "prompt-bot-response");
            Check(bot.LastWallResponseSeconds >= 0.5f && bot.LastWallResponseSeconds <= 1.5f,
                  "wall-clock-bot-response");
            yield return new WaitForEndOfFrame(); Capture("08-return-to-human");
            Complete(true, "");
        }

        /// <summary>
        /// Plays player 0's turn with the bot's Planner at four candidates per frame, so a plan is
        /// ready after 12 frames (45 / 4 rounded up).
        /// </summary>
        private void DriveHuman()
        {
            if (!duel.CanAct || duel.ActivePlayer != 0 || duel.IsFinished) return;
            if (humanMatch != duel.MatchId || humanTurn != duel.TurnNumber)
            {
                humanMatch = duel.MatchId; humanTurn = duel.TurnNumber;
                // Terrain is read again for each new turn before the plan is built.
                terrain = GetComponent<MM2Scene>().Terrain;
                humanPlan = new MM2SoloOpponent.Planner(duel, terrain, 0);
            }
            for (int i = 0; i < 4 && !humanPlan.Done; i++) humanPlan.WorkOne();
            if (!humanPlan.Done) return;
            duel.SetAim(humanPlan.Angle, humanPlan.Power); Log("human-aim");
            // Fires once, then requires an immediate second fire to be refused.
            Check(duel.Fire(), "human-public-fire");
            Check(!duel.Fire(), "repeated-fire-rejected");
        }

        /// <summary>
        /// Runs every frame alongside Run. It enforces the deadline and checks that shots rise by
        /// at most one per frame and only once per match and turn.
        /// </summary>
        void LateUpdate()
        {
            if (completed || duel == null) return;
            try
            {
                CheckDeadline();
                // A new match restarts the baseline at 0 shots.
                if (observedMatch != duel.MatchId) { observedMatch = duel.MatchId; observedShots = 0; }
                int increment = duel.ShotsFired - observedShots;
                if (increment > 0)
                {
                    Check(increment == 1, "single-shot-increment");
                    Check(shotTurns.Add(duel.MatchId + ":" + duel.TurnNumber),
                          "unique-shot-per-match-turn");
                    Log(duel.IsComputerTurn ? "observed-computer-shot" : "observed-human-shot");
                }
                observedShots = duel.ShotsFired;
            }
            catch (Exception exception) { Complete(false, exception.ToString()); }
        }

        private void CheckDeadline()
        {
            // Measured in real time from the start of Run.
            if (Time.realtimeSinceStartup - started > 240)
                throw new TimeoutException("Native solo proof exceeded 240 seconds.");
        }
        /// <summary>
        /// Each call adds to assertions. A false condition throws with the label as its message,
        /// which Start or LateUpdate turns into a failure.
        /// </summary>
        private void Check(bool condition, string label)
        {
            evidence.assertions++;
            if (!condition) throw new InvalidOperationException(label);
            // bounded-match-turns is checked every frame during the match, so logging it would add
            // one event per frame.
            if (label != "bounded-match-turns") Log("assert:" + label);
        }
        private void Log(string action)
        {
            if (duel == null) return;
            evidence.events.Add(new Entry {
                action = action, phase = duel.Phase, match = duel.MatchId, turn = duel.TurnNumber,
                player = duel.ActivePlayer, shots = duel.ShotsFired, version = duel.ActionVersion,
                seconds = Time.realtimeSinceStartup - started,
                angle = duel.AimDegrees, power = duel.Power, hp0 = duel.Health(0), hp1 = duel.Health(1),
                botWallResponseSeconds = bot == null ? 0 : bot.LastWallResponseSeconds
            });
        }
        /// <summary>
        /// Saves a PNG of the current screen. The texture is destroyed in finally even when the
        /// check throws, and a file of 1024 bytes or less fails the run.
        /// </summary>
        private void Capture(string name)
        {
            string file = Path.Combine(output, name + ".png");
            var image = ScreenCapture.CaptureScreenshotAsTexture();
            try
            {
                Check(image != null && image.width > 0 && image.height > 0, "native-screenshot");
                File.WriteAllBytes(file, image.EncodeToPNG());
            }
            finally { if (image != null) Destroy(image); }
            Check(File.Exists(file) && new FileInfo(file).Length > 1024, "screenshot-written");
            evidence.screenshots.Add(file); Log("screenshot:" + name);
        }
        private void Complete(bool passed, string failure)
        {
            // Only the first call has any effect, so a failure reported from both Start and
            // LateUpdate is recorded once.
            if (completed) return;
            completed = true;
            evidence.passed = passed; evidence.failure = failure;
            evidence.unityVersion = Application.unityVersion;
            evidence.elapsedSeconds = Time.realtimeSinceStartup - started;
            if (bot != null)
            {
                evidence.botShots = bot.BotShots; evidence.botActions = bot.Actions;
                evidence.botResponseSeconds = bot.LastResponseSeconds;
                evidence.botWallResponseSeconds = bot.LastWallResponseSeconds;
                evidence.maxPlanningFrameMs = bot.MaxPlanningFrameMs;
            }
            try
            {
                Directory.CreateDirectory(output);
                File.WriteAllText(Path.Combine(output, "solo-proof.json"),
                    JsonUtility.ToJson(evidence, true));
            }
            catch (Exception exception)
            {
                Debug.LogError("MM2_SOLO_PROOF evidence write failed: " + exception);
                // A failed evidence write turns a pass into a failure.
                passed = false;
            }
            if (passed) Debug.Log("MM2_SOLO_PROOF PASS " + output);
            else Debug.LogError("MM2_SOLO_PROOF FAIL " + failure);
            // Quits whatever the outcome, with exit code 0 only on a pass.
            Application.Quit(passed ? 0 : 1);
        }
    }
}
