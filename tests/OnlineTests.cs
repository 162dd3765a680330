using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using Moonmail2;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;
using Xunit.Abstractions;

namespace Moonmail2.Tests
{
    // The room service stand-in (stubs/RoomService) on a free port of 127.0.0.1, for the tests of one class.
    public sealed class RoomServiceProcess : IDisposable
    {
        readonly Process process;
        readonly System.Text.StringBuilder log = new System.Text.StringBuilder();
        public readonly string Url;

        public RoomServiceProcess()
        {
            var info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
            info.ArgumentList.Add(Dll());
            info.ArgumentList.Add("0");
            process = new Process { StartInfo = info };
            var listening = new System.Threading.ManualResetEventSlim();
            string port = null;
            process.OutputDataReceived += (_, e) =>
            {
                if (e.Data == null) return;
                lock (log) log.AppendLine(e.Data);
                var m = Regex.Match(e.Data, @"^RoomService listening on http://127\.0\.0\.1:(\d+)");
                if (m.Success) { port = m.Groups[1].Value; listening.Set(); }
            };
            process.ErrorDataReceived += (_, e) => { if (e.Data != null) lock (log) log.AppendLine(e.Data); };
            process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            if (!listening.Wait(30000)) { Dispose(); throw new InvalidOperationException("RoomService did not start: " + Log); }
            Url = "ws://127.0.0.1:" + port;
            Environment.SetEnvironmentVariable(MM2OnlineConfig.EnvironmentVariable, Url);
        }

        public string Log { get { lock (log) return log.ToString(); } }

        // Built through the tests' project reference: next to the projects' own outputs.
        static string Dll()
        {
            string here = AppContext.BaseDirectory.TrimEnd('/', '\\'), leaf = Path.GetFileName(here), up = Path.GetDirectoryName(here);
            foreach (var dll in new[] {
                Path.Combine(up, "..", "RoomService", leaf, "RoomService.dll"),                                      // artifacts: bin/<project>/<config>
                Path.Combine(Game.Root, "stubs", "RoomService", "bin", Path.GetFileName(up), leaf, "RoomService.dll") }) // bin/<Config>/<tfm>
                if (File.Exists(dll)) return Path.GetFullPath(dll);
            throw new FileNotFoundException("RoomService.dll (build tests/Moonmail2.Tests.csproj)");
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable(MM2OnlineConfig.EnvironmentVariable, null);
            try { if (!process.HasExited) { process.Kill(true); process.WaitForExit(); } } catch (InvalidOperationException) { }
            process.Dispose();
        }
    }

    // Online play against the room service stand-in: two game processes, or the game in this process with
    // other clients (MM2OnlineSession components in the same engine, or a Player process).
    public class OnlineTests : IClassFixture<RoomServiceProcess>
    {
        readonly RoomServiceProcess service;
        readonly ITestOutputHelper output;
        public OnlineTests(RoomServiceProcess service, ITestOutputHelper output) { this.service = service; this.output = output; }

        // Frames (paced, real time) until the condition holds or the seconds have passed.
        static bool Until(Func<bool> done, double seconds)
        {
            var clock = Stopwatch.StartNew();
            while (!done()) { if (clock.Elapsed.TotalSeconds > seconds) return false; EngineHost.Frame(); }
            return true;
        }

        static MM2OnlineSession OtherPlayer(string name) => new GameObject(name).AddComponent<MM2OnlineSession>();

        static string Code(string text) => MM2OnlineCode.Normalize(text);

        static JsonElement Report(string folder) =>
            JsonDocument.Parse(File.ReadAllText(Path.Combine(folder, "online-proof65", "RESULT-ONLINE65.json"))).RootElement;

        static (int unit, int owner, int side, int windLevel)[] Turns(JsonElement report) =>
            report.GetProperty("turns").EnumerateArray().Select(t => (t.GetProperty("unit").GetInt32(), t.GetProperty("owner").GetInt32(),
                t.GetProperty("side").GetInt32(), t.GetProperty("windLevel").GetInt32())).ToArray();

        // The Online65 proof as host and guest processes: a manual start, both sides' aims and shots played
        // and acknowledged, non-owners refused, turns alternating, and both games agreeing on every turn.
        [Fact]
        public void Online65ProofPassesAsHostAndGuest()
        {
            string hostDir = Game.FreshFolder(), guestDir = Game.FreshFolder(), url = "--moonmail-online-url=" + service.Url;
            using var host = Game.StartPlayer(MM2Online65Proof.Flag, "--mm2-online-role", "host", "--mm2-capture-output", hostDir, "--mm2-proof65-exit", url);
            string code = null;
            var clock = Stopwatch.StartNew();
            while (code == null && clock.Elapsed.TotalSeconds < 60)
            {
                System.Threading.Thread.Sleep(250);
                try { code = Report(hostDir).GetProperty("code").GetString(); } catch (Exception) { }
                if (string.IsNullOrEmpty(code)) code = null;
            }
            Assert.True(code != null, "host opened no room\n" + host.Output + service.Log);
            using var guest = Game.StartPlayer(MM2Online65Proof.Flag, "--mm2-online-role", "guest", "--mm2-online-code", code, "--mm2-capture-output", guestDir, "--mm2-proof65-exit", url);
            int guestExit = guest.Wait(150), hostExit = host.Wait(30);
            output.WriteLine("proof pair took " + clock.Elapsed.TotalSeconds.ToString("F0") + " s\n" + service.Log);
            JsonElement h = Report(hostDir), g = Report(guestDir);
            Assert.True(hostExit == 0 && guestExit == 0, "exits " + hostExit + "/" + guestExit + "\n" + h + "\n" + g + "\n" + host.Output + guest.Output);
            Assert.True(h.GetProperty("passed").GetBoolean() && g.GetProperty("passed").GetBoolean());
            Assert.True(h.GetProperty("manualStart").GetBoolean());
            Assert.Equal(code, g.GetProperty("code").GetString());
            Assert.Equal(h.GetProperty("seed").GetInt32(), g.GetProperty("seed").GetInt32());
            // Both games saw the same turns: unit, owner, side and wind, with the sides alternating.
            var hostTurns = Turns(h);
            Assert.Equal(hostTurns, Turns(g));
            for (int i = 1; i < hostTurns.Length; i++) Assert.NotEqual(hostTurns[i - 1].side, hostTurns[i].side);
            Assert.Equal(0, h.GetProperty("corrections").GetInt32());
            Assert.Equal(0, g.GetProperty("corrections").GetInt32());
        }

        // The Online37 proof as host and guest processes. It waits for an online crew page that the game no
        // longer opens after pairing, so both sides run to the harness's own end: exit 1 (a failure, not the
        // 2 of bad arguments) and an online37.json that names the failed step.
        [Fact]
        public void Online37ProofRunsToItsEndAndReportsPairingFailed()
        {
            string hostDir = Game.FreshFolder(), guestDir = Game.FreshFolder(), shared = Game.FreshFolder(), url = "--moonmail-online-url=" + service.Url;
            using var host = Game.StartPlayer("--mm2-online37-out", hostDir, "--mm2-online37-shared", shared, "--mm2-online37-host", url);
            var clock = Stopwatch.StartNew();
            string codeFile = Path.Combine(shared, "host-code.txt");
            while (!File.Exists(codeFile) && clock.Elapsed.TotalSeconds < 40) System.Threading.Thread.Sleep(250);
            Assert.True(File.Exists(codeFile), "host opened no room\n" + host.Output + service.Log);
            using var guest = Game.StartPlayer("--mm2-online37-out", guestDir, "--mm2-online37-shared", shared, url);
            int hostExit = host.Wait(70), guestExit = guest.Wait(70);
            output.WriteLine("proof pair took " + clock.Elapsed.TotalSeconds.ToString("F0") + " s, exits " + hostExit + "/" + guestExit);
            foreach (var (dir, role, exit, player) in new[] { (hostDir, "host", hostExit, host), (guestDir, "guest", guestExit, guest) })
            {
                string file = Path.Combine(dir, "online37.json");
                Assert.True(File.Exists(file), role + " wrote no report\n" + player.Output);
                var r = JsonDocument.Parse(File.ReadAllText(file)).RootElement;
                output.WriteLine(r.ToString());
                Assert.True(exit == 1, role + " exit " + exit + "\n" + r + "\n" + player.Output);
                Assert.Equal(role, r.GetProperty("role").GetString());
                Assert.False(r.GetProperty("passed").GetBoolean());
                Assert.StartsWith("System.InvalidOperationException: pairing failed", r.GetProperty("error").GetString());
            }
        }

        // This game hosts a listed room and plays a whole match against a guest process (the Online65 proof as
        // guest, playing on to the end): the room is in the open-rooms list, the guest joins by its code, the
        // host starts, both sides' acts reach the other and are acknowledged, turns alternate, both games
        // agree at every end of turn and on the winner, a rematch starts match 2 in the same room, and the
        // guest leaving then closes the room here.
        [Fact]
        public void HostedMatchPlaysToOneWinnerRematchesAndClosesWhenTheGuestLeaves()
        {
            var menu = Game.ToMainMenu(paced: true);
            var duel = menu.GetComponent<MM2Duel>();
            var scene = menu.GetComponent<MM2Scene>();
            menu.OpenOnline();
            var online = menu.Online;
            Assert.True(Until(() => online.Connected && online.IsHost, 20), online.Status + online.Error);
            string code = Code(online.YourCode);
            Assert.True(online.OwnRoomListed);
            Assert.True(Until(() => menu.RoomDirectory.Rooms.Any(r => Code(r.code) == code), 30), "not in the open-rooms list");

            string guestDir = Game.FreshFolder();
            using var guest = Game.StartPlayer(MM2Online65Proof.Flag, "--mm2-online-role", "guest", "--mm2-online-code", code,
                "--mm2-online-shots", "999", "--mm2-capture-output", guestDir, "--mm2-proof65-exit", "--moonmail-online-url=" + service.Url);
            Assert.True(Until(() => online.Players == 2 && online.CanStart, 60), online.Status + "\n" + guest.Output);
            Assert.Equal(1, online.Participants.Single(p => p.seat != 0).seat);
            // The guest holds 3 s in the lobby to see that joining did not start the match.
            var held = Stopwatch.StartNew();
            Until(() => held.Elapsed.TotalSeconds > 5, 10);
            Assert.False(online.MatchReady);
            Assert.True(online.StartMatch());
            Assert.True(Until(() => menu.Current == MM2Menu.Page.Playing, 20), online.Error);
            int seed = duel.Seed;
            string arena = online.ArenaId;

            // Our turns: a short walk, an aim, then the computer player's planned shot.
            var turns = new List<(int unit, int owner, int side, int windLevel)>();
            int step = 0, aimedAt = 0, moves = 0, fires = 0;
            var clock = Stopwatch.StartNew();
            while (!duel.IsFinished)
            {
                Assert.True(clock.Elapsed.TotalSeconds < 150, "match did not end; turn " + duel.TurnNumber);
                Assert.True(duel.NetworkEndReason == "" && !online.Ended, duel.NetworkEndReason + online.Error);
                if (duel.Phase == "Ready" && turns.Count < duel.TurnNumber)
                {
                    turns.Add((duel.ActivePlayer, online.OwnerOfUnit(duel.ActivePlayer), duel.ActiveSide, duel.WindLevel));
                    step = 0;
                }
                if (duel.NetworkLocalTurn && duel.CanAct)
                {
                    if (step == 0) { for (int i = 0; i < 4; i++) duel.MoveActive(turns.Count % 4 < 2 ? .1f : -.1f); moves++; step = 1; }
                    else if (step == 1)
                    {
                        var plan = new MM2SoloOpponent.Planner(duel, scene.Terrain, duel.ActivePlayer);
                        while (!plan.Done) plan.WorkOne();
                        duel.SetAim(plan.Angle, plan.Power);
                        aimedAt = Time.frameCount; step = 2;
                    }
                    else if (step == 2 && Time.frameCount > aimedAt + 10) { Assert.True(duel.Fire()); fires++; step = 3; }
                }
                EngineHost.Frame();
            }
            output.WriteLine("match 1 over after " + clock.Elapsed.TotalSeconds.ToString("F0") + " s, " + turns.Count + " turns, winner " + duel.Winner + "; " + duel.Status);
            Assert.InRange(duel.Winner, -1, 1);   // -1: a draw
            Assert.True(moves > 0 && fires > 0 && online.LastAckedSeq > 0);
            for (int i = 1; i < turns.Count; i++) Assert.NotEqual(turns[i - 1].side, turns[i].side);
            Assert.Contains(turns, t => t.owner == 0);
            Assert.Contains(turns, t => t.owner == 1);

            // The rematch: match 2 in the same room. It starts only when both games have reported the match
            // done, which each does only after checking the other's final snapshot, the winner included.
            Assert.True(Until(() => online.CanRematchInRoom, 20), online.Error);
            int before = duel.MatchId;
            menu.RematchOnline();
            Assert.True(Until(() => online.MatchNumber == 2 && duel.MatchId != before && !duel.IsFinished, 20), online.Error + duel.NetworkEndReason);
            Assert.Equal(code, Code(online.YourCode));
            Assert.Equal(1, duel.TurnNumber);

            // The guest's proof leaves 10 s after its match ended: the room closes for us.
            Assert.True(Until(() => online.Ended, 40), "room still open");
            output.WriteLine(online.Error + "\n" + service.Log);
            Assert.Equal("The room closed (player_left).", online.Error);
            Assert.Equal(online.Error, duel.NetworkEndReason);
            guest.Wait(30);

            // The guest's view of match 1: the same setup and turns, its acts acknowledged, our shots and moves
            // replayed with no correction, and no failure.
            JsonElement g = Report(guestDir);
            output.WriteLine(g.ToString());
            Assert.Equal("", g.GetProperty("error").GetString());
            Assert.Equal(seed, g.GetProperty("seed").GetInt32());
            Assert.Equal(arena, g.GetProperty("arena").GetString());
            Assert.True(g.GetProperty("acks").GetInt32() > 0 && g.GetProperty("localShots").GetInt32() > 0 && g.GetProperty("remoteShots").GetInt32() > 0);
            Assert.Equal(0, g.GetProperty("corrections").GetInt32());
            Assert.Equal(turns.ToArray(), Turns(g));
        }

        // Another player's listed room (a second session in this engine): this game finds it in the open-rooms
        // list and joins it from there, by its typed code and by an invite link; an unknown code gets a message.
        [Fact]
        public void GuestJoinsFromTheListByCodeAndByInviteLinkAndUnknownCodesAreExplained()
        {
            var menu = Game.ToMainMenu(paced: true);
            var other = OtherPlayer("Other player");
            other.CreateRoom(true);
            Assert.True(Until(() => other.Connected, 20), other.Error);
            string code = Code(other.YourCode);
            menu.OpenOnline();
            var online = menu.Online;
            Assert.True(Until(() => online.Connected && online.IsHost, 20), online.Error);
            Func<bool> joined = () => Code(online.YourCode) == code && online.LocalSeat == 1 && online.Players == 2 && other.Players == 2;

            // This game's own code, as shown (with its hyphen), is refused with a message.
            menu.SetJoinCode(online.YourCode);
            menu.JoinOnline();
            Assert.Equal("That is your own code. Enter your friend's code.", typeof(MM2Menu).GetField("error", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(menu));

            string unknown = "00000000" + "0" + MM2OnlineCode.Check("000000000");
            menu.SetJoinCode(unknown);
            menu.JoinOnline();
            Assert.True(Until(() => online.Error != "" && !online.Busy, 20));
            Assert.Equal("That room is no longer available.", online.Error);
            Assert.True(online.Connected && online.IsHost);
            // A build still holding the placeholder service address says so.
            Assert.False(MM2OnlineConfig.Validate("wss://REPLACE-WITH-moonmail-service.example", out _, out string why));
            Assert.Contains("placeholder", why);

            Assert.True(Until(() => menu.LobbyRooms().Any(r => Code(r.code) == code), 30), "not in the open-rooms list");
            menu.JoinListedRoom(code);
            Assert.True(Until(joined, 20), online.Status + online.Error);
            menu.OpenMain();
            Assert.True(Until(() => other.Players == 1, 20));

            menu.OpenOnline();
            Assert.True(Until(() => online.Connected && online.IsHost, 20), online.Error);
            menu.SetJoinCode(other.YourCode);
            menu.JoinOnline();
            Assert.True(Until(joined, 20), online.Status + online.Error);
            menu.OpenMain();
            Assert.True(Until(() => other.Players == 1, 20));

            EngineHost.OpenDeepLink(MM2InviteRouting.PublicLink(code));
            Assert.True(Until(joined, 20), online.Status + online.Error);
            Assert.Equal(MM2Menu.Page.Online, menu.Current);
            Assert.False(other.MatchReady || online.MatchReady);
        }

        // Four players in one room: the host moves a player to its own team, and every client sees the new teams.
        [Fact]
        public void FourPlayerRoomRearrangesTeams()
        {
            var menu = Game.ToMainMenu(paced: true);
            menu.OpenOnline();
            var online = menu.Online;
            Assert.True(Until(() => online.Connected && online.IsHost, 20), online.Error);
            var guests = Enumerable.Range(1, 3).Select(n => OtherPlayer("Guest " + n)).ToArray();
            foreach (var g in guests) g.JoinRoom(online.YourCode);
            Assert.True(Until(() => online.Players == 4 && online.CanStart && guests.All(g => g.Connected && g.Players == 4), 30), online.Status);
            Assert.Equal(new[] { 1, 2, 3 }, guests.Select(g => g.LocalSeat).OrderBy(n => n));
            Assert.Equal(0, online.Owners[0]);

            // As the lobby's "Team 1 +" button does: the player on unit 2 swaps with unit 1, onto the host's team.
            var teams = (int[])online.Owners.Clone();
            (teams[1], teams[2]) = (teams[2], teams[1]);
            int revision = online.LobbyRevision;
            Assert.True(online.SetTeams(teams));
            Assert.True(Until(() => online.LobbyRevision > revision && guests.All(g => g.LobbyRevision == online.LobbyRevision), 20));
            foreach (var session in guests.Append(online))
            {
                Assert.Equal(teams, session.Owners);
                foreach (var p in session.Participants) Assert.Equal(Array.IndexOf(teams, p.seat) / 2, p.team);
                Assert.Equal(Array.IndexOf(teams, session.LocalSeat) / 2, session.LocalSide);
            }
            Assert.True(online.CanStart && !online.Ended && guests.All(g => !g.Ended));
        }

        // The other side driven directly through a transport, as its game would send: its aim, move and shot are
        // acknowledged by the service and applied here as acted, and a desync it reports while our carrier
        // is active stops the match as the other player's disagreement.
        [Fact]
        public void PeerAimMoveAndFireAreAppliedAndItsDesyncIsReported()
        {
            var menu = Game.ToMainMenu(paced: true);
            var duel = menu.GetComponent<MM2Duel>();
            menu.OpenOnline();
            var online = menu.Online;
            Assert.True(Until(() => online.Connected && online.IsHost, 20), online.Error);
            Assert.True(MM2OnlineConfig.TryGetServiceUri(out Uri uri, out _));
            var peer = new MM2OnlineTransport();
            peer.Start(MM2OnlineConfig.Rooms(uri, Code(online.YourCode)), TimeSpan.FromSeconds(8));
            var acks = new List<MM2OnlineWire>();
            void Poll()
            {
                while (peer.TryReceive(out string text))
                {
                    var w = MM2OnlineProtocol.Parse(text);
                    if (w.t == "welcome") peer.Send(MM2OnlineProtocol.Hello(MM2OnlineProtocol.Build));
                    if (w.t == "ack") acks.Add(w);
                }
            }
            Assert.True(Until(() => { Poll(); return online.Players == 2 && online.CanStart; }, 20), online.Status);
            Assert.True(online.StartMatch());
            Assert.True(Until(() => { Poll(); return menu.Current == MM2Menu.Page.Playing; }, 20), online.Error);

            // Our carrier may open: it fires, and the peer's turn follows.
            int seq = 0;
            bool fired = false;
            Assert.True(Until(() =>
            {
                Poll();
                if (duel.NetworkLocalTurn && duel.CanAct && !fired) { duel.SetAim(60, 70); fired = duel.Fire(); }
                return online.OwnerOfUnit(duel.ActivePlayer) == 1 && duel.Phase == "Ready" && duel.NetworkWaiting;
            }, 30), duel.Status + duel.NetworkEndReason);
            int unit = duel.ActivePlayer, turn = duel.TurnNumber, shots = duel.ShotsFired;
            string Act(string k, int[] f, int[] i) => MM2OnlineProtocol.Act(k, ++seq, turn, f, i, unit: unit, match: 1);
            int Bits(float v) => MM2OnlineBits.Of(v);

            peer.Send(Act("aim", new[] { Bits(50f), Bits(75f), Bits(-1f) }, new[] { unit }));
            Assert.True(Until(() => { Poll(); return duel.AimDegrees == 50f && duel.Power == 75f; }, 10), duel.AimDegrees + " " + duel.Power);

            // A walk out and back, replayed here: the walker ends where the sender says, with the sender's allowance.
            // On layered ground the sender's game walks the same body over the same terrain, so it says where a
            // copy of the body ends: the first of these walks that keeps it on a floor (a ledge can make it fall).
            Vector3 from = duel.CarrierPosition(unit), end = from;
            int corrections = duel.NetworkCorrections;
            float step = from.x > 24 ? -.1f : .1f;
            if (duel.LayeredModel != null)
                foreach (float size in new[] { step, -step, step / 5, -step / 5 })
                {
                    var copy = new MM2LayeredBody(new MM2LayeredSpawn { UnitId = unit, X = from.x, Y = from.y });
                    foreach (float d in new[] { size, size, -size, -size }) copy.Move(duel.LayeredModel, d);
                    if (copy.Grounded) { step = size; end = new Vector3(copy.X, copy.Y, 0f); break; }
                }
            peer.Send(Act("move", new[] { Bits(step), Bits(step), Bits(-step), Bits(-step), Bits(end.x), Bits(end.y), Bits(2.6f) }, new[] { unit, 4 }));
            Assert.True(Until(() => { Poll(); return duel.MovesRemaining == 2.6f; }, 10), duel.MovesRemaining + " " + duel.Status + duel.NetworkEndReason);
            Assert.Equal(end, duel.CarrierPosition(unit));
            Assert.Equal(corrections, duel.NetworkCorrections);

            var shot = new List<int> { Bits(50f), Bits(75f), Bits(-1f) };
            Vector3 muzzle = duel.MuzzlePosition;
            Vector2 launch = duel.LaunchVelocity;
            shot.AddRange(new[] { Bits(muzzle.x), Bits(muzzle.y), Bits(launch.x), Bits(launch.y), Bits(duel.Wind) });
            int alive = 0;
            for (int u = 0; u < 4; u++)
            {
                Vector3 at = duel.CarrierPosition(u);
                shot.AddRange(new[] { Bits(at.x), Bits(at.y), Bits(duel.Health(u)) });
                if (duel.Living(u)) alive |= 1 << u;
            }
            peer.Send(Act("fire", shot.ToArray(), new[] { unit, duel.WindLevel, shots + 1, alive }));
            Assert.True(Until(() => { Poll(); return duel.ShotsFired == shots + 1; }, 10), duel.NetworkEndReason);
            Assert.True(Until(() => { Poll(); return acks.Count == seq; }, 10));
            Assert.All(acks, a => Assert.False(a.dup || a.stale));
            Assert.Equal(Enumerable.Range(1, seq), acks.Select(a => a.seq));

            // The shot lands and our carrier is up next, waiting for the peer's end-of-turn snapshot. The
            // peer's game reports a disagreement instead, naming the carrier active there (ours).
            Assert.True(Until(() => { Poll(); return duel.TurnNumber == turn + 1 && duel.Phase == "Ready"; }, 30), duel.Status);
            Assert.Equal(0, online.OwnerOfUnit(duel.ActivePlayer));
            peer.Send(MM2OnlineProtocol.Act("desync", ++seq, duel.TurnNumber, null, new[] { duel.TurnNumber }, unit: duel.ActivePlayer, match: 1));
            Assert.True(Until(() => { Poll(); return duel.NetworkEndReason != ""; }, 10));
            Assert.Equal("Match stopped: the other player's game disagreed with this one. No result was recorded.", duel.NetworkEndReason);
            peer.Close("leave");
        }
    }
}
