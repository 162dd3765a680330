/*
 * Drives the islands duel in this process by queueing keyboard and mouse state to the Input
 * System, then checks the duel's own state: aim, predicted versus actual impact, health, turn
 * order, the win and its reset, and camera focus. StartIslands boots the scene and returns its
 * duel once it accepts input. Keys and Press hold and release keys across frames.
 * AimAtOpponentByKeys searches power and elevation until PredictHit reports a strike on the
 * opponent, and FireBySpaceAndSettle fires and waits for the next turn or the end. The last two
 * tests instead run the scene through Game.RunPlayer and judge its log, exit code and proof
 * report.
 */
using System.IO;
using System.Text.Json;
using Moonmail2;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using Xunit;
using Xunit.Abstractions;

namespace Moonmail2.Tests
{
    // The islands scene (MM2IslandsScene, as `--scene islands` loads it), played through the stand-in's keyboard.
    public class IslandsTests
    {
        readonly ITestOutputHelper output;
        public IslandsTests(ITestOutputHelper output) { this.output = output; }

        static MM2IslandsDuel StartIslands()
        {
            var root = Game.Start(typeof(MM2IslandsScene));
            var scene = root.GetComponent<MM2IslandsScene>();
            // Fails the test, rather than returning a duel, if no duel exists or it cannot act
            // within the wait limit.
            Assert.True(Game.Until(() => scene.Duel != null && scene.Duel.CanAct, 60));
            return scene.Duel;
        }

        // Keys held from the next frame on (none releases them all).
        static void Keys(params Key[] keys) { InputSystem.QueueStateEvent(Keyboard.current, new KeyboardState(keys)); }
        /// <summary>
        /// The empty Keys() releases every key, and the extra frame lets that release take effect
        /// before the caller reads the duel.
        /// </summary>
        static void Press(Key key, int frames = 1) { Keys(key); Game.Frames(frames); Keys(); Game.Frames(1); }

        /// <summary>
        /// True only when a hit is predicted at the current aim and the struck carrier belongs to
        /// `player`; a predicted miss, or a hit on anyone else, gives false.
        /// </summary>
        static bool PredictsHitOn(MM2IslandsDuel duel, int player)
        { return duel.PredictHit(duel.YawDegrees, duel.ElevationDegrees, duel.Power, out var c, out _) && c.Player == player; }

        // Aims the active Carrier at its opponent by keys: power is swept down (S) then up (W), and elevation
        // raised (Up arrow) between sweeps, until the game's own prediction says the shot strikes the opponent.
        static bool AimAtOpponentByKeys(MM2IslandsDuel duel)
        {
            // Assumes two players: active 0 targets 1, and active 1 targets 0.
            int opponent = 1 - duel.ActivePlayer;
            // Six rounds at most. Each round sweeps power down and then up, then raises elevation
            // by holding Up for 12 frames before the next round.
            for (int attempt = 0; attempt < 6; attempt++)
            {
                foreach (var key in new[] { Key.S, Key.W })
                {
                    if (PredictsHitOn(duel, opponent)) return true;
                    Keys(key);
                    // The sweep stops on a predicted hit, or at its power limit: 10 or below for
                    // S, 100 or above for W.
                    bool hit = Game.Until(() => PredictsHitOn(duel, opponent) || (key == Key.S ? duel.Power <= 10f : duel.Power >= 100f), 400);
                    Keys(); Game.Frames(1);
                    // `hit` is also true when the sweep merely reached its limit, so the
                    // prediction is checked again after the keys are released.
                    if (hit && PredictsHitOn(duel, opponent)) return true;
                }
                Press(Key.UpArrow, 12);
            }
            return false;
        }

        static void FireBySpaceAndSettle(MM2IslandsDuel duel)
        {
            int shots = duel.ShotsFired;
            Press(Key.Space);
            // One Space press must fire exactly one shot.
            Assert.Equal(shots + 1, duel.ShotsFired);
            // Waits for the next turn to open or the match to end; the duel's status explains a
            // timeout.
            Assert.True(Game.Until(() => duel.CanAct || duel.IsFinished, 1800), duel.Status);
        }

        [Fact]
        public void IslandsKeyedAimAndFireLandsWherePredictHitSaid()
        {
            var duel = StartIslands();
            float yaw0 = duel.YawDegrees, elevation0 = duel.ElevationDegrees, power0 = duel.Power;
            Press(Key.RightArrow, 6);
            Press(Key.DownArrow, 30);
            Press(Key.S, 20);
            output.WriteLine($"aim {yaw0}/{elevation0}/{power0} -> {duel.YawDegrees}/{duel.ElevationDegrees}/{duel.Power}");
            Assert.True(duel.YawDegrees > yaw0 && duel.ElevationDegrees < elevation0 && duel.Power < power0);

            // The prediction is taken at the exact aim about to be fired, so island, player and
            // impact point must all match, the point within 0.025 units.
            Assert.True(duel.PredictHit(duel.YawDegrees, duel.ElevationDegrees, duel.Power, out var predicted, out _));
            FireBySpaceAndSettle(duel);
            output.WriteLine($"predicted {predicted.Point} island {predicted.Island} player {predicted.Player}; landed {duel.LastImpact} island {duel.LastHitIsland} player {duel.LastHitPlayer}");
            Assert.Equal(predicted.Island, duel.LastHitIsland);
            Assert.Equal(predicted.Player, duel.LastHitPlayer);
            Assert.True(Vector3.Distance(predicted.Point, duel.LastImpact) < .025f);
        }

        [Fact]
        public void IslandsDirectHitCostsTheOpponentHealth()
        {
            var duel = StartIslands();
            Assert.True(AimAtOpponentByKeys(duel), duel.Status);
            // Player 0 shoots first, so the aim targets player 1, and the shooter must stay at the
            // full 100.
            float before = duel.Health(1);
            FireBySpaceAndSettle(duel);
            output.WriteLine($"hit player {duel.LastHitPlayer}: health {before} -> {duel.Health(1)}; shooter {duel.Health(0)}");
            Assert.Equal(1, duel.LastHitPlayer);
            Assert.True(duel.Health(1) < before);
            Assert.Equal(100f, duel.Health(0));
        }

        [Fact]
        public void IslandsTurnsAlternateBetweenThePlayers()
        {
            var duel = StartIslands();
            // Starts with the opening (player, turn) pair; every shot ends a turn whatever it
            // hits, giving players 0,1,0,1 on turns 1 to 4.
            var seen = new System.Collections.Generic.List<(int player, int turn)> { (duel.ActivePlayer, duel.TurnNumber) };
            for (int shot = 0; shot < 3; shot++)
            {
                FireBySpaceAndSettle(duel);
                seen.Add((duel.ActivePlayer, duel.TurnNumber));
            }
            output.WriteLine(string.Join(" ", seen));
            Assert.Equal(new[] { (0, 1), (1, 2), (0, 3), (1, 4) }, seen);
        }

        [Fact]
        public void IslandsMatchEndsWithAWinnerAndRResetsIt()
        {
            var duel = StartIslands();
            // At most 12 aimed shots, stopping early once the match finishes.
            for (int shot = 0; shot < 12 && !duel.IsFinished; shot++)
            {
                Assert.True(AimAtOpponentByKeys(duel), duel.Status);
                FireBySpaceAndSettle(duel);
            }
            output.WriteLine($"{duel.Status}: winner {duel.Winner} after {duel.ShotsFired} shots, health {duel.Health(0)}/{duel.Health(1)}");
            Assert.True(duel.IsFinished);
            Assert.InRange(duel.Winner, 0, 1);
            Assert.True(duel.Health(duel.Winner) > 0f);
            // The loser ends at exactly 0 health, never below.
            Assert.Equal(0f, duel.Health(1 - duel.Winner));
            Assert.False(duel.CanAct);

            // R restores the opening state: no winner (-1), player 0 on turn 1, no shots fired,
            // both players at 100.
            Press(Key.R);
            output.WriteLine($"after R: {duel.Status}, turn {duel.TurnNumber}, shots {duel.ShotsFired}, health {duel.Health(0)}/{duel.Health(1)}");
            Assert.False(duel.IsFinished);
            Assert.True(duel.CanAct);
            Assert.Equal(-1, duel.Winner);
            Assert.Equal(0, duel.ActivePlayer);
            Assert.Equal(1, duel.TurnNumber);
            Assert.Equal(0, duel.ShotsFired);
            Assert.Equal(100f, duel.Health(0));
            Assert.Equal(100f, duel.Health(1));
        }

        [Fact]
        public void IslandsCameraKeysChangeTheFocus()
        {
            var duel = StartIslands();
            var scene = duel.Scene;
            Vector3 overview = scene.SceneCamera.transform.position;
            // Digit3 selects focus mode 2, and the 90 frames give the camera time to travel;
            // Digit2 and Digit1 select modes 1 and 0.
            Press(Key.Digit3, 90);
            Assert.Equal(2, scene.FocusMode);
            Vector3 target = scene.SceneCamera.transform.position;
            Press(Key.Digit2);
            Assert.Equal(1, scene.FocusMode);
            Press(Key.Digit1, 90);
            Assert.Equal(0, scene.FocusMode);
            Vector3 back = scene.SceneCamera.transform.position;
            Press(Key.E, 60);
            Vector3 orbited = scene.SceneCamera.transform.position;
            output.WriteLine($"overview {overview} target {target} back {back} orbited {orbited}");
            Assert.True(Vector3.Distance(overview, target) > 5f);
            // Returning to mode 0 must bring the camera back within 1 unit of the overview, and
            // holding E for 60 frames must orbit it more than 5 units away.
            Assert.True(Vector3.Distance(overview, back) < 1f);
            Assert.True(Vector3.Distance(back, orbited) > 5f);
        }

        [Fact]
        public void IslandsHudFireButtonFires()
        {
            var duel = StartIslands();
            // The HUD lays out a 1600x1000 canvas scaled by min(1920/1600, 1080/1000) = 1.08; the fire button is
            // 168x68 at (width - 25 - 168, 810 + 16) in canvas units.
            float scale = Mathf.Min(Screen.width / 1600f, Screen.height / 1000f);
            // Button centre in canvas units: x = canvas width - 25 - 84 (half of 168), y = 826 +
            // 34 (half of 68) = 860 from the top. At 1920x1080 that is 1802.3 by 928.8 pixels.
            var centre = new Vector2(Screen.width / scale - 25f - 84f, 1000f * .81f + 16f + 34f) * scale;
            // Flips to the Input System's bottom-left origin, so 1080 - 928.8 gives 151.2.
            var screen = new Vector2(centre.x, Screen.height - centre.y);
            // Move, press, release: the first frame places the pointer before the button goes
            // down.
            foreach (bool down in new[] { false, true, false })
            {
                var state = new MouseState { position = screen };
                InputSystem.QueueStateEvent(Mouse.current, down ? state.WithButton(MouseButton.Left) : state);
                Game.Frames(1);
            }
            Assert.Equal(1, duel.ShotsFired);
            // Read just after the release frame, so the shot is still in flight.
            Assert.Equal("Flight", duel.Phase);
        }

        [Fact]
        public void IslandsStartProgramPlaysTheScene()
        {
            // The limit is 6 and the only flags select the islands scene.
            int code = Game.RunPlayer(out string text, 6, "--scene", "islands");
            output.WriteLine(text);
            Assert.Equal(-1, code); // still playing when the time ran out: the scene never quits by itself
            // Both MM2_MOTION lines must reach the log.
            Assert.Contains("MM2_MOTION Post", text);
            Assert.Contains("MM2_MOTION Cargo", text);
            Assert.DoesNotContain("Exception", text);
        }

        [Fact]
        public void IslandsProofPasses()
        {
            string folder = Game.FreshFolder();
            // Proof mode writes result.json into the fresh folder, with a limit of 240.
            int code = Game.RunPlayer(out string text, 240, "--scene", "islands", "--mm2-proof", "--proof-output", folder);
            // Only the ISLANDS PASS lines are left out of the test output, keeping it short.
            foreach (var line in text.Split('\n')) if (!line.StartsWith("ISLANDS PASS:")) output.WriteLine(line);
            Assert.Equal(0, code);
            Assert.Contains("MM2_ISLANDS_NATIVE_PROOF", text);
            Assert.DoesNotContain("ISLANDS FAIL", text);
            using var result = JsonDocument.Parse(File.ReadAllText(Path.Combine(folder, "result.json")));
            // The report must show a pass, zero failures and a winner of 0 or 1.
            Assert.True(result.RootElement.GetProperty("passed").GetBoolean());
            Assert.Equal(0, result.RootElement.GetProperty("failures").GetInt32());
            Assert.InRange(result.RootElement.GetProperty("winner").GetInt32(), 0, 1);
        }
    }
}
