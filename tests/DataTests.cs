/*
 * Starts a crew match on every offered cell and checks that each one loads its arena and terrain
 * and reaches turn 1. It also checks that the offered cells are exactly the cells in the Uniform30
 * spacing bank, and that every retired arena fails to load with a reason that lists what is
 * missing.
 */
using System.Linq;
using Moonmail2;
using UnityEngine;
using Xunit;

namespace Moonmail2.Tests
{
    // The game data shipped in Resources/ and MM2Spacing's bank, as a crew match loads them.
    public class DataTests
    {
        [Fact]
        public void EveryOfferedCellStartsACrewMatchThatReachesTheFirstTurn()
        {
            // The same start as Game.ToMainMenu, but without waiting for the menu page, since the
            // loop below drives the menu through its methods.
            Game.Start();
            Game.Frames(3);
            Game.Tap(UnityEngine.InputSystem.Key.Space);
            var menu = Game.Find<MM2Menu>();
            var duel = Game.Find<MM2Duel>();
            var scene = Game.Find<MM2Scene>();
            var cells = MM2CrewSelection.OfferedCells();
            // Exactly twenty offered cells, each an arena id paired with a terrain kind.
            Assert.Equal(20, cells.Count);
            // Both sides are sorted before comparison, so order does not matter, but duplicates
            // and counts do: each offered arena and terrain pair, turned into a cell id by CellId,
            // has to appear in the bank.
            Assert.Equal(MM2Spacing.Bank(MM2SpacingOption.Uniform30).OrderBy(c => c), cells.Select(c => MM2TerrainSelection.CellId(c.Key, c.Value)).OrderBy(c => c));
            // The local page is opened once; each StartCrewMatch in the loop then starts a fresh
            // match over the previous one.
            menu.OpenLocal();
            foreach (var cell in cells)
            {
                Assert.True(menu.StartCrewMatch(new[] { CarrierKind.Dot, CarrierKind.Coil }, new[] { CarrierKind.Fold, CarrierKind.Stamp }, cell.Key, cell.Value), cell.Key + " " + cell.Value);
                // The message names the cell and carries the duel's status, so a cell that hangs
                // before the first turn is identifiable.
                Assert.True(Game.Until(() => duel.CanAct, 600), cell.Key + " " + cell.Value + ": " + duel.Status);
                Assert.Equal(cell.Key, scene.ArenaId);
                Assert.Equal(cell.Value, scene.LoadedTerrain);
                Assert.NotNull(scene.Suite);
                // Turn 1 on every pass shows each start resets the turn count rather than carrying
                // it over from the last cell.
                Assert.Equal(1, duel.TurnNumber);
            }
        }

        [Fact]
        public void AnArenaWithNoBundleIsRefusedWithWhatIsMissing()
        {
            Game.Start();
            foreach (string retired in MM2ArenaCatalog.RetiredIds)
            {
                // TryLoad has to refuse each retired id and give its reason with the Missing
                // prefix.
                Assert.False(MM2ArenaCatalog.TryLoad(retired, out _, out string reason));
                Assert.StartsWith("Missing: ", reason);
            }
        }
    }
}
