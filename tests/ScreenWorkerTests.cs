using System.Collections.Concurrent;
using System.Runtime.InteropServices;

namespace SelraFen.RemoteAgent.Tests;

// ScreenWorker as HelperSession joins it, on the desktop stand-in's fixed picture.
public sealed class ScreenWorkerTests
{
    [Fact]
    public async Task SendsAJpegOnlyWhenTheScreenChanged_AndOnlyWhileTheChannelKeepsUp()
    {
        var frames = new ConcurrentQueue<byte[]>();
        using (var worker = new ScreenWorker(() => 0, frames.Enqueue))
        {
            worker.Start();
            for (var i = 0; i < 100 && frames.IsEmpty; i++) await Task.Delay(50);
            await Task.Delay(400);
        }
        var jpeg = Assert.Single(frames);
        Assert.Equal([0xFF, 0xD8], jpeg[..2]);
        Assert.Equal([0xFF, 0xD9], jpeg[^2..]);

        var held = new ConcurrentQueue<byte[]>();
        using (var worker = new ScreenWorker(() => 1 << 20, held.Enqueue))
        {
            worker.Start();
            await Task.Delay(500);
        }
        Assert.Empty(held);
    }

    // The desktop stand-in writes each input event to stderr, which is caught in a file here.
    [Fact]
    public void Input_ReachesTheDesktop_AndBadJsonIsDropped()
    {
        using var worker = new ScreenWorker(() => 0, _ => { });
        var log = Path.GetTempFileName();
        var stderr = dup(2);
        dup2(open(log, 1), 2);
        worker.Input("{not json");
        worker.Input("""{"t":"up","button":1}""");
        dup2(stderr, 2);
        Assert.Contains("[desktop] button right up\n", File.ReadAllText(log));
    }

    [DllImport("libc")] private static extern int dup(int fd);
    [DllImport("libc")] private static extern int dup2(int fd, int to);
    [DllImport("libc")] private static extern int open(string path, int flags);
}
