/*
 * Proves a two-instance online match, with one process run as host and one as guest, coordinated
 * through files in a shared folder. The host writes its room code, and the guest reads it and
 * joins. Both pick crews and take alternating turns of a small move and a shot until four shots
 * have landed. Each writes its ready JSON. The host then waits for the guest's file and leaves to
 * the main menu, while the guest waits to see the disconnect and writes a file the host waits for.
 * Run is stepped by hand so exceptions become failures, and Finish writes online37.json once and
 * quits.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Moonmail2
{
    public sealed class MM2Online37Proof : MonoBehaviour
    {
        /// <summary>
        /// Serialized by JsonUtility both into online37.json and into the role's ready file in the
        /// shared folder.
        /// </summary>
        [Serializable] private class Result
        {
            public bool passed; public string role, arena, terrain, endReason, gpu;
            public int shots, impacts, corrections, applied, turn;
            public int[] hp; public string error = "";
            public List<string> frames = new List<string>();
        }
        private MM2Menu menu; private MM2Duel duel; private string output, shared;
        private bool host, finished; private Result result = new Result();
        private double started;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Boot()
        {
            var args = Environment.GetCommandLineArgs();
            for (int i = 0; i < args.Length; i++)
            {
                // Attaches only when the output flag is present. HideAndDontSave and
                // DontDestroyOnLoad keep the harness alive across scene loads.
                if (args[i] != "--mm2-online37-out") continue;
                GameObject harness = new GameObject("MM2 Online 3.7 proof");
                harness.hideFlags = HideFlags.HideAndDontSave;
                harness.AddComponent<MM2Online37Proof>();
                DontDestroyOnLoad(harness); return;
            }
        }

        private IEnumerator Start()
        {
            var args = Environment.GetCommandLineArgs();
            int outIndex = Array.IndexOf(args, "--mm2-online37-out");
            int sharedIndex = Array.IndexOf(args, "--mm2-online37-shared");
            // The role depends only on the host flag; without it the process is the guest.
            host = Array.IndexOf(args, "--mm2-online37-host") >= 0;
            result.role = host ? "host" : "guest";
            // Setup errors quit with code 2, not the test-failure code 1, and without calling
            // Finish, so no report is written.
            if (outIndex < 0 || sharedIndex < 0 || outIndex + 1 >= args.Length || sharedIndex + 1 >= args.Length)
            { Application.Quit(2); yield break; }
            output = Path.GetFullPath(args[outIndex + 1]); shared = Path.GetFullPath(args[sharedIndex + 1]);
            // An existing output folder is accepted only if it is empty.
            if (Directory.Exists(output) && Directory.GetFileSystemEntries(output).Length != 0) { Application.Quit(2); yield break; }
            Directory.CreateDirectory(output); Directory.CreateDirectory(shared);
            // The host clears handshake files left in the shared folder by an earlier run.
            if (host)
                foreach (string stale in new[] { "host-code.txt", "host-ready.json", "guest-ready.json", "guest-disconnected.txt" })
                    File.Delete(Path.Combine(shared, stale));
            // The Update watchdog also requires output to be set, so it arms only once Start has
            // got past argument checks.
            started = Time.realtimeSinceStartupAsDouble;
            // runInBackground keeps both processes stepping while their windows are unfocused.
            AudioListener.pause = true; Application.runInBackground = true;
            yield return null; yield return null;
            var stack = new Stack<IEnumerator>(); stack.Push(Run());
            // The finished test stops stepping once the watchdog has already called Finish.
            while (stack.Count > 0 && !finished)
            {
                bool more; object value = null;
                try { more = stack.Peek().MoveNext(); if (more) value = stack.Peek().Current; }
                catch (Exception e) { Finish(e.ToString()); yield break; }
                if (!more) stack.Pop(); else if (value is IEnumerator child) stack.Push(child); else yield return value;
            }
            if (!finished) Finish("");
        }

        private static void Require(bool ok, string reason) { if (!ok) throw new InvalidOperationException(reason); }
        /// <summary>
        /// Polls once per frame and throws the reason if the real-time deadline passes before the
        /// condition holds.
        /// </summary>
        private IEnumerator Wait(Func<bool> condition, float seconds, string reason)
        {
            double deadline = Time.realtimeSinceStartupAsDouble + seconds;
            while (!condition()) { Require(Time.realtimeSinceStartupAsDouble < deadline, reason); yield return null; }
        }

        private IEnumerator Run()
        {
            menu = FindFirstObjectByType<MM2Menu>(); Require(menu != null, "menu exists");
            duel = menu.GetComponent<MM2Duel>(); result.gpu = SystemInfo.graphicsDeviceName;
            Screen.SetResolution(1280, 800, FullScreenMode.Windowed);
            menu.OpenOnline();
            yield return Wait(() => !string.IsNullOrEmpty(menu.Online.YourCode), 30f, "room creation failed: " + menu.Online.Error);
            yield return Capture("01-online-code");
            string codeFile = Path.Combine(shared, "host-code.txt");
            // The host publishes its code, while the guest polls up to 60 s for that file and then
            // joins with its contents.
            if (host) File.WriteAllText(codeFile, menu.Online.YourCode);
            else
            {
                yield return Wait(() => File.Exists(codeFile), 60f, "host code unavailable");
                menu.SetJoinCode(File.ReadAllText(codeFile)); menu.JoinOnline();
            }
            yield return Wait(() => menu.Current == MM2Menu.Page.Crew, 45f, "pairing failed");
            // Each side picks a different pair of carriers: Post and Cargo for the host, Relay and
            // Zip for the guest.
            Require(menu.ToggleCrewPick(host ? CarrierKind.Post : CarrierKind.Relay), "first carrier");
            Require(menu.ToggleCrewPick(host ? CarrierKind.Cargo : CarrierKind.Zip), "second carrier");
            yield return Capture("02-online-crew");
            Require(menu.ConfirmCrew(), "submit crew");
            yield return Wait(() => menu.Current == MM2Menu.Page.Playing, 45f, "match did not start");
            // The host must hold seat 0 and the guest seat 1.
            Require(duel.IsNetworkMatch && duel.NetworkLocalSide == (host ? 0 : 1), "online seat attached");
            result.arena = menu.LastRandomArena; result.terrain = menu.LastRandomTerrain.ToString();
            yield return Capture("03-online-match");

            // firedTurn limits each side to one shot per turn number. readyAt adds a 1 s real-time
            // pause after a turn becomes actionable before moving.
            int firedTurn = 0; double readyAt = 0;
            // Keeps looping after the fourth shot until nothing is flying and the turn is ready,
            // so the last impact has resolved.
            while (duel.ShotsFired < 4 || duel.IsFlying || !duel.TurnReady)
            {
                Require(string.IsNullOrEmpty(duel.NetworkEndReason), "network: " + duel.NetworkEndReason);
                Require(!duel.IsFinished, "match ended before four-shot acceptance");
                if (duel.CanAct && duel.NetworkLocalTurn && duel.TurnNumber != firedTurn && duel.ShotsFired < 4)
                {
                    if (readyAt == 0) readyAt = Time.realtimeSinceStartupAsDouble + 1f;
                    if (Time.realtimeSinceStartupAsDouble >= readyAt)
                    {
                        // The host moves +0.15 and the guest −0.15, then waits for control to
                        // return before aiming.
                        duel.MoveActive(host ? .15f : -.15f);
                        yield return Wait(() => duel.CanAct && duel.NetworkLocalTurn, 12f, "manual move did not finish");
                        // The first aim argument alternates by shot count: 56 when it is even, 62
                        // when it is odd.
                        duel.SetAim(duel.ShotsFired % 2 == 0 ? 56 : 62, 78f);
                        Require(duel.Fire(), "local shot refused: turn=" + duel.TurnNumber.ToString() +
                                " canAct=" + duel.CanAct.ToString() + " owner=" + duel.InputOwner.ToString() +
                                " activeOwner=" + duel.ActiveOwner.ToString() + " held=" + duel.PointerAimHeld.ToString());
                        firedTurn = duel.TurnNumber; readyAt = 0;
                    }
                }
                yield return null;
            }
            // A 2 s real-time pause lets late network messages arrive before the final state is
            // read.
            yield return new WaitForSecondsRealtime(2f);
            Require(string.IsNullOrEmpty(duel.NetworkEndReason), "final state: " + duel.NetworkEndReason);
            result.shots = duel.ShotsFired; result.impacts = duel.ImpactsResolved;
            result.corrections = duel.NetworkCorrections; result.applied = duel.NetworkCommandsApplied;
            result.turn = duel.TurnNumber; result.hp = new int[duel.UnitCount];
            for (int i = 0; i < result.hp.Length; i++) result.hp[i] = Mathf.RoundToInt(duel.Health(i));
            yield return Capture("04-after-four-deliveries");
            // Writes host-ready.json or guest-ready.json, which are among the names the host
            // deletes at start.
            File.WriteAllText(Path.Combine(shared, result.role + "-ready.json"), JsonUtility.ToJson(result, true));

            if (host)
            {
                // The host leaves only after the guest has recorded its results, so the guest's
                // four-shot state is captured before the disconnect.
                yield return Wait(() => File.Exists(Path.Combine(shared, "guest-ready.json")), 30f, "guest did not finish");
                menu.OpenMain();
                yield return null; yield return Capture("05-left-room");
                yield return Wait(() => File.Exists(Path.Combine(shared, "guest-disconnected.txt")), 20f, "guest did not observe departure");
            }
            else
            {
                // The guest must show a network end reason within 35 s, must then be unable to
                // act, and writes that reason for the host to see.
                yield return Wait(() => !string.IsNullOrEmpty(duel.NetworkEndReason), 35f, "disconnect not displayed");
                result.endReason = duel.NetworkEndReason; Require(!duel.CanAct, "disconnected client blocked");
                yield return Capture("05-disconnected");
                File.WriteAllText(Path.Combine(shared, "guest-disconnected.txt"), result.endReason);
            }
        }

        private IEnumerator Capture(string name)
        {
            yield return new WaitForEndOfFrame();
            var texture = ScreenCapture.CaptureScreenshotAsTexture();
            string path = Path.Combine(output, name + ".png");
            File.WriteAllBytes(path, texture.EncodeToPNG()); Destroy(texture); result.frames.Add(path);
        }

        private void Update()
        {
            // A run is failed if it lasts more than 300 s of real time.
            if (output != null && !finished && Time.realtimeSinceStartupAsDouble - started > 300)
                Finish("Native online proof timeout");
        }

        private void Finish(string error)
        {
            if (finished) return;
            // The first call wins, and the run passes only when the error string is empty.
            finished = true; result.error = error; result.passed = error.Length == 0;
            if (output != null) File.WriteAllText(Path.Combine(output, "online37.json"), JsonUtility.ToJson(result, true));
            Debug.Log("MM2_ONLINE37_NATIVE " + (result.passed ? "PASS" : "FAIL " + error));
            Application.Quit(result.passed ? 0 : 1);
        }
    }
}
