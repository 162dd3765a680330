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
        readonly ITestOutputHelper output;
        public GameFlowTests(ITestOutputHelper output) { this.output = output; }

        [Fact]
        public void OpeningPlaysAndAKeySkipsToTheMainMenu()
        {
            Game.Start();
            Game.Frames(3);
            var boot = MM2Boot76.Instance;
            Assert.NotNull(boot);
            output.WriteLine("boot " + boot.Current + " " + boot.EndReason);
            Game.Frames(30);
            output.WriteLine("boot " + boot.Current + " " + boot.EndReason);
            Game.Tap(Key.Space);
            Game.Frames(5);
            output.WriteLine("boot " + boot.Current + " " + boot.EndReason);
            var menu = Game.Find<MM2Menu>();
            Assert.Equal(MM2Menu.Page.Main, menu.Current);
        }

        static MM2Menu ToMainMenu()
        {
            Game.Start();
            Game.Frames(3);
            Game.Tap(Key.Space);
            var menu = Game.Find<MM2Menu>();
            Assert.True(Game.Until(() => MM2Boot76.Instance.Current == MM2Boot76.Phase.Done && menu.Current == MM2Menu.Page.Main, 120));
            return menu;
        }

        // Two picks on the crew page: the focused card, then the next one.
        static void PickTwoByKeys()
        {
            Game.Tap(Key.Space);
            Game.Tap(Key.RightArrow);
            Game.Tap(Key.Space);
        }

        [Fact]
        public void SinglePlayerPicksACrewAndTheComputerPlaysItsTurn()
        {
            var menu = ToMainMenu();
            Game.Tap(Key.Digit1);
            Assert.Equal(MM2Menu.Page.Crew, menu.Current);
            Assert.True(menu.SoloMode);
            PickTwoByKeys();
            Assert.True(Game.Until(() => menu.Current == MM2Menu.Page.Playing, 600), menu.Current + " " + menu.CrewAdvancePending);
            var duel = Game.Find<MM2Duel>();
            output.WriteLine(menu.LastRandomArena + " " + menu.LastRandomTerrain + " " + duel.Status);
            Assert.True(menu.CrewMatchActive);
            Assert.Equal(4, duel.UnitCount);
            Assert.True(Game.Until(() => duel.CanAct, 600), duel.Status);
            Assert.False(duel.IsComputerTurn);
            Game.Tap(Key.Space);
            Assert.Equal(1, duel.ShotsFired);
            var bot = Game.Find<MM2SoloOpponent>();
            Assert.True(Game.Until(() => duel.IsComputerTurn, 1800), duel.Status);
            Assert.True(Game.Until(() => bot.BotShots == 1 && duel.ShotsFired == 2, 1800), bot.Wait + " " + duel.Status);
        }

        [Fact]
        public void PassAndPlayHandsOverAndTurnsPassBetweenThePlayers()
        {
            var menu = ToMainMenu();
            Game.Tap(Key.Digit2);
            Assert.Equal(MM2Menu.Page.Crew, menu.Current);
            PickTwoByKeys();
            Assert.True(Game.Until(() => menu.AwaitingHandoff, 600));
            Game.Tap(Key.Enter);
            Assert.False(menu.AwaitingHandoff);
            Assert.Equal(1, menu.CrewSide);
            PickTwoByKeys();
            Assert.True(Game.Until(() => menu.Current == MM2Menu.Page.Playing, 600));
            var duel = Game.Find<MM2Duel>();
            Assert.True(Game.Until(() => duel.CanAct, 600), duel.Status);
            int first = duel.ActiveSide;
            Game.Tap(Key.Space);
            Assert.True(Game.Until(() => duel.TurnNumber == 2 && duel.CanAct, 1800), duel.Status);
            Assert.Equal(1 - first, duel.ActiveSide);
            Assert.False(duel.IsComputerTurn);
        }

        // A two-person crew match on an offered cell, ready for the first shot.
        static MM2Duel LocalMatch(out MM2Menu menu)
        {
            menu = ToMainMenu();
            menu.OpenLocal();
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
            Game.Hold(Key.UpArrow, 30);
            Assert.True(duel.AimDegrees > angle + 5f);
            Game.Hold(Key.S, 30);
            Assert.True(duel.Power < power - 5f);
            Game.Hold(Key.D, 30);
            Assert.True(duel.MovesRemaining < moves);
            Assert.NotEqual(x, duel.CarrierPosition(duel.ActivePlayer).x);
            // Walking never goes further than the moves a turn allows.
            Game.Hold(Key.D, 600);
            float stopped = duel.CarrierPosition(duel.ActivePlayer).x;
            Assert.InRange(Mathf.Abs(stopped - x), 0.1f, moves + 0.01f);
            Game.Hold(Key.D, 30);
            Assert.Equal(stopped, duel.CarrierPosition(duel.ActivePlayer).x);
        }

        [Fact]
        public void DraggingBackFromTheCarrierAimsAndReleaseFires()
        {
            var duel = LocalMatch(out _);
            var drag = Game.Find<MM2DragLaunch>();
            Assert.True(duel.TryDragAnchor(out Vector2 anchor, out float body, out int facing));
            Game.Mouse(anchor);
            Game.Mouse(anchor, true);
            for (int i = 1; i <= 10; i++) Game.Mouse(anchor + new Vector2(-facing * 12f * i, -12f * i), true);
            Assert.True(drag.PullArmed);
            Assert.Equal(45f, duel.AimDegrees, 0);
            Assert.True(drag.PowerReading.Fill > 0f);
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
            Vector2 pulled = anchor + new Vector2(-facing * 150f, -40f);
            Game.Mouse(anchor); Game.Mouse(anchor, true); Game.Mouse(pulled, true);
            Assert.True(drag.PullArmed);
            Game.Tap(Key.Escape);
            Assert.False(drag.PullHeld);
            Assert.Equal(angle, duel.AimDegrees);
            Assert.Equal(power, duel.Power);
            Game.Mouse(anchor); Game.Mouse(anchor, true); Game.Mouse(pulled, true);
            Assert.True(drag.PullArmed);
            Game.Mouse(pulled, true, true);
            Game.Mouse(anchor);
            Assert.False(drag.PullHeld);
            Assert.Equal(angle, duel.AimDegrees);
            Assert.Equal(0, duel.ShotsFired);
            Assert.StartsWith("reason=right-click", drag.LastCancellation);
        }
    }
}
