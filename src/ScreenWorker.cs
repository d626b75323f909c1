using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text.Json;
using SkiaSharp;
using static SelraFen.RemoteAgent.Native;

namespace SelraFen.RemoteAgent;

// Streams the primary screen over the "screen" channel, one JPEG a message, and applies the
// operator's mouse, keyboard and text from the "input" channel.
public sealed class ScreenWorker : IDisposable
{
    // Like FileTransfer's pacing: frames wait while the channel holds more than this.
    private const ulong MaxBuffered = 512 * 1024;

    private readonly Func<ulong> _buffered;
    private readonly Action<byte[]> _send;
    private readonly CancellationTokenSource _stop = new();

    // Set when SctpTuning shortened the SCTP burst period, so frames can go out more often.
    public bool Tuned { get; set; }

    public ScreenWorker(Func<ulong> buffered, Action<byte[]> send)
    {
        _buffered = buffered;
        _send = send;
    }

    public void Start() => _ = Task.Run(StreamAsync);

    private async Task StreamAsync()
    {
        try
        {
            // Sizes and captures are then in real pixels, whatever the display scaling.
            SetProcessDPIAware();
            byte[]? last = null;
            while (true)
            {
                while (_buffered() > MaxBuffered)
                    await Task.Delay(5, _stop.Token);
                var pixels = Capture(out var width, out var height);
                // An unchanged screen sends nothing.
                if (last is null || !pixels.AsSpan().SequenceEqual(last))
                {
                    _send(Encode(pixels, width, height));
                    last = pixels;
                }
                await Task.Delay(Tuned ? 40 : 100, _stop.Token);
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception e) { Log.Error("Screen streaming stopped", e); }
    }

    // The primary screen as 32-bit top-down BGRA rows.
    private static byte[] Capture(out int width, out int height)
    {
        width = GetSystemMetrics(SM_CXSCREEN);
        height = GetSystemMetrics(SM_CYSCREEN);
        var screen = GetDC(0);
        var dc = CreateCompatibleDC(screen);
        var bitmap = CreateCompatibleBitmap(screen, width, height);
        try
        {
            var old = SelectObject(dc, bitmap);
            BitBlt(dc, 0, 0, width, height, screen, 0, 0, SRCCOPY);
            // GetDIBits wants the bitmap out of the DC.
            SelectObject(dc, old);
            var info = new BITMAPINFOHEADER { biSize = Marshal.SizeOf<BITMAPINFOHEADER>(), biWidth = width, biHeight = -height, biPlanes = 1, biBitCount = 32 };
            var pixels = new byte[width * height * 4];
            if (GetDIBits(dc, bitmap, 0, (uint)height, pixels, ref info, DIB_RGB_COLORS) == 0) throw new Win32Exception("GetDIBits");
            return pixels;
        }
        finally
        {
            DeleteObject(bitmap);
            DeleteDC(dc);
            ReleaseDC(0, screen);
        }
    }

    private static byte[] Encode(byte[] pixels, int width, int height)
    {
        using var image = SKImage.FromPixelCopy(new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Opaque), pixels);
        using var jpeg = image.Encode(SKEncodedImageFormat.Jpeg, 70);
        return jpeg.ToArray();
    }

    // {"t":"move","x","y"} in screen pixels, {"t":"down"|"up","button":0|1|2}, {"t":"wheel","delta"},
    // {"t":"key","vk","down"}, {"t":"text","text"}: each becomes one SendInput call.
    public void Input(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            int Int(string name) => root.GetProperty(name).GetInt32();
            INPUT[]? inputs = HubSocket.Str(root, "t") switch
            {
                // Absolute moves are given on Windows' 0..65535 scale of the primary screen.
                "move" => [Mouse(MOUSEEVENTF_MOVE | MOUSEEVENTF_ABSOLUTE, Int("x") * 65535 / GetSystemMetrics(SM_CXSCREEN), Int("y") * 65535 / GetSystemMetrics(SM_CYSCREEN), 0)],
                // Each button's up flag is the bit after its down flag.
                "down" => [Mouse(ButtonDown(Int("button")), 0, 0, 0)],
                "up" => [Mouse(ButtonDown(Int("button")) << 1, 0, 0, 0)],
                "wheel" => [Mouse(MOUSEEVENTF_WHEEL, 0, 0, Int("delta"))],
                "key" => [Key((ushort)Int("vk"), 0, root.GetProperty("down").GetBoolean() ? 0 : KEYEVENTF_KEYUP)],
                "text" => (HubSocket.Str(root, "text") ?? "")
                    .SelectMany(c => new[] { Key(0, c, KEYEVENTF_UNICODE), Key(0, c, KEYEVENTF_UNICODE | KEYEVENTF_KEYUP) })
                    .ToArray(),
                _ => null,
            };
            if (inputs is { Length: > 0 }) SendInput((uint)inputs.Length, inputs, Marshal.SizeOf<INPUT>());
        }
        catch (Exception e) { Log.Error("Operator input", e); }
    }

    private static uint ButtonDown(int button) => button switch
    {
        1 => MOUSEEVENTF_RIGHTDOWN,
        2 => MOUSEEVENTF_MIDDLEDOWN,
        _ => MOUSEEVENTF_LEFTDOWN,
    };

    private static INPUT Mouse(uint flags, int x, int y, int data)
        => new() { type = INPUT_MOUSE, u = new() { mi = new() { dx = x, dy = y, mouseData = data, dwFlags = flags } } };

    private static INPUT Key(ushort vk, ushort scan, uint flags)
        => new() { type = INPUT_KEYBOARD, u = new() { ki = new() { wVk = vk, wScan = scan, dwFlags = flags } } };

    public void Dispose() => _stop.Cancel();
}
