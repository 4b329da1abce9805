// A plain stand-in for the cloud server, NOT a rebuild of it.
// The real cloud server signs the program in with its licence, sends it commands and relays
// mobile requests; that server can't be had here. This stand-in only lets the program's
// WebSocket client be exercised by hand:
//   - listens for WebSocket connections on 127.0.0.1 at the port given on the command line;
//   - sends {"type":"welcome"} to each client that connects;
//   - answers every {"type":"auth",...} frame with {"type":"auth_error","message":...}:
//     as a licence server's stand-in it always refuses (it signs no one in);
//   - answers {"type":"check_update",...} with {"type":"check_update","update":{"available":false}}
//     (no update available; it never offers a download);
//   - sends each JSON line typed on its standard input to the connected client(s) as one text
//     frame, except a sign-in frame (type "auth_success" or "success"), and prints every frame a
//     client sends.
// Usage: dotnet run --project stubs/cloud-server -- <port>

using System.Collections.Concurrent;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;

if (args.Length < 1 || !int.TryParse(args[0], out int port) || port < 1 || port > 65535)
{
    Console.Error.WriteLine("usage: cloud-server <port>");
    return 2;
}

var clients = new ConcurrentDictionary<int, (WebSocket Ws, SemaphoreSlim SendLock)>();
int nextId = 0;

var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();
Console.WriteLine($"[stub] cloud-server stand-in listening on ws://127.0.0.1:{port}/ (type JSON lines to send them to the client)");

_ = Task.Run(ReadStdinAsync);

while (true)
{
    HttpListenerContext ctx = await listener.GetContextAsync();
    if (!ctx.Request.IsWebSocketRequest)
    {
        ctx.Response.StatusCode = 400;
        ctx.Response.Close();
        continue;
    }
    _ = Task.Run(() => ServeAsync(ctx));
}

async Task ServeAsync(HttpListenerContext ctx)
{
    int id = Interlocked.Increment(ref nextId);
    WebSocket ws;
    try { ws = (await ctx.AcceptWebSocketAsync(null)).WebSocket; }
    catch (Exception ex) { Console.WriteLine($"[stub] handshake failed: {ex.Message}"); return; }

    var sendLock = new SemaphoreSlim(1, 1);
    clients[id] = (ws, sendLock);
    Console.WriteLine($"[stub] client #{id} connected from {ctx.Request.RemoteEndPoint}");
    try
    {
        await SendAsync(id, ws, sendLock, "{\"type\":\"welcome\"}");
        var buffer = new byte[64 * 1024];
        var frame = new MemoryStream();
        while (ws.State == WebSocketState.Open)
        {
            WebSocketReceiveResult r = await ws.ReceiveAsync(buffer, CancellationToken.None);
            if (r.MessageType == WebSocketMessageType.Close)
            {
                await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
                break;
            }
            frame.Write(buffer, 0, r.Count);
            if (!r.EndOfMessage) continue;
            string text = Encoding.UTF8.GetString(frame.ToArray());
            frame.SetLength(0);
            Console.WriteLine($"[#{id} recv] {text}");

            string? reply = Answer(text);
            if (reply != null) await SendAsync(id, ws, sendLock, reply);
        }
    }
    catch (Exception ex) { Console.WriteLine($"[stub] client #{id}: {ex.Message}"); }
    finally
    {
        clients.TryRemove(id, out _);
        Console.WriteLine($"[stub] client #{id} disconnected");
        ws.Dispose();
    }
}

// The only frames the stand-in answers by itself; everything else is just printed.
static string? Answer(string text)
{
    string? type;
    try { type = FrameType(text); }
    catch (JsonException) { return null; }

    return type switch
    {
        "auth" => JsonSerializer.Serialize(new { type = "auth_error", message = "Cloud server stand-in: licence not verified (this stand-in always refuses)" }),
        "check_update" => JsonSerializer.Serialize(new { type = "check_update", update = new { available = false } }),
        _ => null,
    };
}

// A frame's type as the program reads it: "type", else "tip", in any letter case; null if it has
// none. Throws JsonException when the text is not JSON.
static string? FrameType(string text)
{
    using var doc = JsonDocument.Parse(text);
    var root = doc.RootElement;
    return root.ValueKind == JsonValueKind.Object &&
        (root.TryGetProperty("type", out var t) || root.TryGetProperty("tip", out t)) && t.ValueKind == JsonValueKind.String
        ? t.GetString()!.ToLowerInvariant() : null;
}

async Task ReadStdinAsync()
{
    string? line;
    while ((line = await Console.In.ReadLineAsync()) != null)
    {
        line = line.Trim();
        if (line.Length == 0) continue;
        string? type;
        try { type = FrameType(line); }
        catch (JsonException ex) { Console.WriteLine($"[stub] not JSON, not sent: {ex.Message}"); continue; }
        if (type is "auth_success" or "success")
        {
            Console.WriteLine($"[stub] a \"{type}\" frame would sign the program in; this stand-in signs no one in, not sent");
            continue;
        }
        if (clients.IsEmpty) { Console.WriteLine("[stub] no client connected, not sent"); continue; }
        foreach (var (cid, c) in clients)
        {
            try { await SendAsync(cid, c.Ws, c.SendLock, line); }
            catch (Exception ex) { Console.WriteLine($"[stub] send to #{cid} failed: {ex.Message}"); }
        }
    }
}

static async Task SendAsync(int id, WebSocket ws, SemaphoreSlim sendLock, string text)
{
    await sendLock.WaitAsync();
    try { await ws.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, CancellationToken.None); }
    finally { sendLock.Release(); }
    Console.WriteLine($"[#{id} sent] {text}");
}
