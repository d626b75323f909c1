using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;

namespace SelraFen.RemoteAgent.Tests;

// FileTransfer as HelperSession joins it, through OnText, OnBinary and its delegates.
public sealed class FileTransferTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory().FullName;
    private readonly BlockingCollection<string> _replies = [];
    private readonly ConcurrentQueue<byte[]> _frames = new();
    private readonly FileTransfer _files;

    public FileTransferTests()
    {
        _files = new FileTransfer(_folder, _frames.Enqueue, _replies.Add, () => 0)
        {
            GetClipboard = ClipboardBridge.Get,
            SetClipboard = ClipboardBridge.Set,
        };
    }

    public void Dispose()
    {
        _files.Dispose();
        Directory.Delete(_folder, true);
    }

    [Fact]
    public void Put_StoresTheBytesUnderAFreeNameInsideTheFolder()
    {
        var data = RandomNumberGenerator.GetBytes(40_000);
        Assert.Equal("putok", Type(Put(1, "report.txt", data)));
        Assert.Equal(data, File.ReadAllBytes(Path.Combine(_folder, "report.txt")));
        Assert.Equal("report (2).txt", Put(2, "report.txt", data).GetProperty("name").GetString());
        Assert.Equal("x", Put(3, "../../x", data).GetProperty("name").GetString());
    }

    [Fact]
    public void Put_ThatIsRefusedOrBroken_LeavesNoFile()
    {
        Assert.Equal("err", Type(Put(1, "short.bin", new byte[60], size: 100)));
        Assert.Equal("err", Type(Put(2, "over.bin", new byte[10], size: 5)));
        Assert.Equal("err", Type(Put(3, "big.bin", [], size: FileTransfer.MaxFileBytes + 1)));
        Assert.Equal("err", Type(Put(4, "CON.txt", [1])));
        Assert.Empty(Directory.GetFiles(_folder));
    }

    [Fact]
    public void Listing_Get_AndCancel()
    {
        var data = RandomNumberGenerator.GetBytes(40_000);
        Put(1, "done.bin", data);
        Send(new { t = "put", id = 2, name = "partial.bin", size = 10 });
        Chunk(2, new byte[4]);
        Send(new { t = "ls" });
        Assert.Equal(["done.bin"], Next().GetProperty("items").EnumerateArray().Select(i => i.GetProperty("name").GetString()));
        Send(new { t = "cancel", id = 2 });
        Assert.False(File.Exists(Path.Combine(_folder, "partial.bin")));

        Send(new { t = "get", id = 7, name = "done.bin" });
        Assert.Equal(data.Length, Next().GetProperty("size").GetInt64());
        Assert.Equal("getend", Type(Next()));
        Assert.All(_frames, f => Assert.Equal(7u, BitConverter.ToUInt32(f)));
        Assert.Equal(data, _frames.SelectMany(f => f[4..]).ToArray());

        Send(new { t = "get", id = 8, name = "missing.bin" });
        Assert.Equal("err", Type(Next()));
    }

    [Fact]
    public void Clip_SetsAndReadsTheHostClipboard()
    {
        Send(new { t = "clip", text = "שלום clipboard" });
        Assert.Equal("clipok", Type(Next()));
        Send(new { t = "clipget" });
        Assert.Equal("שלום clipboard", Next().GetProperty("text").GetString());
        Send(new { t = "clip", text = new string('x', 1_000_001) });
        Assert.Equal("err", Type(Next()));
    }

    private JsonElement Put(uint id, string name, byte[] data, long? size = null)
    {
        Send(new { t = "put", id, name, size = size ?? data.Length });
        Chunk(id, data);
        Send(new { t = "putend", id });
        return Next();
    }

    private void Chunk(uint id, byte[] data) => _files.OnBinary([.. BitConverter.GetBytes(id), .. data]);

    private void Send(object message) => _files.OnText(JsonSerializer.Serialize(message));

    private JsonElement Next()
    {
        Assert.True(_replies.TryTake(out var reply, 5000), "no reply");
        return JsonDocument.Parse(reply).RootElement;
    }

    private static string? Type(JsonElement reply) => reply.GetProperty("t").GetString();
}
