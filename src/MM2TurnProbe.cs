/*
 * Drives a real match on this GameObject's sibling components with synthetic pointer input,
 * records each passed assertion, writes a JSON result and quits the player. Start steps Run and
 * its nested enumerators by hand on a stack, so that any exception thrown by Check or by an Until
 * timeout ends the run as a failure. Run plays one solo turn pair for the selected arena, or for
 * every loadable arena, and then one local two-human pair. Complete runs once, writes
 * turn-probe.json and exits with code 0 on pass or 1 on fail.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Moonmail2 {
public sealed class MM2TurnProbe : MonoBehaviour {
    /// <summary>
    /// Requested matches only this exact argument. The all-arenas flag makes Run visit every
    /// catalogue arena that loads, and the output flag takes the following argument as the result
    /// directory.
    /// </summary>
    public const string Flag = "--mm2-turn-probe";
    public const string AllArenasFlag = "--mm2-turn-probe-all-arenas";
    public const string OutputFlag = "--mm2-turn-probe-output";
    public const string EditorRequest = "Moonmail2.TurnProbe.Requested";
    /// <summary>
    /// Serialized with JsonUtility, so the fields stay public. checks lists passed labels in order,
    /// and arenas lists only arenas whose solo turns passed.
    /// </summary>
    [Serializable] public sealed class Result {
        public bool passed;
        public string unityVersion;
        public int assertions;
        public float seconds;
        public float lastBotResponseSeconds;
        public string failure = "";
        public List<string> checks = new List<string>();
        public List<string> arenas = new List<string>();
    }
    private readonly Result result = new Result();
    private MM2Duel duel;
    private MM2Menu menu;
    private MM2SoloOpponent bot;
    private MM2DragLaunch drag;
    private MM2Scene scene;
    /// <summary>
    /// Set after the first frame. It is the base for both the 180-second budget and the reported
    /// seconds.
    /// </summary>
    private float started;
    /// <summary>
    /// Stops the driver loop and makes later Complete calls return at once.
    /// </summary>
    private bool completed;

    public static bool Requested() {
        return Array.IndexOf(Environment.GetCommandLineArgs(), Flag) >= 0;
    }

    private IEnumerator Start() {
        yield return null;
        started = Time.realtimeSinceStartup;
        // C# forbids yield return inside a try with a catch, so each MoveNext runs inside the try
        // and yields happen outside it. Nested IEnumerator steps are pushed onto the stack rather
        // than handed to Unity.
        Stack<IEnumerator> routines = new Stack<IEnumerator>();
        routines.Push(Run());
        while (routines.Count > 0 && !completed) {
            object step = null;
            var advanced = false;
            var failed = false;
            try {
                // The budget covers the whole probe, not one wait, and is checked before every
                // step.
                if (Time.realtimeSinceStartup - started > 180f) throw new TimeoutException("turn probe exceeded 180 seconds");
                advanced = routines.Peek().MoveNext();
                if (advanced) step = routines.Peek().Current;
            } catch (Exception exception) {
                // Disposing the iterators runs their pending finally blocks, such as Run's restore
                // of the saved arena.
                foreach (IEnumerator nested in routines) (nested as IDisposable)?.Dispose();
                Complete(false, exception.Message);
                failed = true;
            }
            if (failed) break;
            // A finished routine is popped so that its caller resumes on the next pass.
            if (!advanced) { routines.Pop(); continue; }
            // Any other yield value, such as WaitForEndOfFrame or WaitForSecondsRealtime, goes to
            // Unity unchanged.
            if (step is IEnumerator nestedFrame) routines.Push(nestedFrame);
            else yield return step;
        }
        // Reached when the stack empties. After a failure Complete has already run, so this call
        // returns at once.
        Complete(true, "");
    }

    private IEnumerator Run() {
        duel = GetComponent<MM2Duel>(); menu = GetComponent<MM2Menu>();
        bot = GetComponent<MM2SoloOpponent>(); drag = GetComponent<MM2DragLaunch>();
        scene = GetComponent<MM2Scene>(); menu.ConfigureMatch(1, 1);
        Check(duel != null && menu != null && bot != null && drag != null && scene != null, "native-components");
        // Needs a focused, windowed player.
        Check(Application.isFocused, "player-focused (run windowed, without -batchmode)");
        // Restored by the finally block below, whether the loop ends normally or through Dispose
        // after a failure.
        var saved = menu.SelectedArenaId;
        var ids = new List<string>();
        if (Array.IndexOf(Environment.GetCommandLineArgs(), AllArenasFlag) >= 0) {
            // Arenas whose TryLoad fails are skipped silently.
            foreach (string id in MM2ArenaCatalog.Ids) if (MM2ArenaCatalog.TryLoad(id, out _, out _)) ids.Add(id);
        } else ids.Add(saved);
        try {
            foreach (string id in ids) {
                if (id != menu.SelectedArenaId) Check(menu.SelectArena(id), "select-arena " + id);
                yield return SoloTurn(id); result.arenas.Add(id);
            }
        } finally { if (menu.SelectedArenaId != saved) menu.SelectArena(saved); }
        yield return LocalTurns();
    }

    private IEnumerator SoloTurn(string id) {
        menu.SelectMode(true);
        MM2Terrain former = scene.Terrain;
        Check(menu.StartPair(), "solo-start " + id);
        // Starting must build a fresh terrain object, not reuse the previous one.
        Check(scene.Terrain != null && scene.Terrain != former, "start-replaces-terrain " + id);
        Check(duel.Solo && duel.ActivePlayer == 0 && duel.TurnNumber == 1 && !duel.IsComputerTurn, "solo-human-first " + id);
        yield return Until(() => duel.CanAct, 2f, "human-can-act " + id);
        yield return Frames(3);
        // The guide trace counter must not grow over 30 idle frames.
        int traces = duel.GuideTraces;
        yield return Frames(30);
        Check(duel.GuideTraces == traces, "idle-guide-not-retraced " + id);
        int shots = duel.ShotsFired;
        yield return HumanDragShot("solo " + id);
        yield return Until(() => duel.Phase == "Settling" || duel.Phase == "Ready" || duel.IsFinished, 14f, "human-shot-resolves " + id);
        yield return Until(() => duel.Phase == "Ready" || duel.IsFinished, 3f, "impact-settles " + id);
        Check(!duel.IsFinished && duel.ActivePlayer == 1 && duel.IsComputerTurn && duel.TurnNumber == 2, "computer-turn-after-settle " + id);
        Check(!duel.CanAct, "human-input-rejected-on-computer-turn " + id);
        int botShots = bot.BotShots;
        yield return Until(() => bot.BotShots > botShots, 3f, "computer-fires-autonomously " + id);
        // Two shots since the count was taken: the human shot and this computer shot.
        Check(duel.ShotsFired == shots + 2 && (duel.IsFlying || duel.Phase == "Settling"), "computer-real-shot " + id);
        // The bot is player 1. It faces +1 when carrier 0 is at or right of carrier 1, for example
        // x=10 against x=-10.
        int botFacing = duel.CarrierPosition(0).x >= duel.CarrierPosition(1).x ? 1 : -1;
        // A negative DragStrength marks a non-drag shot. Its velocity must equal Launch rebuilt
        // from aim, power and that facing.
        Check(duel.DragStrength < 0f && duel.LastLaunchVelocity == MM2Ballistics.Launch(duel.AimDegrees, duel.Power, botFacing), "computer-keeps-original-power-scale " + id);
        result.lastBotResponseSeconds = bot.LastResponseSeconds;
        Check(bot.LastResponseSeconds <= 1.5f, "computer-prompt-response " + id);
        yield return Until(() => duel.TurnNumber == 3 || duel.IsFinished, 16f, "computer-turn-completes " + id);
        Check(duel.IsFinished || (duel.ActivePlayer == 0 && duel.Phase == "Ready"), "turn-returns-to-human " + id);
        yield return Frames(30);
        // After 30 more frames the computer must still have fired only once this turn.
        Check(bot.BotShots == botShots + 1, "computer-fires-once-per-turn " + id);
    }

    /// <summary>
    /// Player 2 is human here, so neither the duel nor the bot may fire on their own during the
    /// wait.
    /// </summary>
    private IEnumerator LocalTurns() {
        menu.OpenMain(); menu.SelectMode(false);
        Check(menu.StartPair(), "local-start");
        Check(!duel.Solo && !duel.IsComputerTurn, "local-mode");
        yield return Until(() => duel.CanAct, 2f, "local-p1-can-act");
        yield return Frames(3);
        yield return HumanDragShot("local-p1");
        yield return Until(() => duel.Phase == "Ready" || duel.IsFinished, 16f, "local-p1-turn-completes");
        Check(duel.ActivePlayer == 1 && !duel.IsComputerTurn, "local-p2-is-human");
        int shots = duel.ShotsFired;
        int botShots = bot.BotShots;
        yield return Until(() => duel.CanAct, 2f, "local-p2-can-act");
        // The wait is 1.5 s of real time, the same limit the solo check allows for a bot response.
        yield return new WaitForSecondsRealtime(1.5f);
        Check(duel.ShotsFired == shots && bot.BotShots == botShots && !bot.Pending, "no-computer-in-local");
        yield return HumanDragShot("local-p2");
        yield return Until(() => duel.TurnNumber == 3 || duel.IsFinished, 16f, "local-p2-turn-completes");
    }

    // Drives the original drag input through the probe pointer: an off-centre
    // press, a latched jitter, a mapped drag, a cancel, and an outside release
    // that fires exactly once.
    private IEnumerator HumanDragShot(string label) {
        // Fails through Check unless the carrier is rendered. body and facing scale every offset
        // below.
        Vector2 anchor = Anchor(out float body, out int facing);
        float oldAngle = duel.AimDegrees, oldPower = duel.Power, oldStrength = duel.DragStrength;
        Vector2 oldVelocity = duel.LaunchVelocity; int oldShots = duel.ShotsFired, oldFires = drag.Gesture.Fires;
        // The press lands 0.7 body-lengths below the anchor, off the centre, and must hold without
        // arming or firing.
        Vector2 press = anchor + new Vector2(0f, -body * 0.7f);
        drag.ProbePointer(0, press, true);
        Check(drag.Gesture.Held && !drag.Gesture.Armed && duel.AimDegrees == oldAngle && duel.Power == oldPower && !duel.Fire(),
            "original-off-centre-press-keeps-aim-no-fire " + label + " " + drag.BeginRejection);
        // A move of half the deadzone backwards must stay latched and leave aim and power
        // unchanged.
        drag.ProbePointer(1, press + new Vector2(-facing * MM2PullGesture.Deadzone(body) * 0.5f, 0f), true);
        Check(!drag.Gesture.Armed && duel.AimDegrees == oldAngle && duel.Power == oldPower,
            "original-press-latch-suppresses-jitter " + label);
        yield return new WaitForEndOfFrame();
        Check(duel.GuideVisibleDashes == 0, "original-slack-hides-guide " + label);
        // Pulls back 0.7 and down 0.4 of a full pull, then compares the result with the reference
        // solver.
        float full = MM2PullGesture.FullPull(body); Vector2 pullPoint = anchor + new Vector2(-facing * full * 0.7f, -full * 0.4f);
        drag.ProbePointer(1, pullPoint, true);
        Moonmail2.Original.DragAim.Solve(anchor, pullPoint, facing, body, out float expectedAngle, out float expectedPower, out _);
        // Speed is linear in power with 23 at 100, so power 50 gives 11.5.
        Check(drag.Gesture.Armed && duel.AimDegrees == expectedAngle && duel.Power == expectedPower
            && Mathf.Abs(duel.LaunchVelocity.magnitude - 23f * expectedPower / 100f) < 0.001f,
            "original-anchor-mapping-and-linear-speed " + label);
        Vector2 preview = duel.LaunchVelocity;
        // The buffer holds 27 points, and forecast is how many were filled. Point k must lie on
        // the ballistic path at (k+1)/60 s under the wind at the muzzle.
        Vector3[] originalPath = new Vector3[27];
        int forecast = duel.ForecastOriginalDragArc(originalPath, -0.5f);
        Vector2 origin = duel.MuzzlePosition;
        float windAtOrigin = duel.Wind;
        for (int k = 0; k < forecast; k++) Check(Vector2.Distance(originalPath[k],
            MM2Ballistics.Position(origin, preview, (k + 1) * (1f / 60f), windAtOrigin)) < 0.0001f,
            "original-prefix-on-actual-shot-path " + label + " point=" + k);
        yield return new WaitForEndOfFrame();
        Check(duel.GuideVelocity == preview && drag.PreviewPoints > 0, "original-preview-equals-launch-velocity " + label);
        // A cancel at the anchor must restore every value captured at entry without firing.
        drag.ProbePointer(3, anchor, true);
        Check(!drag.Gesture.Held && duel.AimDegrees == oldAngle && duel.Power == oldPower && duel.DragStrength == oldStrength
            && duel.LaunchVelocity == oldVelocity && duel.ShotsFired == oldShots, "cancel-restores-old-aim " + label);
        yield return null;
        drag.ProbePointer(0, anchor, true);
        // The point lies three full-pull lengths beyond the screen edge behind the carrier:
        // negative x when facing +1, past Screen.width otherwise.
        Vector2 outsidePoint = new Vector2(facing > 0 ? -3f * full : Screen.width + 3f * full, anchor.y - full * 0.8f);
        drag.ProbePointer(1, outsidePoint, true);
        preview = duel.LaunchVelocity;
        // A pull beyond reach clamps to power 100, giving speed 23.
        Check(drag.Gesture.Armed && drag.Gesture.Power == 100f && Mathf.Abs(preview.magnitude - 23f) < 0.001f,
            "outside-full-power " + label);
        drag.ProbePointer(2, outsidePoint, true);
        Check(duel.ShotsFired == oldShots + 1 && duel.IsFlying && drag.Gesture.Fires == oldFires + 1 && duel.LastLaunchVelocity == preview,
            "outside-release-one-shot-at-preview-velocity " + label);
        // A second release at the same point must not add a shot, and Fire must refuse.
        drag.ProbePointer(2, outsidePoint, true);
        Check(duel.ShotsFired == oldShots + 1 && !duel.Fire(), "duplicate-release-no-double-fire " + label);
        yield return Frames(2);
    }

    private Vector2 Anchor(out float body, out int facing) {
        Check(duel.TryDragAnchor(out Vector2 anchor, out body, out facing), "rendered-carrier-anchor");
        return anchor;
    }

    /// <summary>
    /// Polls once per frame in real time. On timeout it throws with a snapshot of phase, player,
    /// turn and shot counts, and on success it records the label through Check.
    /// </summary>
    private IEnumerator Until(Func<bool> done, float seconds, string label) {
        float end = Time.realtimeSinceStartup + seconds;
        while (!done()) {
            if (Time.realtimeSinceStartup > end) throw new TimeoutException(label + " (phase=" + duel.Phase + " player=" + duel.ActivePlayer + " turn=" + duel.TurnNumber + " shots=" + duel.ShotsFired + " botShots=" + bot.BotShots + " pending=" + bot.Pending + ")");
            yield return null;
        }
        Check(true, label);
    }

    private static IEnumerator Frames(int count) { for (var i = 0; i < count; i++) yield return null; }

    /// <summary>
    /// Failed assertions are counted too, but only passing labels are added to checks.
    /// </summary>
    private void Check(bool condition, string label) {
        result.assertions++;
        if (!condition) throw new InvalidOperationException(label);
        result.checks.Add(label);
    }

    private void Complete(bool passed, string failure) {
        if (completed) return;
        completed = true; result.passed = passed; result.failure = failure;
        result.unityVersion = Application.unityVersion;
        result.seconds = Time.realtimeSinceStartup - started;
        string output = Path.Combine(Application.persistentDataPath, "MM2TurnProbe");
        string[] args = Environment.GetCommandLineArgs();
        int flag = Array.IndexOf(args, OutputFlag);
        // The override applies only when a value follows the flag, and it is resolved to a full
        // path.
        if (flag >= 0 && flag + 1 < args.Length) output = Path.GetFullPath(args[flag + 1]);
        try { Directory.CreateDirectory(output); File.WriteAllText(Path.Combine(output, "turn-probe.json"), JsonUtility.ToJson(result, true)); }
        catch (Exception exception) { Debug.LogError("MM2_TURN_PROBE evidence write failed: " + exception.Message); passed = false; }
        if (passed) Debug.Log("MM2_TURN_PROBE PASS assertions=" + result.assertions + " arenas=" + result.arenas.Count + " " + output);
        else Debug.LogError("MM2_TURN_PROBE FAIL " + failure);
        // The exit code reports the outcome: 0 on pass, 1 on fail.
        Application.Quit(passed ? 0 : 1);
    }
}
}
