// Stand-in for the Hub, the company's signalling server, and the operator's console: it serves
// the agent at ws://127.0.0.1:<port>/agent/session, answers its offer through the SIPSorcery
// stand-in and takes operator commands one a line.
using System.Buffers.Binary;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using SIPSorcery.Net;

namespace SelraFen.Stubs;

public sealed record HubSettings(int Port, string DeviceId, string Key, string User);

public sealed class Hub(HubSettings settings, TextReader input, TextWriter output)
{
    private const string Usage = "commands: put <path> | get <name> | ls | cancel <id> | clip <text> | clipget | input <json> | quit";
    private const int Chunk = 16 * 1024;
    private const ulong MaxBuffered = 512 * 1024;
    // The answers that put, get, ls and clip wait for before the next command.
    private static readonly string[] Answers = ["putok", "getend", "ls", "clipok", "err"];

    private readonly TextWriter _out = TextWriter.Synchronized(output);
    private readonly Dictionary<string, RTCDataChannel> _channels = [];
    private readonly TaskCompletionSource _fileOpen = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly TaskCompletionSource _ended = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private TaskCompletionSource _answer = new();
    private FileStream? _download;
    private uint _downloadId;
    private int _frames;

    public static async Task<int> Main(string[] args)
    {
        if (args is not [var port, var deviceId, var key, var user])
        {
            Console.Error.WriteLine("usage: Hub <port> <deviceId> <key> <operator name>");
            return 1;
        }
        await new Hub(new HubSettings(int.Parse(port), deviceId, key, user), Console.In, Console.Out).RunAsync();
        return 0;
    }

    // Refuses any other device, and returns once one session of the enrolled device has run.
    public async Task RunAsync()
    {
        using var http = new HttpListener();
        http.Prefixes.Add($"http://127.0.0.1:{settings.Port}/");
        http.Start();
        _out.WriteLine($"Hub on http://127.0.0.1:{settings.Port}/ for device {settings.DeviceId}");
        while (true)
        {
            var context = await http.GetContextAsync();
            if (context.Request.Url?.AbsolutePath != "/agent/session") { context.Response.Abort(); continue; }
            using var ws = (await context.AcceptWebSocketAsync(null)).WebSocket;
            using var hello = await ReceiveAsync(ws);
            var root = hello!.RootElement;
            if (Str(root, "deviceId") != settings.DeviceId || Str(root, "key") != settings.Key)
            {
                await SendAsync(ws, new { type = "refused" });
                // The agent may already have dropped the connection on reading that.
                try { await ws.CloseOutputAsync(WebSocketCloseStatus.PolicyViolation, "refused", default); } catch (WebSocketException) { }
                continue;
            }
            await SessionAsync(ws);
            return;
        }
    }

    private async Task SessionAsync(WebSocket ws)
    {
        await SendAsync(ws, new
        {
            type = "ready",
            user = settings.User,
            iceServers = new[] { new { urls = new[] { "stun:localhost:3478", "turn:localhost:3478" }, username = "operator", credential = "stand-in" } },
        });
        var pc = new RTCPeerConnection(new RTCConfiguration());
        var candidates = new List<string>();
        pc.onicecandidate += c => { if (c is not null) candidates.Add(c.toJSON()); };
        pc.onconnectionstatechange += s =>
        {
            _out.WriteLine($"WebRTC {s}");
            if (s is RTCPeerConnectionState.closed or RTCPeerConnectionState.failed)
            {
                _ended.TrySetResult();
                _answer.TrySetResult();
            }
        };
        pc.ondatachannel += OnChannel;

        var console = ConsoleAsync();
        var signalling = SignalAsync(ws, pc, candidates);
        await Task.WhenAny(console, signalling, _ended.Task);
        pc.close();
        _download?.Dispose();
        try { await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "session ended", default); } catch (WebSocketException) { }
    }

    // The agent's offer is answered, and ice goes both ways in whatever order it comes.
    private async Task SignalAsync(WebSocket ws, RTCPeerConnection pc, List<string> candidates)
    {
        while (await ReceiveAsync(ws) is { } msg)
        {
            using var _ = msg;
            var root = msg.RootElement;
            switch (Str(root, "type"))
            {
                case "offer":
                    pc.setRemoteDescription(new RTCSessionDescriptionInit { type = RTCSdpType.offer, sdp = Str(root, "sdp") });
                    var answer = pc.createAnswer();
                    await pc.setLocalDescription(answer);
                    await SendAsync(ws, new { type = "answer", sdp = answer.sdp });
                    foreach (var c in candidates) await SendAsync(ws, "{\"type\":\"ice\"," + c[1..]);
                    break;
                case "ice":
                    pc.addIceCandidate(new RTCIceCandidateInit
                    {
                        candidate = Str(root, "candidate"),
                        sdpMid = Str(root, "sdpMid"),
                        sdpMLineIndex = (ushort)root.GetProperty("sdpMLineIndex").GetInt32(),
                    });
                    break;
            }
        }
    }

    private void OnChannel(RTCDataChannel channel)
    {
        _channels[channel.label] = channel;
        if (channel.label == "screen")
            channel.onmessage += (_, _, data) =>
            {
                File.WriteAllBytes("screen.jpg", data);
                _out.WriteLine($"screen frame {++_frames}: {data.Length} bytes");
            };
        if (channel.label != "file") return;
        channel.onopen += () => _fileOpen.TrySetResult();
        channel.onmessage += (_, protocol, data) =>
        {
            if (protocol is DataChannelPayloadProtocols.WebRTC_String or DataChannelPayloadProtocols.WebRTC_String_Empty) OnFileText(Encoding.UTF8.GetString(data));
            else if (BinaryPrimitives.ReadUInt32LittleEndian(data) == _downloadId) _download?.Write(data, 4, data.Length - 4);
        };
    }

    private void OnFileText(string text)
    {
        _out.WriteLine("file: " + Regex.Unescape(text));
        using var doc = JsonDocument.Parse(text);
        var t = Str(doc.RootElement, "t");
        if (t == "gethead")
        {
            Directory.CreateDirectory("downloads");
            _download = File.Create(Path.Combine("downloads", Path.GetFileName(Str(doc.RootElement, "name")!)));
        }
        else if (t == "getend" || t == "err")
        {
            _download?.Dispose();
            _download = null;
        }
        if (Answers.Contains(t)) _answer.TrySetResult();
    }

    private async Task ConsoleAsync()
    {
        await _fileOpen.Task;
        _out.WriteLine("Operator connected; " + Usage);
        uint next = 1;
        while (await input.ReadLineAsync() is { } line)
        {
            var parts = line.Trim().Split(' ', 2);
            var arg = parts.Length > 1 ? parts[1] : "";
            _answer = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            if (_ended.Task.IsCompleted) return;
            // A command that fails, such as a put of a path that is not there, says why and the console goes on.
            try
            {
                switch (parts[0])
                {
                    case "put": await PutAsync(next++, arg); break;
                    case "get": _downloadId = next; FileText(new { t = "get", id = next++, name = arg }); break;
                    case "ls": FileText(new { t = "ls" }); break;
                    case "clip": FileText(new { t = "clip", text = arg }); break;
                    case "cancel": FileText(new { t = "cancel", id = uint.Parse(arg) }); continue;
                    case "clipget": FileText(new { t = "clipget" }); continue;
                    case "input": _channels["input"].send(arg); continue;
                    case "quit": return;
                    default: _out.WriteLine(Usage); continue;
                }
                await _answer.Task;
            }
            catch (Exception e) { _out.WriteLine("error: " + e.Message); }
        }
    }

    // The file goes as put, 16 KB binary frames id|data paced like the agent's, then putend.
    private async Task PutAsync(uint id, string path)
    {
        var file = _channels["file"];
        await using var stream = File.OpenRead(path);
        FileText(new { t = "put", id, name = Path.GetFileName(path), size = stream.Length });
        var buffer = new byte[Chunk + 4];
        BinaryPrimitives.WriteUInt32LittleEndian(buffer, id);
        int n;
        while ((n = await stream.ReadAsync(buffer.AsMemory(4, Chunk))) > 0)
        {
            while (file.bufferedAmount > MaxBuffered) await Task.Delay(5);
            file.send(buffer.AsSpan(0, n + 4).ToArray());
        }
        FileText(new { t = "putend", id });
    }

    private void FileText(object message) => _channels["file"].send(JsonSerializer.Serialize(message));

    // A string goes as it is, anything else as JSON.
    private static Task SendAsync(WebSocket ws, object payload)
        => ws.SendAsync(Encoding.UTF8.GetBytes(payload as string ?? JsonSerializer.Serialize(payload)), WebSocketMessageType.Text, true, default);

    // One whole text message, or null once the agent has gone.
    private static async Task<JsonDocument?> ReceiveAsync(WebSocket ws)
    {
        using var message = new MemoryStream();
        var buffer = new byte[16 * 1024];
        try
        {
            while (true)
            {
                var r = await ws.ReceiveAsync(buffer, default);
                if (r.MessageType == WebSocketMessageType.Close) return null;
                message.Write(buffer, 0, r.Count);
                if (r.EndOfMessage) return JsonDocument.Parse(message.ToArray());
            }
        }
        catch (WebSocketException) { return null; }
    }

    private static string? Str(JsonElement e, string name)
        => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
}
