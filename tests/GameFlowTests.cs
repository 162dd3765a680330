/*
 * Plays the game through Game's helpers the way a player would, by queuing key and mouse states,
 * running frames, and then reading state off the menu, duel, HUD and drag components found in the
 * scene. Shared helpers pick crews by keys, start a two-person crew match on a random offered
 * cell, and play a match to its end with the computer's own planner. Most steps wait with
 * Game.Until for CanAct before acting, so input arrives during a turn that can take it. One test
 * copies the resources with a one-cell manifest and runs this assembly in a separate process,
 * where RematchOnTheOnlyCell does the work.
 */
using System.IO;
using System.Linq;
using Moonmail2;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;
using Xunit.Abstractions;

namespace Moonmail2.Tests
{
    // The game as a player meets it: the scene in the player loop, driven by the stand-in's devices.
    public class GameFlowTests
    {
        /// <summary>
        /// xUnit's per-test output, used to record which random cell a solo match landed on.
        /// </summary>
        readonly ITestOutputHelper output;
        public GameFlowTests(ITestOutputHelper output) { this.output = output; }

        [Fact]
        public void OpeningPlaysAndAKeySkipsToTheMainMenu()
        {
            Game.Start();
            // Thirty frames are well short of the opening film, so the boot phase has to still be
            // running before the skip.
            Game.Frames(30);
            var boot = MM2Boot76.Instance;
            Assert.NotNull(boot);
            Assert.NotEqual(MM2Boot76.Phase.Done, boot.Current);
            // The tap takes two frames (press, then release), and three more follow before the
            // boot has to report Done with a skipped reason.
            Game.Tap(Key.Space);
            Game.Frames(3);
            Assert.Equal(MM2Boot76.Phase.Done, boot.Current);
            Assert.StartsWith("skipped", boot.EndReason);
            Assert.Equal(MM2Menu.Page.Main, Game.Find<MM2Menu>().Current);
        }

        // Two picks on the crew page: the focused card, then the next one.
        static void PickTwoByKeys()
        {
            // Space picks the focused card, the right arrow moves focus to the next card, and
            // Space picks that one.
            Game.Tap(Key.Space);
            Game.Tap(Key.RightArrow);
            Game.Tap(Key.Space);
        }

        [Fact]
        public void SinglePlayerPicksACrewAndTheComputerPlaysItsTurn()
        {
            var menu = Game.ToMainMenu();
            // The 1 key chooses the first mode, which has to open the crew page in solo mode.
            Game.Tap(Key.Digit1);
            Assert.Equal(MM2Menu.Page.Crew, menu.Current);
            Assert.True(menu.SoloMode);
            PickTwoByKeys();
            Assert.True(Game.Until(() => menu.Current == MM2Menu.Page.Playing, 600), menu.Current + " " + menu.CrewAdvancePending);
            var duel = Game.Find<MM2Duel>();
            output.WriteLine(menu.LastRandomArena + " " + menu.LastRandomTerrain + " " + duel.Status);
            Assert.True(menu.CrewMatchActive);
            // Two picks per side give four units.
            Assert.Equal(4, duel.UnitCount);
            Assert.True(Game.Until(() => duel.CanAct, 600), duel.Status);
            Assert.False(duel.IsComputerTurn);
            Game.Tap(Key.Space);
            // The shot is counted within the two frames of the tap itself.
            Assert.Equal(1, duel.ShotsFired);
            var bot = Game.Find<MM2SoloOpponent>();
            Assert.True(Game.Until(() => duel.IsComputerTurn, 1800), duel.Status);
            // The bot's own counter has to reach one shot, making two in all with the player's;
            // the bot's wait value is reported if it stalls.
            Assert.True(Game.Until(() => bot.BotShots == 1 && duel.ShotsFired == 2, 1800), bot.Wait + " " + duel.Status);
        }

        [Fact]
        public void PassAndPlayHandsOverAndTurnsPassBetweenThePlayers()
        {
            var menu = Game.ToMainMenu();
            Game.Tap(Key.Digit2);
            Assert.Equal(MM2Menu.Page.Crew, menu.Current);
            PickTwoByKeys();
            // After the first side's two picks the menu waits for the device to be handed over;
            // Enter confirms it, and side 1 then picks.
            Assert.True(Game.Until(() => menu.AwaitingHandoff, 600));
            Game.Tap(Key.Enter);
            Assert.False(menu.AwaitingHandoff);
            Assert.Equal(1, menu.CrewSide);
            PickTwoByKeys();
            Assert.True(Game.Until(() => menu.Current == MM2Menu.Page.Playing, 600));
            var duel = Game.Find<MM2Duel>();
            Assert.True(Game.Until(() => duel.CanAct, 600), duel.Status);
            int first = duel.ActiveSide;
            // The wind level is determined by the match seed and the turn number, so turn 1 and
            // turn 2 can each be predicted from LevelForTurn.
            Assert.Equal(MM2SolarWind.LevelForTurn(duel.Seed, 1), duel.WindLevel);
            Game.Tap(Key.Space);
            Assert.True(Game.Until(() => duel.TurnNumber == 2 && duel.CanAct, 1800), duel.Status);
            // After one shot, turn 2 belongs to the other side, whichever side moved first.
            Assert.Equal(1 - first, duel.ActiveSide);
            Assert.Equal(MM2SolarWind.LevelForTurn(duel.Seed, 2), duel.WindLevel);
            Assert.False(duel.IsComputerTurn);
        }

        // A two-person crew match on an offered cell, ready for the first shot.
        static MM2Duel LocalMatch(out MM2Menu menu)
        {
            menu = Game.ToMainMenu();
            return LocalMatchFromMenu(menu);
        }

        /// <summary>
        /// Split from LocalMatch so a test can change a menu setting, such as right-handed play,
        /// before the match starts.
        /// </summary>
        static MM2Duel LocalMatchFromMenu(MM2Menu menu)
        {
            menu.OpenLocal();
            // No cell is given, so the menu picks one; LastRandomArena and LastRandomTerrain
            // record which.
            Assert.True(menu.StartCrewMatch(new[] { CarrierKind.Post, CarrierKind.Relay }, new[] { CarrierKind.Cargo, CarrierKind.Zip }));
            var duel = Game.Find<MM2Duel>();
            Assert.True(Game.Until(() => duel.CanAct, 600), duel.Status);
            return duel;
        }

        [Fact]
        public void KeysAimSetPowerAndWalkWithinTheMovesLeft()
        {
            var duel = LocalMatch(out _);
            float angle = duel.AimDegrees, power = duel.Power, moves = duel.MovesRemaining;
            float x = duel.CarrierPosition(duel.ActivePlayer).x;
            // Holding a key for 30 frames has to change the value by more than 5 units: up raises
            // the aim angle, S lowers power, D walks and spends moves.
            Game.Hold(Key.UpArrow, 30);
            Assert.True(duel.AimDegrees > angle + 5f);
            Game.Hold(Key.S, 30);
            Assert.True(duel.Power < power - 5f);
            Game.Hold(Key.D, 30);
            Assert.True(duel.MovesRemaining < moves);
            Assert.NotEqual(x, duel.CarrierPosition(duel.ActivePlayer).x);
            // The on-screen arrow beside the carrier walks it, toward that side of the screen, while it is held.
            var hud = Game.Find<MM2Hud>();
            Assert.True(hud.ArrowsShown);
            float left = duel.MovesRemaining, before = duel.CarrierPosition(duel.ActivePlayer).x;
            // The arrow's hit rect is in logical HUD units; LastScale turns its centre into GUI
            // pixels, and the next line flips y because the mouse device counts y up from the
            // bottom.
            var arrow = new Vector2(hud.LeftArrowHit.center.x, hud.LeftArrowHit.center.y) * hud.LastScale;
            var screen = new Vector2(arrow.x, Screen.height - arrow.y);
            // Move onto the arrow, press, keep the button held for 20 frames, then release at the
            // same point.
            Game.Mouse(screen); Game.Mouse(screen, true);
            Game.Frames(20);
            Game.Mouse(screen);
            Assert.True(duel.MovesRemaining < left);
            // ViewDirection(-1f) is compared with the sign of the carrier's displacement, so the
            // walk has to follow screen-left even when the view is mirrored.
            Assert.Equal(duel.ViewDirection(-1f), Mathf.Sign(duel.CarrierPosition(duel.ActivePlayer).x - before));
            // Walking never goes further than the moves a turn allows.
            Game.Hold(Key.D, 600);
            float stopped = duel.CarrierPosition(duel.ActivePlayer).x;
            Assert.InRange(Mathf.Abs(stopped - x), 0.1f, moves + 0.01f);
            Game.Hold(Key.D, 30);
            // Once moves are spent, more walking leaves x exactly where it stopped.
            Assert.Equal(stopped, duel.CarrierPosition(duel.ActivePlayer).x);
        }

        [Fact]
        public void DraggingBackFromTheCarrierAimsAndReleaseFires()
        {
            // Right-handed, so side 0's view is mirrored and the pull goes the other way on screen.
            var menu = Game.ToMainMenu();
            menu.SetRightHanded(true);
            var duel = LocalMatchFromMenu(menu);
            var drag = Game.Find<MM2DragLaunch>();
            // Gives the carrier's screen point to press on and the facing sign that says which way
            // is backward on screen.
            Assert.True(duel.TryDragAnchor(out Vector2 anchor, out float body, out int facing));
            Game.Mouse(anchor);
            Game.Mouse(anchor, true);
            // Ten steps of 12 pixels backward and 12 down give equal x and y offsets, which is the
            // 45 degree aim asserted next (compared to zero decimal places); the last step is 120
            // by 120.
            for (int i = 1; i <= 10; i++) Game.Mouse(anchor + new Vector2(-facing * 12f * i, -12f * i), true);
            Assert.True(drag.PullArmed);
            Assert.Equal(45f, duel.AimDegrees, 0);
            Assert.True(drag.PowerReading.Fill > 0f);
            // The shot leaves toward the other crew, whichever way the view is mirrored.
            float toward = Mathf.Sign(duel.CarrierPosition(duel.NearestOpponent(duel.ActivePlayer)).x - duel.CarrierPosition(duel.ActivePlayer).x);
            // The launch velocity's x sign has to point from the active carrier to its nearest
            // opponent.
            Assert.Equal(toward, Mathf.Sign(duel.LaunchVelocity.x));
            // The button is released here, at the pulled point, and that release fires.
            Game.Mouse(anchor + new Vector2(-facing * 120f, -120f));
            Assert.Equal(1, duel.ShotsFired);
        }

        [Fact]
        public void EscapeOrRightClickCancelsAPullAndRestoresTheAim()
        {
            var duel = LocalMatch(out _);
            var drag = Game.Find<MM2DragLaunch>();
            float angle = duel.AimDegrees, power = duel.Power;
            Assert.True(duel.TryDragAnchor(out Vector2 anchor, out _, out int facing));
            // A pull 150 pixels backward and 40 down, enough to arm.
            Vector2 pulled = anchor + new Vector2(-facing * 150f, -40f);
            Game.Mouse(anchor); Game.Mouse(anchor, true); Game.Mouse(pulled, true);
            Assert.True(drag.PullArmed);
            // Escape has to drop the hold and put back the aim and power read before the pull.
            Game.Tap(Key.Escape);
            Assert.False(drag.PullHeld);
            Assert.Equal(angle, duel.AimDegrees);
            Assert.Equal(power, duel.Power);
            Game.Mouse(anchor); Game.Mouse(anchor, true); Game.Mouse(pulled, true);
            Assert.True(drag.PullArmed);
            // A right press while the left is still held cancels, so the following left release
            // fires nothing and the cancellation reason records the right click.
            Game.Mouse(pulled, true, true);
            Game.Mouse(anchor);
            Assert.False(drag.PullHeld);
            Assert.Equal(angle, duel.AimDegrees);
            Assert.Equal(0, duel.ShotsFired);
            Assert.StartsWith("reason=right-click", drag.LastCancellation);
        }

        // Plays every turn with the computer's own planner until the match ends.
        static void PlayToTheEnd(MM2Duel duel, int maxShots = 80)
        {
            var scene = Game.Find<MM2Scene>();
            // Capped at 80 shots; each turn waits up to 3600 frames for the side to be able to act
            // or for the match to end.
            for (int shot = 0; shot < maxShots && !duel.IsFinished; shot++)
            {
                Assert.True(Game.Until(() => duel.CanAct || duel.IsFinished, 3600), duel.Status);
                if (duel.IsFinished) break;
                // A new planner is built for each turn's active player and run step by step until
                // Done; its angle and power are then set before Fire, which has to accept the
                // shot.
                var plan = new MM2SoloOpponent.Planner(duel, scene.Terrain, duel.ActivePlayer);
                while (!plan.Done) plan.WorkOne();
                duel.SetAim(plan.Angle, plan.Power);
                Assert.True(duel.Fire());
            }
            // If 80 shots did not end the match, this wait still has to see it finish, or the test
            // fails.
            Assert.True(Game.Until(() => duel.IsFinished, 3600), duel.Status);
        }

        /// <summary>
        /// The result card's rects are logical; scaling the centre by LastScale gives the GUI point
        /// that Game.Click expects.
        /// </summary>
        static void ClickResultButton(MM2Hud hud, Rect logical) { Game.Click(logical.center * hud.LastScale); }

        [Fact]
        public void AFinishedMatchShowsTheResultAndRematchMovesTheCrewsToAnotherCell()
        {
            var duel = LocalMatch(out var menu);
            var hud = Game.Find<MM2Hud>();
            string arena = menu.LastRandomArena; var terrain = menu.LastRandomTerrain;
            int match = duel.MatchId;
            PlayToTheEnd(duel);
            Assert.True(Game.Until(() => hud.ResultShown, 600));
            // The card's buttons stay disabled until its gate arms: a click then is ignored.
            ClickResultButton(hud, hud.ResultLayout.Rematch);
            // The early click counts for nothing: the rematch counter stays at zero.
            Assert.Equal(0, hud.ResultButtonRematchClicks);
            Assert.True(Game.Until(() => hud.ResultArmed, 600));
            Assert.Equal(duel.Winner, hud.Result.WinningSide);
            // A negative Winner means a draw; otherwise the losing side has to have no one left
            // alive.
            Assert.Equal(duel.Winner < 0 ? MM2ResultKind.Draw : MM2ResultKind.PlayerWins, hud.Result.Kind);
            if (duel.Winner >= 0) Assert.Equal(0, duel.LivingOnSide(1 - duel.Winner));
            // The shots have to have removed terrain cells during the match.
            Assert.True(duel.LayeredModel.RemovedCells > 0);
            ClickResultButton(hud, hud.ResultLayout.Rematch);
            Assert.Equal(1, hud.ResultButtonRematchClicks);
            // A rematch raises MatchId by one and clears the finished state and the shot count.
            Assert.Equal(match + 1, duel.MatchId);
            Assert.False(duel.IsFinished);
            Assert.Equal(0, duel.ShotsFired);
            // Either the arena or the terrain has to differ from the last cell, so the rematch
            // lands on another offered cell.
            Assert.True(menu.LastRandomArena != arena || menu.LastRandomTerrain != terrain);
            // The four units keep their crew kinds in pick order by unit index, 0 to 3.
            Assert.Equal(new[] { CarrierKind.Post, CarrierKind.Relay, CarrierKind.Cargo, CarrierKind.Zip }, Enumerable.Range(0, 4).Select(duel.KindOf));
        }

        [Fact]
        public void AClickOnAMainMenuModeCardOpensThatMode()
        {
            var menu = Game.ToMainMenu();
            // The menu's canvas is 1600x900 on a 1920x1080 screen; the second mode card (Pass and Play)
            // sits at x 84..644, y 414..526 on it.
            Game.Click(new Vector2(364f, 470f) * 1.2f);
            Assert.Equal(MM2Menu.Page.Crew, menu.Current);
            Assert.Equal(MM2Menu.PlayMode37.Local, menu.Mode37);
        }

        [Fact]
        public void RKeyRestartsAndEscapeLeavesAndResumesTheMatch()
        {
            var duel = LocalMatch(out var menu);
            int match = duel.MatchId;
            // One shot, then a wait for the next turn, so there is progress for R to throw away.
            Game.Tap(Key.Space);
            Assert.True(Game.Until(() => duel.CanAct, 1800));
            // R restarts at once: a new MatchId and zero shots.
            Game.Tap(Key.R);
            Assert.Equal(match + 1, duel.MatchId);
            Assert.Equal(0, duel.ShotsFired);
            // Escape goes to the main menu, and a second Escape returns to the running match,
            // which can act again.
            Game.Tap(Key.Escape);
            Assert.Equal(MM2Menu.Page.Main, menu.Current);
            Game.Tap(Key.Escape);
            Assert.Equal(MM2Menu.Page.Playing, menu.Current);
            Assert.True(Game.Until(() => duel.CanAct, 600));
        }

        [Fact]
        public void SettingsAreSavedAppliedAndQuitEndsWithCodeZero()
        {
            var menu = Game.ToMainMenu();
            menu.ToggleSettings();
            // Space on the settings page turns sound off, and the listener volume has to drop to
            // 0.
            Game.Tap(Key.Space);
            Assert.False(menu.SoundOn);
            Assert.Equal(0f, AudioListener.volume);
            menu.SetRightHanded(true);
            // A relaunch reads both back from the saved preferences.
            menu = Game.ToMainMenu(keepData: true);
            Assert.False(menu.SoundOn);
            Assert.True(menu.RightHanded);
            menu.OpenOnePlayer();
            Assert.True(menu.StartCrewMatch(new[] { CarrierKind.Post, CarrierKind.Relay }, new[] { CarrierKind.Cargo, CarrierKind.Zip }));
            var duel = Game.Find<MM2Duel>();
            // One-player mode with right-handed play puts the human on the right.
            Assert.True(duel.HumanOnRight);
            menu.QuitGame();
            // The quit request and exit code are checked after one more frame.
            Game.Frames(1);
            Assert.True(UnityEngine.EngineHost.QuitRequested);
            Assert.Equal(0, UnityEngine.EngineHost.ExitCode);
        }

        [Fact]
        public void RightHandedPassAndPlayMirrorsTheViewOnSideZerosTurnsOnly()
        {
            var menu = Game.ToMainMenu();
            menu.SetRightHanded(true);
            var duel = LocalMatchFromMenu(menu);
            for (int turn = 0; turn < 2; turn++)
            {
                Game.Frames(2);
                // The view is mirrored only while side 0 is active, and opening the menu with
                // Escape always unmirrors it.
                Assert.Equal(duel.ActiveSide == 0, duel.ViewMirrored);
                Game.Tap(Key.Escape);
                Assert.False(duel.ViewMirrored);
                Game.Tap(Key.Escape);
                Assert.True(Game.Until(() => duel.CanAct, 600));
                int next = duel.TurnNumber + 1;
                Game.Tap(Key.Space);
                // A shot each turn, then a wait for the next turn number, so the loop checks both
                // sides.
                Assert.True(Game.Until(() => duel.TurnNumber == next && duel.CanAct, 1800), duel.Status);
            }
        }

        [Fact]
        public void TheLayoutLabStartsALabMatchItsOptionsSwitchItAndSpacingReplays()
        {
            // The environment variable is process-wide, so the finally block clears it even when
            // an assertion fails.
            System.Environment.SetEnvironmentVariable("MM2_LAYOUT_PROOF", "1");
            try
            {
                Game.Start();
                // The same switch opts in the lab's own proof; this test drives the lab itself.
                UnityEngine.Object.DestroyImmediate(Game.Find<MM2LayoutProof62>().gameObject);
                Game.Frames(3);
                Game.Tap(Key.Space);
                var menu = Game.Find<MM2Menu>();
                var duel = Game.Find<MM2Duel>();
                var hud = Game.Find<MM2Hud>();
                Assert.True(MM2LayoutLab.DiagnosticsAvailable);
                menu.OpenLayoutTest();
                Assert.True(menu.OnLayoutTestPage);
                // The page's current value is reported if the lab match fails to start.
                Assert.True(menu.StartLayoutTest(), menu.Current.ToString());
                Assert.True(Game.Until(() => duel.CanAct, 600), duel.Status);
                Assert.True(MM2LayoutLab.ActiveForMatch);
                // Any option other than the current one, so the switch can be seen taking effect.
                var option = MM2LayoutLab.Options.First(o => o != MM2LayoutLab.Option);
                Assert.True(menu.SwitchLayoutTest(option), duel.LastLayoutTestError);
                Assert.True(Game.Until(() => duel.CanAct, 600), duel.Status);
                Assert.Equal(option, MM2LayoutLab.Option);
                // Back on an ordinary crew match, the spacing sheet compares and replays another spacing.
                menu.OpenMain(); menu.CloseLayoutTest();
                menu.OpenLocal();
                Assert.True(menu.StartCrewMatch(new[] { CarrierKind.Post, CarrierKind.Relay }, new[] { CarrierKind.Cargo, CarrierKind.Zip }, "lunar-turquoise", MM2TerrainKind.Bowl));
                Assert.True(Game.Until(() => duel.CanAct, 600), duel.Status);
                Assert.False(MM2LayoutLab.ActiveForMatch);
                int match = duel.MatchId;
                hud.OpenSpacingSheet();
                Assert.True(hud.SpacingSheetOpen);
                // Replaying a spacing makes it the active one and restarts the match under a new
                // MatchId.
                Assert.True(hud.ReplaySpacing(MM2SpacingOption.Closer20));
                Assert.Equal(MM2SpacingOption.Closer20, MM2Spacing.Active);
                Assert.Equal(match + 1, duel.MatchId);
            }
            finally { System.Environment.SetEnvironmentVariable("MM2_LAYOUT_PROOF", null); }
        }

        /// <summary>
        /// Passed on the command line when this test assembly runs as its own process; the line
        /// checked below has the format RematchOnTheOnlyCell writes.
        /// </summary>
        public const string RematchProbeFlag = "--rematch-one-cell";

        [Fact]
        public void WithNoOtherCellOfferedTheRematchReplaysTheSameCell()
        {
            // The data with one installed cell, in a process of its own: the game reads its manifest once.
            string data = Path.Combine(Game.FreshFolder(), "Resources");
            // Copies every resource file into the fresh folder, keeping its path relative to
            // Resources.
            foreach (string file in Directory.GetFiles(Path.Combine(Game.Root, "Resources"), "*", SearchOption.AllDirectories))
            {
                string to = Path.Combine(data, Path.GetRelativePath(Path.Combine(Game.Root, "Resources"), file));
                Directory.CreateDirectory(Path.GetDirectoryName(to));
                File.Copy(file, to);
            }
            string manifest = Path.Combine(data, "MM2Selection78Installed.json");
            // The installed manifest is rewritten to list one arena and one cell, so only that
            // cell is offered.
            var index = JsonUtility.FromJson<MM2Selection78Content.Index>(File.ReadAllText(manifest));
            index.arenas = new[] { "lunar-glass" };
            index.cells = new[] { "lunar-glass--barricades" };
            File.WriteAllText(manifest, JsonUtility.ToJson(index));
            // MM2_TEST_RESOURCES points the child's resources root at the copy; a run stopped at
            // the 120 second timeout returns -1, which fails the check below with the child's
            // output as the message.
            int code = Game.RunUntil(out string log, "Moonmail2.Tests.dll", null, 120,
                new System.Collections.Generic.Dictionary<string, string> { ["MM2_TEST_RESOURCES"] = data }, RematchProbeFlag);
            Assert.True(code == 0, log);
            // One offered cell, no new arena, the second match, and the same cell loaded again.
            Assert.Contains("REMATCH offered=1 newArena=False match=2 cell=lunar-glass/Barricades", log);
        }

        // In the one-cell process: a crew match, then the R key's rematch.
        public static int RematchOnTheOnlyCell()
        {
            var menu = Game.ToMainMenu();
            menu.OpenLocal();
            var duel = Game.Find<MM2Duel>();
            // Returns 1 if the match does not start, which the parent reads as a failure.
            if (!menu.StartCrewMatch(new[] { CarrierKind.Post, CarrierKind.Relay }, new[] { CarrierKind.Cargo, CarrierKind.Zip })) return 1;
            Game.Until(() => duel.CanAct, 600);
            // The result is reported as newArena in the line printed below.
            bool moved = menu.RematchNewArena();
            // R starts the rematch; the line printed after it reports the match number and the
            // cell that is loaded.
            Game.Tap(Key.R);
            var scene = Game.Find<MM2Scene>();
            System.Console.WriteLine("REMATCH offered=" + MM2CrewSelection.OfferedCells().Count + " newArena=" + moved + " match=" + duel.MatchId
                + " cell=" + scene.ArenaId + "/" + scene.LoadedTerrain);
            return 0;
        }
    }
}
