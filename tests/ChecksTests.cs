/*
 * Runs each of the game's built-in check suites under xUnit, handing them the shared log list as
 * their output sink. A test passes only if the suite reports success in the way that suite signals
 * it: a positive or zero return count, a pass marker line written to the log, or both. Only the
 * approved-layouts suite is run after Game.Start.
 */
using System;
using System.Collections.Generic;
using Moonmail2;
using Xunit;

namespace Moonmail2.Tests
{
    // The game's own check suites: each is called as its harness would call it, with a log
    // collector, and must report no failure (a failing Require throws; counted suites return 0).
    public class ChecksTests
    {
        /// <summary>
        /// xUnit builds a new instance of the class for each fact, so every test starts with an
        /// empty log.
        /// </summary>
        readonly List<string> log = new List<string>();

        /// <summary>
        /// Counts as failing on any logged line that contains the text FAIL, wherever it appears in
        /// the line.
        /// </summary>
        void NoFailureLogged() => Assert.DoesNotContain(log, line => line.Contains("FAIL"));

        [Fact]
        public void ApprovedLayoutsChecks()
        {
            Game.Start();
            // RunAll's count has to be above zero, so a suite that ran no checks fails here.
            Assert.True(MM2ApprovedLayoutsChecks.RunAll() > 0);
        }

        [Fact]
        public void CarrierMoveButtonsChecks()
        {
            MM2CarrierMoveButtonsChecks.Run(log.Add);
            Assert.Contains(log, line => line.StartsWith("MM2_MOVE_ARROWS_CHECKS_PASS"));
        }

        [Fact]
        public void CarrierMoveButtonsInputChecks()
        {
            MM2CarrierMoveButtonsInputChecks.Run(log.Add);
            Assert.Contains(log, line => line.StartsWith("MM2_MOVE_ARROWS_INPUT_CHECKS_PASS"));
        }

        [Fact]
        public void CarrierReactionChecks()
        {
            MM2CarrierReactionChecks.Run(log.Add);
            Assert.Contains(log, line => line.StartsWith("MM2_CARRIER_REACTION_PASS"));
        }

        [Fact]
        public void DestructionBalanceChecks()
        {
            MM2DestructionBalanceChecks.Run(log.Add);
            // The marker is matched as a prefix that includes the counts, so a run with other than
            // exactly three passes and zero failures fails.
            Assert.Contains(log, line => line.StartsWith("MM2_BREAKAGE_CHECKS pass=3 fail=0"));
        }

        [Fact]
        public void MatchPerformanceFXChecks()
        {
            // For this suite a return of 0 means no check failed; the log is scanned for FAIL as
            // well.
            Assert.Equal(0, MM2MatchPerformanceFXChecks.Run(log.Add));
            NoFailureLogged();
        }

        [Fact]
        public void Performance33LedgerChecks()
        {
            // Both conditions have to hold: no failures are returned and the OK marker has been
            // written.
            Assert.Equal(0, MM2Performance33LedgerChecks.Run(log.Add));
            Assert.Contains(log, line => line.StartsWith("MM2_PERF33_CHECKS_OK"));
        }

        [Fact]
        public void RemoteChecks()
        {
            // Unlike the counted suites, this suite's return has to be positive, and its pass
            // marker has to be logged too.
            Assert.True(MM2RemoteChecks.Run(log.Add) > 0);
            Assert.Contains(log, line => line.StartsWith("MM2_REMOTE_CHECKS_PASS"));
        }

        [Fact]
        public void DuelChecks()
        {
            Assert.True(MM2DuelChecks.RunAll() > 0);
        }
    }
}
