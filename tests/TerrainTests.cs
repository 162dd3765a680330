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
            var sw = System.Diagnostics.Stopwatch.StartNew();
            Action<string> add = l => log.Add(sw.ElapsedMilliseconds + " " + l);
            int result = suite switch
            {
                "Layered" => MM2LayeredChecks.Run(add) > 0 ? 0 : 1,
                "Grounding" => MM2GroundingChecks.Run(add) == 8 ? 0 : 1,
                "TeamInteraction" => MM2TeamInteractionChecks.Run(add),
                "ComputerTurnStall" => MM2ComputerTurnStallChecks.Run(add),
                _ => MM2LandingContactChecks.Run(add), // 0 pass, 1 fail, "FAIL ..." lines
            };
            foreach (var l in log) output.WriteLine(l);
            Assert.Empty(log.Where(l => l.Contains("FAIL")));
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
            foreach (var line in log.Where(l => l.Contains("FAIL") || l.Contains("_OK") || l.StartsWith("facade"))) output.WriteLine(line);
            Assert.Empty(log.Where(l => l.Contains("FAIL")));
            Assert.True(ok);
        }
    }
}
