using System.ComponentModel;
using static SelraFen.RemoteAgent.Native;

namespace SelraFen.RemoteAgent;

// Tells the person at the computer who is connected: a small always-on-top window at the top
// centre of the primary screen, which never takes the focus from what they are doing.
public sealed class Overlay
{
    private const int Width = 360, Height = 28;

    private readonly object _lock = new();
    private nint _window;
    private bool _closed;

    // The window lives on a thread of its own with its own message loop, so Show returns at once.
    public static Overlay Show(string user)
    {
        var overlay = new Overlay();
        new Thread(() => overlay.Run(user)) { IsBackground = true, Name = "Overlay" }.Start();
        return overlay;
    }

    private void Run(string user)
    {
        try
        {
            var window = CreateWindowExW(WS_EX_TOPMOST | WS_EX_TOOLWINDOW | WS_EX_NOACTIVATE, "STATIC", $"{user} מחובר למחשב זה",
                WS_POPUP | WS_VISIBLE | WS_BORDER | SS_CENTER, (GetSystemMetrics(SM_CXSCREEN) - Width) / 2, 0, Width, Height, 0, 0, 0, 0);
            if (window == 0) throw new Win32Exception();
            lock (_lock)
            {
                // Close came before the window existed.
                if (_closed) { DestroyWindow(window); return; }
                _window = window;
            }
            while (GetMessageW(out var msg, 0, 0, 0) > 0) DispatchMessageW(ref msg);
            DestroyWindow(window);
        }
        catch (Exception e) { Log.Error("Overlay", e); }
    }

    public void Close()
    {
        lock (_lock)
        {
            _closed = true;
            if (_window != 0) PostMessageW(_window, WM_QUIT, 0, 0);
        }
    }
}
