using System.Text;
using System.Text.Json;
using SIPSorcery.Net;

namespace SelraFen.RemoteAgent;

// A single support session: connect to the Hub as this device, negotiate WebRTC, then
//   screen : video frames from ScreenWorker, once the screen channel opens,
//   input  : the operator's keyboard / mouse / text, handed to ScreenWorker,
//   file   : file transfer and clipboard (see FileTransfer.cs).
public static class HelperSession
{
    public static async Task<int> RunAsync(string sessionId)
    {
        Log.Info("Helper for session " + sessionId);

        var cfg = AgentConfig.Load();
        // The exit codes are 2 for not enrolled, 3 for session refused, and 0 once the session has
        // run.
        if (cfg is null) { Log.Error("Not enrolled", null); return 2; }

        // Every session is capped at 8 hours. WebRTC closed or failed also cancels this token,
        // which ends the receive loop.
        using var done = new CancellationTokenSource(TimeSpan.FromHours(8));
        using var hub = await HubSocket.ConnectAsync(AgentConfig.WsUri(cfg.Hub, "/agent/session"), done.Token);
        await hub.SendAsync(new { deviceId = cfg.DeviceId, key = cfg.Key, sessionId });

        using var ready = await hub.ReceiveAsync(done.Token);
        if (ready is null || HubSocket.Str(ready.RootElement, "type") != "ready")
        {
            Log.Error("Hub did not accept the session", null);
            return 3;
        }
        // This operator's name, for the on-screen overlay.
        var supportUser = HubSocket.Str(ready.RootElement, "user") ?? "";

        // Raises the timer resolution to 1 ms, so the short waits used for pacing are accurate.
        // Failure is ignored.
        try { Native.timeBeginPeriod(1); } catch { }

        var pc = new RTCPeerConnection(new RTCConfiguration { iceServers = IceServers(ready.RootElement) });
        Overlay? overlay = null;
        ScreenWorker? worker = null;

        pc.onicecandidate += c =>
        {
            // A null candidate means gathering is complete, and nothing is sent for it.
            if (c is null) return;
            using var candidate = JsonDocument.Parse(c.toJSON());
            var root = candidate.RootElement;
            _ = hub.SendAsync(new
            {
                type = "ice",
                candidate = HubSocket.Str(root, "candidate"),
                sdpMid = HubSocket.Str(root, "sdpMid") ?? "0",
                sdpMLineIndex = root.TryGetProperty("sdpMLineIndex", out var index) ? index.GetInt32() : 0,
            });
        };
        pc.onconnectionstatechange += s =>
        {
            Log.Info($"WebRTC {s}");
            if (s is RTCPeerConnectionState.closed or RTCPeerConnectionState.failed) done.Cancel();
        };

        var screen = await pc.createDataChannel("screen", new RTCDataChannelInit { ordered = true });
        var input = await pc.createDataChannel("input", new RTCDataChannelInit { ordered = true });
        var file = await pc.createDataChannel("file", new RTCDataChannelInit { ordered = true });

        var files = new FileTransfer(
            FileTransfer.DefaultFolder(),
            b => { if (file.readyState == RTCDataChannelState.open) file.send(b); },
            s => { if (file.readyState == RTCDataChannelState.open) file.send(s); },
            () => file.bufferedAmount)
        {
            GetClipboard = ClipboardBridge.Get,
            SetClipboard = ClipboardBridge.Set,
        };
        file.onmessage += (_, protocol, data) =>
        {
            // Text frames are the JSON control messages. Everything else is a binary chunk.
            if (protocol == DataChannelPayloadProtocols.WebRTC_String || protocol == DataChannelPayloadProtocols.WebRTC_String_Empty)
            {
                files.OnText(Encoding.UTF8.GetString(data));
                return;
            }
            files.OnBinary(data);
        };

        screen.onopen += () =>
        {
            Log.Info("Streaming");
            // The result describes the SCTP sender. A "->" in it marks the tuning as applied, and
            // ScreenWorker is told this through Tuned.
            var sender = SctpTuning.Apply(pc, 2);
            Log.Info("Data channel sender: " + sender);
            // The overlay and the worker start only when the screen channel opens, so nothing
            // streams before the operator is connected.
            overlay = Overlay.Show(supportUser);
            worker = new ScreenWorker(
                () => screen.bufferedAmount,
                b => { if (screen.readyState == RTCDataChannelState.open) screen.send(b); });
            worker.Tuned = sender.Contains("->");
            worker.Start();
        };
        // Input that arrives before the screen channel opens is dropped, because worker is still
        // null.
        input.onmessage += (_, _, data) => worker?.Input(Encoding.UTF8.GetString(data));

        var offer = pc.createOffer();
        await pc.setLocalDescription(offer);
        await hub.SendAsync(new { type = "offer", sdp = offer.sdp });

        try
        {
            while (!done.IsCancellationRequested)
            {
                using var msg = await hub.ReceiveAsync(done.Token);
                // A null message means the Hub closed the connection, which ends the session.
                if (msg is null) break;
                var root = msg.RootElement;
                switch (HubSocket.Str(root, "type"))
                {
                    case "answer":
                        // The result of setRemoteDescription is not checked. A bad answer shows up
                        // only as a connection state change.
                        pc.setRemoteDescription(new RTCSessionDescriptionInit { type = RTCSdpType.answer, sdp = HubSocket.Str(root, "sdp") });
                        break;
                    case "ice":
                        var candidate = HubSocket.Str(root, "candidate");
                        if (!string.IsNullOrEmpty(candidate))
                        {
                            pc.addIceCandidate(new RTCIceCandidateInit
                            {
                                candidate = candidate,
                                sdpMid = HubSocket.Str(root, "sdpMid") ?? "0",
                                sdpMLineIndex = root.TryGetProperty("sdpMLineIndex", out var index) && index.ValueKind == JsonValueKind.Number
                                    ? (ushort)index.GetInt32()
                                    : (ushort)0,
                            });
                        }
                        break;
                }
            }
        }
        catch (OperationCanceledException) { }
        finally
        {
            // Teardown runs in this order whether the loop ended by cancel, close or an exception.
            worker?.Dispose();
            files.Dispose();
            overlay?.Close();
            pc.close();
            try { Native.timeEndPeriod(1); } catch { }
            Log.Info("Session ended");
        }
        return 0;
    }

    private static List<RTCIceServer> IceServers(JsonElement ready)
    {
        var list = new List<RTCIceServer>();
        // With no iceServers, only host candidates are used.
        if (!ready.TryGetProperty("iceServers", out var servers)) return list;
        foreach (var s in servers.EnumerateArray())
        {
            // The urls property may be a single string or an array, and each URL becomes its own
            // RTCIceServer entry with the same credentials.
            var urls = s.GetProperty("urls");
            var all = urls.ValueKind == JsonValueKind.Array
                ? urls.EnumerateArray().Select(u => u.GetString()).ToArray()
                : new[] { urls.GetString() };
            foreach (var url in all)
            {
                list.Add(new RTCIceServer
                {
                    urls = url,
                    username = HubSocket.Str(s, "username"),
                    credential = HubSocket.Str(s, "credential"),
                    credentialType = RTCIceCredentialType.password,
                });
            }
        }
        return list;
    }
}
