using System;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Moonmail2
{
    // Remote-charge invariant proof. Run(log) executes every check; a broken invariant
    // throws. Covers: button edges with opposed cancel, hold-to-charge and release,
    // menu carryover, cancels that never write or fire, click/hold aim, held-only
    // walking, pointer ownership, finished matches, menu focus, and pause edges.
    public static class MM2RemoteChecks
    {
        /// <summary>
        /// Counts every Require across one Run; Run resets it so the logged total covers a single
        /// pass.
        /// </summary>
        private static int checks;
        /// <summary>
        /// Every simulated tick is one 60 Hz frame, so Run(0.5f) is 30 ticks and Run(1f) is 60.
        /// </summary>
        const float Dt = 1f / 60f;
        /// <summary>
        /// Counts before checking, so the total includes the assertion that failed.
        /// </summary>
        static void Require(bool value, string label)
        {
            checks++;
            if (!value) throw new InvalidOperationException("MM2_REMOTE_CHECKS_FAIL " + label);
        }
        static bool Near(float a, float b, float e = 0.02f)
        {
            return Mathf.Abs(a - b) <= e;
        }

        public static int Run(Action<string> log)
        {
            checks = 0;
            Buttons();
            Charge();
            MenuEntry();
            Cancels();
            AimAndWalk();
            Finished();
            Focus();
            PauseResume();
            HeldAcrossBlocks();
            // Passing no logger still runs every check and returns the count.
            if (log != null) log("MM2_REMOTE_CHECKS_PASS assertions=" + checks);
            return checks;
        }

        // Button edges: one press edge, one release edge, auto-repeat while held.
        static void Buttons()
        {
            var b = new MM2RemoteButton();
            b.Update(true, Dt);
            // The press frame itself reports a repeat, so one tap moves menu focus exactly once.
            Require(b.Pressed && b.Held && b.Repeat, "press edge repeats once");
            b.Update(true, Dt);
            Require(!b.Pressed && !b.Repeat, "held is not a second press");
            int repeats = 0;
            // About 60 held ticks; the 3..6 window allows for the initial delay without pinning
            // the exact repeat rate.
            for (float t = 0f; t < 1f; t += Dt)
            {
                b.Update(true, Dt);
                if (b.Repeat) repeats++;
            }
            Require(repeats >= 3 && repeats <= 6, "navigation auto-repeat after delay: " + repeats);
            b.Update(false, Dt);
            // Release clears HeldFor to zero on the same frame it reports the edge.
            Require(b.Released && !b.Held && b.HeldFor == 0f, "release edge");
            var input = new MM2RemoteInput();
            input.Update(new MM2RemoteFrame
            {
                Connected = true, Select = true, Left = true, Right = true
            }, Dt);
            // Left and Right pressed together cancel each other, while Select in the same frame
            // still registers.
            Require(input.Select.Pressed && !input.Left.Held && !input.Right.Held, "opposed ring presses cancel");
            input.Update(new MM2RemoteFrame { Connected = false, Select = true }, Dt);
            // A disconnected frame reports a release even though its Select flag reads true, and
            // Connected follows the frame.
            Require(input.Select.Released && !input.Connected, "disconnect releases a held press");
        }

        // Hold-to-charge owns the whole press/hold/release contract.
        static void Charge()
        {
            var rig = new Rig();
            rig.Run(0.1f); // arm: no press seen yet
            rig.frame.Select = true;
            rig.Tick();
            // Charging starts from the minimum of 10 even though the duel sat at 80 before the
            // press.
            Require(rig.play.Charging && Near(rig.duel.power, 10f), "fresh press starts at minimum power");
            rig.Run(0.8f);
            // Forty-eight more ticks of hold; the wide bounds check the ramp without fixing its
            // exact rate.
            Require(rig.play.Charging && rig.duel.power > 50f && rig.duel.power < 62f, "half hold builds about half power: " + rig.duel.power);
            rig.Run(2f);
            // After 2.8 s of hold, power sits at the 100 cap and nothing has fired.
            Require(Near(rig.duel.power, 100f) && rig.duel.fires == 0, "hold caps at max and never auto-fires");
            float angle = rig.duel.angle;
            rig.frame.Select = false;
            rig.Tick();
            // The shot uses the aim angle read just before release and the full charged power.
            Require(rig.duel.fires == 1 && Near(rig.duel.firedPower, 100f) && Near(rig.duel.firedAngle, angle) && !rig.play.Charging, "release fires once at charged power");
            rig.Run(0.5f);
            Require(rig.duel.fires == 1, "no duplicate shot after release");

            // A short hold still fires, at the power built so far.
            var soft = new Rig();
            soft.Run(0.1f);
            soft.frame.Select = true;
            soft.Tick();
            soft.Run(0.4f);
            soft.frame.Select = false;
            soft.Tick();
            // 24 held ticks plus the press tick land between 30 and 40 power, well under the cap.
            Require(soft.duel.fires == 1 && soft.duel.firedPower > 30f && soft.duel.firedPower < 40f, "short hold is a soft shot: " + soft.duel.firedPower);

            // A held pointer pull owns the turn: its result still wins and no charge stacks.
            var pointer = new Rig(); pointer.duel.pointer = true;
            // With a pointer pull held the fake refuses to fire, and gameplay must also not start
            // a charge of its own.
            pointer.Run(0.1f);
            pointer.frame.Select = true;
            pointer.Run(0.3f);
            pointer.frame.Select = false;
            pointer.Tick();
            Require(pointer.duel.fires == 0 && !pointer.play.Charging, "a held mouse pull owns the turn");
        }

        // A held pad carried in over the menu must never charge, and its release fires
        // nothing; the next fresh press arms.
        static void MenuEntry()
        {
            // Select is pressed while the machine is inactive, as it is on a menu page.
            var m = new Rig { active = false };
            m.frame.Select = true;
            m.Run(0.2f);
            m.active = true;
            // Gameplay opens on a turn that cannot act yet, so the carried press must stay
            // unconsumed across it.
            m.duel.canAct = false;
            m.Run(0.1f);
            m.duel.canAct = true;
            m.Run(0.5f);
            // Zero aim writes proves SetAim was never called for the carried press.
            Require(!m.play.Charging && m.duel.aimWrites == 0, "menu press held into gameplay does not charge");
            m.frame.Select = false;
            m.Tick();
            Require(m.duel.fires == 0, "menu press released in gameplay does not fire");
            // Six released ticks before the fresh press.
            m.Run(0.1f);
            m.frame.Select = true;
            m.Tick();
            Require(m.play.Charging, "the next fresh press charges");

            // A press that begins while the duel cannot act never fires, even after the
            // turn is open again.
            var later = new Rig { duel = { canAct = false } };
            later.Run(0.1f);
            later.frame.Select = true;
            later.Tick();
            later.duel.canAct = true;
            later.Run(0.3f);
            later.frame.Select = false;
            later.Tick();
            Require(later.duel.fires == 0, "press begun while blocked never fires");
        }

        static Rig Charging()
        {
            // The nested initializer sets fields on the existing readonly duel; 52 degrees and 70
            // power are the aim every cancel below expects back.
            var rig = new Rig { duel = { angle = 52f, power = 70f } };
            rig.Run(0.1f);
            rig.frame.Select = true;
            rig.Tick();
            // The press tick plus 30 held ticks leave the rig charging, with power rebuilt from
            // 10.
            rig.Run(0.5f);
            return rig;
        }

        // Every cancel source stops charging, writes nothing more, and never fires.
        static void Cancels()
        {
            // Menu/focus/disconnect while active is the same one path.
            var a = Charging();
            a.active = false;
            a.Tick();
            // An inactive step reports "inactive" and puts back the 52/70 aim captured before the
            // charge.
            Require(!a.play.Charging && a.play.LastCancel == "inactive" && Near(a.duel.power, 70f) && Near(a.duel.angle, 52f), "menu/focus/disconnect cancel restores aim");
            a.active = true;
            a.Run(0.2f);
            a.frame.Select = false;
            a.Tick();
            Require(a.duel.fires == 0, "release after a cancel does not fire");

            var t = Charging();
            // Advancing the turn and switching the active player together mimic a handover.
            t.duel.turn++;
            t.duel.unit = 1;
            t.duel.power = 33f; // set elsewhere: must not be written back
            t.Tick();
            // A turn cancel leaves the new unit's aim untouched instead of restoring the previous
            // unit's snapshot.
            Require(!t.play.Charging && t.play.LastCancel == "turn" && Near(t.duel.power, 33f), "turn change cancels without writing the next unit");
            t.frame.Select = false;
            t.Tick();
            Require(t.duel.fires == 0, "turn change never fires");

            var match = Charging();
            // A new match id alone is enough to cancel.
            match.duel.match++;
            match.Tick();
            Require(!match.play.Charging, "match change cancels");

            var m = Charging();
            // Closing the turn mid-charge reports "blocked"; reopening it before release still
            // fires nothing.
            m.duel.canAct = false;
            m.Tick();
            Require(!m.play.Charging && m.play.LastCancel == "blocked", "network/input block cancels");
            m.duel.canAct = true;
            m.frame.Select = false;
            m.Tick();
            Require(m.duel.fires == 0, "blocked charge never fires");

            var p = Charging();
            // Play/Pause cancels as "cancelled" and restores the pre-charge aim.
            p.frame.PlayPause = true;
            p.Tick();
            Require(!p.play.Charging && p.play.LastCancel == "cancelled" && Near(p.duel.power, 70f), "Play/Pause cancels and restores");
            p.frame.PlayPause = false;
            // Play/Pause is released first while Select stays held, so the later Select release
            // must still not fire.
            p.Run(0.1f);
            p.frame.Select = false;
            p.Tick();
            Require(p.duel.fires == 0, "cancelled hold released does not fire");

            // Pad disconnect mid-charge cancels through the normal path.
            var d = Charging();
            // Both flags drop together because the driver folds Input.Connected into the active
            // flag it passes to Step.
            d.frame.Connected = false;
            d.active = false;
            d.Tick();
            Require(!d.play.Charging && d.duel.fires == 0, "remote disconnect cancels");
        }

        // Click and held Up/Down aim; Left/Right walking is held-only.
        static void AimAndWalk()
        {
            var rig = new Rig();
            rig.Run(0.1f);
            rig.frame.Up = true;
            rig.Tick();
            // One click raises 45 to 46 degrees and leaves the default 80 power alone.
            Require(Near(rig.duel.angle, 46f) && Near(rig.duel.power, 80f), "Up click nudges one degree, power kept");
            rig.Run(0.2f);
            // Twelve more held ticks stay inside the hold delay.
            Require(Near(rig.duel.angle, 46f), "no sweep before the hold delay");
            rig.Run(0.5f);
            // After 0.7 s of hold the sweep has carried the angle past 50 but not beyond 62.
            Require(rig.duel.angle > 50f && rig.duel.angle < 62f, "held Up sweeps the angle: " + rig.duel.angle);
            float held = rig.duel.angle;
            rig.frame.Up = false;
            rig.frame.Down = true;
            rig.Tick();
            float down = rig.duel.angle;
            rig.frame.Down = false;
            rig.Tick();
            // The Down press edge lowers exactly one degree and its release tick adds nothing.
            Require(Near(down, held - 1f) && Near(down, rig.duel.angle), "Down click lowers one degree");
            Require(rig.duel.moved == 0f, "angle never walks");

            rig.frame.Right = true;
            rig.Run(1f);
            rig.frame.Right = false;
            rig.Tick();
            // Sixty held ticks walk 2.5 units, so walking runs at about 2.5 units per second.
            Require(Near(rig.duel.moved, 2.5f, 0.1f), "held Right walks right: " + rig.duel.moved);
            rig.frame.Left = true;
            rig.Run(0.5f);
            rig.frame.Left = false;
            rig.Tick();
            // Half a second left takes 1.25 back off the 2.5, leaving 1.25.
            Require(Near(rig.duel.moved, 1.25f, 0.1f), "held Left walks left");
            float parked = rig.duel.moved;
            rig.Run(1f);
            // Exact equality: idle ticks must not call MoveActive at all.
            Require(rig.duel.moved == parked, "no walking without a held press");

            // Angle stays live while charging, and walking still waits out a charge.
            var c = Charging();
            c.frame.Left = true;
            c.Run(0.5f);
            // Left held for 30 ticks during a charge moves nothing.
            Require(c.duel.moved == 0f, "no walking while charging");
            c.frame.Up = true;
            float before = c.duel.angle;
            c.Tick();
            // A single Up tick still raises the angle mid-charge without ending the charge.
            Require(c.duel.angle > before && c.play.Charging, "angle stays adjustable while charging");
        }

        // A finished match waits out a delay; then a fresh Select rematches once and
        // never fires.
        static void Finished()
        {
            var rig = new Rig();
            rig.duel.finished = true;
            rig.Run(0.1f);
            rig.frame.Select = true;
            rig.Tick();
            rig.frame.Select = false;
            rig.Tick();
            // The press on the seventh tick falls inside the post-match delay, so it and its
            // release rematch nothing.
            Require(rig.duel.rematches == 0, "rematch waits after the final shot");
            rig.Run(1f);
            rig.frame.Select = true;
            rig.Tick();
            rig.Run(0.2f);
            // The 0.2 s hold after the fresh press must not rematch again, and a finished match
            // never fires.
            Require(rig.duel.rematches == 1 && rig.duel.fires == 0, "fresh Select after the delay rematches once");
        }

        // Menu focus movement: the main list, the crew grid and the online page.
        static void Focus()
        {
            // The main list has four entries, 0..3, and clamps at both ends instead of wrapping.
            Require(MM2RemoteFocus.Main(0, -1) == 0 && MM2RemoteFocus.Main(2, 1) == 3 &&
                MM2RemoteFocus.Main(3, 1) == 3 && MM2RemoteFocus.Main(3, -1) == 2, "main focus clamps through Settings");
            // With 12 crew slots the grid is four wide: left from 0 wraps to 11, down from 1 is 5,
            // and up from 1 wraps to 9 in the bottom row.
            Require(MM2RemoteFocus.Crew(0, -1, 0, 12) == 11 && MM2RemoteFocus.Crew(3, 1, 0, 12) == 4 &&
                MM2RemoteFocus.Crew(1, 0, 1, 12) == 5 && MM2RemoteFocus.Crew(1, 0, -1, 12) == 9, "crew grid wraps like the Mac arrows");
            var field = MM2RemoteFocus.Online.Field;
            var connect = MM2RemoteFocus.Online.Connect;
            var retry = MM2RemoteFocus.Online.Retry;
            Require(MM2RemoteFocus.OnlineMove(field, 1, 0, false) == connect && MM2RemoteFocus.OnlineMove(connect, -1, 0, false) == field, "online field <-> connect");
            // With the final flag true, Up from the field reaches Retry and Down returns.
            Require(MM2RemoteFocus.OnlineMove(field, 0, -1, true) == retry && MM2RemoteFocus.OnlineMove(retry, 0, 1, true) == field, "online retry above the field");
            // With it false Retry is unreachable, and focus already on Retry falls back to the
            // field even with no movement.
            Require(MM2RemoteFocus.OnlineMove(field, 0, -1, false) == field && MM2RemoteFocus.OnlineMove(retry, 0, 0, false) == field, "retry focus leaves once a code exists");
        }

        // A pause may arrive without OnApplicationFocus(true); the app state must still
        // recover, and a cancelled hold must never fire.
        static void PauseResume()
        {
            // The default value must read active: the driver's field is never initialized before
            // use.
            var state = default(MM2RemoteAppState);
            Require(state.Active, "starts active");
            // Pause first; the focus echo only arrives on resume.
            state.Pause(true);
            // While paused, a focus reading of true does not reactivate.
            state.Sync(true);
            Require(!state.Active, "paused stays inactive even if focus still reads true");
            state.Pause(false);
            state.Sync(true);
            // Unpausing plus a focused Sync is enough; no focus callback is needed.
            Require(state.Active, "resume restores Focused without an OnApplicationFocus(true)");
            state.Focus(false);
            Require(!state.Active, "focus loss deactivates");
            state.Pause(true);
            state.Pause(false);
            state.Sync(false);
            // Resuming while the focus reading is false keeps the state inactive.
            Require(!state.Active, "resume while unfocused stays inactive");
            state.Focus(true);
            state.Sync(true);
            Require(state.Active, "focus return reactivates");

            // Pause cancels any held charge, and releasing through both edges after
            // resume neither re-arms the cancelled hold nor fires it. A fresh press after
            // the release blip still charges normally.
            var held = default(MM2RemoteAppState);
            var rig = Charging();
            held.Pause(true);
            // The rig's active flag follows the app state, as the driver does each frame.
            rig.active = held.Active;
            // Eighteen inactive ticks with Select still held.
            rig.Run(0.3f);
            Require(!rig.play.Charging && rig.play.LastCancel == "inactive" && rig.duel.fires == 0, "pause cancels a held charge");
            held.Pause(false);
            held.Sync(true);
            rig.active = held.Active;
            rig.Tick();               // release falls first: nothing cancels, nothing arms
            rig.frame.Select = false;
            rig.Tick();               // release lands: must NOT fire or arm
            rig.frame.Select = true;
            rig.Tick();               // stale re-press: held is ignored through its settle window
            Require(!rig.play.Charging, "held Select is not re-armed by a resume release blip");
            rig.Run(0.3f);            // the stale hold well past the cancel's own settle window
            rig.frame.Select = false; // real release, after held has gone false
            rig.Tick();
            Require(rig.duel.fires == 0, "held Select released after resume does not fire");
            rig.Run(0.1f);
            rig.frame.Select = true;  // a genuinely fresh press after the release charges
            rig.Tick();
            Require(rig.play.Charging, "a deliberate press after resume charges");
            rig.frame.Select = false;
            rig.Tick();
            Require(rig.duel.fires == 1, "and releasing fires once");

            // A hold cancelled while inactive (unfocus, no pause) re-arms only after the
            // release has been observed while the machine was active again.
            var focused = Charging();
            focused.active = false; // focus lost first
            focused.Tick();         // cancel runs while inactive
            focused.frame.Select = false;
            focused.Run(0.2f);
            focused.active = true;  // focus returns
            // 0.02 s rounds to one tick, too soon after reactivation for the press to re-arm.
            focused.Run(0.02f);
            focused.frame.Select = true;
            focused.Tick();
            Require(!focused.play.Charging, "re-arming needs a settled release after reactivation");
        }

        // Hold state survives a gate that blocks firing (board animating, turn moved on):
        // firing waits for an edge-correct release, nothing fires during the blip that
        // falls after the gate closes, and the next turn never inherits power or angle.
        static void HeldAcrossBlocks()
        {
            var animating = new Rig();
            animating.Run(0.1f);
            // The block goes up before the press, so the press is swallowed from its first frame.
            animating.duel.canAct = false; // press lands while immovable
            animating.frame.Select = true;
            animating.Tick();
            animating.Run(0.2f);
            animating.duel.turn++;
            animating.duel.unit = 1;
            animating.duel.canAct = true;
            animating.Run(0.1f);
            // The turn reopens with Select still held; the next unit must get neither a charge nor
            // an aim write.
            Require(!animating.play.Charging && animating.duel.aimWrites == 0, "press swallowed by a block never charges the next turn");
            animating.frame.Select = false; // the swallowed hold's release falls first
            animating.Tick();
            animating.frame.Select = true; // a blip, not a fresh press: still unconsumed
            animating.Tick();
            Require(!animating.play.Charging, "a blip after a turn block is not a fresh press");
            animating.frame.Select = false;
            animating.Tick();
            Require(animating.duel.fires == 0, "held press across a turn never fires");

            // A turn change mid-charge cancels without writing, and the cancelled hold is
            // not re-armed by a release blip.
            var turned = Charging();
            turned.duel.turn++;
            turned.duel.unit = 1;
            turned.Tick();
            turned.frame.Select = false;
            turned.Tick();
            turned.frame.Select = true;
            turned.Tick();
            Require(!turned.play.Charging && turned.play.LastCancel == "turn", "turn-cancelled hold is not re-armed");
            turned.frame.Select = false;
            turned.Tick();
            Require(turned.duel.fires == 0, "turn-cancelled hold never fires");

            var firing = new Rig();
            firing.Run(0.1f);
            firing.frame.Select = true;
            firing.Tick();
            firing.frame.Select = false;
            // Fire clears canAct in the fake, so the lines below reopen it for the next turn.
            firing.Tick(); // press+release fires normally
            firing.duel.canAct = true;
            firing.duel.turn++;
            firing.Run(0.1f);
            firing.frame.Select = true;
            firing.Tick();
            // Still only the one shot, and the new press charges normally.
            Require(firing.duel.fires == 1 && firing.play.Charging, "next turn's deliberate press charges");
        }

        /// <summary>
        /// Stands in for the duel: records every call, ignores aim, move and restore writes while
        /// it cannot act, refuses to fire during a pointer pull, and closes the turn on each shot.
        /// </summary>
        sealed class FakeDuel : IMM2RemoteDuel
        {
            public bool canAct = true;
            public bool pointer;
            public bool finished;
            public int match = 1;
            public int turn = 1;
            public int unit;
            public float angle = 45f, power = 80f;
            public float firedPower = -1f, firedAngle = -1f;
            public int fires, rematches, aimWrites;
            public float moved;
            public bool CanAct { get { return canAct; } }
            public bool PointerAimHeld { get { return pointer; } }
            public bool IsFinished { get { return finished; } }
            public int MatchId { get { return match; } }
            public int TurnNumber { get { return turn; } }
            public int ActivePlayer { get { return unit; } }
            public float AimDegrees { get { return angle; } }
            public float Power { get { return power; } }
            public void SetAim(float d, float p)
            {
                if (!canAct) return;
                aimWrites++;
                // Clamps to 10..80 degrees and 10..100 power; the power range matches the one the
                // driver's meter maps.
                angle = Mathf.Clamp(d, 10f, 80f);
                power = Mathf.Clamp(p, 10f, 100f);
            }
            public void MoveActive(float x) { if (canAct) moved += x; }
            public bool Fire()
            {
                if (!canAct || pointer) return false;
                fires++;
                firedPower = power;
                firedAngle = angle;
                canAct = false;
                return true;
            }
            public MM2Duel.AimSnapshot CaptureAim()
            {
                // The negative speed only fills the snapshot field; RestoreAim here ignores it.
                return new MM2Duel.AimSnapshot { angle = angle, power = power, speed = -1f };
            }
            public void RestoreAim(MM2Duel.AimSnapshot a)
            {
                if (!canAct) return;
                angle = a.angle;
                power = a.power;
            }
            public void Rematch() { rematches++; }
        }

        /// <summary>
        /// One tick updates input first, then steps gameplay, the same order as the driver's
        /// Update.
        /// </summary>
        sealed class Rig
        {
            public readonly FakeDuel duel = new FakeDuel();
            public readonly MM2RemoteInput input = new MM2RemoteInput();
            public readonly MM2RemoteGameplay play = new MM2RemoteGameplay();
            public MM2RemoteFrame frame = new MM2RemoteFrame { Connected = true };
            public bool active = true;

            public void Run(float seconds)
            {
                // Rounds to whole ticks with at least one, so Run(0.02f) is one tick and Run(0.5f)
                // thirty.
                int ticks = Mathf.Max(1, Mathf.RoundToInt(seconds / Dt));
                for (int i = 0; i < ticks; i++) Tick();
            }

            public void Tick()
            {
                input.Update(frame, Dt);
                play.Step(duel, input, Dt, active);
            }
        }
    }

    // Drives the menu and the duel from a game controller or TV remote. Runs early in
    // the frame so a frame's navigation and its input land in the same update.
    [DefaultExecutionOrder(-150)]
    [DisallowMultipleComponent]
    public sealed class MM2RemoteDriver : MonoBehaviour
    {
        /// <summary>
        /// Only tvOS counts as supported.
        /// </summary>
        public static bool PlatformSupported { get { return Application.platform == RuntimePlatform.tvOS; } }

        public readonly MM2RemoteInput Input = new MM2RemoteInput();
        public readonly MM2RemoteGameplay Gameplay = new MM2RemoteGameplay();

        MM2Menu menu;
        MM2Duel duel;
        DuelPort port;
        MM2RemoteAppState app;
        /// <summary>
        /// Reads the app state, so it turns false while paused even if focus still reports true.
        /// </summary>
        public bool Focused { get { return app.Active; } }
        // True while the device's Menu button should leave the app: on the home page
        // with neither settings nor the keyboard open.
        public bool ExitToHome { get; private set; }

        void Start()
        {
            menu = GetComponent<MM2Menu>();
            duel = GetComponent<MM2Duel>();
            // Without a duel the port stays null and Update does nothing.
            port = duel != null ? new DuelPort(duel, menu) : null;
            if (duel != null) duel.RemoteOwnsInput = true; // pointer aim can never stack into the pad
            // Touches must not be reported as mouse input.
            UnityEngine.Input.simulateMouseWithTouches = false;
            // Also repeated every Update, in case the component is enabled again later.
            DisablePull();
            // Forced so the policy is set once at start even when the value would not change.
            ApplyExitPolicy(true);
        }

        // Drag-to-launch would fight the remote for aim and firing; keep it off.
        void DisablePull()
        {
            var pull = GetComponent<MM2DragLaunch>();
            if (pull != null && pull.enabled) pull.enabled = false;
        }

        void ApplyExitPolicy(bool force = false)
        {
            // With no menu, Back always leaves the app.
            bool exitWanted = menu == null ||
                menu.Current == MM2Menu.Page.Main && !menu.SettingsOpen && !menu.RemoteKeyboardOpen;
            if (!force && exitWanted == ExitToHome) return;
            // Turning the exit on waits until Back is released, so a Back still held from
            // returning to Home does not also leave; turning it off applies at once.
            if (exitWanted && !force && Input.Back.Held) return; // wait for Back to be released
            ExitToHome = exitWanted;
        }

        void Update()
        {
            if (menu == null || duel == null) return;
            // Unscaled so pausing game time does not stall input; capped at 0.1 s so one long
            // frame advances charging and repeats by at most six ticks' worth.
            float dt = Mathf.Min(Time.unscaledDeltaTime, 0.1f);
            // Synced every frame because focus callbacks do not always arrive in pairs.
            app.Sync(Application.isFocused);
            // Input updates on every page so edges stay correct when the page changes.
            Input.Update(Read(), dt);
            DisablePull();
            bool playing = menu.Current == MM2Menu.Page.Playing;
            // A non-empty end reason during an online match means the match is over.
            if (playing && duel.NetworkEndReason.Length > 0 && menu.OnlineMatchActive)
            {
                // An ended online match: cancel any charge, and any press leaves to the
                // main menu.
                Gameplay.Cancel(port, "disconnect");
                // A press here returns to the main menu.
                if (Input.Select.Pressed || Input.Back.Pressed) menu.OpenMain();
            }
            else if (playing && Input.Back.Pressed) { Gameplay.Cancel(port, "menu"); menu.RemoteBack(); }
            else if (playing) Gameplay.Step(port, Input, dt, Focused && Input.Connected && !duel.MenuOpen);
            else
            {
                // Stepping as inactive on menu pages cancels any charge and keeps a menu press
                // unconsumed, so it cannot charge when gameplay opens.
                Gameplay.Step(port, Input, dt, false);
                menu.RemoteStep(Input);
            }
            // Runs after the menu step so this frame's page change is already visible.
            ApplyExitPolicy();
        }

        void OnApplicationFocus(bool value)
        {
            app.Focus(value);
            // Regaining focus does nothing here; Sync restores Focused and the release rules
            // govern re-arming.
            if (!value) Gameplay.Cancel(port, "focus");
        }

        // Pause may arrive without a matching OnApplicationFocus(true): cancel any held
        // charge and let resume restore Focused from whatever focus edges arrive.
        void OnApplicationPause(bool value)
        {
            app.Pause(value);
            // Resume only updates the state; nothing re-arms.
            if (value) Gameplay.Cancel(port, "pause");
        }

        void OnDisable() { Gameplay.Cancel(port, "disabled"); }

        // Charge reading for the power meter while a remote charge is live; it reads MAX
        // once the hold caps at full power.
        public bool ChargeShown
        {
            // Hidden while the duel cannot act even if a charge is still tracked.
            get { return Gameplay.Charging && duel != null && duel.CanAct; }
        }

        public bool TryChargeReading(out MM2PowerMeter.Reading reading)
        {
            reading = default(MM2PowerMeter.Reading);
            if (!ChargeShown) return false;
            // InverseLerp clamps to 0..1 over the 10..100 power range: power 55 reads 0.5, power
            // 100 reads 1 and shows MAX.
            float fill = Mathf.InverseLerp(10f, 100f, duel.Power);
            bool max = fill >= 1f;
            reading = new MM2PowerMeter.Reading
            {
                Mode = max ? MM2PowerMeter.Mode.Max : MM2PowerMeter.Mode.Pulling,
                Fill = fill,
                Live = true,
                Caption = max ? "MAX" : "CHARGE"
            };
            return true;
        }

        static MM2RemoteFrame Read()
        {
            var f = new MM2RemoteFrame();
            // Every attached pad is merged, so a press on any pad counts.
            foreach (var pad in Gamepad.all)
            {
                if (pad == null || !pad.added) continue;
                f.Connected = true;
                var stick = pad.leftStick.ReadValue();
                // A stick pushed past 0.6 counts the same as the matching d-pad direction.
                f.Up |= pad.dpad.up.isPressed || stick.y > 0.6f;
                f.Down |= pad.dpad.down.isPressed || stick.y < -0.6f;
                f.Left |= pad.dpad.left.isPressed || stick.x < -0.6f;
                f.Right |= pad.dpad.right.isPressed || stick.x > 0.6f;
                f.Select |= pad.buttonSouth.isPressed;
                f.PlayPause |= pad.buttonWest.isPressed;
                // Start, select and the east face button all act as Back.
                f.Back |= pad.startButton.isPressed || pad.selectButton.isPressed || pad.buttonEast.isPressed;
            }
            return f;
        }

        /// <summary>
        /// Adapts the duel and menu to the interface the gameplay steps; walking maps to
        /// MoveScreen.
        /// </summary>
        sealed class DuelPort : IMM2RemoteDuel
        {
            readonly MM2Duel d;
            readonly MM2Menu m;
            public DuelPort(MM2Duel duel, MM2Menu menu)
            {
                d = duel; m = menu;
            }
            public bool CanAct { get { return d.CanAct; } }
            public bool PointerAimHeld { get { return d.PointerAimHeld; } }
            public bool IsFinished { get { return d.IsFinished; } }
            public int MatchId { get { return d.MatchId; } }
            public int TurnNumber { get { return d.TurnNumber; } }
            public int ActivePlayer { get { return d.ActivePlayer; } }
            public float AimDegrees { get { return d.AimDegrees; } }
            public float Power { get { return d.Power; } }
            public void SetAim(float degrees, float power) { d.SetAim(degrees, power); }
            public void MoveActive(float distance) { d.MoveScreen(distance); }
            public bool Fire() { return d.Fire(); }
            public MM2Duel.AimSnapshot CaptureAim() { return d.CaptureAim(); }
            public void RestoreAim(MM2Duel.AimSnapshot aim) { d.RestoreAim(aim); }
            public void Rematch()
            {
                // A new-arena rematch is tried first; plain Rematch runs only when that returns
                // false.
                if (m != null && !m.RematchNewArena()) m.Rematch();
            }
        }
    }
}
