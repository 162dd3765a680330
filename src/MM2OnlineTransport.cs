using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Moonmail2 {
/// <summary>
/// One WebSocket connection to one room, carrying UTF-8 text messages (one JSON object each).
/// Every public member is meant for the main thread, returns at once and never throws; the socket
/// itself runs on background tasks that touch no Unity API. MM2OnlineSession polls it each frame.
/// </summary>
public sealed class MM2OnlineTransport {
    // Idle until Start; Closing while a local Close flushes. Once the connection ended by itself,
    // State still says Open while received messages wait, so a final "closed" or "error" is read
    // before State says Closed.
    public enum Phase { Idle, Connecting, Open, Closing, Closed }
    /// <summary>
    /// The longest message kept, in characters: the limit MM2OnlineProtocol.Parse accepts.
    /// </summary>
    public const int MaxReceiveChars = 65536;
    /// <summary>
    /// Received messages not yet taken by TryReceive. Overflow closes the connection instead of
    /// dropping a move.
    /// </summary>
    public const int MaxQueued = 4096;
    // Local Close: how long the queued sends and the closing handshake may take before the socket
    // is aborted.
    private const int CloseMilliseconds = 2000;

    private readonly ConcurrentQueue<string> inbox = new ConcurrentQueue<string>();
    private readonly ConcurrentQueue<byte[]> outbox = new ConcurrentQueue<byte[]>();
    // Released once per Send, per Close and when the receive side ends, so the send loop wakes.
    private readonly SemaphoreSlim wake = new SemaphoreSlim(0);
    // Cancels the connect on Close, and every send and receive once the connection must stop.
    private readonly CancellationTokenSource stop = new CancellationTokenSource();
    private readonly object gate = new object();
    private volatile int phase = (int)Phase.Idle;
    private volatile bool closeRequested;
    private int started, queued;
    private long lastReceiveTicks = DateTime.UtcNow.Ticks;
    private string closeReason = "", closeDescription = "leave";

    public Phase State {
        get {
            // Closed is reported only once the inbox is empty. The network side queues a message
            // before it marks the connection closed, so reading phase first cannot miss one.
            Phase now = (Phase)phase;
            return now == Phase.Closed && !inbox.IsEmpty ? (closeRequested ? Phase.Closing : Phase.Open) : now;
        }
    }
    /// <summary>
    /// "" until the connection ends, then a sentence that can be shown to the player.
    /// </summary>
    public string CloseReason { get { lock (gate) return closeReason; } }
    /// <summary>
    /// Set when the connection opens and on every received message; the session's silence check
    /// compares it with DateTime.UtcNow.
    /// </summary>
    public DateTime LastReceiveUtc {
        get { return new DateTime(Interlocked.Read(ref lastReceiveTicks), DateTimeKind.Utc); }
    }

    /// <summary>
    /// Begins connecting and returns at once. Only the first call counts. A connect that fails or
    /// takes longer than connectTimeout ends in Closed with a reason.
    /// </summary>
    public void Start(Uri uri, TimeSpan connectTimeout) {
        if (Interlocked.CompareExchange(ref started, 1, 0) != 0) return;
        lock (gate) {
            // Close before Start leaves nothing to connect.
            if (closeRequested) return;
            phase = (int)Phase.Connecting;
        }
        // Task.Run keeps the connect, and every continuation after it, off the main thread and
        // out of Unity's synchronization context.
        Task.Run(() => Run(uri, connectTimeout));
    }

    /// <summary>
    /// Queues one text message. False when the connection is not open, after Close, or for a
    /// message over MM2OnlineProtocol.MaxMessageBytes. Messages leave in call order; true only
    /// means accepted, and a later send failure closes the connection.
    /// </summary>
    public bool Send(string text) {
        if (text == null) return false;
        byte[] frame;
        try { frame = Encoding.UTF8.GetBytes(text); } catch (Exception) { return false; }
        if (frame.Length > MM2OnlineProtocol.MaxMessageBytes) return false;
        // The lock orders Send against Close, so everything accepted before Close is queued
        // before the send loop sees the close request.
        lock (gate) {
            if (closeRequested || phase != (int)Phase.Open) return false;
            outbox.Enqueue(frame);
        }
        wake.Release();
        return true;
    }

    /// <summary>
    /// Takes the oldest complete received message. Messages that arrived before the connection
    /// ended are still returned afterwards.
    /// </summary>
    public bool TryReceive(out string text) {
        if (inbox.TryDequeue(out text)) { Interlocked.Decrement(ref queued); return true; }
        text = null;
        return false;
    }

    /// <summary>
    /// Sends what is already queued, then closes. Idempotent; Send returns false from now on. A
    /// connect in progress is cancelled.
    /// </summary>
    public void Close(string reason) {
        bool connecting;
        lock (gate) {
            if (closeRequested || phase == (int)Phase.Closed) return;
            closeRequested = true;
            if (string.IsNullOrEmpty(closeReason))
                closeReason = string.IsNullOrEmpty(reason) || reason == "leave"
                    ? "You left the room." : "The connection was closed (" + reason + ").";
            if (!string.IsNullOrEmpty(reason)) closeDescription = reason;
            connecting = phase == (int)Phase.Connecting;
            if (phase == (int)Phase.Idle) phase = (int)Phase.Closed;
            else if (phase == (int)Phase.Open) phase = (int)Phase.Closing;
        }
        try {
            if (connecting) stop.Cancel();
            // The flush and the closing handshake get a deadline, so a dead link cannot keep the
            // background work alive, including during application quit.
            else stop.CancelAfter(CloseMilliseconds * 2);
        } catch (Exception) { }
        wake.Release();
    }

    private async Task Run(Uri uri, TimeSpan connectTimeout) {
        ClientWebSocket socket = null;
        try {
            socket = new ClientWebSocket();
            using (var timer = new CancellationTokenSource())
            using (var connect = CancellationTokenSource.CreateLinkedTokenSource(timer.Token, stop.Token)) {
                if (connectTimeout > TimeSpan.Zero) timer.CancelAfter(connectTimeout);
                try {
                    if (uri == null) throw new ArgumentNullException(nameof(uri));
                    await socket.ConnectAsync(uri, connect.Token).ConfigureAwait(false);
                } catch (Exception) {
                    End(timer.IsCancellationRequested ? "The online service did not answer in time."
                                                      : "Couldn't reach the online service.");
                    return;
                }
            }
            Interlocked.Exchange(ref lastReceiveTicks, DateTime.UtcNow.Ticks);
            lock (gate) { if (!closeRequested) phase = (int)Phase.Open; }
            Task receiving = Receive(socket);
            try {
                await Pump(socket, receiving).ConfigureAwait(false);
            } catch (Exception) {
                // A failed send ends the connection at once, so Send stops accepting messages.
                Fail(socket, "Connection lost.");
            }
            // After a local close the service answers with its own close frame, which ends the
            // receive loop; it gets a short wait before the socket is aborted.
            if (!receiving.IsCompleted)
                await Task.WhenAny(receiving, Task.Delay(CloseMilliseconds)).ConfigureAwait(false);
            // A close frame from the service is answered, which completes the handshake.
            if (socket.State == WebSocketState.CloseReceived) {
                try {
                    using (var answer = new CancellationTokenSource(CloseMilliseconds))
                        await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", answer.Token).ConfigureAwait(false);
                } catch (Exception) { }
            }
            End("Connection lost.");
        } catch (Exception) {
            End("Connection lost.");
        } finally {
            if (socket != null) { try { socket.Abort(); socket.Dispose(); } catch (Exception) { } }
        }
    }

    // The only sender, so frames leave in the order Send accepted them.
    private async Task Pump(ClientWebSocket socket, Task receiving) {
        while (true) {
            await wake.WaitAsync(stop.Token).ConfigureAwait(false);
            await Flush(socket).ConfigureAwait(false);
            if (closeRequested) {
                // Sends accepted just before Close are queued by now; they go out before the
                // close frame.
                await Flush(socket).ConfigureAwait(false);
                string description;
                lock (gate) description = Printable(closeDescription);
                if (socket.State == WebSocketState.Open)
                    await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, description, stop.Token).ConfigureAwait(false);
                return;
            }
            if (receiving.IsCompleted) return;
        }
    }

    private async Task Flush(ClientWebSocket socket) {
        while (outbox.TryDequeue(out byte[] frame)) {
            if (socket.State != WebSocketState.Open) return;
            await socket.SendAsync(new ArraySegment<byte>(frame), WebSocketMessageType.Text, true, stop.Token).ConfigureAwait(false);
        }
    }

    private async Task Receive(ClientWebSocket socket) {
        var buffer = new byte[8192];
        var message = new MemoryStream();
        try {
            while (true) {
                WebSocketReceiveResult result =
                    await socket.ReceiveAsync(new ArraySegment<byte>(buffer), stop.Token).ConfigureAwait(false);
                if (result.MessageType == WebSocketMessageType.Close) {
                    string said = socket.CloseStatusDescription;
                    SetReason(string.IsNullOrEmpty(said) ? "The online service closed the connection."
                                                         : "The online service closed the connection (" + said + ").");
                    return;
                }
                // Binary frames are read to their end and dropped.
                if (result.MessageType != WebSocketMessageType.Text) {
                    if (result.EndOfMessage) message.SetLength(0);
                    continue;
                }
                message.Write(buffer, 0, result.Count);
                // UTF-8 needs at most three bytes per UTF-16 character, so this bounds the
                // character count checked below.
                if (message.Length > MaxReceiveChars * 3L) { Fail(socket, "The online service sent a message that was too long."); return; }
                if (!result.EndOfMessage) continue;
                string text = Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length);
                message.SetLength(0);
                if (text.Length > MaxReceiveChars) { Fail(socket, "The online service sent a message that was too long."); return; }
                if (Interlocked.Increment(ref queued) > MaxQueued) { Fail(socket, "The online service sent too many messages."); return; }
                inbox.Enqueue(text);
                Interlocked.Exchange(ref lastReceiveTicks, DateTime.UtcNow.Ticks);
            }
        } catch (Exception) {
            SetReason("Connection lost.");
        } finally {
            // Wakes the send loop so it notices the receive side has ended.
            try { wake.Release(); } catch (Exception) { }
        }
    }

    // A close frame's description may hold at most 123 UTF-8 bytes; printable ASCII up to 100
    // characters always fits.
    private static string Printable(string text) {
        var b = new StringBuilder();
        foreach (char c in text) if (c >= 32 && c <= 126 && b.Length < 100) b.Append(c);
        return b.ToString();
    }

    private void Fail(ClientWebSocket socket, string reason) {
        SetReason(reason);
        try { socket.Abort(); } catch (Exception) { }
    }

    private void SetReason(string reason) {
        lock (gate) if (string.IsNullOrEmpty(closeReason)) closeReason = reason;
    }

    // The reason is kept only if none was set yet; the phase flips after every received message
    // was queued. closeRequested stays as it was: it marks a local Close only.
    private void End(string reason) {
        lock (gate) {
            if (string.IsNullOrEmpty(closeReason)) closeReason = reason;
            phase = (int)Phase.Closed;
        }
        try { stop.Cancel(); } catch (Exception) { }
    }
}
}
