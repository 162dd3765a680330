using System;
using Moonmail2;
using UnityEngine;
using Xunit;
using Xunit.Abstractions;
namespace Moonmail2.Tests
{
    public class TerrainScratchTests
    {
        readonly ITestOutputHelper output;
        public TerrainScratchTests(ITestOutputHelper o) { output = o; EngineHost.ResourcesRoot = System.IO.Path.Combine(Game.Root, "Resources"); }
        [Fact]
        public void TerrainScratch()
        {
            foreach (MM2SpacingOption opt in Enum.GetValues(typeof(MM2SpacingOption)))
            {
                MM2Spacing.SetActiveForTest(opt);
                var r = MM2ArenaSuiteData.Load("lunar-brutalist-v2--ridge");
                var t = new MM2LayeredTerrain(r.columns, r.rows, r.cellSize, r.bottomY);
                t.LoadRegisteredCells(r.columns, r.rows, r.cells);
                var anchors = new System.Collections.Generic.List<MM2ArenaSuiteSpawns.Anchor>();
                foreach (var s in r.spawns) anchors.Add(new MM2ArenaSuiteSpawns.Anchor { Side = s.side, Slot = s.slot, X = s.x, Y = s.y });
                string res;
                try {
                var spawn = MM2ArenaSuiteSpawns.Resolve(t, anchors, 2, "lunar-brutalist-v2--ridge");
                var p = new Vector2[4];
                for (int k = 0; k < 4; k++) p[k] = new Vector2(spawn[k].X, spawn[k].Y);
                var hit = MM2LayeredFlight.Trace(t, MM2LayeredFlight.Muzzle(t, p[0], 70f, 1), MM2Ballistics.Launch(70f, 80f, 1), -0.4f, p, 0, 0);
                res = $"scale {r.playScale} cols {r.columns} cell {r.cellSize} spawns {string.Join(" ", p)} hit {hit.Contact} unit {hit.Unit} at {hit.TerrainHit.X},{hit.TerrainHit.Y}";
                } catch (Exception e) { res = e.Message; }
                output.WriteLine(opt + ": " + res);
                var log = new System.Collections.Generic.List<string>();
                try { MM2GroundingChecks.Run(log.Add); output.WriteLine("  grounding ok"); } catch (Exception e) { output.WriteLine("  grounding " + e.Message); }
            }
        }
    }
}
