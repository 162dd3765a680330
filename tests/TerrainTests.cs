using System;
using System.Collections.Generic;
using System.Linq;
using Moonmail2;
using UnityEngine;
using Xunit;
using Xunit.Abstractions;

namespace Moonmail2.Tests
{
    // The destructible cell terrain (MM2LayeredTerrain) and the suite arena's damage mirror
    // (MM2ArenaSuiteDestruction): the game's own check suites, then a shot in a real match.
    public class TerrainTests
    {
        readonly ITestOutputHelper output;
        public TerrainTests(ITestOutputHelper output)
        {
            this.output = output;
            EngineHost.ResourcesRoot = System.IO.Path.Combine(Game.Root, "Resources");
        }

        // Suites that throw on their first failed check and otherwise return their pass count or 0.
        [Theory]
        [InlineData("Layered")]
        [InlineData("Grounding")]
        [InlineData("TeamInteraction")]
        [InlineData("ComputerTurnStall")]
        [InlineData("LandingContact")]
        public void LayeredCheckSuiteReportsNoFailure(string suite)
        {
            var log = new List<string>();
            // The grounding suite replays shots on the registration at its native scale, as a fresh
            // start has it; an earlier match in this process may have left another spacing active.
            MM2Spacing.SetActiveForTest(MM2SpacingOption.Original);
            int result = suite switch
            {
                "Layered" => MM2LayeredChecks.Run(log.Add) > 0 ? 0 : 1,
                "Grounding" => MM2GroundingChecks.Run(log.Add) == 8 ? 0 : 1,
                "TeamInteraction" => MM2TeamInteractionChecks.Run(log.Add),
                "ComputerTurnStall" => MM2ComputerTurnStallChecks.Run(log.Add),
                _ => MM2LandingContactChecks.Run(log.Add), // 0 pass, 1 fail, "FAIL ..." lines
            };
            output.WriteLine(log.LastOrDefault());
            Assert.DoesNotContain(log, l => l.Contains("FAIL"));
            Assert.Equal(0, result);
        }

        // Suites that count failures, log each as a ..._FAIL line and return whether none failed.
        // The remnant suite also runs the suite mirror's slot facade (MM2ArenaSuiteDestruction).
        [Theory]
        [InlineData("TerrainRemnant")]
        [InlineData("SuiteCrater")]
        [InlineData("SuiteDebris")]
        [InlineData("SuiteRender")]
        [InlineData("SuiteRubble")]
        public void CountingCheckSuiteReportsNoFailure(string suite)
        {
            var log = new List<string>();
            bool ok = suite switch
            {
                "TerrainRemnant" => MM2TerrainRemnantChecks.Run(log.Add),
                "SuiteCrater" => MM2ArenaSuiteCraterChecks.Run(log.Add),
                "SuiteDebris" => MM2ArenaSuiteDebrisChecks.Run(log.Add),
                "SuiteRender" => MM2ArenaSuiteRenderChecks.Run(log.Add),
                _ => MM2ArenaSuiteRubbleChecks.Run(log.Add),
            };
            foreach (var line in log.Where(l => l.Contains("FAIL") || l.Contains("CHECKS"))) output.WriteLine(line);
            Assert.DoesNotContain(log, l => l.Contains("FAIL"));
            Assert.True(ok);
        }

        // A crew match on an offered layered suite cell (Two levels in the purple arena: an upper
        // floor over a lower one), the first mover's aim set and fired; returns at the impact frame.
        static readonly CarrierKind[] CrewA = { CarrierKind.Post, CarrierKind.Relay }, CrewB = { CarrierKind.Cargo, CarrierKind.Zip };
        static (MM2Menu menu, MM2Duel duel, MM2Scene scene) StartMatch()
        {
            Game.Start();
            Game.Frames(3);
            var menu = Game.Find<MM2Menu>();
            Assert.Contains(new KeyValuePair<string, MM2TerrainKind>("lunar-purple", MM2TerrainKind.TwoLevels), MM2CrewSelection.OfferedCells());
            var duel = Game.Find<MM2Duel>();
            Rematch(menu, duel);
            return (menu, duel, Game.Find<MM2Scene>());
        }
        static void Rematch(MM2Menu menu, MM2Duel duel)
        {
            Assert.True(menu.StartCrewMatch(CrewA, CrewB, "lunar-purple", MM2TerrainKind.TwoLevels));
            Assert.True(Game.Until(() => duel.CanAct, 600), duel.Status);
        }
        // Low and soft: the parcel meets the rock under the opposing upper floor, which breaks away.
        static void FireIntoTheGround(MM2Duel duel)
        {
            duel.SetAim(20f, 39f);
            Assert.True(duel.Fire());
            Assert.True(Game.Until(() => duel.ImpactsResolved == 1, 600), duel.Status);
        }

        [Fact]
        public void ShotCarvesTheLayeredGroundAndAUnitFallsWithASettlingChunk()
        {
            var (_, duel, _) = StartMatch();
            var model = duel.LayeredModel;
            int cells = model.CellCount, revision = model.Revision;
            var y0 = Enumerable.Range(0, duel.UnitCount).Select(u => duel.CarrierPosition(u).y).ToArray();
            Assert.All(Enumerable.Range(0, duel.UnitCount), u => Assert.True(duel.UnitGrounded(u)));

            FireIntoTheGround(duel);
            output.WriteLine($"impact {duel.LastImpact} removed {model.RemovedCells} falling {model.FallingCount} {duel.Status}");
            Assert.True(model.RemovedCells > 0 && model.CellCount < cells && model.Revision > revision);
            Assert.False(model.Contains(duel.LastImpact.x, duel.LastImpact.y)); // the crater is where the sweep met rock

            int maxFalling = 0;
            var lost = new bool[duel.UnitCount];
            Assert.True(Game.Until(() =>
            {
                maxFalling = Math.Max(maxFalling, model.FallingCount);
                for (int u = 0; u < duel.UnitCount; u++) lost[u] |= !duel.UnitGrounded(u);
                return duel.Phase != "Settling";
            }, 1200), duel.Status);
            output.WriteLine($"falling max {maxFalling} settled {model.SettledChunks} lost {model.LostCells} y {string.Join(",", y0)} -> {string.Join(",", Enumerable.Range(0, duel.UnitCount).Select(u => duel.CarrierPosition(u).y))}");
            Assert.True(maxFalling > 0 && model.FallingCount == 0 && model.SettledChunks > 0);
            int faller = Array.FindIndex(lost, l => l);
            Assert.True(faller >= 0);
            Assert.True(duel.CarrierPosition(faller).y < y0[faller] - 1f && duel.UnitGrounded(faller) && duel.Living(faller));
        }

        [Fact]
        public void SuiteArenaMirrorsTheCraterAndARematchRepeatsTheImpactSeed()
        {
            var (menu, duel, scene) = StartMatch();
            var d = scene.Suite.Destruction;
            Assert.True(d.RemovedCount == 0 && d.Destroyed.Count == 0 && d.Contour.Count == 0);
            int fieldVersion = d.FieldVersion;

            FireIntoTheGround(duel);
            int removed = duel.LayeredModel.RemovedCells, seed = d.ImpactSeed;
            output.WriteLine($"impact {duel.LastImpact} destroyed {d.Destroyed.Count}/{removed} field {fieldVersion}->{d.FieldVersion} contour {d.Contour.Count / 6} seed {seed}");
            Assert.True(removed > 0 && d.Destroyed.Count == removed && d.RemovedCount == removed);
            Assert.All(d.Destroyed, s => Assert.True(d.Original(s) && !d.InPlace(s)));
            Assert.True(d.FieldChanged && d.FieldVersion > fieldVersion);
            Assert.True(d.Contour.Count > 0 && d.Contour.Count % 6 == 0); // faces: ax, ay, bx, by, nx, ny
            float nearest = Enumerable.Range(0, d.Contour.Count / 6)
                .Min(k => Vector2.Distance(duel.LastImpact, new Vector2(d.Contour[6 * k], d.Contour[6 * k + 1])));
            Assert.True(nearest < 2f, "crater contour nearest " + nearest);
            Assert.NotEqual(0, seed);
            // The broken rock's fragments face out: each triangle of the debris pieces winds to the side its
            // normal points to, the front and back caps included.
            Game.Frames(2);
            Mesh debris = scene.Suite.transform.Find("Debris").GetComponent<MeshFilter>().sharedMesh;
            Assert.NotEmpty(debris.GetTriangles(0));
            RulesTests.WindsWithItsNormals(debris, 0, "debris");

            Rematch(menu, duel);
            d = scene.Suite.Destruction;
            Assert.Equal(0, d.RemovedCount);
            FireIntoTheGround(duel);
            Assert.Equal(removed, d.Destroyed.Count);
            Assert.Equal(seed, d.ImpactSeed);
        }
    }
}