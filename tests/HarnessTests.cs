using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using Xunit;

namespace Moonmail2.Tests
{
    // Each --mm2-* harness run from the start (stubs/Player) with an output folder of its own, to its own report.
    // `args` are split at spaces and {out} becomes the fresh output folder; `report` is read from it with its white
    // space removed and must match `reportHas` (a regex); the start's output must contain `logHas`.
    public class HarnessTests
    {
        static void Run(string args, int exit, string report, string reportHas, string logHas,
            string until = null, Dictionary<string, string> env = null, int timeout = 300)
        {
            string folder = Game.FreshFolder();
            string[] argv = args.Replace("{out}", folder).Split(' ');
            int code = Game.RunUntil(out string log, "Player.dll", until, timeout, env, argv);
            Assert.True(code == exit, "exit " + code + " (expected " + exit + ")\n" + Tail(log));
            Assert.True(log.Contains(logHas), "log lacks " + logHas + "\n" + Tail(log));
            if (report == null) return;
            string path = Path.Combine(folder, report);
            Assert.True(File.Exists(path), "no report " + report + "\n" + Tail(log));
            string text = Regex.Replace(File.ReadAllText(path), "\\s", "");
            Assert.True(Regex.IsMatch(text, reportHas), report + " lacks " + reportHas + ": " + text.Substring(0, Math.Min(600, text.Length)));
        }

        static string Tail(string log) => log.Length > 3000 ? log.Substring(log.Length - 3000) : log;

        // State-based verdicts that pass on the stand-in; the costly ones run one cell (the cell's own option).
        [Theory]
        [InlineData("--mm2-fidelity-proof --mm2-fidelity-output {out}", 0, "fidelity.json", "\"status\":\"pass\"", "MM2_FIDELITY_PROOF status=pass")]
        [InlineData("--mm2-spawn-proof66 --mm2-capture-output {out} --mm2-proof66-exit --mm2-proof66-cell lunar-turquoise--standard",
            0, "spawn-proof66/RESULT-SPAWN66.json", "\"passed\":true", "MM2_SPAWN66_END PASS")]
        [InlineData("--mm2-original-proof65 --mm2-capture-output {out} --mm2-proof65-exit --mm2-proof65-cell lunar-bauhaus-v2--twin-bulwarks",
            0, "original-proof65/RESULT-PROOF65.json", "\"passed\":(\\d+),\"total\":\\1,", "MM2_ORIGINAL_PROOF65_END PASS")]
        [InlineData("--mm2-terrain-proof67 --mm2-capture-output {out} --mm2-proof67-exit --mm2-proof67-cell lunar-turquoise--bowl",
            0, "terrain-proof67/RESULT-TERRAIN67.json", "\"passed\":true", "MM2_TERRAIN67_PROOF_END PASS rows=1")]
        [InlineData("--mm2-arrow-proof --mm2-arrow-out {out}/arrow", 0, "arrow/arrows.json", "\"passed\":true", "MM2_ARROW_PROOF PASS")]
        [InlineData("--mm2-background-proof --mm2-background-output {out}/bg --mm2-background-arena classic",
            0, "bg/background-result.json", "\"failure\":\"\",.*\"captureCompleted\":true", "MM2_BACKGROUND_PROOF {")]
        // The opening film has no verdict: it plays, is skipped at 1 s and quits at 3 s, with a still per phase.
        [InlineData("--mm2-boot76-proof --mm2-boot76-shots {out} --mm2-boot76-skip 1 --mm2-boot76-quit 3",
            0, "boot76-proof.log", "doneskipped.*end=skippedplayed=True", "MM2_BOOT76 done skipped")]
        // The suite proof pins Closer20 spacing, which only the layout lab offers.
        [InlineData("--mm2-layout-lab --mm2-suite-proof --mm2-suite-out={out}/s --mm2-suite-cell=lunar-turquoise--standard --mm2-suite-exit",
            0, "s/manifest.json", "\"completed\":true.*\"requestedCells\":1,\"passedCells\":1", "MM2_SUITE_PROOF PASS cells 1/1")]
        public void Passes(string args, int exit, string report, string reportHas, string logHas)
            => Run(args, exit, report, reportHas, logHas);

        // The shot-handoff proof never quits: it runs until its verdict line, then it is stopped.
        [Fact]
        public void ShotHandoffPassesAndKeepsRunning()
            => Run("--mm2-shot-handoff83 --mm2-shot-handoff83-output {out}", -1, "RESULT-SHOT-HANDOFF83.json",
                "\"complete\":true,\"passed\":true", "SHOT_HANDOFF83 PASS", until: "SHOT_HANDOFF83 ");

        // Harnesses whose own expectation contradicts the current game (teams fixed at 2 a side, carrier roots named
        // by team, the full-bleed camera, suite cells for the public arenas, the retired HUD consoles and outside
        // rails, a roster of nine, the pull measured from the press point, the mirrored pass-and-play view, the
        // spacing locked to Uniform30, the Comet carrier, an older default crew, a wider camera): each runs to its end
        // and reports that failure.
        [Theory]
        [InlineData("--mm2-proof --proof-output {out} --mm2-proof-width 960", 1, "result.json", "walkbudgetenforced", "MM2_NATIVE_PROOF")]
        [InlineData("--mm2-camera-proof --proof-output {out} --mm2-proof-width 960", 1, "camera-motion.json", "\"passed\":false,\"wentAboveFrame\":true", "Camera proof failed")]
        [InlineData("--mm2-turntable --proof-output {out} --mm2-proof-width 960", 1, "result.json", "NullReferenceException.*MM2Proof.Run", "MM2_NATIVE_PROOF")]
        [InlineData("--mm2-arena-proof --proof-output {out}", 1, "result.json", "unchangedordinaryCamera.rect", "MM2_NATIVE_PROOF")]
        [InlineData("--mm2-gap-proof --proof-output {out}", 1, "result.json", "NullReferenceException.*MM2GapProof.Run", "MM2_GAP_PROOF")]
        [InlineData("--mm2-ending-proof --proof-output {out}", 1, "result.json", "twodistinctlivecarrierroots", "MM2_ENDING_PROOF")]
        [InlineData("--mm2-menu-proof --proof-output {out}", 1, "result.json", "HUDmuststayintheoutsiderails", "MM2_MENU_PROOF")]
        [InlineData("--mm2-solo-proof --mm2-solo-output {out}", 1, "solo-proof.json", "solo-labels", "MM2_SOLO_PROOF FAIL")]
        [InlineData("--mm2-turquoise-destruction-proof --mm2-turquoise-destruction-output {out}", 3, "turquoise-destruction-proof.json",
            "destructionmodemismatch", "MM2_TURQUOISE_DESTRUCTION_PROOF mode=new-debris status=fail")]
        [InlineData("--mm2-layered-proof --mm2-layered-out {out} --mm2-layered-self-exit", 2, "FAILED.txt", "MM2Menu.SelectTerrain", "MM2_LAYERED_PROOF_FAIL")]
        [InlineData("--mm2-teams-proof --mm2-teams-output {out} --mm2-teams-exit", 1, "result.json", "actualconfiguredroster.*\"start3v3/4people\"\\]", "MM2_TEAMS_PROOF")]
        [InlineData("--mm2-layout-proof --mm2-layout-output {out} --mm2-layout-exit", 1, "result.json", "actualarena\\+layoutlive:lunar-turquoise/ridge", "MM2_LAYOUT_PROOF {")]
        [InlineData("--mm2-carrier-probe --mm2-carrier-probe-output={out}/c --mm2-carrier-probe-quit=1", 1, "c/capture.json", "Acceptedrigunavailable", "Accepted rig unavailable")]
        [InlineData("--mm2-turn-probe --mm2-turn-probe-output {out}", 1, "turn-probe.json", "\"passed\":false.*original-anchor-mapping-and-linear-speed", "MM2_TURN_PROBE FAIL")]
        [InlineData("--mm2-hud-overlay-capture --mm2-capture-output {out} --mm2-capture-exit", 1, "hud-overlay-report.txt", "teamsize2==1.*failures=[1-9]", "MM2_HUD_OVERLAY_CAPTURE FAIL")]
        [InlineData("--mm2-framing-capture --mm2-capture-output {out}", 1, "framing-result.json", "\"completed\":false.*lowerwalkway/controlmargin", "FRAMING completed=False")]
        // The smoke quits with 0 even when it fails, by design.
        [InlineData("--mm2-spacing58-smoke --mm2-capture-output {out} --mm2-spacing58-smoke-exit", 0, "spacing58-smoke.json", "\"passed\":20,\"total\":20,\"crewPassed\":1,\"crewTotal\":7", "MM2_SPACING58_SMOKE_END FAIL")]
        [InlineData("--mm2-visibility-proof --proof-output {out}", 1, "visibility-result.json", "ActiveCargorootmissing", "MM2_VISIBILITY_PROOF")]
        [InlineData("--mm2-solar-wind-capture --mm2-capture-output {out} --mm2-capture-exit", 1, "sw-report.txt", "checks=\\d+failures=[1-9]", "ortho=9.4500 expected=12.4300")]
        [InlineData("--mm2-signature-proof --mm2-signature-out={out}/s --mm2-signature-cell=lunar-turquoise--standard --mm2-signature-exit",
            1, "s/signature.json", "rosterisnotPost,Relay,Cargo,Zip:Post,Tuck,Cargo,Zip", "MM2_SIGNATURE_PROOF FAIL")]
        [InlineData("--mm2-turn-stall-proof --mm2-turn-stall-out {out}/t", 1, "t/turn-stall.json", "computersupportedbesidewall", "MM2_TURN_STALL_COMPLETE passed=False")]
        [InlineData("--mm2-gameplay-repair-proof --mm2-gameplay-repair-out {out}/g", 1, "g/gameplay-repair.json", "availableKOsubjectComet", "MM2_REPAIR_COMPLETE passed=False")]
        [InlineData("--mm2-performance33-proof --mm2-performance33-out {out}/p", 1, "p/performance33.json", "focuscarrieravailableComet", "MM2_PERF33_COMPLETE passed=False")]
        [InlineData("--mm2-camera36-proof --mm2-camera36-out {out}/c", 1, "c/camera36.json", "fullbattlefieldwidthpreserved", "MM2_CAMERA36_PROOF FAIL")]
        [InlineData("--mm2-menu37-out {out}/m", 1, "m/menu37.json", "realpreviewComet", "MM2_MENU37_NATIVE FAIL")]
        // Verdicts resting on the real art's sizes: the placeholders are blank images of other sizes.
        [InlineData("--mm2-aspect-proof --mm2-aspect-out={out}/a --mm2-aspect-cells=lunar-turquoise--standard --mm2-aspect-exit",
            1, "a/manifest.json", "\"failures\":[1-9]", "MM2_ASPECT_PROOF FAIL approved registration 6336x2688")]
        [InlineData("--mm2-lower-terrain-capture --mm2-capture-output {out} --mm2-capture-exit", 1, null, null, "reasons=facade-size-not-oracle")]
        public void RunsToItsReportedFailure(string args, int exit, string report, string reportHas, string logHas)
            => Run(args, exit, report, reportHas, logHas);

        // Started by MM2_LAYOUT_PROOF=1 alone, so the older layout proof of the same flag stays out; it expects eight carriers.
        [Fact]
        public void LayoutProof64ReportsTheNineCarrierRoster()
            => Run("--mm2-capture-output {out} --mm2-layout-proof-exit", 1, "layout-proof64/layout-proof64.json", "\"passed\":0,\"total\":1,",
                "MM2_LAYOUT_PROOF64 FAIL api reachable stable IDs / approved roster count", env: new Dictionary<string, string> { ["MM2_LAYOUT_PROOF"] = "1" });

        // Older expectations in proofs with no exit flag: each runs to its verdict line, then it is stopped. They take
        // a fresh output folder that does not exist yet.
        [Theory]
        [InlineData("--mm2-approved-layouts-proof --mm2-approved-layouts-out {out}/l", "MM2_APPROVED_LAYOUTS_PROOF ", "MM2_APPROVED_LAYOUTS_PROOF FAIL (see per-layout results)")]
        [InlineData("--mm2-approved-ridge-proof --mm2-approved-ridge-out {out}/r", "MM2_APPROVED_RIDGE_PROOF ", "cold carrier is not grounded")]
        [InlineData("--mm2-compact-standard-proof --mm2-compact-standard-out {out}/c", "MM2_COMPACT_STANDARD_PROOF ", "cold carrier is not grounded")]
        [InlineData("--mm2-root-menu-proof --mm2-root-menu-out {out}/m", "MM2_MENU_TERRAIN_PROOF ", "Standard dispatch mismatch lunar-bauhaus-v2")]
        public void RunsToItsReportedFailureAndKeepsRunning(string args, string until, string logHas)
            => Run(args, -1, null, null, logHas, until: until);

        // The input-backend probe never quits: it runs until its verdict line (its release expects the unmirrored view).
        [Fact]
        public void InputBackendProbeReportsAndKeepsRunning()
            => Run("--mm2-input-backend-probe", -1, null, null, "MM2_INPUT_BACKEND_FAIL assertions=", until: "MM2_INPUT_BACKEND_");

        // The check flags log their summary and leave the game running; the background checks run when a heightfield
        // arena's plate starts, as the quick background capture's does.
        [Theory]
        [InlineData("--mm2-turquoise-checks", "MM2_TURQUOISE_CHECKS pass=", "MM2_TURQUOISE_CHECKS pass=35 fail=0")]
        [InlineData("--mm2-turquoise-destruction-checks", "MM2_TURQUOISE_DESTRUCTION_CHECKS pass=", "MM2_TURQUOISE_DESTRUCTION_CHECKS pass=32 fail=0")]
        [InlineData("--mm2-fidelity-checks", "MM2_FIDELITY_CHECKS pass=", "MM2_FIDELITY_CHECKS pass=6 fail=0")]
        [InlineData("--mm2-background-checks --mm2-background-proof --mm2-background-output {out}/bg --mm2-background-arena classic", "MM2_BACKGROUND_CHECKS", "MM2_BACKGROUND_CHECKS PASS")]
        public void CheckFlagsLogNoFailure(string args, string until, string logHas)
            => Run(args, args.Contains("background-proof") ? 0 : -1, null, null, logHas, until: args.Contains("background-proof") ? null : until);

        // ---- option flags: each changes the game state the code says it changes ----

        // Runs this assembly's Main (below) with the flags on its command line and returns its key=value lines.
        static Dictionary<string, string> Probe(params string[] flags)
        {
            int code = Game.RunUntil(out string output, "Moonmail2.Tests.dll", null, 120, null, flags.Prepend("-batchmode").ToArray());
            Assert.True(code == 0, "probe exit " + code + "\n" + Tail(output));
            return output.Split('\n').Select(l => l.Trim()).Where(l => l.StartsWith("PROBE "))
                .Select(l => l.Substring(6).Split('=', 2)).ToDictionary(kv => kv[0], kv => kv[1]);
        }

        [Fact]
        public void OptionDefaults()
        {
            var s = Probe();
            Assert.Equal("False", s["lab"]); Assert.Equal("Default", s["layoutFlag"]); Assert.Equal("Default", s["layout"]); Assert.Equal("Standard", s["terrain"]);
            Assert.Equal("Off", s["focus"]); Assert.Equal("True", s["refined"]); Assert.Equal("0.9", s["scale"]);
            Assert.Equal("True", s["endingFx"]); Assert.Equal("False", s["reducedFx"]);
            Assert.Equal("(1.00, 0.95, 1.10, 1.00)", s["blacksite"]); Assert.Equal("0", s["facadeLod0"]);
            Assert.Equal("True", s["postProcessing"]); Assert.Equal("False", s["telemetry"]); Assert.Equal("True", s["turquoiseDebris"]);
        }

        [Theory]
        [InlineData("lab", "True", "--mm2-layout-lab")]
        [InlineData("layout", "CentralRidge", "--mm2-layout", "ridge")]
        [InlineData("terrain", "CentralRidge", "--mm2-layout", "ridge")]
        [InlineData("layoutFlag", "BreakableCover", "--mm2-layout", "cover")]
        [InlineData("focus", "Medium", "--mm2-background-focus=medium")]
        [InlineData("focus", "Strong", "--mm2-background-focus", "strong")]
        [InlineData("refined", "False", "--mm2-carrier-presentation=original")]
        [InlineData("scale", "1", "--mm2-carrier-presentation=original")]
        [InlineData("scale", "1", "--mm2-carrier-scale=1")]
        [InlineData("reducedFx", "True", "--mm2-reduced-effects")]
        [InlineData("reducedFx", "True", "--mm2-ending-fx=reduced")]
        [InlineData("endingFx", "False", "--mm2-ending-fx=off")]
        [InlineData("blacksite", "(0.00, 0.95, 1.10, 1.00)", "--mm2-blacksite-grade=0")]
        [InlineData("blacksite", "(1.00, 0.50, 2.00, 0.80)", "--mm2-blacksite-strength=0.5", "--mm2-blacksite-red-saturation=2", "--mm2-blacksite-shadow-gamma=0.8")]
        [InlineData("facadeLod0", "1", "--mm2-ab-facade-lod0")]
        [InlineData("postProcessing", "False", "--mm2-ab-post-off")]
        [InlineData("telemetry", "True", "--mm2-control-telemetry")]
        [InlineData("telemetry", "True", "--mm2-drag-launch-checks")]
        [InlineData("telemetryFlushSeconds", "5", "--mm2-control-telemetry", "--mm2-control-telemetry-seconds", "5")]
        [InlineData("turquoiseDebris", "False", "--mm2-turquoise-destruction-control")]
        public void OptionFlagChangesState(string key, string expected, params string[] flags)
            => Assert.Equal(expected, Probe(flags)[key]);
    }

    // The option-flag probe (`dotnet Moonmail2.Tests.dll -batchmode <flags>`): the flags are read from the command
    // line, most at type load, so each probe is a process of its own. It boots the scene here, loads a heightfield
    // arena (the background plate) and the Blacksite suite cell, and prints the state the flags change.
    public static class OptionProbe
    {
        public static int Main(string[] args)
        {
            if (args.Contains(GameFlowTests.RematchProbeFlag)) return GameFlowTests.RematchOnTheOnlyCell();
            var root = Game.Start();
            Game.Frames(5);
            var scene = root.GetComponent<MM2Scene>();
            void Print(string key, object value) => Console.WriteLine("PROBE " + key + "=" + value);
            Print("lab", MM2LayoutLab.DiagnosticsAvailable);
            Print("layoutFlag", MM2Layout.Selected);
            Print("layout", scene.SelectedLayout);
            Print("terrain", scene.SelectedTerrain);
            Print("refined", MM2CarrierReadability.Refined);
            Print("scale", MM2CarrierReadability.VisualScale);
            Print("endingFx", Game.Find<MM2MatchPerformanceFX>() != null);
            Print("reducedFx", MM2MatchPerformanceFX.ReducedEffects);
            Print("postProcessing", scene.SceneCamera.GetUniversalAdditionalCameraData().renderPostProcessing);
            Print("turquoiseDebris", MM2TurquoiseDestruction.AttachFor("lunar-turquoise"));
            var telemetry = root.GetComponent<MM2ControlTelemetry>();
            Print("telemetry", telemetry.Enabled);

            scene.SelectedArenaId = "classic"; scene.SelectedTerrain = MM2TerrainKind.Standard;
            if (!scene.ReloadArena(out string reason)) throw new InvalidOperationException(reason);
            Print("focus", Game.Find<MM2BackgroundFocus>().Strength);
            var photo = scene.Terrain.GetComponentsInChildren<Renderer>(true).SelectMany(r => r.sharedMaterials)
                .First(m => m != null && m.shader.name == "Moonmail2/Terrain Surface");
            Print("facadeLod0", photo.GetFloat("_FacadeLod0"));

            scene.SelectedArenaId = MM2ArenaSuiteBlacksitePalette.ArenaId;
            if (!scene.ReloadArena(out reason)) throw new InvalidOperationException(reason);
            var graded = scene.Suite.GetComponentsInChildren<Renderer>(true).SelectMany(r => r.sharedMaterials)
                .First(m => m != null && m.HasProperty(MM2ArenaSuiteBlacksitePalette.ParamsId));
            Print("blacksite", graded.GetVector(MM2ArenaSuiteBlacksitePalette.ParamsId));

            if (telemetry.Enabled && args.Contains(MM2ControlTelemetry.SecondsFlag))
            {
                // A mouse pull on the active carrier, fired on release; the samples are flushed that many (wall-clock)
                // seconds after the first gesture.
                var menu = root.GetComponent<MM2Menu>(); var duel = root.GetComponent<MM2Duel>();
                menu.SelectMode(true);
                if (!menu.StartPair() || !Game.Until(() => duel.CanAct)) throw new InvalidOperationException("no match");
                bool flushed = false;
                Application.logMessageReceived += (text, _, _) => flushed |= text.StartsWith("MM2_CONTROL_TELEMETRY v1 reason=timer");
                duel.TryDragAnchor(out Vector2 anchor, out float body, out int facing);
                var clock = System.Diagnostics.Stopwatch.StartNew();
                Game.Mouse(anchor); Game.Mouse(anchor, left: true);
                Game.Mouse(anchor + new Vector2(-facing * body, -body), left: true); Game.Mouse(anchor + new Vector2(-facing * body, -body));
                while (!flushed && clock.Elapsed.TotalSeconds < 60) Game.Frames(1);
                Print("telemetryFlushSeconds", Math.Round(clock.Elapsed.TotalSeconds));
            }
            return 0;
        }
    }
}
