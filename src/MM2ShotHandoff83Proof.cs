/*
 * Drives a live duel through a fixed series of scripted shots and records, frame by frame, when
 * flight, impact, effects, cue change, view mirroring and next-turn input first happen, then
 * writes a JSON verdict. Start steps the Run coroutine through a manual stack, so nested
 * IEnumerators run inline and any exception ends the run with its text stored in the report. Run
 * hands each scenario to Shot. Shot resets the duel, picks an aim with Aim's offline trajectory
 * search, fires, and waits for the turn to change. Meanwhile LateUpdate samples the shared current
 * Case and stamps first-seen frames, whose order Shot checks afterwards.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;
using UnityEngine.Rendering;

namespace Moonmail2
{
    // Default-off proof for the real shot->impact/miss->FX->cue/mirror->next-turn transition.
    // Run explicitly with the app flag; physics/input remain ordinary Unity.
    [DefaultExecutionOrder(20000)]
    public sealed class MM2ShotHandoff83Proof : MonoBehaviour
    {
        /// <summary>
        /// Attach creates the proof object only when this exact argument is among the launch
        /// arguments; otherwise nothing in this class runs.
        /// </summary>
        public const string Flag = "--mm2-shot-handoff83";
        /// <summary>
        /// Used with reflection to reach MM2Duel's non-public instance members hp, teams,
        /// DamagePresentationPending and SupportSettled.
        /// </summary>
        static readonly BindingFlags Private = BindingFlags.Instance | BindingFlags.NonPublic;
        /// <summary>
        /// current is the Case that LateUpdate samples. Shot sets it just before Fire and clears it
        /// once its checks pass. LateUpdate clears it when sampling throws, so later frames stop
        /// sampling.
        /// </summary>
        MM2Duel duel; MM2Scene scene; Report report = new Report(); Case current;
        /// <summary>
        /// Captured in Start before any scenario changes them, and restored when the run ends,
        /// whether it passed or failed.
        /// </summary>
        string output; bool originalHand; float originalCapture; int originalRate; double started;
        /// <summary>
        /// JsonUtility writes only these public fields to the result file. error stays empty unless
        /// something threw, and passed is derived from its length.
        /// </summary>
        [Serializable] public sealed class Report { public bool complete, passed, rendered; public string platform, error = ""; public string scope = "Opt-in real Unity scene, synthetic shot setup; no physical input or online peer acceptance"; public int build = 85; public List<Case> cases = new List<Case>(); }
        /// <summary>
        /// One snapshot per LateUpdate after release: turn, active and cued unit, resolved impacts,
        /// active debris, live impact and trail presentations, plus flags for mirroring, input,
        /// pending damage, menu pause and support settling.
        /// </summary>
        [Serializable] public sealed class Sample { public int frame, turn, active, cue, impacts, debris, impactObjects, trails; public float time; public bool mirrored, input, damage, paused, support; public string phase; }
        [Serializable] public sealed class Case
        {
            public string name; public int hz, shooter, turn, switches, maxDebris; public bool rightHanded, passed, oldGateWouldBeEarly, missed, finalShot;
            /// <summary>
            /// Frame numbers of the first time each event was seen, with -1 meaning not yet seen.
            /// The checks in Shot rely on this; for example, a miss requires impact to stay -1.
            /// </summary>
            public int release = -1, impact = -1, flightEnd = -1, fxComplete = -1, otherCue = -1, mirror = -1, nextInput = -1, result = -1;
            public List<Sample> samples = new List<Sample>();
        }
        /// <summary>
        /// Returns the argument after key, or fallback if key is absent or is the last argument;
        /// the bound i + 1 &lt; Length keeps a[i + 1] in range. With arguments [--x, out],
        /// Option("--x", d) gives out.
        /// </summary>
        public static string Option(string key, string fallback)
        {
            string[] a = MM2LaunchArgs.All;
            for (int i = 0; i + 1 < a.Length; i++) if (a[i] == key) return a[i + 1];
            return fallback;
        }
        /// <summary>
        /// Runs after the first scene loads. Without the flag no GameObject is made, so the proof
        /// stays off by default.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Attach() { if (!MM2LaunchArgs.Has(Flag)) return; new GameObject("Shot handoff 83 opt-in proof").AddComponent<MM2ShotHandoff83Proof>(); }
        /// <summary>
        /// Throws on a false check. Start's stepping loop or LateUpdate catches the exception, and
        /// its text becomes report.error.
        /// </summary>
        void Require(bool value, string message) { if (!value) throw new InvalidOperationException(message); }
        IEnumerator Start()
        {
            // The output folder defaults to shot-handoff83 under persistentDataPath and is created
            // before anything is written.
            output = Option("--mm2-shot-handoff83-output", Path.Combine(Application.persistentDataPath, "shot-handoff83"));
            Directory.CreateDirectory(output);
            started = Time.realtimeSinceStartupAsDouble;
            originalHand = MM2Handedness.RightHanded; originalCapture = Time.captureDeltaTime; originalRate = Application.targetFrameRate;
            report.platform = Application.platform.ToString();
            // A Null graphics device type means no real rendering, which is recorded rather than
            // treated as failure.
            report.rendered = SystemInfo.graphicsDeviceType != GraphicsDeviceType.Null;
            // When the top enumerator yields another IEnumerator, it is pushed and driven first,
            // so Run's yield return Shot(...) acts like a nested call. Null and other yields go to
            // Unity as frame waits. MoveNext sits in its own try because a C# iterator cannot
            // yield inside a try that has a catch.
            Stack<IEnumerator> stack = new Stack<IEnumerator>();
            stack.Push(Run());
            while (stack.Count > 0)
            {
                object yielded = null;
                bool moved = false;
                try { moved = stack.Peek().MoveNext(); if (moved) yielded = stack.Peek().Current; else stack.Pop(); }
                catch (Exception exception) { report.error = exception.ToString(); break; }
                if (moved && yielded is IEnumerator child) stack.Push(child);
                else if (moved) yield return yielded;
            }
            // Passes only if no exception text was stored, whether from Start's loop or from
            // LateUpdate.
            report.passed = report.error.Length == 0;
            report.complete = true;
            // Restores timing and handedness, then starts a fresh Post-versus-Cargo duel with the
            // menu closed so the scene is left in a normal state.
            Time.captureDeltaTime = originalCapture; Application.targetFrameRate = originalRate; MM2Handedness.RightHanded = originalHand;
            if (duel != null)
            {
                duel.MenuOpen = false;
                duel.StartDuel(CarrierKind.Post, CarrierKind.Cargo);
            }
            File.WriteAllText(Path.Combine(output, "RESULT-SHOT-HANDOFF83.json"), JsonUtility.ToJson(report, true));
            Debug.Log("SHOT_HANDOFF83 " + (report.passed ? "PASS" : report.error));
        }
        IEnumerator Run()
        {
            // Polls once per frame for up to 120 frames while the scene creates its duel.
            for (int i = 0; i < 120 && duel == null; i++) { duel = FindAnyObjectByType<MM2Duel>(); yield return null; }
            Require(duel != null, "Normal scene did not create a duel");
            scene = duel.GetComponent<MM2Scene>();
            var menu = duel.GetComponent<MM2Menu>();
            // The menu component stays off for the whole run; Shot drives MenuOpen directly
            // instead.
            if (menu != null) menu.enabled = false;
            // Six registered-hit cases cover both handedness settings at 30, 60 and 120 Hz, with
            // the pause variant only at 60 Hz. Then come two misses and two final shots at 60 Hz,
            // one per hand, for ten cases.
            foreach (bool hand in new[] { false, true }) foreach (int hz in new[] { 30, 60, 120 })
                yield return Shot(hand, hz, false, false, hz == 60);
            yield return Shot(false, 60, true, false, false);
            yield return Shot(true, 60, true, false, false);
            yield return Shot(false, 60, false, true, false);
            yield return Shot(true, 60, false, true, false);
            // A last rematch must show no pending shot presentation, input allowed, turn 1 and no
            // shots fired; the two null yields give it two frames to settle.
            duel.StartDuel(CarrierKind.Post, CarrierKind.Cargo); yield return null; yield return null;
            Require(!duel.ShotPresentationPending && duel.CanAct && duel.TurnNumber == 1 && duel.ShotsFired == 0, "Rematch cleared shot presentation");
        }
        IEnumerator Shot(bool hand, int hz, bool miss, bool final, bool pause)
        {
            current = null;
            MM2Handedness.RightHanded = hand;
            duel.MenuOpen = false; duel.InputBlocked = false;
            duel.ConfigureTeams(2, 2); duel.SetSolo(false); duel.StartDuel(CarrierKind.Post, CarrierKind.Cargo);
            duel.SetWindLevel(0);
            // captureDeltaTime advances Time.time by exactly 1/hz per frame regardless of real
            // time, so hz sets the simulated rate; hz = 30 gives steps of about 0.0333 s.
            Time.captureDeltaTime = 1f / hz; Application.targetFrameRate = hz;
            yield return null; yield return null;
            // Aim runs first so the final-shot setup knows its target. For a miss the returned -1
            // is never used.
            int target = Aim(miss, final);
            if (final)
            {
                // Final-shot setup: on the target's side, the target keeps 1 hp and every teammate
                // gets 0 hp and is knocked out. Then 2 × hz frames (two simulated seconds) pass
                // before firing, and the later check expects Winner 0.
                float[] hp = (float[])typeof(MM2Duel).GetField("hp", Private).GetValue(duel);
                MM2Teams teams = (MM2Teams)typeof(MM2Duel).GetField("teams", Private).GetValue(duel);
                for (int i = 0; i < duel.UnitCount; i++) if (duel.SideOf(i) == duel.SideOf(target)) { hp[i] = i == target ? 1f : 0f; if (i != target) teams.KnockOut(i); }
                for (int i = 0; i < hz * 2; i++) yield return null;
            }
            // Shooter and turn are captured before Fire, so the wait loop and LateUpdate can tell
            // when the handoff happens.
            Case c = new Case { name = (miss ? "miss" : final ? "final-hit" : "registered-hit") + (pause ? "-pause" : ""), hz = hz, rightHanded = hand, shooter = duel.ActivePlayer, turn = duel.TurnNumber, missed = miss, finalShot = final };
            report.cases.Add(c); current = c;
            // LateUpdate skips a case while release is -1, so sampling starts in the frame in
            // which Fire was accepted.
            Require(duel.Fire(), "Release accepted");
            c.release = Time.frameCount;
            bool paused = false; int pauseFrames = 0;
            // The per-shot limit is 40 simulated seconds in frames (2400 at 60 Hz), alongside a
            // 480-second real-time cap measured from Start.
            int deadline = Time.frameCount + hz * 40;
            while (duel.TurnNumber == c.turn && !duel.IsFinished)
            {
                Require(Time.frameCount < deadline && Time.realtimeSinceStartupAsDouble - started < 480, "Shot/handoff timeout");
                // Pause variant: the first frame with a resolved impact opens the menu for hz / 2
                // frames (30 at 60 Hz), then closes it. LateUpdate skips its cue, mirror and
                // outgoing checks on paused frames.
                if (pause && !paused && duel.ImpactsResolved > 0) { duel.MenuOpen = true; paused = true; pauseFrames = hz / 2; }
                else if (pauseFrames > 0 && --pauseFrames == 0) duel.MenuOpen = false;
                yield return null;
            }
            // Four extra frames let LateUpdate stamp events that land just after the turn changes,
            // such as nextInput.
            for (int i = 0; i < 4; i++) yield return null;
            Require(c.flightEnd >= c.release && (miss ? c.impact < 0 : c.impact >= c.release), "Actual flight and impact/miss observed");
            Require(c.fxComplete >= c.flightEnd, "True FX completion observed");
            // A non-final shot must show cue change, mirroring and next input no earlier than the
            // first effect-free frame, exactly one turn change, and input back within three
            // frames. A final shot must instead reach a result with none of those handoff events.
            if (!final)
            {
                Require(c.otherCue >= c.fxComplete && c.mirror >= c.fxComplete && c.nextInput >= c.fxComplete, "No cue/mirror/input before visible FX completion");
                Require(c.switches == 1 && duel.TurnNumber == c.turn + 1, "Exactly one handoff");
                Require(c.nextInput - c.fxComplete <= 3, "No arbitrary dead time after FX completion");
            }
            else Require(c.result >= c.fxComplete && c.otherCue < 0 && c.mirror < 0 && c.nextInput < 0 && duel.Winner == 0, "Final result retained outgoing view and awarded actual hit");
            // Hits must have seen active debris on at least one sampled frame; misses are exempt.
            Require(miss || c.maxDebris > 0, "Registered destruction really participated");
            c.passed = true; current = null;
        }
        /// <summary>
        /// Tries power from 10 (100 for a miss) up in steps of 5, and angle 10 to 80 in steps of 2.
        /// Each launch is simulated with no wind in 1/120 s steps, for at most 1440 steps (12 s).
        /// The first aim matching the scenario is returned, and its SetAim stays applied for Fire;
        /// it throws if none matches.
        /// </summary>
        int Aim(bool miss, bool final)
        {
            for (int power = miss ? 100 : 10; power <= 100; power += 5)
                for (int angle = 10; angle <= 80; angle += 2)
                {
                    duel.SetAim(angle, power);
                    Vector2 muzzle = duel.MuzzlePosition, velocity = duel.LaunchVelocity; float time = 0f; int target = -1; bool hit = false, missed = false;
                    for (int step = 0; step < 1440; step++)
                    {
                        // Sweeps the segment between consecutive samples. hitFraction starts at 2,
                        // above any in-segment fraction, meaning nothing has been hit yet.
                        Vector2 a = MM2Ballistics.Position(muzzle, velocity, time, 0f), b = MM2Ballistics.Position(muzzle, velocity, time + 1f / 120f, 0f);
                        float hitFraction = 2f;
                        if (duel.SweepGround(a, b, out float groundFraction)) hitFraction = groundFraction;
                        for (int unit = 0; unit < duel.UnitCount; unit++)
                        {
                            // A unit replaces the current hit only if it is crossed earlier than
                            // the ground or any earlier unit. Units the shooter cannot affect are
                            // skipped, and the shooter's own body is flagged to the sweep.
                            if (!duel.CanShotAffect(duel.ActivePlayer, unit) || !MM2BodyGeometry.SweepShot(a, b, duel.CarrierPosition(unit), unit == duel.ActivePlayer, out float unitFraction) || unitFraction >= hitFraction) continue;
                            hitFraction = unitFraction; target = unit;
                        }
                        time += 1f / 120f;
                        // Any fraction up to 1 lies inside this segment, so the path ends here; a
                        // ground hit leaves target at -1.
                        if (hitFraction <= 1f) { hit = true; break; }
                        if (MM2Ballistics.Missed(b, time)) { missed = true; break; }
                    }
                    // A registered hit accepts any hit, including ground; a final shot needs a
                    // unit on side 1.
                    if (miss ? missed : hit && (!final || (target >= 0 && duel.SideOf(target) == 1))) return target;
                }
            throw new Exception("No real trajectory for requested scenario");
        }
        /// <summary>
        /// Execution order 20000 makes this run after lower-ordered scripts, so each sample sees
        /// that frame's settled duel state.
        /// </summary>
        void LateUpdate()
        {
            if (current == null || current.release < 0) return;
            try
            {
                Case c = current;
                Sample s = new Sample { frame = Time.frameCount, time = Time.time, turn = duel.TurnNumber, active = duel.ActivePlayer, cue = duel.PresentationUnit, impacts = duel.ImpactsResolved, debris = scene.Suite == null ? 0 : scene.Suite.ActiveDebris, mirrored = duel.ViewMirrored, input = duel.CanAct, phase = duel.Phase, paused = duel.MenuOpen };
                foreach (MM2Impact impact in FindObjectsByType<MM2Impact>(FindObjectsSortMode.None)) if (impact.PresentationActive) s.impactObjects++;
                foreach (MM2ShotVisual trail in FindObjectsByType<MM2ShotVisual>(FindObjectsSortMode.None)) if (trail.PresentationActive) s.trails++;
                s.damage = (bool)typeof(MM2Duel).GetMethod("DamagePresentationPending", Private).Invoke(duel, null);
                s.support = (bool)typeof(MM2Duel).GetMethod("SupportSettled", Private).Invoke(duel, null);
                // Effects count as live while any impact presentation, trail, debris, pending
                // damage or destruction presentation is active. fxComplete is the first frame
                // after flight ends with none of them.
                bool fx = s.impactObjects > 0 || s.trails > 0 || s.debris > 0 || s.damage || scene.Destruction != null && scene.Destruction.PresentationActive;
                if (s.impacts > 0 && c.impact < 0) c.impact = s.frame;
                if (!duel.IsFlying && c.flightEnd < 0) c.flightEnd = s.frame;
                if (c.flightEnd >= 0 && !fx && c.fxComplete < 0) c.fxComplete = s.frame;
                if (!s.paused && s.cue >= 0 && s.cue != c.shooter && c.otherCue < 0) c.otherCue = s.frame;
                // Mirroring is stamped when the view differs from ShouldMirror(0, handedness);
                // like the cue stamp, it ignores paused frames.
                if (!s.paused && s.mirrored != MM2OnlineView.ShouldMirror(0, c.rightHanded) && c.mirror < 0) c.mirror = s.frame;
                if (s.input && s.turn != c.turn && c.nextInput < 0) c.nextInput = s.frame;
                if (duel.IsFinished && c.result < 0) c.result = s.frame;
                // Counts frames whose turn differs from the previous sample, so one handoff gives
                // 1.
                if (c.samples.Count > 0 && c.samples[c.samples.Count - 1].turn != s.turn) c.switches++;
                c.maxDebris = Mathf.Max(c.maxDebris, s.debris);
                // Records that support had settled while effects were still live after flight; it
                // is kept in the report only.
                if (s.support && fx && c.flightEnd >= 0) c.oldGateWouldBeEarly = true;
                c.samples.Add(s);
                // Until effects finish, on unpaused frames, the shooter must stay active and cued,
                // with input closed and no mirror stamp. A breach is caught below, stored as the
                // error, and stops sampling.
                if (c.fxComplete < 0 && !s.paused)
                    Require(s.active == c.shooter && s.cue == c.shooter && !s.input && c.mirror < 0, "Outgoing presentation lost while FX live");
            }
            catch (Exception exception) { report.error = exception.ToString(); current = null; }
        }
    }
}
