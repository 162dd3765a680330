// Stand-in for the game's online room service (protocol 3): rooms, seats, and relaying of moves.
//
// Start:   dotnet run --project stubs/RoomService -- 8787
//     or:  dotnet run --project stubs/RoomService -- --port 8787      (also --port=8787)
// It listens on 127.0.0.1 only, plain ws/http. With no port it uses 8787; port 0 takes a free
// one. Once listening it prints one line: "RoomService listening on http://127.0.0.1:PORT".
// Point the game at it with --moonmail-online-url=ws://127.0.0.1:PORT (or the environment
// variable MOONMAIL_ONLINE_URL).
//
// Routes, all on the one host:port that MM2OnlineConfig derives both URLs from:
//   WebSocket /v3/rooms              create a listed room; /v3/rooms?open=0 an unlisted one
//   WebSocket /v3/rooms/{code}       join the room with that code
//   GET       /v3/open-rooms?build=B&protocol=3[&exclude=CODE]   listed rooms still in the lobby
// Room.cs holds the rooms and every message.
using System;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace RoomService {
static class Program {
    public const int DefaultPort = 8787;

    static int Main(string[] args) {
        if (!TryPort(args, out int port)) {
            Console.Error.WriteLine("usage: RoomService [PORT | --port PORT]   (default " + DefaultPort + ")");
            return 2;
        }
        // The command line is not handed to ASP.NET, so only the port above configures it.
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = Array.Empty<string>() });
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, port));
        WebApplication app = builder.Build();
        app.UseWebSockets(new WebSocketOptions { KeepAliveInterval = TimeSpan.FromSeconds(15) });
        app.Map("/v3/rooms", (HttpContext c) => Connection.Run(c, null));
        app.Map("/v3/rooms/{code}", (HttpContext c, string code) => Connection.Run(c, code));
        app.MapGet("/v3/open-rooms", (HttpContext c) => Results.Text(
            Room.OpenRooms(c.Request.Query["build"], c.Request.Query["protocol"], c.Request.Query["exclude"]),
            "application/json"));
        app.Start();
        foreach (string address in app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>().Addresses)
            Console.WriteLine("RoomService listening on " + address);
        app.WaitForShutdown();
        return 0;
    }

    static bool TryPort(string[] args, out int port) {
        port = DefaultPort;
        string text = null;
        if (args.Length == 1 && args[0].StartsWith("--port=", StringComparison.Ordinal)) text = args[0].Substring(7);
        else if (args.Length == 2 && args[0] == "--port") text = args[1];
        else if (args.Length == 1) text = args[0];
        else if (args.Length != 0) return false;
        return text == null || int.TryParse(text, out port) && port >= 0 && port <= 65535;
    }

    public static void Log(string line) { Console.WriteLine(DateTime.UtcNow.ToString("HH:mm:ss.fff") + " " + line); }
}

// One WebSocket. Room code runs under the room's lock and only queues text here; the send loop
// writes the queue in order, so every seat sees one room's messages in the order they were made.
sealed class Client {
    // Silence longer than this drops the connection. Clients ping every 5 s.
    public static readonly TimeSpan Silence = TimeSpan.FromSeconds(30);
    public const int MaxMessageBytes = 8192;
    private readonly WebSocket socket;
    private readonly Channel<string> queue = Channel.CreateUnbounded<string>(new UnboundedChannelOptions { SingleReader = true });

    public Client(WebSocket socket) { this.socket = socket; }
    public void Send(string text) { queue.Writer.TryWrite(text); }
    // Whatever is queued still goes out, then a close frame.
    public void Finish() { queue.Writer.TryComplete(); }

    public async Task SendLoop() {
        try {
            await foreach (string text in queue.Reader.ReadAllAsync()) {
                using var limit = new CancellationTokenSource(TimeSpan.FromSeconds(10));
                await socket.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, limit.Token);
            }
            if (socket.State == WebSocketState.Open || socket.State == WebSocketState.CloseReceived) {
                using var limit = new CancellationTokenSource(TimeSpan.FromSeconds(2));
                await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", limit.Token);
            }
        } catch (Exception) { }
    }

    // Returns null when the peer closed, failed, went silent or sent an oversized message.
    public async Task<string> Receive() {
        var buffer = new byte[MaxMessageBytes];
        int length = 0;
        try {
            while (true) {
                using var limit = new CancellationTokenSource(Silence);
                WebSocketReceiveResult r = await socket.ReceiveAsync(new ArraySegment<byte>(buffer, length, buffer.Length - length), limit.Token);
                if (r.MessageType == WebSocketMessageType.Close) return null;
                length += r.Count;
                if (!r.EndOfMessage) {
                    if (length == buffer.Length) return null;
                    continue;
                }
                if (r.MessageType == WebSocketMessageType.Text) return Encoding.UTF8.GetString(buffer, 0, length);
                length = 0;
            }
        } catch (Exception) { return null; }
    }

    public void Abort() { try { socket.Abort(); } catch (Exception) { } }
}

static class Connection {
    public static async Task Run(HttpContext context, string code) {
        if (!context.WebSockets.IsWebSocketRequest) {
            context.Response.StatusCode = 400;
            await context.Response.WriteAsync("WebSocket only");
            return;
        }
        using WebSocket socket = await context.WebSockets.AcceptWebSocketAsync();
        var client = new Client(socket);
        Task sending = client.SendLoop();
        // A refused join gets an error and a close, and no seat.
        Seat seat = code == null ? Room.Create(client, context.Request.Query["open"] != "0") : Room.Join(client, code);
        Task<string> next = client.Receive();
        while (true) {
            if (await Task.WhenAny(next, sending) == sending) {
                // The service closed this connection: wait briefly for the client's close frame.
                await Task.WhenAny(next, Task.Delay(2000));
                break;
            }
            string text = next.Result;
            if (text == null) break;
            seat?.Room.Receive(seat, text);
            next = client.Receive();
        }
        seat?.Room.Remove(seat, "disconnected");
        client.Finish();
        await Task.WhenAny(sending, Task.Delay(3000));
        client.Abort();
    }
}
}
