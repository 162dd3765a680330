// The rooms and every message of protocol 3, as the client code reads and writes them
// (MM2OnlineSession, MM2OnlineProtocol, MM2Duel's network part, MM2RoomDirectory).
//
// Client -> service                     service -> client
//   hello {protocol, build}               welcome {protocol, build, capacity, seat, code, open}, always first
//   teams {owners}       (host, 4 seats)  lobby {phase, code, open, capacity, players, locked, revision,
//   start {revision[, avoidArena,                 canStart, owners, participants[{seat, order, team, ready}]}
//          avoidTerrain]} (host)          start {protocol, build, match, rematch, players, owners, seed, arena,
//   act {k, seq, turn, unit, match, f, i          terrain, crewA, crewB, first, turn, unit, side, owner, aliveMask}
//        [, next, side, over]}            act (relayed to every seat, "from" added), ack {seq, match, dup, stale}
//   done {match}                          turn {match, turn, unit, side, owner, aliveMask, phase}, after start and end
//   rematch {match}                       rematch {match, by}
//   ping {n}                              pong {n}
//   leave                                 error {code, message}, only before the match; closed {reason}
// Lobbies are sent only before the match starts, and errors only then too: clients treat an error
// during a match as fatal, so a bad act is acked with dup or stale and not relayed.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace RoomService {
sealed class Seat {
    public Room Room;
    public Client Link;
    public int Number, Order, LastSeq;
    public bool Ready;
}

sealed class Room {
    public const string Build = "moonmail2/spacing66-four/p3";
    public const int Protocol = 3, Capacity = 4, MaxArray = 64;
    public const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";
    // MM2Roster.Selectable as CarrierKind ints: Post, Relay, Cargo, Zip, Tuck, Dot, Coil, Fold, Stamp.
    static readonly int[] Roster = { 0, 1, 2, 3, 4, 5, 6, 8, 11 };
    // The online cells: arena id and MM2TerrainKind int (13 spacing-66 cells, 7 paired cells).
    static readonly (string arena, int terrain)[] Cells = {
        ("lunar-turquoise", 0), ("lunar-turquoise", 1), ("lunar-turquoise", 7), ("lunar-turquoise", 10),
        ("lunar-purple", 0), ("lunar-purple", 1), ("lunar-purple", 3), ("lunar-purple", 9), ("lunar-purple", 13),
        ("lunar-polar", 0), ("lunar-polar", 1), ("lunar-polar", 8),
        ("lunar-glass", 2),
        ("lunar-bauhaus-v2", 0), ("lunar-bauhaus-v2", 1), ("lunar-bauhaus-v2", 6), ("lunar-bauhaus-v2", 11),
        ("lunar-brutalist-v2", 0), ("lunar-brutalist-v2", 1), ("lunar-brutalist-v2", 12),
    };
    static readonly string[] Kinds = { "aim", "move", "fire", "end", "desync" };
    static readonly ConcurrentDictionary<string, Room> rooms = new ConcurrentDictionary<string, Room>();
    static readonly JsonSerializerOptions Plain = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    public readonly string Code;
    readonly bool open;
    readonly long createdAt = Now();
    readonly List<Seat> seats = new List<Seat>();
    int[] owners = { 0, 0, -1, -1 };
    int revision, nextOrder;
    bool started, closed;
    // The match: number, crews (kept for every rematch), cell, and who is done.
    int match, rematchBy = -1;
    int[] crewA, crewB;
    (string arena, int terrain) cell;
    readonly HashSet<int> done = new HashSet<int>();

    Room(string code, bool open) { Code = code; this.open = open; }

    // ---------------------------------------------------------------- connections

    public static Seat Create(Client client, bool open) {
        while (true) {
            var room = new Room(NewCode(), open);
            // The lock is taken before the room can be found, so the creator's welcome is queued
            // before anything a joiner could cause.
            lock (room) {
                if (!rooms.TryAdd(room.Code, room)) continue;
                var seat = new Seat { Room = room, Link = client, Number = 0, Order = room.nextOrder++ };
                room.seats.Add(seat);
                client.Send(room.Welcome(0));
                Program.Log(room.Code + " created (" + (open ? "listed" : "unlisted") + ")");
                return seat;
            }
        }
    }

    public static Seat Join(Client client, string code) {
        code = (code ?? "").ToUpperInvariant().Replace("-", "");
        if (!rooms.TryGetValue(code, out Room room)) return Refuse(client, "not_found", "That room is no longer available.");
        lock (room) {
            if (room.closed) return Refuse(client, "not_found", "That room is no longer available.");
            if (room.started) return Refuse(client, "room_started", "That match has already started.");
            if (room.seats.Count >= Capacity) return Refuse(client, "room_full", "That room is full.");
            // The lowest free seat; seat 0 belongs to the host.
            int number = 1;
            while (room.seats.Any(s => s.Number == number)) number++;
            var seat = new Seat { Room = room, Link = client, Number = number, Order = room.nextOrder++ };
            room.seats.Add(seat);
            client.Send(room.Welcome(number));
            Program.Log(room.Code + " seat " + number + " joined");
            room.Changed();
            return seat;
        }
    }

    static Seat Refuse(Client client, string code, string message) {
        client.Send(Error(code, message));
        client.Finish();
        Program.Log("join refused: " + code);
        return null;
    }

    // Leave, disconnect or a refused hello. Before the match a guest's seat is freed; the host
    // leaving, or anyone leaving once the match started, closes the room for everyone.
    public void Remove(Seat seat, string why) {
        lock (this) {
            if (!seats.Remove(seat)) return;
            seat.Link.Finish();
            Program.Log(Code + " seat " + seat.Number + " " + why);
            if (!started && seat.Number != 0) { Changed(); return; }
            Shut(started ? "player_left" : "host_left");
        }
    }

    void Shut(string reason) {
        closed = true;
        rooms.TryRemove(Code, out _);
        foreach (Seat s in seats) { s.Link.Send(Json(new { t = "closed", reason })); s.Link.Finish(); }
        seats.Clear();
        Program.Log(Code + " closed: " + reason);
    }

    // ---------------------------------------------------------------- messages

    public void Receive(Seat seat, string text) {
        JsonElement m;
        try { using (JsonDocument d = JsonDocument.Parse(text)) m = d.RootElement.Clone(); } catch (Exception) { return; }
        if (m.ValueKind != JsonValueKind.Object) return;
        lock (this) {
            if (closed || !seats.Contains(seat)) return;
            switch (Str(m, "t")) {
                case "ping": seat.Link.Send(Json(new { t = "pong", n = Int(m, "n", 0) })); break;
                case "hello": Hello(seat, m); break;
                case "teams": Teams(seat, m); break;
                case "start": Start(seat, m); break;
                case "act": Act(seat, m, text); break;
                case "done": if (started && Int(m, "match", 0) == match) { done.Add(seat.Number); TryRematch(); } break;
                case "rematch": Rematch(seat, m); break;
                case "leave": Remove(seat, "left"); break;
                // crew and setup belong to older protocols; anything else is ignored too.
            }
        }
    }

    void Hello(Seat seat, JsonElement m) {
        if (Int(m, "protocol", 0) != Protocol || Str(m, "build") != Build) {
            seat.Link.Send(Error("bad_build", "This room needs the same version of the game."));
            Remove(seat, "refused (build " + Str(m, "build") + ")");
            return;
        }
        if (started || seat.Ready) return;
        seat.Ready = true;
        Changed();
    }

    void Teams(Seat seat, JsonElement m) {
        if (started) return;
        if (seat.Number != 0) { seat.Link.Send(Error("not_host", "Only the host can change teams.")); return; }
        int[] o = Ints(m, "owners");
        // Four players, one unit each, every seat once, and the host on side 0 (unit 0 or 1).
        if (seats.Count != 4 || o == null || o.Length != 4 || o.Distinct().Count() != 4 ||
            o.Any(n => !seats.Any(s => s.Number == n)) || !(o[0] == 0 || o[1] == 0)) {
            seat.Link.Send(Error("bad_teams", "Those teams are not possible."));
            return;
        }
        owners = o;
        revision++;
        SendLobby();
    }

    void Start(Seat seat, JsonElement m) {
        if (started) return;
        string refusal = seat.Number != 0 ? "not_host" : seats.Count < 2 ? "not_enough_players"
            : seats.Any(s => !s.Ready) ? "not_ready" : Int(m, "revision", -1) != revision ? "stale_revision" : null;
        if (refusal != null) {
            seat.Link.Send(Error(refusal, refusal == "not_host" ? "Only the host can start the match."
                : refusal == "stale_revision" ? "The room changed. Check the teams and press Start again."
                : "Wait until everyone has joined."));
            return;
        }
        // Four distinct approved kinds: side 0 gets the first two, side 1 the next two.
        int[] kinds = Roster.OrderBy(_ => RandomNumberGenerator.GetInt32(int.MaxValue)).Take(4).ToArray();
        crewA = new[] { kinds[0], kinds[1] };
        crewB = new[] { kinds[2], kinds[3] };
        cell = PickCell(Str(m, "avoidArena"), Int(m, "avoidTerrain", -1));
        started = true;
        match = 1;
        Program.Log(Code + " started with " + seats.Count + " players");
        Begin(false);
    }

    // A new match: a fresh seed and first unit; players, owners and crews stay.
    void Begin(bool rematch) {
        int seed = RandomNumberGenerator.GetInt32(int.MaxValue), first = RandomNumberGenerator.GetInt32(4);
        done.Clear();
        rematchBy = -1;
        Broadcast(Json(new {
            t = "start", protocol = Protocol, build = Build, match, rematch, players = seats.Count, owners, seed,
            arena = cell.arena, terrain = cell.terrain, crewA, crewB, first, turn = 1, unit = first, side = first / 2,
            owner = owners[first], aliveMask = 15 }));
        Broadcast(Turn(1, first, 15, false));
    }

    void Act(Seat seat, JsonElement m, string text) {
        if (!started) return;
        int seq = Int(m, "seq", 0), unit = Int(m, "unit", -1);
        string k = Str(m, "k");
        // Checked, not simulated: the match, the kind, the array sizes and that the sender owns the
        // unit (a desync may name another seat's unit), then the sequence.
        bool stale = Int(m, "match", 0) != match || Array.IndexOf(Kinds, k) < 0 || Long(m, "f") || Long(m, "i") ||
                     k != "desync" && (unit < 0 || unit > 3 || owners[unit] != seat.Number);
        bool dup = !stale && seq <= seat.LastSeq;
        seat.Link.Send(Json(new { t = "ack", seq, match, dup, stale }));
        if (stale || dup) return;
        seat.LastSeq = seq;
        JsonObject relay;
        try { relay = JsonNode.Parse(text).AsObject(); relay["from"] = seat.Number; } catch (Exception) { return; }
        Broadcast(relay.ToJsonString(Plain));
        // After an end every seat is at the turn it names; the turn cursor says so, right after it.
        int[] i = Ints(m, "i");
        int next = Int(m, "next", -1), over = Int(m, "over", -1);
        if (k == "end" && i != null && i.Length >= 4 && i[0] >= 0 && i[0] <= 3 && next >= 1 && (over == 0 || over == 1))
            Broadcast(Turn(next, i[0], i[3], over == 1));
    }

    string Turn(int turn, int unit, int aliveMask, bool over) {
        return Json(new { t = "turn", match, turn, unit, side = unit / 2, owner = owners[unit], aliveMask,
                          phase = over ? "over" : "match" });
    }

    void Rematch(Seat seat, JsonElement m) {
        // Only the first request of a match counts, and only from a seat that reported it done.
        if (!started || Int(m, "match", 0) != match || rematchBy >= 0 || !done.Contains(seat.Number)) return;
        rematchBy = seat.Number;
        Broadcast(Json(new { t = "rematch", match, by = seat.Number }));
        TryRematch();
    }

    // The rematch starts once it was asked for and every seat is done with the current match.
    void TryRematch() {
        if (rematchBy < 0 || seats.Any(s => !done.Contains(s.Number))) return;
        match++;
        cell = PickCell(cell.arena, cell.terrain);
        Program.Log(Code + " rematch, match " + match);
        Begin(true);
    }

    // ---------------------------------------------------------------- lobby

    // A seat came or went or became ready: default owners, a new revision, and a lobby for all.
    void Changed() {
        // Join order: the host, then the others. 1: host owns 0-1; 2: host 0-1, guest 2-3;
        // 3: host 0-1, one unit each for the others; 4: one unit each, host on unit 0.
        int[] order = seats.OrderBy(s => s.Order).Select(s => s.Number).ToArray();
        owners = order.Length == 1 ? new[] { 0, 0, -1, -1 }
            : order.Length == 2 ? new[] { 0, 0, order[1], order[1] }
            : order.Length == 3 ? new[] { 0, 0, order[1], order[2] }
            : new[] { 0, order[1], order[2], order[3] };
        revision++;
        SendLobby();
    }

    void SendLobby() {
        var participants = seats.OrderBy(s => s.Order).Select(s => new {
            seat = s.Number, order = s.Order, team = Array.IndexOf(owners, s.Number) / 2, ready = s.Ready }).ToArray();
        Broadcast(Json(new {
            t = "lobby", phase = "lobby", code = Code, open, capacity = Capacity, players = seats.Count, locked = false,
            revision, canStart = seats.Count >= 2 && seats.All(s => s.Ready), owners, participants }));
    }

    string Welcome(int seat) {
        return Json(new { t = "welcome", protocol = Protocol, build = Build, capacity = Capacity, seat, code = Code, open });
    }

    // Listed rooms still in the lobby whose host said hello, newest first, for a matching build.
    public static string OpenRooms(string build, string protocol, string exclude) {
        string skip = (exclude ?? "").ToUpperInvariant().Replace("-", "");
        var list = new List<object>();
        if (build == Build && protocol == Protocol.ToString())
            foreach (Room r in rooms.Values.OrderByDescending(r => r.createdAt)) {
                lock (r) {
                    if (r.closed || r.started || !r.open || r.Code == skip || !r.seats.Any(s => s.Number == 0 && s.Ready)) continue;
                    list.Add(new { code = r.Code, display = "", players = r.seats.Count, capacity = Capacity, createdAt = r.createdAt });
                }
                if (list.Count == 20) break;
            }
        return Json(new { ok = true, protocol = Protocol, refreshAfterMs = 5000, retryAfterMs = 0, now = Now(), rooms = list });
    }

    // ---------------------------------------------------------------- helpers

    void Broadcast(string text) { foreach (Seat s in seats) s.Link.Send(text); }

    static string Error(string code, string message) { return Json(new { t = "error", code, message }); }

    static string Json(object value) { return JsonSerializer.Serialize(value, Plain); }

    static long Now() { return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(); }

    // Nine random symbols and the check symbol MM2OnlineCode.Normalize expects.
    static string NewCode() {
        var body = new char[9];
        for (int i = 0; i < body.Length; i++) body[i] = Alphabet[RandomNumberGenerator.GetInt32(Alphabet.Length)];
        return new string(body) + Check(new string(body));
    }

    // Mod-32 Luhn: from the right, weights 2,1,2,... and each product adds its base-32 digits.
    static char Check(string body) {
        int factor = 2, sum = 0;
        for (int i = body.Length - 1; i >= 0; i--) {
            int p = factor * Alphabet.IndexOf(body[i]);
            factor = factor == 2 ? 1 : 2;
            sum += p / 32 + p % 32;
        }
        return Alphabet[(32 - sum % 32) % 32];
    }

    // A cell that differs from the one to avoid in both arena and terrain if possible, else in one.
    static (string arena, int terrain) PickCell(string avoidArena, int avoidTerrain) {
        for (int need = 2; need >= 0; need--) {
            var fit = Cells.Where(c => (c.arena != avoidArena ? 1 : 0) + (c.terrain != avoidTerrain ? 1 : 0) >= need).ToArray();
            if (fit.Length > 0) return fit[RandomNumberGenerator.GetInt32(fit.Length)];
        }
        return Cells[0];
    }

    static string Str(JsonElement m, string name) {
        return m.TryGetProperty(name, out JsonElement v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
    }

    static int Int(JsonElement m, string name, int fallback) {
        return m.TryGetProperty(name, out JsonElement v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out int n) ? n : fallback;
    }

    static int[] Ints(JsonElement m, string name) {
        if (!m.TryGetProperty(name, out JsonElement v) || v.ValueKind != JsonValueKind.Array) return null;
        var list = new List<int>();
        foreach (JsonElement e in v.EnumerateArray()) {
            if (e.ValueKind != JsonValueKind.Number || !e.TryGetInt32(out int n)) return null;
            list.Add(n);
        }
        return list.ToArray();
    }

    static bool Long(JsonElement m, string name) {
        return m.TryGetProperty(name, out JsonElement v) && v.ValueKind == JsonValueKind.Array && v.GetArrayLength() > MaxArray;
    }
}
}
