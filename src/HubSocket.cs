using System.Net.WebSockets;
using System.Text;
using System.Text.Json;

namespace SelraFen.RemoteAgent;

// Just enough WebSocket + JSON to talk to the Hub's signalling endpoints.
public sealed class HubSocket : IDisposable
{
    private readonly ClientWebSocket _ws = new ClientWebSocket();
    private readonly SemaphoreSlim _send = new SemaphoreSlim(1, 1);

    public WebSocketState State => _ws.State;

    public static async Task<HubSocket> ConnectAsync(Uri uri, CancellationToken ct)
    {
        var s = new HubSocket();
        // Keepalive pings are what keep ws.State and Receive honest. Without them, a vanished Hub
        // can stay [Open] to us for as long as TCP keepalive takes to notice.
        s._ws.Options.KeepAliveInterval = TimeSpan.FromSeconds(20);
        s._ws.Options.SetRequestHeader("User-Agent", "EZRemote/" + AgentConfig.Version);
        // Connecting is bounded, so an unreachable host cannot hang the caller.
        using var connect = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The 20 second limit applies only to the connect. The caller's token still cancels it
        // earlier.
        connect.CancelAfter(TimeSpan.FromSeconds(20));
        try { await s._ws.ConnectAsync(uri, connect.Token); }
        catch { s.Dispose(); throw; }
        return s;
    }

    public async Task SendAsync(object payload)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(payload);
        // ClientWebSocket allows only one send at a time, and this lock serialises sends coming
        // from the ICE callbacks and the session loop.
        await _send.WaitAsync();
        try
        {
            // Sends on a socket that is not open are silently dropped.
            if (_ws.State == WebSocketState.Open)
                await _ws.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, CancellationToken.None);
        }
        finally { _send.Release(); }
    }

    // One whole text message, or null when the Hub closed the connection.
    public async Task<JsonDocument?> ReceiveAsync(CancellationToken ct)
    {
        var buffer = new byte[16 * 1024];
        using var ms = new MemoryStream();
        while (true)
        {
            WebSocketReceiveResult r;
            try { r = await _ws.ReceiveAsync(new ArraySegment<byte>(buffer), ct); }
            catch (WebSocketException) { return null; }
            if (r.MessageType == WebSocketMessageType.Close) return null;
            ms.Write(buffer, 0, r.Count);
            if (r.EndOfMessage) break;
        }
        // Fragments are put back together before parsing. Text that is not valid JSON throws to
        // the caller.
        return JsonDocument.Parse(Encoding.UTF8.GetString(ms.ToArray()));
    }

    public void Dispose()
    {
        // Abort comes first so that any pending receive ends at once, with no close handshake.
        try { _ws.Abort(); } catch { }
        _ws.Dispose();
    }

    public static string? Str(JsonElement e, string name)
        => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
}
