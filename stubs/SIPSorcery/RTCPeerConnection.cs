// Stand-in for the WebRTC library SIPSorcery: the members that the agent and the Hub stand-in
// call. No ICE, DTLS or SCTP: one loopback TCP connection carries the data channels, a message
// framed as channel:u16 | protocol:u8 | length:i32 | payload.
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;

namespace SIPSorcery.Net;

public enum RTCPeerConnectionState { connected, failed, closed }
public enum RTCSdpType { offer, answer }
public enum RTCIceCredentialType { password }
public enum RTCDataChannelState { connecting, open, closed }

// The data channel payload protocol identifiers of RFC 8831.
public enum DataChannelPayloadProtocols : byte { WebRTC_String = 51, WebRTC_Binary = 53, WebRTC_String_Empty = 56, WebRTC_Binary_Empty = 57 }

public sealed class RTCIceServer
{
    public string? urls, username, credential;
    public RTCIceCredentialType credentialType;
}

public sealed class RTCConfiguration { public List<RTCIceServer>? iceServers; }
public sealed class RTCDataChannelInit { public bool? ordered; }
public sealed class RTCSessionDescriptionInit { public RTCSdpType type; public string? sdp; }
public sealed class RTCIceCandidateInit { public string? candidate, sdpMid; public ushort sdpMLineIndex; }

public sealed class RTCIceCandidate(IPEndPoint at)
{
    public string toJSON() => JsonSerializer.Serialize(new { candidate = $"candidate:1 1 tcp 1 {at.Address} {at.Port} typ host", sdpMid = "0", sdpMLineIndex = 0 });
}

public sealed class RTCPeerConnection
{
    private const int HeadBytes = 7;

    private readonly List<RTCDataChannel> _channels = [];
    private readonly Channel<(RTCDataChannel Channel, byte[] Frame)> _outbox = Channel.CreateUnbounded<(RTCDataChannel, byte[])>();
    private RTCSessionDescriptionInit? _remote;
    private TcpListener? _listener;
    private TcpClient? _tcp;
    private bool _offerer;
    private int _connecting, _closed;

    public event Action<RTCIceCandidate?>? onicecandidate;
    public event Action<RTCPeerConnectionState>? onconnectionstatechange;
    public event Action<RTCDataChannel>? ondatachannel;

    public RTCPeerConnection(RTCConfiguration? configuration = null) { }

    public Task<RTCDataChannel> createDataChannel(string label, RTCDataChannelInit? init = null)
    {
        var channel = new RTCDataChannel(this, label, _channels.Count);
        _channels.Add(channel);
        return Task.FromResult(channel);
    }

    // The offer lists the offerer's channels by label, one a line, in creation order.
    public RTCSessionDescriptionInit createOffer() => new() { type = RTCSdpType.offer, sdp = string.Join("\n", _channels.Select(c => c.label)) };

    public RTCSessionDescriptionInit createAnswer() => new() { type = RTCSdpType.answer, sdp = "" };

    // Both sides listen and announce that address once; the answerer takes the first connection.
    public Task setLocalDescription(RTCSessionDescriptionInit description)
    {
        _offerer = description.type == RTCSdpType.offer;
        _listener = new TcpListener(IPAddress.Loopback, 0);
        _listener.Start();
        onicecandidate?.Invoke(new RTCIceCandidate((IPEndPoint)_listener.LocalEndpoint));
        onicecandidate?.Invoke(null);
        if (!_offerer) _ = AcceptAsync(_listener);
        return Task.CompletedTask;
    }

    public void setRemoteDescription(RTCSessionDescriptionInit description) => _remote = description;

    // The offerer connects to the first remote candidate, whether or not the answer came first.
    public void addIceCandidate(RTCIceCandidateInit candidate)
    {
        if (!_offerer || Interlocked.Exchange(ref _connecting, 1) == 1) return;
        var parts = candidate.candidate!.Split(' ');
        _ = ConnectAsync(new IPEndPoint(IPAddress.Parse(parts[4]), int.Parse(parts[5])));
    }

    public void close() => Close(RTCPeerConnectionState.closed);

    private async Task AcceptAsync(TcpListener listener)
    {
        try { Open(await listener.AcceptTcpClientAsync()); }
        catch (Exception) { Close(RTCPeerConnectionState.failed); }
    }

    private async Task ConnectAsync(IPEndPoint at)
    {
        var tcp = new TcpClient();
        try
        {
            await tcp.ConnectAsync(at);
            Open(tcp);
        }
        catch (Exception)
        {
            tcp.Dispose();
            Close(RTCPeerConnectionState.failed);
        }
    }

    private void Open(TcpClient tcp)
    {
        // Under the lock a close waits until every channel has opened, so it is the last event.
        lock (_channels)
        {
            _listener?.Stop();
            if (_closed == 1) { tcp.Dispose(); return; }
            _tcp = tcp;
            tcp.NoDelay = true;
            onconnectionstatechange?.Invoke(RTCPeerConnectionState.connected);
            if (!_offerer)
            {
                foreach (var label in (_remote?.sdp ?? "").Split('\n', StringSplitOptions.RemoveEmptyEntries))
                    ondatachannel?.Invoke(createDataChannel(label).Result);
            }
            _ = ReadAsync(tcp.GetStream());
            _ = WriteAsync(tcp.GetStream());
            foreach (var channel in _channels) channel.Open();
        }
    }

    private async Task ReadAsync(NetworkStream stream)
    {
        var head = new byte[HeadBytes];
        try
        {
            while (true)
            {
                await stream.ReadExactlyAsync(head);
                var data = new byte[BinaryPrimitives.ReadInt32LittleEndian(head.AsSpan(3))];
                await stream.ReadExactlyAsync(data);
                _channels[BinaryPrimitives.ReadUInt16LittleEndian(head)].Receive((DataChannelPayloadProtocols)head[2], data);
            }
        }
        catch (EndOfStreamException) { Close(RTCPeerConnectionState.closed); }
        catch (Exception) { Close(RTCPeerConnectionState.failed); }
    }

    private async Task WriteAsync(NetworkStream stream)
    {
        try
        {
            await foreach (var (channel, frame) in _outbox.Reader.ReadAllAsync())
            {
                await stream.WriteAsync(frame);
                channel.Written(frame.Length - HeadBytes);
            }
        }
        catch (Exception) { Close(RTCPeerConnectionState.failed); }
    }

    internal void Send(RTCDataChannel channel, DataChannelPayloadProtocols protocol, byte[] data)
    {
        var frame = new byte[HeadBytes + data.Length];
        BinaryPrimitives.WriteUInt16LittleEndian(frame, (ushort)channel.Id);
        frame[2] = (byte)protocol;
        BinaryPrimitives.WriteInt32LittleEndian(frame.AsSpan(3), data.Length);
        data.CopyTo(frame, HeadBytes);
        channel.Queued(data.Length);
        // A closed connection drops what is sent to it.
        if (!_outbox.Writer.TryWrite((channel, frame))) channel.Written(data.Length);
    }

    private void Close(RTCPeerConnectionState state)
    {
        if (Interlocked.Exchange(ref _closed, 1) == 1) return;
        lock (_channels)
        {
            _listener?.Stop();
            _outbox.Writer.TryComplete();
            _tcp?.Dispose();
            foreach (var channel in _channels) channel.readyState = RTCDataChannelState.closed;
        }
        onconnectionstatechange?.Invoke(state);
    }
}

public sealed class RTCDataChannel(RTCPeerConnection pc, string label, int id)
{
    private long _buffered;

    internal int Id { get; } = id;
    public string label { get; } = label;
    public RTCDataChannelState readyState { get; internal set; } = RTCDataChannelState.connecting;

    // Bytes accepted by send and not yet written to the socket.
    public ulong bufferedAmount => (ulong)Interlocked.Read(ref _buffered);

    public event Action? onopen;
    public event Action<RTCDataChannel, DataChannelPayloadProtocols, byte[]>? onmessage;

    public void send(string message)
        => pc.Send(this, message.Length == 0 ? DataChannelPayloadProtocols.WebRTC_String_Empty : DataChannelPayloadProtocols.WebRTC_String, Encoding.UTF8.GetBytes(message));

    public void send(byte[] data)
        => pc.Send(this, data.Length == 0 ? DataChannelPayloadProtocols.WebRTC_Binary_Empty : DataChannelPayloadProtocols.WebRTC_Binary, data);

    internal void Queued(int bytes) => Interlocked.Add(ref _buffered, bytes);

    internal void Written(int bytes) => Interlocked.Add(ref _buffered, -bytes);

    internal void Open()
    {
        readyState = RTCDataChannelState.open;
        onopen?.Invoke();
    }

    internal void Receive(DataChannelPayloadProtocols protocol, byte[] data)
    {
        if (readyState != RTCDataChannelState.closed) onmessage?.Invoke(this, protocol, data);
    }
}
