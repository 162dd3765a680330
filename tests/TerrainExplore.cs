using System;
using System.Collections.Generic;
using System.Linq;
using Moonmail2;
using UnityEngine;
using Xunit;
using Xunit.Abstractions;

namespace Moonmail2.Tests
{
    public class TerrainExploreTests
    {
        readonly ITestOutputHelper output;
        public TerrainExploreTests(ITestOutputHelper output) { this.output = output; }

        [Theory]
        [InlineData("lunar-purple", MM2TerrainKind.TwoLevels)]
        [InlineData("lunar-turquoise", MM2TerrainKind.CentralRidge)]
        public void TerrainSweep(string arena, MM2TerrainKind kind)
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            Game.Start();
            Game.Frames(3);
            var menu = Game.Find<MM2Menu>();
            menu.OpenOnePlayer();
            var avail = MM2Roster.All.Where(k => menu.CrewPicks.Available(k)).ToArray();
            var duel = Game.Find<MM2Duel>();
            var scene = Game.Find<MM2Scene>();
            bool first = true;
            for (int ang = 20; ang <= 80; ang += 15)
            for (int pow = 15; pow <= 100; pow += 12)
            {
                Assert.True(menu.StartCrewMatch(new[] { avail[0], avail[1] }, new[] { avail[2], avail[3] }, arena, kind));
                Assert.True(Game.Until(() => duel.CanAct, 600));
                var m = duel.LayeredModel;
                if (first) { first = false; for (int u = 0; u < duel.UnitCount; u++) output.WriteLine($"unit {u} pos {duel.CarrierPosition(u)} active {duel.ActivePlayer}"); }
                var y0 = Enumerable.Range(0, 4).Select(u => duel.CarrierPosition(u).y).ToArray();
                var minY = y0.ToArray();
                var ungrounded = new bool[4];
                duel.SetAim(ang, pow);
                Assert.True(duel.Fire());
                int maxFalling = 0;
                Game.Until(() => duel.ImpactsResolved > 0 || duel.CanAct || duel.IsComputerTurn, 900);
                var d = scene.Suite.Destruction;
                int seed = d.ImpactSeed, destroyed = d.Destroyed.Count;
                Game.Until(() => {
                    maxFalling = Math.Max(maxFalling, m.FallingCount);
                    for (int u = 0; u < 4; u++) { minY[u] = Math.Min(minY[u], duel.CarrierPosition(u).y); ungrounded[u] |= !duel.UnitGrounded(u); }
                    return duel.Phase == "Ready" || duel.IsFinished; }, 900);
                output.WriteLine($"a{ang} p{pow} impact {duel.LastImpact} removed {m.RemovedCells} destroyed {destroyed} seed {seed} maxFalling {maxFalling} settled {m.SettledChunks} lost {m.LostCells} drops {string.Join(",", Enumerable.Range(0,4).Select(u => (y0[u]-minY[u]).ToString("0.00") + (ungrounded[u]?"!":"")))} hp {string.Join(",", Enumerable.Range(0,4).Select(u => duel.HealthOf(u)))} t {sw.ElapsedMilliseconds}");
            }
        }

        [Fact]
        public void TerrainExplore()
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            Game.Start();
            Game.Frames(3);
            var menu = Game.Find<MM2Menu>();
            foreach (var c in MM2CrewSelection.OfferedCells()) output.WriteLine("offered " + c.Key + " " + c.Value);
            menu.OpenOnePlayer();
            var avail = MM2Roster.All.Where(k => menu.CrewPicks.Available(k)).ToArray();
            output.WriteLine("avail " + string.Join(",", avail));
            bool ok = menu.StartCrewMatch(new[] { avail[0], avail[1] }, new[] { avail[2], avail[3] }, "lunar-turquoise", MM2TerrainKind.Standard);
            output.WriteLine("start " + ok + " " + sw.ElapsedMilliseconds);
            var duel = Game.Find<MM2Duel>();
            var scene = Game.Find<MM2Scene>();
            bool ready = Game.Until(() => duel.CanAct, 600);
            output.WriteLine("ready " + ready + " " + duel.Status + " suite " + (scene.Suite != null) + " " + sw.ElapsedMilliseconds);
            var m = duel.LayeredModel;
            for (int u = 0; u < duel.UnitCount; u++) output.WriteLine($"unit {u} pos {duel.CarrierPosition(u)} hp {duel.HealthOf(u)} g {duel.UnitGrounded(u)} side {duel.SideOf(u)}");
            output.WriteLine($"active {duel.ActivePlayer} comp {duel.IsComputerTurn} cells {m.CellCount} rev {m.Revision}");
            duel.SetAim(80f, 30f);
            Assert.True(duel.Fire());
            int frame = 0;
            var d = scene.Suite.Destruction;
            Game.Until(() => { frame++; return duel.ImpactsResolved > 0; }, 600);
            output.WriteLine($"impact at {duel.LastImpact} frame {frame} seed {d.ImpactSeed} destroyed {d.Destroyed.Count} fv {d.FieldVersion} fc {d.FieldChanged} contour {d.Contour.Count} removed {m.RemovedCells} falling {m.FallingCount} settled {m.SettledChunks}");
            for (int i = 0; i < 600 && !duel.CanAct; i++)
            {
                Game.Frames(1);
                output.WriteLine($"f{i} seed {d.ImpactSeed} falling {m.FallingCount} settled {m.SettledChunks} u{duel.ActivePlayer} pos {duel.CarrierPosition(0)} g {duel.UnitGrounded(0)} phase {duel.Phase}");
            }
            for (int u = 0; u < duel.UnitCount; u++) output.WriteLine($"unit {u} pos {duel.CarrierPosition(u)} hp {duel.HealthOf(u)} g {duel.UnitGrounded(u)}");
            output.WriteLine("t " + sw.ElapsedMilliseconds);
        }
    }
}
