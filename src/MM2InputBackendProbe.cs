/*
 * Drives the running game through a virtual Input System mouse, queuing state events and asserting
 * after each dispatch how the drag-launch component, the duel and the menu respond. Start steps
 * Run as a hand-built coroutine trampoline under one 180-second real-time deadline, so any
 * exception or timeout in any nested step becomes a single failure log line. Run finds the
 * components, swaps in the probe mouse and an event filter, and walks each arena through pickup,
 * hold, pull, burst, release and duplicate-release checks. It then runs the competing-device and
 * cancellation sequences. Each Check counts an assertion and records its label as evidence, and
 * Cleanup restores devices, the event hook, GUI capture and the selected arena.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Moonmail2.Original;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using DragAim = Moonmail2.Original.DragAim;

namespace Moonmail2 {
    // Real-startup, real-InputSystem device backend probe. It owns only public inputs; every
    // gameplay mutation still goes through MM2Duel/MM2Menu. Installed through an opt-in launch
    // flag, `--mm2-input-backend-probe`.
    public sealed class MM2InputBackendProbe : MonoBehaviour {
        /// <summary>
        /// Command-line argument that makes Install start the probe automatically after the first
        /// scene loads.
        /// </summary>
        public const string Flag = "--mm2-input-backend-probe";
        /// <summary>
        /// When this argument is also present, Run iterates every id in the arena catalog instead
        /// of only the arena selected at startup.
        /// </summary>
        public const string AllArenasFlag = "--mm2-input-backend-probe-all-arenas";
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Install() {
            // Matches the exact argument only; an argument with anything appended to the flag text
            // is not recognised.
            if (Array.IndexOf(Environment.GetCommandLineArgs(), Flag) >= 0) Begin();
        }
        /// <summary>
        /// A second call while a probe instance exists does nothing, so at most one probe object is
        /// created by this method.
        /// </summary>
        public static void Begin() {
            if (FindFirstObjectByType<MM2InputBackendProbe>() != null) return;
            new GameObject("MM2 opt-in input backend checks").AddComponent<MM2InputBackendProbe>();
        }
        /// <summary>
        /// Keeps nested enumerators on an explicit stack so every MoveNext runs inside the try
        /// block and under the one deadline. A yielded IEnumerator is pushed and stepped in place;
        /// any other yielded value (null, WaitForEndOfFrame, WaitForSecondsRealtime) is handed up
        /// to Unity. Finished enumerators are popped and disposed.
        /// </summary>
        IEnumerator Start() {
            yield return null;
            var stack = new Stack<IEnumerator>();
            stack.Push(Run());
            // One budget for the whole run: once 180 real seconds pass, the next step throws
            // TimeoutException and is reported like any failed check.
            var deadline = Time.realtimeSinceStartup + 180f;
            string failure = null;
            while (stack.Count > 0) {
                object current = null;
                bool moved = false;
                try {
                    // The exception text is joined with Diagnostics, so the failure line also
                    // shows the gesture and device state at the moment of failure.
                    if (Time.realtimeSinceStartup > deadline) throw new TimeoutException("backend probe deadline");
                    moved = stack.Peek().MoveNext();
                    if (moved) current = stack.Peek().Current;
                } catch (Exception error) { failure = error + " " + Diagnostics(); }
                // A failure stops stepping at once; enumerators still on the stack are disposed
                // below rather than resumed.
                if (failure != null) break;
                if (!moved) { (stack.Pop() as IDisposable)?.Dispose(); continue; }
                if (current is IEnumerator nested) stack.Push(nested);
                else yield return current;
            }
            // After a failure the stack may hold several partly run steps; each is disposed
            // without running more of its body.
            foreach (var pending in stack) (pending as IDisposable)?.Dispose();
            Cleanup();
            // Set before Destroy so that OnDisable, which runs as the object is destroyed, does
            // not stop coroutines and call Cleanup a second time.
            complete = true;
            // The pass line lists the assertion count, every passing label joined by semicolons,
            // and how many foreign mouse events the filter swallowed.
            if (failure == null) Debug.Log("MM2_INPUT_BACKEND_PASS assertions=" + checks + " "
                 + "checks=" + string.Join(";", evidence) + " suppressedMouseEvents=" + suppressedMouseEvents
                 + " evidence=injected-device-events native-acceptance=required");
            else Debug.LogError("MM2_INPUT_BACKEND_FAIL assertions=" + checks + " " + failure);
            Destroy(gameObject);
        }
        /// <summary>
        /// Each drag-derived field prints "missing" (or 0 for samples) when no drag component was
        /// found, and device ids print -1 when absent, so this string can be built at any point of
        /// the run, even before discovery finished.
        /// </summary>
        string Diagnostics() {
            return "[feedback=" + (drag == null ? "missing" : drag.FeedbackState)
                 + ", rejection=" + (drag == null ? "missing" : drag.BeginRejection)
                 + ", cancel=" + (drag == null ? "missing" : drag.Gesture.LastCancel)
                 + ", receipt=" + (drag == null ? "missing" : drag.LastCancellation)
                 + ", samples=" + (drag == null ? 0 : drag.DeviceSamples)
                 + ", suppressedMouseEvents=" + suppressedMouseEvents
                 + ", focus=" + Application.isFocused
                 + ", probeDevice=" + (mouse == null ? -1 : mouse.deviceId)
                 + ", currentDevice=" + (Mouse.current == null ? -1 : Mouse.current.deviceId) + "]";
        }
        /// <summary>
        /// Increments checks before testing, so the fail log's assertion count includes the failing
        /// check. Only passing labels reach evidence; a failing one throws out of the current step,
        /// and Start turns that into the failure result.
        /// </summary>
        void Check(bool ok, string message) {
            ++checks;
            if (!ok) throw new InvalidOperationException(message);
            evidence.Add(message);
        }
        IEnumerator Run() {
            // Startup is intentionally checked after discovery: menu focus and drag activation
            // normally settle during the few frames after MM2Duel enables.
            var startupDeadline = Time.realtimeSinceStartup + 5f;
            // Polls once per frame for up to 5 seconds; the loop leaves early only when every
            // condition holds at once, otherwise it falls through with whatever it last found and
            // the Checks below fail.
            do {
                duel = FindFirstObjectByType<MM2Duel>();
                menu = duel == null ? null : duel.GetComponent<MM2Menu>();
                drag = duel == null ? null : duel.GetComponent<MM2DragLaunch>();
                if (duel != null && Application.isFocused && duel.ArenaCamera != null && menu != null && drag != null
                    && drag.enabled && Screen.width > 0 && Screen.height > 0) break;
                yield return null;
            } while (Time.realtimeSinceStartup < startupDeadline);
            Check(duel != null && Application.isFocused && duel.ArenaCamera != null, "normal-startup-focused");
            menu = duel.GetComponent<MM2Menu>(); drag = duel.GetComponent<MM2DragLaunch>();
            Check(menu != null && drag != null && drag.enabled, "normal-menu-and-drag-installed");
            // Remembered so Cleanup can restore the arena selection after the all-arenas loop has
            // changed it.
            savedArena = menu.SelectedArenaId;
            // The mouse that was current before the probe's is kept so Cleanup can make it current
            // again.
            previous = Mouse.current;
            InputSystem.onEvent += IsolateMouseEvent;
            // Records that the handler is attached, so Cleanup unsubscribes only when it was
            // subscribed, and only once.
            isolateMouseEvents = true;
            // Mouse events from any other device are suppressed so they cannot disturb a held gesture.
            mouse = InputSystem.AddDevice<Mouse>("MM2BackendProbeMouse");
            mouse.MakeCurrent();
            yield return Frames(3);
            // A button-up event at the origin gives the new device a released baseline before any
            // gesture starts.
            Queue(Vector2.zero, false); yield return Dispatch();
            // SelectMode(false) followed by StartPair begins a match; Ready then waits until
            // gameplay accepts input.
            menu.SelectMode(false); Check(menu.StartPair(), "competition-check-start-pair"); yield return Ready();
            yield return MouseCompetitionChecks();
            var ids = Array.IndexOf(Environment.GetCommandLineArgs(), AllArenasFlag) >= 0 ? MM2ArenaCatalog.Ids : new[] { savedArena };
            foreach (var id in ids) {
                Check(menu.SelectArena(id), "select-arena " + id);
                menu.SelectMode(false); Check(menu.StartPair(), "ordinary-start-pair " + id);
                yield return Ready();
                float body; int facing;
                // The anchor is in screen pixels; body scales the grab offset and the full pull,
                // and facing is used as a sign, with pulls going opposite to it.
                var anchor = Anchor(out body, out facing);
                CheckProjection(anchor);
                var shots = duel.ShotsFired; var samples = drag.DeviceSamples;
                // Presses 0.8 body below the anchor rather than on it, to check that a near miss
                // still picks up; for body 40 that is 32 pixels below.
                var grab = anchor + new Vector2(0, -body * 0.8f);
                Queue(grab, true); yield return Dispatch();
                // Passing needs a new device sample and a held but not armed gesture, with no shot
                // fired.
                Check(drag.DeviceSamples > samples && drag.Gesture.Held && !drag.Gesture.Armed && duel.ShotsFired == shots, "device-down-broad-pickup-no-shot " + id);
                yield return new WaitForSecondsRealtime(0.5f);
                Check(drag.Gesture.Held && duel.ShotsFired == shots && drag.PullVisible, "half-second-hold-visible-no-shot " + id);
                // Releasing at the press point without any pull is a plain click and must not
                // fire.
                Queue(grab, false); yield return Dispatch();
                Check(!drag.Gesture.Held && duel.ShotsFired == shots, "plain-click-no-fire " + id);
                samples = drag.DeviceSamples;
                Queue(anchor, true); yield return Dispatch();
                Check(drag.DeviceSamples > samples && drag.Gesture.Held && !drag.Gesture.Armed && duel.ShotsFired == shots, "second-device-down-acquired-no-shot " + id);
                var full = DragAim.FullPull(body);
                // Pulls 70% of a full pull against facing and 40% downward; with full 200 and
                // facing 1 the offset is (-140, -80).
                var pull = anchor + new Vector2(-facing * full * .7f, -full * .4f);
                Queue(pull, true); yield return Dispatch();
                // Also calls duel.Fire directly to confirm the public fire path returns false
                // while the gesture is armed.
                Check(drag.Gesture.Armed && drag.PullVisible && drag.PreviewPoints > 0 && !duel.Fire() && duel.ShotsFired == shots,
                      "armed-band-arc-public-fire-blocked " + id);
                CheckRenderedFeedback();
                // The locked anchor and the live aim must stay unchanged while the pointer holds still.
                var heldAnchor = drag.Gesture.Original.Anchor;
                var heldVelocity = duel.LaunchVelocity; var heldAngle = drag.Gesture.Angle; var heldPower = drag.Gesture.Power;
                var presentation = duel.GetComponent<MM2Presentation>();
                // A missing presentation or world edge reads as 0 here, and the matching Checks
                // below then pass on the null case.
                var launcherSyncs = presentation == null ? 0 : presentation.HeldLauncherSyncs;
                var worldEdge = FindFirstObjectByType<MM2WorldEdge>();
                var edgeRebuilds = worldEdge == null ? 0 : worldEdge.Rebuilds;
                yield return new WaitForSecondsRealtime(0.5f);
                Check(duel.ShotsFired == shots && drag.Gesture.Held, "half-second-visible-pull-zero-shots " + id);
                Check(drag.Gesture.AnchorLatched && (drag.Gesture.Original.Anchor - heldAnchor).magnitude < .01f
                    && drag.Gesture.Angle == heldAngle && drag.Gesture.Power == heldPower && duel.LaunchVelocity == heldVelocity,
                      "still-pointer-held-aim-bit-stable " + id);
                Check(presentation == null || presentation.HeldLauncherSyncs > launcherSyncs,
                      "held-launcher-same-frame-sync " + id);
                Check(worldEdge == null || worldEdge.Rebuilds == edgeRebuilds,
                      "world-edge-not-rebuilt-per-frame " + id);
                // Eight moves toward burstEnd (90% across, 30% down) are queued for one dispatch;
                // all eight must count as coalesced while only one live application happens.
                var applied = drag.LiveApplications; var coalesced = drag.CoalescedMoves;
                var burstEnd = anchor + new Vector2(-facing * full * .9f, -full * .3f);
                for (var step = 1; step <= 8; ++step) Queue(Vector2.Lerp(pull, burstEnd, step / 8f), true);
                yield return Dispatch();
                // Solves the aim for the last burst point only; duel aim and power must equal it
                // exactly, showing the newest sample won.
                DragAim.Solve(drag.Gesture.Original.Anchor, burstEnd, facing, body, out var burstAngle, out var burstPower, out _);
                Check(drag.CoalescedMoves == coalesced + 8 && drag.LiveApplications == applied + 1
                    && duel.AimDegrees == burstAngle && duel.Power == burstPower && drag.Gesture.Held && duel.ShotsFired == shots,
                      "burst-moves-one-application-newest-sample " + id);
                Queue(pull, true); yield return Dispatch();
                // Release point lies off screen on the side opposite facing (x = -100 when facing
                // is positive, else 100 past the right edge) and one full pull below the anchor.
                var outside = new Vector2(facing > 0 ? -100 : Screen.width + 100, anchor.y - full);
                Queue(outside, false); yield return Dispatch();
                DragAim.Solve(drag.Gesture.Original.Anchor, outside, facing, body, out var angle, out var power, out _);
                // Expected launch velocity: speed is MaxLaunchSpeed scaled by power as a
                // percentage, direction is cos and sin of the angle with x mirrored by facing.
                // Power 50 at angle 0 gives (facing × half of max, 0).
                var releaseSpeed = MM2Duel.MaxLaunchSpeed * power / 100f;
                var releaseVelocity = new Vector2(facing * Mathf.Cos(angle * Mathf.Deg2Rad), Mathf.Sin(angle * Mathf.Deg2Rad)) * releaseSpeed;
                Check(!drag.Gesture.Held && duel.ShotsFired == shots + 1 && (duel.LastLaunchVelocity - releaseVelocity).magnitude < .001f,
                      "outside-final-position-release-one-shot " + id);
                // Repeats the identical up event; the shot count must not move.
                Queue(outside, false); yield return Dispatch();
                Check(duel.ShotsFired == shots + 1, "duplicate-up-no-second-shot " + id);
                // The check at the end of this arena expects exactly one shot, so ShotsFired is
                // read from the restarted match.
                yield return Restart();
                anchor = Anchor(out body, out facing);
                full = DragAim.FullPull(body);
                pull = anchor + new Vector2(-facing * full, -full * .4f);
                samples = drag.DeviceSamples;
                // Down, move and up arrive in the same dispatch; at least three samples must be
                // seen and exactly one shot fired.
                Queue(anchor, true); Queue(pull, true); Queue(pull, false); yield return Dispatch();
                Check(drag.DeviceSamples >= samples + 3 && duel.ShotsFired == 1, "coalesced-device-down-move-up-one-shot " + id);
            }
            yield return CancellationChecks();
        }
        /// <summary>
        /// Runs for every Input System event. Non-mouse devices, the probe mouse, and the
        /// competitor while allowCompetitor is set pass untouched; every other mouse event is
        /// marked handled and counted.
        /// </summary>
        void IsolateMouseEvent(InputEventPtr eventPtr, InputDevice device) {
            if (!(device is Mouse) || device == mouse || (allowCompetitor && device == competitor)) return;
            eventPtr.handled = true; ++suppressedMouseEvents;
        }
        IEnumerator MouseCompetitionChecks() {
            // Second virtual mouse whose events the filter suppresses until allowCompetitor is
            // set.
            competitor = InputSystem.AddDevice<Mouse>("MM2BackendCompetitor");
            mouse.MakeCurrent(); yield return Frames(3);
            float body; int facing; var anchor = Anchor(out body, out facing);
            // Full pull against facing and one body downward, enough to arm the gesture.
            var pull = anchor + new Vector2(-facing * DragAim.FullPull(body), -body);
            Queue(anchor, true); yield return Dispatch();
            Queue(pull, true); yield return Dispatch();
            Check(drag.Gesture.Armed, "competition-setup-real-backend-armed");
            var suppressed = suppressedMouseEvents;
            // This event must be swallowed: the counter grows, the probe mouse stays current, and
            // the pull stays armed.
            InputSystem.QueueStateEvent(competitor, new MouseState { position = new Vector2(51, 52) });
            yield return Dispatch();
            Check(suppressedMouseEvents > suppressed && Mouse.current == mouse && drag.Gesture.Armed && duel.ShotsFired == 0,
                  "isolated-foreign-mouse-event-preserves-held-pull");
            // Lets exactly one competitor event through; the flag is cleared after that dispatch,
            // so later competitor events are suppressed again.
            allowCompetitor = true;
            InputSystem.QueueStateEvent(competitor, new MouseState { position = new Vector2(61, 62) });
            yield return Dispatch();
            allowCompetitor = false;
            Check(Mouse.current == competitor
                && !drag.Gesture.Held && duel.ShotsFired == 0 && drag.Gesture.LastCancel == "device-change"
                && drag.LastCancellation != null && drag.LastCancellation.Contains("reason=device-change"), "unisolated-foreign-mouse-cancels-with-receipt");
            // Switching back while the probe mouse still reports its button down must not start a
            // new gesture.
            mouse.MakeCurrent(); yield return Frames(3);
            Check(!drag.Gesture.Held && duel.ShotsFired == 0, "device-return-held-baseline-no-acquisition");
            // The late release of the button held before the device change must not shoot.
            Queue(pull, false); yield return Dispatch();
            Check(duel.ShotsFired == 0, "device-change-late-release-no-shot");
            // Cleared so Cleanup does not try to remove it again.
            InputSystem.RemoveDevice(competitor); competitor = null;
        }
        IEnumerator CancellationChecks() {
            yield return Restart();
            float body; int facing; var anchor = Anchor(out body, out facing);
            var end = anchor + new Vector2(-facing * DragAim.FullPull(body), -body);
            Queue(anchor, true); yield return Dispatch();
            // Moves only the position control through a delta event, leaving the button state
            // down.
            InputSystem.QueueDeltaStateEvent(mouse.position, end);
            yield return Dispatch();
            // The live velocity just before release becomes the expected launch velocity.
            var expectedVelocity = duel.LaunchVelocity;
            // An up event carrying a NaN position; the shot must use the last valid position and
            // fire once.
            Queue(new Vector2(float.NaN, float.NaN), false);
            yield return Dispatch();
            Check(duel.ShotsFired == 1 && duel.LastLaunchVelocity == expectedVelocity, "delta-move-invalid-up-uses-last-valid-position-once");
            yield return Restart();
            float pullBody; int pullFacing; anchor = Anchor(out pullBody, out pullFacing);
            var pull = anchor + new Vector2(-pullFacing * DragAim.FullPull(pullBody), -pullBody);
            Queue(anchor, true); yield return Dispatch();
            Queue(pull, true); yield return Dispatch();
            // The button goes up without a queued event: the release is lost and must cancel.
            InputState.Change(mouse.leftButton, 0f);
            yield return Dispatch();
            Check(!drag.Gesture.Held && duel.ShotsFired == 0 && drag.Gesture.LastCancel == "release-lost", "lost-up-cancels-no-shot");
            // Each later scenario first queues an up event to clear the button, then a fresh down
            // and pull.
            Queue(pull, false); yield return Dispatch();
            Queue(anchor, true); yield return Dispatch();
            Queue(pull, true); yield return Dispatch();
            // Left and right held together; the right button must cancel with reason
            // "right-click".
            InputSystem.QueueStateEvent(mouse, new MouseState { position = pull }
                .WithButton(MouseButton.Left, true).WithButton(MouseButton.Right, true));
            yield return Dispatch();
            Check(!drag.Gesture.Held && duel.ShotsFired == 0 && drag.Gesture.LastCancel == "right-click", "device-right-click-cancels");
            Queue(pull, false); yield return Dispatch();
            Queue(anchor, true); yield return Dispatch();
            Queue(pull, true); yield return Dispatch();
            // claimGui makes OnGUI take GUIUtility.hotControl; the drag component must cancel with
            // "ui-capture-lost".
            claimGui = true; yield return Frames(3);
            Check(!drag.Gesture.Held && duel.ShotsFired == 0 && drag.Gesture.LastCancel == "ui-capture-lost", "competing-imgui-capture-cancels");
            // Clearing the flag lets the next OnGUI hand hot control back.
            claimGui = false; yield return Frames(2);
            Queue(pull, false); yield return Dispatch();
            Queue(anchor, true); yield return Dispatch();
            Queue(pull, true); yield return Dispatch();
            // Disabling the device mid-pull must cancel without firing; after re-enabling, an up
            // event clears the button.
            InputSystem.DisableDevice(mouse, false); yield return Dispatch();
            Check(!drag.Gesture.Held && duel.ShotsFired == 0, "device-disable-cancels");
            InputSystem.EnableDevice(mouse); mouse.MakeCurrent();
            Queue(anchor, false); yield return Dispatch();
            yield return Frames(2);
            Queue(anchor, true); yield return Dispatch();
            Queue(pull, true); yield return Dispatch();
            // Opening the selector mid-pull must cancel. After Resume input stays blocked while
            // the button is down, and the later release must not click through into a shot.
            menu.OpenSelector(0); yield return Dispatch();
            Check(!drag.Gesture.Held && duel.ShotsFired == 0, "menu-activation-cancels-held-pull");
            menu.Resume(); yield return Frames(3);
            Check(duel.InputBlocked, "resume-waits-for-held-mouse-release");
            Queue(pull, false); yield return Dispatch(); yield return Ready();
            Check(duel.ShotsFired == 0, "menu-release-does-not-click-through");
            Queue(anchor, true); yield return Dispatch();
            Queue(pull, true); yield return Dispatch();
            // The release is queued while the drag component is disabled, so it must produce no
            // late shot after re-enabling.
            drag.enabled = false; Queue(pull, false); yield return Dispatch();
            drag.enabled = true; yield return Frames(3);
            Check(!drag.Gesture.Held && duel.ShotsFired == 0, "disable-unsubscribes-cancels-no-late-shot");
            // A complete gesture in one dispatch after re-enabling fires exactly once.
            Queue(anchor, true); Queue(pull, true); Queue(pull, false);
            yield return Dispatch();
            Check(duel.ShotsFired == 1, "reenable-backend-single-shot");
        }
        /// <summary>
        /// Releases the button at the origin before restarting the match through the menu, then
        /// waits for Ready.
        /// </summary>
        IEnumerator Restart() {
            Queue(Vector2.zero, false); yield return Dispatch();
            Check(menu.StartPair(), "restart-through-menu"); yield return Ready();
        }
        IEnumerator Ready() {
            // Waits for three consecutive frames in which gameplay can act and the arena camera,
            // screen size and projection stay unchanged. 3 seconds covers slow frames.
            var deadline = Time.realtimeSinceStartup + 3f;
            Camera prevCamera = null; Rect prevRect = default; Matrix4x4 prevProj = default, prevView = default;
            int prevWidth = 0, prevHeight = 0, stable = 0;
            do {
                yield return new WaitForEndOfFrame();
                var cam = duel.ArenaCamera;
                bool ok = Application.isFocused && duel.CanAct && drag.enabled && cam != null
                    && cam.pixelRect.width > 0 && cam.pixelRect.height > 0
                    && duel.TryDragAnchor(out _, out _, out _);
                bool same = cam == prevCamera && cam != null
                    && cam.pixelRect.Equals(prevRect) && Screen.width == prevWidth && Screen.height == prevHeight
                    && cam.projectionMatrix.Equals(prevProj) && cam.worldToCameraMatrix.Equals(prevView);
                // ok and unchanged counts up; ok but changed restarts at 1; not ok resets to 0.
                // The first frame compares against a null camera, so at least three frames pass:
                // 1, 2, 3.
                stable = ok ? (same ? stable + 1 : 1) : 0;
                prevCamera = cam; prevRect = cam == null ? default : cam.pixelRect;
                prevWidth = Screen.width; prevHeight = Screen.height;
                prevProj = cam == null ? default : cam.projectionMatrix;
                prevView = cam == null ? default : cam.worldToCameraMatrix;
            } while (stable < 3 && Time.realtimeSinceStartup < deadline);
            // On timeout stable is below 3 and this check fails the run.
            Check(stable >= 3, "menu-unlocks-gameplay");
        }
        Vector2 Anchor(out float body, out int facing) {
            // Fails the run when the duel reports no rendered anchor; otherwise body and facing
            // come back with the anchor.
            Check(duel.TryDragAnchor(out var anchor, out body, out facing), "rendered-anchor-available");
            return anchor;
        }
        /// <summary>
        /// Round-trips the anchor and two points 10 pixels inside the pixel rect's corners through
        /// ToWorld and WorldToScreenPoint; each must land within 0.1 pixel. The label repeats, so
        /// evidence holds it three times per arena.
        /// </summary>
        void CheckProjection(Vector2 anchor) {
            var camera = duel.ArenaCamera; var rect = camera.pixelRect;
            var points = new[] { anchor, rect.min + Vector2.one * 10, rect.max - Vector2.one * 10 };
            foreach (var point in points) {
                var projected = (Vector2)camera.WorldToScreenPoint(MM2OriginalDragFeedback.ToWorld(camera, point));
                Check((projected - point).magnitude < .1f, "tilted-camera-feedback-pointer-registration");
            }
        }
        /// <summary>
        /// Both ends of the rendered band, projected back to screen, must match the gesture's
        /// anchor and band end within 0.1 pixel, and the rendered arc must have at least 2 points
        /// equal to the preview count.
        /// </summary>
        void CheckRenderedFeedback() {
            Check(drag.TryFeedbackEndpoints(out var start, out var end), "actual-feedback-line-available");
            var camera = duel.ArenaCamera;
            var screenStart = (Vector2)camera.WorldToScreenPoint(start);
            var screenEnd = (Vector2)camera.WorldToScreenPoint(end);
            Check((screenStart - drag.Gesture.Original.Anchor).magnitude < .1f
                  && (screenEnd - drag.Gesture.Original.BandEnd).magnitude < .1f,
                  "actual-rendered-band-screen-registration");
            Check(drag.RenderedArcPoints >= 2 && drag.RenderedArcPoints == drag.PreviewPoints,
                  "actual-rendered-arc-points-populated");
        }
        /// <summary>
        /// Each call queues a whole mouse state holding only this position and the left-button bit,
        /// so every other button reads released.
        /// </summary>
        void Queue(Vector2 at, bool held)
            => InputSystem.QueueStateEvent(mouse, new MouseState { position = at }.WithButton(MouseButton.Left, held));
        /// <summary>
        /// Resumes on the next frame and then waits for that frame's end, so queued events are
        /// processed and gameplay has reacted before the caller checks.
        /// </summary>
        static IEnumerator Dispatch() { yield return null; yield return new WaitForEndOfFrame(); }
        static IEnumerator Frames(int count) { for (var i = 0; i < count; ++i) yield return null; }
        void OnGUI() {
            // Requests the control id on every OnGUI call, so the id stays consistent between GUI
            // events.
            var id = GUIUtility.GetControlID(1296904770, FocusType.Passive);
            // Takes hot control only when nobody holds it, and gives it back only while it still
            // holds it.
            if (claimGui && GUIUtility.hotControl == 0) { guiControl = id; GUIUtility.hotControl = id; }
            else if (!claimGui && guiControl != 0 && GUIUtility.hotControl == guiControl) { GUIUtility.hotControl = 0; guiControl = 0; }
        }
        /// <summary>
        /// Every step is guarded, so Cleanup can run after partial setup, after a pass or failure,
        /// or twice.
        /// </summary>
        void Cleanup() {
            claimGui = false;
            if (guiControl != 0 && GUIUtility.hotControl == guiControl) GUIUtility.hotControl = 0;
            guiControl = 0;
            // Devices are removed only while still added.
            if (competitor != null && competitor.added) InputSystem.RemoveDevice(competitor);
            competitor = null; allowCompetitor = false;
            if (mouse != null && mouse.added) InputSystem.RemoveDevice(mouse);
            mouse = null;
            if (previous != null && previous.added) previous.MakeCurrent();
            previous = null;
            if (isolateMouseEvents) { InputSystem.onEvent -= IsolateMouseEvent; isolateMouseEvents = false; }
            // Restores the arena only when the selection changed during the run.
            if (menu != null && savedArena != null && savedArena != menu.SelectedArenaId) menu.SelectArena(savedArena);
        }
        /// <summary>
        /// Disabling the probe before it finishes stops the run and restores state; after
        /// completion Start has already cleaned up.
        /// </summary>
        void OnDisable() { if (!complete) { StopAllCoroutines(); Cleanup(); } }
        /// <summary>
        /// mouse is the probe's device, previous the mouse current before the run, competitor the
        /// second device used in the competition checks.
        /// </summary>
        Mouse mouse, previous, competitor;
        bool isolateMouseEvents, allowCompetitor;
        int suppressedMouseEvents;
        MM2Duel duel; MM2Menu menu; MM2DragLaunch drag; string savedArena;
        readonly List<string> evidence = new List<string>();
        /// <summary>
        /// guiControl is 0 whenever the probe holds no claimed GUI control.
        /// </summary>
        int checks; bool complete, claimGui; int guiControl;
    }
}
