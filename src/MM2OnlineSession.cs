/*
 * Keeps one Unity component's connection to an online room service, from creating or joining a
 * four-seat room through lobby updates, match start, move relay and rematches. Update first
 * advances any pending join on its own transport, then drains the current link and sends each
 * parsed message to Handle, which updates the lobby, match and rematch state. Moves for the
 * current match go to the attached MM2Duel, or wait in a bounded queue while no duel is attached
 * or a rematch is starting. Failures go through EndWith, which ends the session, tells the duel
 * and closes the link.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Moonmail2 {
[DisallowMultipleComponent]
public sealed class MM2OnlineSession : MonoBehaviour {
    public string YourCode { get; private set; } = "";
    public string Status { get; private set; } = "";
    public string Error { get; private set; } = "";
    public bool Connected { get; private set; }
    public bool Busy { get; private set; }
    public bool MatchReady { get; private set; }
    public bool Ended { get; private set; }
    public int LocalSeat { get; private set; } = -1;
    /// <summary>
    /// Scans units in order and returns the side of the first unit the local seat owns: units 0 and
    /// 1 are side 0, units 2 and 3 are side 1. With Owners {0,1,2,3} and LocalSeat 2 it returns 2 /
    /// 2 = 1; with no owned unit it returns -1.
    /// </summary>
    public int LocalSide {
        get { for (int i = 0; i < Owners.Length; i++) if (Owners[i] == LocalSeat) return i / 2; return -1; }
    }
    /// <summary>
    /// Indexed by carrier unit; each value is the owning seat, and -1 marks a unit nobody owns.
    /// </summary>
    public int[] Owners { get; private set; } = { 0, 0, -1, -1 };
    public int Players { get; private set; }
    public MM2OnlineParticipant[] Participants { get; private set; } = Array.Empty<MM2OnlineParticipant>();
    public int LobbyRevision { get; private set; }
    public bool IsHost { get { return LocalSeat == 0; } }
    public bool CanStart { get; private set; }
    public bool OwnRoomListed { get; private set; }
    public bool RoomListStale { get; set; }
    public CarrierKind[] CrewA { get; private set; }
    public CarrierKind[] CrewB { get; private set; }
    public CarrierKind[] LocalCrew {
        get { return LocalSide == 0 ? CrewA : CrewB; }
    }
    public CarrierKind[] RemoteCrew {
        get { return LocalSide == 0 ? CrewB : CrewA; }
    }
    public MM2TerrainKind Terrain { get; private set; }
    public string ArenaId { get; private set; } = "";
    public int Seed { get; private set; }
    public int LastAckedSeq { get; private set; }
    public int MatchNumber { get; private set; }
    public int FirstUnit { get; private set; }
    public bool RematchRequested { get; private set; }
    public int RematchBy { get; private set; } = -1;
    public string RematchStatus { get; private set; } = "";
    /// <summary>
    /// Needs doneMatch equal to MatchNumber, so a rematch can only be asked for after ReportDone
    /// has sent the done message for this match.
    /// </summary>
    public bool CanRematchInRoom { get { return MatchLive && MatchNumber > 0 && doneMatch == MatchNumber; } }
    public bool MatchLive {
        get { return MatchReady && !Ended && link != null && link.State == MM2OnlineTransport.Phase.Open; }
    }
    public bool JoiningRoom { get { return pending != null; } }
    /// <summary>
    /// Last match number whose done message was sent successfully; 0 before any.
    /// </summary>
    private int doneMatch;
    /// <summary>
    /// Set when a rematch start arrives; while true, Queue holds incoming moves and Update calls
    /// TryStartRematch to restart the duel.
    /// </summary>
    private bool rematchStartPending;
    public int OwnerOfUnit(int unit) {
        if (unit < 0 || unit >= Owners.Length) return -1;
        return Owners[unit];
    }
    /// <summary>
    /// Counts how many of the four units belong to the seat, for example 2 for a host who owns
    /// units 0 and 1.
    /// </summary>
    public int CarrierCount(int seat) {
        int count = 0;
        foreach (int owner in Owners) if (owner == seat) count++;
        return count;
    }
    public string Person(int seat) { return MM2RoomAlias.ForSeat(YourCode, seat); }
    /// <summary>
    /// The welcome and join waits use WelcomeTimeout + 8, so both give up after 16 seconds without
    /// an answer.
    /// </summary>
    public const float ConnectTimeout = 8f;
    public const float WelcomeTimeout = 8f;
    public const float PingInterval = 5f;
    public const float SilenceTimeout = 20f;

    private MM2OnlineTransport link;
    private MM2Duel duel;
    /// <summary>
    /// Moves that arrive before a duel can take them; Queue limits it to 256 entries.
    /// </summary>
    private readonly Queue<MM2OnlineWire> early = new Queue<MM2OnlineWire>();
    /// <summary>
    /// welcomed is set once the service's welcome is accepted; creating marks a room opened by this
    /// client, so only such a room can report OwnRoomListed; startPending blocks repeat start
    /// requests until a lobby or error message clears it.
    /// </summary>
    private bool welcomed, creating, listedJoin, startPending;
    /// <summary>
    /// A separate transport for a join in progress, so the current room stays connected until the
    /// new room confirms the local seat.
    /// </summary>
    private MM2OnlineTransport pending;
    private string pendingCode;
    private int pendingSeat = -1;
    private float pendingStarted;
    private float started, lastPing;
    private int sendSeq, pingCounter;

    public void CreateRoom() { CreateRoom(true); }
    /// <summary>
    /// Ignored while a link or a join already exists. The open flag goes into the room URI, and
    /// whether the room is listed is taken later from the welcome.
    /// </summary>
    public void CreateRoom(bool open) {
        if (link != null || pending != null) return;
        if (!MM2OnlineConfig.TryGetServiceUri(out Uri uri, out string reason)) {
            Error = reason;
            return;
        }
        creating = true;
        Open(MM2OnlineConfig.Rooms(uri, null, open));
        Status = "Opening your room…";
    }
    /// <summary>
    /// Resets the connection flags and starts the clock that the welcome timeout in Update measures
    /// from.
    /// </summary>
    private void Open(Uri uri) {
        Error = "";
        Ended = false;
        Busy = true;
        welcomed = false;
        started = lastPing = Time.realtimeSinceStartup;
        link = new MM2OnlineTransport();
        link.Start(uri, TimeSpan.FromSeconds(ConnectTimeout));
    }
    /// <summary>
    /// Checks run in order: no join during a match, the code must normalize, joining the room
    /// already held does nothing, and no join starts while busy or while a start request is out.
    /// The current link stays open during the join.
    /// </summary>
    public void JoinRoom(string code) {
        if (MatchReady) { Error = "Leave the match before joining another room."; return; }
        string normalized = MM2OnlineCode.Normalize(code);
        if (normalized == null) { Error = "This invitation is not valid."; return; }
        if (normalized == MM2OnlineCode.Normalize(YourCode)) return;
        if (Busy || pending != null || startPending) return;
        if (!MM2OnlineConfig.TryGetServiceUri(out Uri uri, out string reason)) {
            Error = reason;
            return;
        }
        Error = "";
        Busy = true;
        pendingCode = normalized;
        pendingSeat = -1;
        pendingStarted = Time.realtimeSinceStartup;
        pending = new MM2OnlineTransport();
        pending.Start(MM2OnlineConfig.Rooms(uri, normalized), TimeSpan.FromSeconds(ConnectTimeout));
        Status = "Joining room…";
    }
    public void JoinListedRoom(string code) {
        JoinRoom(code);
        // Records whether the join actually began, since JoinRoom leaves Busy false when it
        // refuses.
        listedJoin = Busy;
    }
    public void SubmitCrew(CarrierKind[] crew) {
        // Crews are never taken from the client; they come only from the room's start message.
        Error = "Carriers are chosen by the room when the host starts."; }
    public MM2TerrainKind RematchAvoidTerrain { get; private set; }
    public string RematchAvoidArena { get; private set; } = "";
    public void SetRematchAvoid(string arena, MM2TerrainKind terrain) {
        RematchAvoidArena = arena ?? ""; RematchAvoidTerrain = terrain;
    }
    /// <summary>
    /// Sends the lobby revision and the arena and terrain to avoid. startPending becomes true only
    /// if the send succeeded, and it then blocks another start until a lobby or error message.
    /// </summary>
    public bool StartMatch() {
        if (!IsHost || !CanStart || Busy || startPending || link == null) return false;
        startPending = link.Send(MM2OnlineProtocol.StartMatch(LobbyRevision,
                                                              RematchAvoidArena,
                                                              RematchAvoidTerrain));
        return startPending;
    }
    public bool SetTeams(int[] owners) {
        // Team changes are only sent by the host of a full four-player room before a match, with
        // no join or start in progress.
        return IsHost && Players == 4 && !MatchReady && !Busy && !startPending &&
               link != null && link.Send(MM2OnlineProtocol.Teams(owners));
    }
    /// <summary>
    /// Cancels any join, leaves the room, detaches the duel and resets the room, match and rematch
    /// fields.
    /// </summary>
    public void LeaveRoom() {
        CancelJoin();
        Close();
        if (duel != null) { duel.NetworkDetach(); duel = null; }
        early.Clear();
        Status = Error = YourCode = "";
        Connected = Busy = MatchReady = Ended = CanStart = startPending = listedJoin = OwnRoomListed = false;
        LocalSeat = -1;
        LobbyRevision = sendSeq = LastAckedSeq = Players = 0;
        Owners = new[] { 0, 0, -1, -1 };
        Participants = Array.Empty<MM2OnlineParticipant>();
        CrewA = CrewB = null;
        ArenaId = RematchAvoidArena = "";
        FirstUnit = doneMatch = 0; MatchNumber = 0; rematchStartPending = false;
        RematchBy = -1; RematchRequested = false; RematchStatus = "";
    }
    internal void ReportDone() {
        if (!MatchLive || MatchNumber < 1 || doneMatch == MatchNumber) return;
        // doneMatch moves only after a successful send, so a failed send lets a later call try
        // again, and each match is reported at most once.
        if (link.Send(MM2OnlineProtocol.Done(MatchNumber))) doneMatch = MatchNumber;
    }
    public bool RequestRematch() {
        if (!CanRematchInRoom) return false;
        // Returns true without sending when this client or another seat has already asked, since
        // RematchBy is set from the room's rematch message.
        if (RematchRequested || RematchBy >= 0) return true;
        if (!link.Send(MM2OnlineProtocol.Rematch(MatchNumber))) {
            EndWith("Connection lost before the rematch request could be sent."); return false;
        }
        RematchRequested = true;
        RematchStatus = "Rematch requested. Starting as soon as everyone sees the result.";
        return true;
    }
    private void Close() {
        if (link == null) return;
        // The leave message goes out only on an open transport; the transport is closed either
        // way.
        if (link.State == MM2OnlineTransport.Phase.Open) link.Send("{\"t\":\"leave\"}");
        link.Close("leave");
        link = null;
    }

    public string InviteLink {
        get {
            string code = MM2OnlineCode.Normalize(YourCode);
            // Empty when YourCode does not normalize or when no public link is returned.
            return code == null ? "" : MM2InviteRouting.PublicLink(code) ?? "";
        }
    }
    public void CopyCode() { ShareCode(); }
    public void ShareCode() {
        if (InviteLink.Length == 0) return;
        bool shared = false;
        // An exception from sharing counts as not shared, so the user sees the same error.
        try { shared = MM2MacShare.ShareCode(InviteLink); } catch (Exception) { }
        if (!shared) Error = "Sharing is unavailable on this device.";
    }

    private void CancelJoin() {
        if (pending != null) {
            if (pending.State == MM2OnlineTransport.Phase.Open) pending.Send("{\"t\":\"leave\"}");
            pending.Close("leave");
            pending = null;
        }
        pendingCode = null; pendingSeat = -1;
    }

    /// <summary>
    /// Only the join is dropped; an existing link is kept, and the status line depends on whether
    /// that room is still connected.
    /// </summary>
    private void JoinFailed(string reason) {
        CancelJoin(); Busy = false;
        Error = string.IsNullOrEmpty(reason)
            ? "That room is no longer available." : reason;
        RoomListStale = true;
        Status = Connected ? (IsHost ? "Invite someone to join." : "Waiting for the host to start.") : "Room unavailable";
    }
    /// <summary>
    /// Reads the pending transport in order. A welcome is checked and answered with hello; a lobby
    /// that lists the local seat as ready completes the join; error, closed or start before that
    /// fails it. After the queue is empty, a closed transport or 16 seconds without completion also
    /// fails the join.
    /// </summary>
    private void PollJoin() {
        MM2OnlineTransport candidate = pending;
        if (candidate == null) return;
        while (candidate.TryReceive(out string text)) {
            MM2OnlineWire wire = MM2OnlineProtocol.Parse(text);
            if (wire == null) continue;
            if (wire.t == "welcome") {
                // A joiner must get seat 1 to 3, since seat 0 is the host, and the code in the
                // welcome must match the code that was asked for.
                if (wire.protocol != MM2OnlineProtocol.Version ||
                    wire.build != MM2OnlineProtocol.Build || wire.capacity != 4 ||
                    wire.seat < 1 || wire.seat > 3 ||
                    MM2OnlineCode.Normalize(wire.code) != pendingCode) {
                    JoinFailed("This room needs a compatible Moon Mail service."); return;
                }
                pendingSeat = wire.seat;
                candidate.Send(MM2OnlineProtocol.Hello(MM2OnlineProtocol.Build));
            } else if (wire.t == "lobby") {
                // A lobby before the welcome has no seat to check against, so it fails the join.
                if (pendingSeat < 0 || !ValidLobby(wire, pendingSeat)) {
                    JoinFailed("This room sent invalid team assignments."); return;
                }
                bool joined = false;
                foreach (MM2OnlineParticipant p in wire.participants)
                    if (p.seat == pendingSeat) joined = p.ready;
                if (!joined) continue;

                // Leaves the old room first, then takes the candidate as the link and resets the
                // move sequence and queued moves for the new room.
                Close(); link = candidate; pending = null; creating = false;
                welcomed = true; Ended = false;
                YourCode = MM2OnlineCode.Format(pendingCode); LocalSeat = pendingSeat;
                pendingCode = null; pendingSeat = -1;
                OwnRoomListed = false; sendSeq = LastAckedSeq = 0; early.Clear();
                started = lastPing = Time.realtimeSinceStartup; Error = "";
                ApplyLobby(wire); RoomListStale = true; return;
            }
            else if (wire.t == "error" || wire.t == "closed" || wire.t == "start") {
                JoinFailed(wire.t == "error" && !string.IsNullOrEmpty(wire.message)
                    ? wire.message : "That room is no longer available."); return;
            }
        }
        if (candidate.State == MM2OnlineTransport.Phase.Closed) {
            JoinFailed("Couldn't join that room. It may be full or closed."); return;
        }
        if (Time.realtimeSinceStartup - pendingStarted > WelcomeTimeout + 8f)
            JoinFailed("The room did not answer. Try another room.");
    }

    /// <summary>
    /// Hands the duel every queued move in the order it arrived.
    /// </summary>
    internal void AttachDuel(MM2Duel target) {
        duel = target;
        while (early.Count > 0) duel.NetworkReceive(early.Dequeue());
    }
    internal void DetachDuel(MM2Duel target) { if (duel == target) duel = null; }

    /// <summary>
    /// The message carries sendSeq + 1, and sendSeq is only advanced after a successful send: with
    /// sendSeq 4 the move goes out as 5 and sendSeq becomes 5. Without a given unit it uses the
    /// duel's active player, or 0 with no duel.
    /// </summary>
    internal bool SendAct(string kind, int turn, int[] f, int[] i, int next = 0,
                          int side = 0, int over = -1, int unit = -1) {
        if (!MatchLive) return false;
        if (unit < 0) unit = duel != null ? duel.ActivePlayer : 0;
        if (!link.Send(MM2OnlineProtocol.Act(kind, sendSeq + 1, turn, f, i, next, side, over, unit, MatchNumber))) {
            EndWith("Connection lost before the move could be sent."); return false; }
        sendSeq++; return true;
    }

    private void Update() {
        // Runs first, so a join that completes this frame puts its transport in link before the
        // loop reads it.
        PollJoin();
        // The loop runs at most once; break is its early exit. Handle, Lost or TryStartRematch can
        // close or replace link, so each link != current check stops the loop from using a transport
        // that is no longer current.
        for (MM2OnlineTransport current = link; current != null;) {
            while (current.TryReceive(out string text)) {
                MM2OnlineWire wire = MM2OnlineProtocol.Parse(text);
                if (wire != null) Handle(wire);
                if (link != current) break;
            }
            if (link != current) break;

            float now = Time.realtimeSinceStartup;
            if (current.State == MM2OnlineTransport.Phase.Closed) { Lost(current.CloseReason); break; }
            // Applies only before the welcome; after that, closure or silence ends the session.
            if (!welcomed && now - started > WelcomeTimeout + 8f) { Lost("The service did not answer."); break; }
            TryStartRematch();
            if (link != current) break;
            if (current.State == MM2OnlineTransport.Phase.Open) {
                // A ping goes out every 5 seconds, and more than 20 seconds since the last
                // received message counts as a lost connection.
                if (now - lastPing > PingInterval) {
                    lastPing = now;
                    current.Send(MM2OnlineProtocol.Ping(++pingCounter));
                }
                if ((DateTime.UtcNow - current.LastReceiveUtc).TotalSeconds > SilenceTimeout) {
                    Lost("The connection went quiet."); break;
                }
            }
            break;
        }
    }
    private void Handle(MM2OnlineWire w) {
        switch (w.t) {
            case "welcome":
                // Unlike a joiner, a room opened by this client accepts any seat from 0 to 3 and
                // only checks that the code normalizes.
                if (w.protocol != MM2OnlineProtocol.Version ||
                    w.build != MM2OnlineProtocol.Build ||
                    w.capacity != 4 || w.seat < 0 || w.seat > 3 || MM2OnlineCode.Normalize(w.code) == null) {
                    EndWith("This room needs a compatible Moon Mail service."); break;
                }
                welcomed = true; LocalSeat = w.seat; YourCode = MM2OnlineCode.Format(w.code);
                OwnRoomListed = creating && w.open;
                link.Send(MM2OnlineProtocol.Hello(MM2OnlineProtocol.Build)); break;
            case "lobby": ApplyLobby(w); break;
            case "start": ReceiveMatchStart(w); break;
            case "act":
                // Echoes of this seat's own moves and messages from another match number are
                // dropped.
                if (!MatchReady || w.from == LocalSeat || w.match != MatchNumber) break;
                Queue(w); break;
            case "turn":
                if (!MatchReady || w.match != MatchNumber) break;
                Queue(w); break;
            case "rematch":
                // A rematch message for the current live match records which seat asked and sets
                // the shared status line.
                if (!MatchReady || Ended || w.match != MatchNumber || w.by < 0 || w.by > 3) break; RematchBy = w.by;
                RematchStatus = w.by == LocalSeat
                    ? "Rematch requested. Starting as soon as everyone sees the result."
                    : Person(w.by) + " asked for a rematch. Starting as soon as everyone sees the result.";
                break;
            // Max keeps an ack that arrives late from lowering LastAckedSeq.
            case "ack": LastAckedSeq = Math.Max(LastAckedSeq, w.seq); break;
            case "error":
                // During a match the error ends the session, before the first lobby it counts as a
                // lost connection, and otherwise it is only shown in Error.
                startPending = false;
                Error = string.IsNullOrEmpty(w.message)
                    ? "The room refused that action (" + w.code + ")." : w.message;
                if (MatchReady) EndWith("The service rejected a move (" + w.code + "). Match stopped.");
                else if (!Connected) Lost(Error);
                break;
            case "closed": EndWith(w.reason == "expired"
                    ? "The room expired." : "The room closed (" + w.reason + ")."); break;
        }
    }

    private void Queue(MM2OnlineWire w) {
        // While a rematch is starting, moves are held even if a duel is attached; past 256 held
        // moves the session ends.
        if (duel != null && !rematchStartPending) duel.NetworkReceive(w);
        else if (early.Count < 256) early.Enqueue(w);
        else EndWith("Too many pending moves. Match stopped.");
    }
    /// <summary>
    /// Checks the lobby's shape, then that seats are unique and within 0 to 3, the host and the
    /// local seat are present, and each unit's team (unit / 2) matches its owner's team. Carrier
    /// counts: in two-player rooms each seat owns 2; in three-player rooms the host owns 2 and the
    /// others 1 each; in four-player rooms each owns 1. A lone host owns units 0 and 1 while units
    /// 2 and 3 stay -1.
    /// </summary>
    public static bool ValidLobby(MM2OnlineWire w, int localSeat) {
        if (w == null || w.phase != "lobby" || w.capacity != 4 || w.players < 1 ||
            w.players > 4 || w.locked || w.participants == null || w.participants.Length != w.players ||
            w.owners == null || w.owners.Length != 4) return false;
        HashSet<int> seats = new HashSet<int>(); bool host = false, self = false;
        foreach (MM2OnlineParticipant p in w.participants) {
            if (p == null || p.seat < 0 || p.seat > 3 || !seats.Add(p.seat) || p.team < 0 || p.team > 1) return false;
            host |= p.seat == 0;
            self |= p.seat == localSeat;
        }
        if (!host || !self) return false;
        foreach (MM2OnlineParticipant p in w.participants) {
            int carriers = 0;
            for (int i = 0; i < 4; i++) if (w.owners[i] == p.seat) {
                if (i / 2 != p.team) return false; carriers++;
            }
            if (carriers != (w.players < 4 && p.seat == 0 ? 2 : (w.players == 2 ? 2 : 1))) return false;
        }
        for (int i = 0; i < 4; i++) if (!seats.Contains(w.owners[i]) &&
                !(w.players == 1 && i >= 2 && w.owners[i] == -1)) return false;
        // Unit 0 must be the host's, except that a full room may give the host unit 1 instead.
        return w.owners[0] == 0 || (w.players == 4 && w.owners[1] == 0);
    }
    private void ApplyLobby(MM2OnlineWire w) {
        // A lobby arriving during a match counts as invalid and ends the session.
        if (MatchReady || !ValidLobby(w, LocalSeat)) {
            EndWith("Invalid room assignments. Reopen the room."); return;
        }
        Players = w.players; Owners = (int[])w.owners.Clone(); Participants = w.participants;
        LobbyRevision = w.revision;
        // Busy stays true while a join is pending, and starting needs the room's permission and at
        // least two players.
        Connected = true; Busy = pending != null; CanStart = w.canStart && Players >= 2; startPending = false; listedJoin = false;
        Status = Busy ? "Joining room…" : (IsHost ? (CanStart ? "Start when everyone is ready." : "Invite someone to join.")
                                                  : "Waiting for the host to start.");
    }
    private void ReceiveMatchStart(MM2OnlineWire w) {
        // A start message drops any join in progress.
        CancelJoin(); Busy = false;
        bool rematch = MatchReady;
        // A first start must be match 1 and not a rematch; a rematch must be the next match
        // number, after this client has reported the current match done.
        bool valid = rematch
            ? (w.rematch && w.match == MatchNumber + 1 && !Ended && doneMatch == MatchNumber)
            : (!w.rematch && w.match == 1);
        if (!valid ||
            w.protocol != MM2OnlineProtocol.Version || w.build != MM2OnlineProtocol.Build ||
            w.players != Players || Players < 2 || Players > 4 || w.seed < 0 ||
            w.first < 0 || w.first > 3 || w.turn != 1 || w.unit != w.first || w.side != w.first / 2 ||
            w.aliveMask != 15 || !ValidCrew(w.crewA) || !ValidCrew(w.crewB) || w.owners == null || w.owners.Length != 4) {
            EndWith("The room sent an invalid match setup."); return;
        }
        // CrewA and CrewB are set before MatchReady turns true, so they exist here; a rematch must
        // keep both crews unchanged.
        if (rematch && (CrewA[0] != (CarrierKind)w.crewA[0] || CrewA[1] != (CarrierKind)w.crewA[1] ||
                        CrewB[0] != (CarrierKind)w.crewB[0] || CrewB[1] != (CarrierKind)w.crewB[1])) {
            EndWith("The room changed crews for the rematch."); return;
        }
        HashSet<int> carriers = new HashSet<int>();
        foreach (int k in w.crewA) carriers.Add(k); foreach (int k in w.crewB) carriers.Add(k);
        // Unit ownership must equal the last lobby exactly.
        for (int i = 0; i < 4; i++) if (w.owners[i] != Owners[i]) {
            EndWith("The room changed teams while starting."); return;
        }
        // Four distinct kinds across both crews, the first unit owned as stated, and an arena and
        // terrain that pass the same filters as PickCell.
        if (carriers.Count != 4 || w.owner != Owners[w.first] ||
            !Enum.IsDefined(typeof(MM2TerrainKind), w.terrain) ||
            !MM2TerrainSelection.OnlineEligible(w.arena, (MM2TerrainKind)w.terrain) ||
            !MM2TerrainSelection.Supported(w.arena, (MM2TerrainKind)w.terrain) ||
            !MM2Spacing.Fits(MM2TerrainSelection.CellId(w.arena, (MM2TerrainKind)w.terrain),
                             MM2SpacingOption.Uniform30)) {
            EndWith("This match setup is not supported by this build."); return;
        }
        CrewA = new[] { (CarrierKind)w.crewA[0], (CarrierKind)w.crewA[1] };
        CrewB = new[] { (CarrierKind)w.crewB[0], (CarrierKind)w.crewB[1] };
        ArenaId = w.arena;
        Terrain = (MM2TerrainKind)w.terrain; Seed = w.seed;
        MatchReady = true; CanStart = false; OwnRoomListed = false; Status = "Starting match…";
        RematchAvoidArena = "";
        MatchNumber = w.match; FirstUnit = w.first; RematchBy = -1; RematchRequested = false; RematchStatus = "";
        // On a rematch, moves queued for the old match are dropped and Update is left to restart
        // the duel.
        if (!rematch) return;
        early.Clear(); rematchStartPending = true;
    }
    private void TryStartRematch() {
        if (!rematchStartPending || !MatchLive) return;
        if (duel == null) { rematchStartPending = false; EndWith("The rematch could not start: the match is not attached."); return; }
        if (!RematchAssetsReady()) return;
        // The flag is cleared before the call, so a failed restart is not tried again.
        rematchStartPending = false;
        if (!duel.NetworkRematchStart(out string reason)) EndWith("The rematch could not start: " + reason);
    }
    private bool RematchAssetsReady() {
        return true; }
    /// <summary>
    /// Also marks the room list stale so it will be loaded again.
    /// </summary>
    private void Lost(string reason) { EndWith(reason); RoomListStale = true; }
    /// <summary>
    /// Shared teardown: clears rematch and connection flags, shows the message, tells the duel
    /// before the link closes, and leaves YourCode, LocalSeat and Owners as they were.
    /// </summary>
    private void EndWith(string message) {
        CancelJoin();
        Ended = true; rematchStartPending = false; RematchRequested = false; RematchBy = -1; RematchStatus = "";
        CanStart = MatchReady = Busy = Connected = false;
        Error = Status = message;
        if (duel != null) duel.NetworkConnectionLost(message);
        Close(); OwnRoomListed = false;
    }
    public static bool ValidCrew(CarrierKind[] crew) { return MM2CrewSelection.ValidCrew(crew); }

    private static bool ValidCrew(int[] crew) {
        // Needs exactly two entries, cast to CarrierKind before the shared crew check.
        return crew != null && crew.Length == 2 && ValidCrew(new[] { (CarrierKind)crew[0], (CarrierKind)crew[1] });
    }

    /// <summary>
    /// Builds every public arena and terrain pair that passes the online, support and spacing
    /// checks and picks one at random; with none it returns false with an empty arena and Standard
    /// terrain.
    /// </summary>
    public static bool PickCell(out string arena, out MM2TerrainKind terrain) {
        var cells = new List<KeyValuePair<string, MM2TerrainKind>>();
        foreach (string id in MM2ArenaCatalog.PublicIds) foreach (MM2TerrainKind kind in MM2TerrainSelection.PublicKinds)
            if (MM2TerrainSelection.OnlineEligible(id, kind) && MM2TerrainSelection.Supported(id, kind) &&
                MM2Spacing.Fits(MM2TerrainSelection.CellId(id, kind), MM2SpacingOption.Uniform30))
                cells.Add(new KeyValuePair<string, MM2TerrainKind>(id, kind));
        arena = "";
        terrain = MM2TerrainKind.Standard;
        if (cells.Count == 0) return false;
        KeyValuePair<string, MM2TerrainKind> chosen = cells[RandomInt(cells.Count)];
        arena = chosen.Key;
        terrain = chosen.Value;
        return true;
    }

    private static int RandomInt(int exclusiveMax) {
        byte[] bytes = new byte[4];
        using (var random = System.Security.Cryptography.RandomNumberGenerator.Create()) {
            // Rejection sampling stops modulo bias: for exclusiveMax 3, uint.MaxValue % 3 is 0, so
            // the limit is uint.MaxValue, only that one value is drawn again, and the 4294967295
            // values kept divide evenly by 3.
            uint limit = uint.MaxValue - (uint.MaxValue % (uint)exclusiveMax);
            uint value;
            do { random.GetBytes(bytes); value = BitConverter.ToUInt32(bytes, 0); }
            while (value >= limit);
            return (int)(value % (uint)exclusiveMax);
        }
    }
    /// <summary>
    /// Destroying the component or quitting leaves the room, which sends leave on an open link.
    /// </summary>
    private void OnDestroy() { LeaveRoom(); }
    private void OnApplicationQuit() { LeaveRoom(); }
}
}
