/*
 * Runs an in-scene proof of team matches, enabled only by a command-line flag, and writes a JSON
 * result and screenshots. Start finds the scene's duel, menu, bot and drag components and then
 * drives Run as nested coroutines. Any failed Check throws and ends the run as failed. Update
 * aborts the run after 300 real seconds, and Finish writes the result.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;

namespace Moonmail2 {
    /// <summary>
    /// Native proof for ordinary equal team matches. It uses actual menu/input,
    /// scene-reference bot ownership, IMPACT / KO, and rematch reset code.
    /// </summary>
    public sealed class MM2TeamsProof : MonoBehaviour {
        public const string Flag = "--mm2-teams-proof";

        /// <summary>
        /// Serialized with JsonUtility in Finish. The checks list holds only the messages of
        /// assertions that passed.
        /// </summary>
        [Serializable] public sealed class Result {
            public bool passed, physicalInputTested, nativeVisualAccepted; public string unityVersion;
            public int assertions, actualFlightTurns, computerTurns, injectedImpacts;
            public string failure = "";
            public List<string> checks = new List<string>();
        }

        MM2Duel duel; MM2Menu menu; MM2Scene scene; MM2SoloOpponent bot; MM2DragLaunch drag;
        readonly Result result = new Result(); float started; bool complete; string output;

        /// <summary>
        /// Runs after the first scene loads. Without the flag, no proof object is ever created.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot() { if (Array.IndexOf(Environment.GetCommandLineArgs(), Flag) >= 0)
            new GameObject("Equal teams opt-in proof").AddComponent<MM2TeamsProof>(); }

        void Check(bool ok, string message) {
            // The failing check is still counted in assertions, but its message reaches failure
            // only through the exception.
            result.assertions++; if (!ok) throw new InvalidOperationException(message); result.checks.Add(message);
        }
        IEnumerator Start() {
            started = Time.realtimeSinceStartup;
            string[] args = Environment.GetCommandLineArgs();
            int index = Array.IndexOf(args, "--mm2-teams-output");
            output = index >= 0 && index + 1 < args.Length ? Path.GetFullPath(args[index + 1])
                : Path.Combine(Application.persistentDataPath, "equal-teams-proof");
            Directory.CreateDirectory(output); result.unityVersion = Application.unityVersion;
            // Components are looked up two frames later. If the scene or any component is missing,
            // the first Check in Run fails.
            yield return null; yield return null;
            scene = FindFirstObjectByType<MM2Scene>();
            if (scene != null) {
                duel = scene.GetComponent<MM2Duel>(); menu = scene.GetComponent<MM2Menu>();
                bot = scene.GetComponent<MM2SoloOpponent>(); drag = scene.GetComponent<MM2DragLaunch>();
            }
            // C# forbids yield return inside a try block that has a catch, so nested enumerators
            // are stepped by hand on this stack, which catches an exception from any depth. A
            // yielded IEnumerator is pushed and run inline; any other value is passed on to Unity.
            var stack = new Stack<IEnumerator>(); stack.Push(Run());
            while (stack.Count > 0 && !complete) {
                object current = null; bool advanced;
                try { advanced = stack.Peek().MoveNext(); if (advanced) current = stack.Peek().Current; }
                catch (Exception error) { result.failure = error.ToString(); Finish(); advanced = false; }
                if (!advanced) { stack.Pop(); continue; }
                if (current is IEnumerator nested) stack.Push(nested); else yield return current;
            }
            // Reaching the end with no failure marks the run as passed.
            if (!complete) { result.passed = true; Finish(); }
        }

        IEnumerator StartMatch(int size, int people) {
            // ConfigureMatch is repeated after SelectMode, so the requested size and people count
            // are the last values set before StartPair.
            menu.ConfigureMatch(size, people); menu.SelectMode(people == 1); menu.ConfigureMatch(size, people);
            Check(menu.StartPair(), "start " + size + "v" + size + " / " + people + " people");
            // Waits up to 30 frames for the duel to accept input.
            for (int i = 0; i < 30 && !duel.CanAct; i++) yield return null;
            Check(duel.CanAct && duel.TeamSize == size && duel.UnitCount == size * 2 && duel.HumanCount == people,
                "actual configured roster");
            Check(duel.LivingOnSide(0) == size && duel.LivingOnSide(1) == size, "equal live starts");
            for (int i = 0; i < duel.UnitCount; i++) Check(duel.Health(i) == 100f,
                "accepted 100 HP unit " + i);
            Check((int)drag.PowerReading.Mode == (drag.PullPaused ? 8 : 1) &&
                !drag.PowerReading.Live, "M1 meter resets to active human unit at rematch (focus truthful)");
        }

        IEnumerator FireAndWait() {
            int turn = duel.TurnNumber, shots = duel.ShotsFired;
            Check(duel.SetWindLevel(0), "pin calm for bounded flight");
            // A second immediate Fire must be refused, and the shot count must rise by exactly
            // one.
            duel.SetAim(80f, 10f); Check(duel.Fire() && !duel.Fire() && duel.ShotsFired == shots + 1,
                "actual flight one-shot gate");
            Check((int)drag.PowerReading.Mode == (drag.PullPaused ? 8 : 6) &&
                !drag.PowerReading.Live, "M1 meter follows actual flight / focus state");
            float deadline = Time.realtimeSinceStartup + 18f;
            // Polls each frame until the turn number changes or the match ends, and throws after
            // 18 real seconds.
            while (duel.TurnNumber == turn && !duel.IsFinished) {
                if (Time.realtimeSinceStartup >= deadline) throw new InvalidOperationException("flight/settling timeout");
                yield return null;
            }
            result.actualFlightTurns++;
            Check(!duel.IsFinished && duel.TurnNumber == turn + 1, "one actual turn transition");
            Check(!drag.PowerReading.Live && (int)drag.PowerReading.Mode == (drag.PullPaused ? 8 :
                duel.IsComputerTurn ? 5 : 1), "M1 meter follows next active owner / unit / focus");
        }

        IEnumerator Run() {
            Check(duel != null && menu != null && bot != null && drag != null, "real scene components");
            Check(menu.TeamSize == 2, "ordinary menu default equal 2v2");
            foreach (int people in new[] { 2, 3, 4 }) {
                yield return StartMatch(2, people);
                // Turns alternate sides and step slots within each side, so a 2v2 with every unit
                // alive runs 0, 2, 1, 3.
                int[] order = { 0, 2, 1, 3 };
                for (int turn = 0; turn < order.Length; turn++) {
                    Check(duel.ActivePlayer == order[turn], "living unit order / " + people + " people");
                    int activeOwner=duel.ActiveOwner; float power = duel.Power;
                    Vector3 position = duel.CarrierPosition(duel.ActivePlayer);
                    // The next local owner, (active + 1) modulo people, must be unable to aim,
                    // walk or fire. Power and position are compared exactly before and after.
                    Check(duel.SelectInputOwner((activeOwner+1)%people), "select other local owner");
                    duel.SetAim(10f, 100f); duel.MoveActive(1f);
                    Check(!duel.Fire() && duel.Power == power && duel.CarrierPosition(duel.ActivePlayer) == position,
                        "wrong owner cannot aim/walk/fire");
                    Check(duel.SelectInputOwner(activeOwner), "restore active hotseat owner");
                    yield return FireAndWait();
                }
                Check(duel.ActivePlayer == 0, "full roster cycle completed");
                yield return new WaitForEndOfFrame();
                ScreenCapture.CaptureScreenshot(Path.Combine(output, "teams-2v2-" + people + "people.png"));
            }

            yield return StartMatch(2, 1);
            int botShots = 0;
            // With one person, the right side is CPU-owned. Each iteration first fires a human
            // shot, so the CPU's units become active as 2 and then 3.
            for (int cpu = 0; cpu < 2; cpu++) {
                int match = duel.MatchId, staleTurn = duel.TurnNumber, oldVersion = duel.ActionVersion;
                yield return FireAndWait();
                int unit = duel.ActivePlayer, shots = duel.ShotsFired; botShots = bot.BotShots; int turn = duel.TurnNumber;
                Check(duel.IsComputerTurn && !duel.CanAct && unit == 2 + cpu, "CPU owns each right-side unit");
                // The match id, turn and action version captured before the human shot are now
                // stale, so this CPU action must be refused.
                Check(!duel.ComputerAction(match, staleTurn, oldVersion, () => duel.Fire()), "stale CPU action rejected");
                float power = duel.Power; Vector3 position = duel.CarrierPosition(unit);
                duel.SetAim(10f, 10f); duel.MoveActive(1f);
                Check(!duel.Fire() && duel.Power == power && duel.CarrierPosition(unit) == position,
                    "human cannot act during CPU turn");
                float deadline = Time.realtimeSinceStartup + 20f;
                while (duel.TurnNumber == turn && !duel.IsFinished) {
                    if (Time.realtimeSinceStartup >= deadline) throw new InvalidOperationException("CPU response/settling timeout");
                    yield return null;
                }
                Check(bot.BotShots == botShots + 1 && duel.ShotsFired == shots + 1, "exactly one CPU shot");
                // After unit 2 the next human unit is 1; after unit 3 the rotation wraps back to
                // 0.
                Check(!duel.IsComputerTurn && duel.ActivePlayer == (cpu == 0 ? 1 : 0),
                    "CPU hands back to next living human unit");
                result.computerTurns++;
            }

            foreach (int size in new[] { 3, 4 }) {
                yield return StartMatch(size, 4); botShots = 0;
                // botShots is reused here as a turn counter. With 4 people every unit has a human
                // owner, so size*2 turns complete one cycle.
                while (botShots < size * 2) { yield return FireAndWait(); botShots++; }
                Check(duel.ActivePlayer == 0, "optional equal size completes cycle");
                yield return new WaitForEndOfFrame();
                ScreenCapture.CaptureScreenshot(Path.Combine(output, "teams-" + size + "v" + size + ".png"));
            }

            yield return StartMatch(2, 2);
            // Spawn positions are captured at match start, and the rematch must reproduce them
            // exactly.
            var origins = new Vector3[duel.UnitCount];
            for (int i = 0; i < origins.Length; i++) origins[i] = duel.CarrierPosition(i);
            MethodInfo resolve = typeof(MM2Duel).GetMethod("ResolveImpact", BindingFlags.Instance | BindingFlags.NonPublic);
            MethodInfo completeTurn = typeof(MM2Duel).GetMethod("CompleteTurn", BindingFlags.Instance | BindingFlags.NonPublic);
            Check(resolve != null && completeTurn != null, "injected-impact harness bound to actual duel");
            for (int target = 2; target < 4; target++) {
                for (int hit = 0; hit < 3 && duel.Living(target); hit++) {
                    Check(duel.Fire(), "injected-impact test commits one real shot");
                    // A real Fire commits each shot, then the private impact and turn completion
                    // are invoked directly, with the impact 1.1 above the target. Each target must
                    // be knocked out within three hits.
                    resolve.Invoke(duel, new object[] { (Vector2)duel.CarrierPosition(target) + Vector2.up * 1.1f, target });
                    completeTurn.Invoke(duel, null); result.injectedImpacts++;
                }
                Check(duel.Health(target) == 0 && !duel.Living(target), "real HP produces stable KO");
                // Only units 2 and 3 are targeted. After the first knockout side 1 still has a
                // living unit, so no winner is declared yet.
                if (target == 2) Check(!duel.IsFinished && duel.Winner < 0, "one KO does not win or rebalance");
            }
            Check(duel.IsFinished && duel.Winner == 0 && duel.LivingOnSide(1) == 0 && !duel.Fire(),
                "whole opposing team KO wins and gates fire");
            int oldMatch = duel.MatchId; duel.StartDuel(duel.LeftKind, duel.RightKind);
            Check(duel.MatchId > oldMatch && duel.ActivePlayer == 0 && duel.TurnNumber == 1 &&
                duel.ShotsFired == 0 && duel.Winner < 0, "rematch resets identity / counters / turn");
            for (int i = 0; i < duel.UnitCount; i++) Check(duel.Health(i) == 100f && duel.Living(i) &&
                duel.CarrierPosition(i) == origins[i], "rematch restores exact original roster / spawn");
        }

        void Update() { if (!complete && Time.realtimeSinceStartup - started > 300f) { result.failure = "Team proof exceeded 300 seconds"; Finish(); } }
        void Finish() {
            // The complete flag makes sure the result is written once, even if both a failure and
            // the watchdog call Finish.
            if (complete) return; complete = true; File.WriteAllText(Path.Combine(output, "result.json"), JsonUtility.ToJson(result, true));
            Debug.Log("MM2_TEAMS_PROOF " + JsonUtility.ToJson(result));
            // Quits with exit code 1 on failure or 0 on a pass, but only when --mm2-teams-exit is
            // given.
            if (Array.IndexOf(Environment.GetCommandLineArgs(), "--mm2-teams-exit") >= 0) Application.Quit(result.passed ? 0 : 1);
        }
    }
}
