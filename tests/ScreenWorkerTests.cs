using System.Collections.Concurrent;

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

    [Fact]
    public void Input_WithBadJson_IsDropped()
    {
        using var worker = new ScreenWorker(() => 0, _ => { });
        worker.Input("{not json");
    }
}
