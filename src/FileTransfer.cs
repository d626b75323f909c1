using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;

namespace SelraFen.RemoteAgent;

// File transfer over the session's WebRTC "file" data channel.
//
// Binary is sent in 16 KB chunks and paced, so that the channel's bufferedAmount stays under
// [MaxBuffered]. Every chunk carries its transfer id, so several transfers can share the channel.
//
// Protocol (all text messages are UTF-8 JSON):
//   binary  : id:u32 (little-endian) | data
//   → put       {id,name,size}       begin receiving a file into the Desktop "EZ Remote" folder
//   → putend    {id}
//   ← putok     {id,name}
//   → ls                             list that transfer folder
//   ← ls        {path,items:[{name,size,at}]}
//   → get       {id,name}            send a file from that folder to the operator
//   ← gethead   {id,name,size}
//   ← getend    {id}
//   → cancel    {id}
//   → clip      {text}               set the host clipboard
//   ← clipok    {length}
//   → clipget                        read the host clipboard
//   ← clip      {text}
//   ← err       {id,message}
//
public sealed class FileTransfer : IDisposable
{
    /// <summary>
    /// Upper bound for one file in either direction, checked against the announced size on put and
    /// against the real length on get.
    /// </summary>
    public const long MaxFileBytes = 4L * 1024 * 1024 * 1024;
    private const int Chunk = 16 * 1024;
    /// <summary>
    /// Sending pauses while the channel's bufferedAmount is above this, so a large get queues at
    /// most about 512 KB plus one chunk.
    /// </summary>
    private const ulong MaxBuffered = 512 * 1024;
    /// <summary>
    /// Clipboard text longer than this is refused on set and not returned on get.
    /// </summary>
    private const int MaxClipChars = 1_000_000;

    private readonly string _folder;
    private readonly Action<byte[]> _sendBinary;
    private readonly Action<string> _sendText;
    private readonly Func<ulong> _buffered;
    private readonly ConcurrentDictionary<uint, Incoming> _incoming = new();
    private readonly ConcurrentDictionary<uint, CancellationTokenSource> _outgoing = new();

    public Func<string?>? GetClipboard { get; set; }

    // Returns null on success, otherwise the reason the clipboard could not be set.
    public Func<string, string?>? SetClipboard { get; set; }

    public FileTransfer(string folder, Action<byte[]> sendBinary, Action<string> sendText, Func<ulong> buffered)
    {
        _folder = folder;
        _sendBinary = sendBinary;
        _sendText = sendText;
        _buffered = buffered;
    }

    // EZ Remote transfer folder on the common Desktop (or the temp folder when there is none).
    // It is created on first use.
    public static string DefaultFolder()
    {
        var desktop = Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory);
        if (string.IsNullOrEmpty(desktop)) desktop = Path.GetTempPath();
        return Path.Combine(desktop, "EZ Remote");
    }

    // --- messages from the operator -------------------------------------------------------

    public void OnText(string json)
    {
        // Declared before the try so that the catch can still echo the id, which stays 0 when the
        // message had no numeric id.
        uint id = 0;
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // A number that does not fit in a u32 throws here, and the error reply then carries id
            // 0.
            if (root.TryGetProperty("id", out var idp) && idp.ValueKind == JsonValueKind.Number) id = idp.GetUInt32();
            var type = root.TryGetProperty("t", out var t) ? t.GetString() : null;
            switch (type)
            {
                case "put":
                    // A missing name or size property throws KeyNotFoundException, which goes back
                    // as the generic failure message.
                    BeginPut(id, root.GetProperty("name").GetString() ?? "", root.GetProperty("size").GetInt64());
                    break;
                case "putend":
                    EndPut(id);
                    break;
                case "ls":
                    SendListing();
                    break;
                case "get":
                    BeginGet(id, root.GetProperty("name").GetString() ?? "");
                    break;
                case "cancel":
                    Cancel(id);
                    break;
                case "clip":
                    var text = root.GetProperty("text").GetString() ?? "";
                    // The length check counts UTF-16 chars, not bytes.
                    if (text.Length > MaxClipChars)
                    {
                        Reply(new { t = "err", id, message = "הטקסט ארוך מדי להעברה ללוח" });
                        break;
                    }
                    // With no SetClipboard handler the result is null, so the operator still gets
                    // clipok.
                    var failure = SetClipboard?.Invoke(text);
                    if (failure is null)
                    {
                        Reply(new { t = "clipok", length = text.Length });
                        break;
                    }
                    Log.Error("Clipboard set failed: " + failure, null);
                    Reply(new { t = "err", id, message = "ההעתקה ללוח של המחשב המרוחק נכשלה: " + failure });
                    break;
                case "clipget":
                    var current = GetClipboard?.Invoke();
                    // An empty or too long clipboard sends no reply at all, so the operator must
                    // not wait for one.
                    if (!string.IsNullOrEmpty(current) && current.Length <= MaxClipChars)
                        Reply(new { t = "clip", text = current });
                    break;
            }
        }
        catch (Exception e)
        {
            Log.Error("File channel message", e);
            // Only InvalidOperationException messages are shown to the operator, because they are
            // the ones this class throws on purpose; anything else gets a generic text.
            Reply(new { t = "err", id, message = e is InvalidOperationException ? e.Message : "הפעולה נכשלה במחשב המרוחק" });
        }
    }

    public void OnBinary(byte[] data)
    {
        // The first 4 bytes of every frame are the transfer id, so a shorter frame is dropped.
        if (data.Length < 4) return;
        uint id = BinaryPrimitives.ReadUInt32LittleEndian(data);
        // Chunks for an unknown, finished or cancelled id are ignored.
        if (!_incoming.TryGetValue(id, out var f)) return;
        try
        {
            // The count is raised before writing, so an oversize chunk aborts the transfer before
            // any of it reaches the disk.
            f.Received += data.Length - 4;
            if (f.Received > f.Size) throw new InvalidOperationException("התקבל יותר מגודל הקובץ");
            f.Stream.Write(data, 4, data.Length - 4);
        }
        catch (Exception e)
        {
            Log.Error("Writing received file", e);
            Abort(id);
            Reply(new { t = "err", id, message = "כתיבת הקובץ נכשלה (אין מקום בדיסק?)" });
        }
    }

    // --- receiving: operator → agent ------------------------------------------------------

    private void BeginPut(uint id, string name, long size)
    {
        // The size is checked before any file is created, so a rejected put leaves nothing on
        // disk.
        if (size < 0 || size > MaxFileBytes) throw new InvalidOperationException("הקובץ גדול מדי");
        Directory.CreateDirectory(_folder);

        var path = FreePath(SafeName(name));
        // CreateNew never overwrites. If FreePath ran out of numbers, or another file took the
        // name in between, this throws and the put fails.
        var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1 << 16);
        // A duplicate id keeps the first transfer, and the new empty file is removed with no
        // reply.
        if (!_incoming.TryAdd(id, new Incoming(stream, path, size)))
        {
            stream.Dispose();
            File.Delete(path);
            return;
        }
        Log.Info($"Receiving file {Path.GetFileName(path)} ({size} bytes)");
    }

    private void EndPut(uint id)
    {
        // Unknown ids are ignored, so a putend after a cancel or after an aborted write does
        // nothing.
        if (!_incoming.TryRemove(id, out var f)) return;
        f.Stream.Dispose();
        // A short or too long file is deleted, not kept. For example, a size of 100 with 60
        // received deletes it and reports the error.
        if (f.Received != f.Size)
        {
            try { File.Delete(f.Path); } catch { }
            throw new InvalidOperationException("הקובץ הגיע חלקי ונמחק");
        }
        Log.Info("Received file " + Path.GetFileName(f.Path));
        Reply(new { t = "putok", id, name = Path.GetFileName(f.Path) });
    }

    // --- sending: agent → operator --------------------------------------------------------

    private void SendListing()
    {
        Directory.CreateDirectory(_folder);
        var dir = new DirectoryInfo(_folder);
        var items = dir.GetFiles()
            .Where(f => !_incoming.Values.Any(i => string.Equals(i.Path, f.FullName, StringComparison.OrdinalIgnoreCase)))
            .OrderByDescending(f => f.LastWriteTimeUtc)
            .Take(200)
            .Select(f => new { name = f.Name, size = f.Length, at = f.LastWriteTimeUtc })
            .ToArray();
        Reply(new { t = "ls", path = _folder, items });
    }

    // The file name goes through [SafeName] and the path is rebuilt under the transfer folder,
    // so a get can never name anything outside that folder.
    private void BeginGet(uint id, string name)
    {
        var path = Path.Combine(_folder, SafeName(name));
        if (!File.Exists(path)) throw new InvalidOperationException("הקובץ לא נמצא בתיקייה");

        var cts = new CancellationTokenSource();
        // A second get with an id already in use is silently ignored.
        if (!_outgoing.TryAdd(id, cts)) return;

        _ = Task.Run(async () =>
        {
            try
            {
                await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1 << 16);
                // The length is checked on the open stream, not by an earlier File.Exists call,
                // because the file may change in between.
                if (stream.Length > MaxFileBytes) throw new InvalidOperationException("הקובץ גדול מדי");
                Reply(new { t = "gethead", id, name = Path.GetFileName(path), size = stream.Length });

                var buf = new byte[Chunk + 4];
                BinaryPrimitives.WriteUInt32LittleEndian(buf, id);
                int n;
                while ((n = await stream.ReadAsync(buf.AsMemory(4, Chunk), cts.Token)) > 0)
                {
                    // The check runs before each send, so the channel's queue stays near
                    // MaxBuffered.
                    while (_buffered() > MaxBuffered)
                        await Task.Delay(5, cts.Token);
                    // Each chunk gets its own array, since the shared buffer is reused by the next read.
                    var chunk = n == Chunk ? (byte[])buf.Clone() : buf.AsSpan(0, 4 + n).ToArray();
                    _sendBinary(chunk);
                }
                Reply(new { t = "getend", id });
                Log.Info("Sent file " + Path.GetFileName(path));
            }
            catch (OperationCanceledException) { }
            catch (Exception e)
            {
                Log.Error("Sending file", e);
                Reply(new { t = "err", id, message = e is InvalidOperationException ? e.Message : "קריאת הקובץ נכשלה" });
            }
            finally
            {
                // The id is removed in finally, so it can be used again after success, failure or
                // cancel.
                _outgoing.TryRemove(id, out _);
                cts.Dispose();
            }
        });
    }

    private void Cancel(uint id)
    {
        Abort(id);
        // One id may name both an incoming and an outgoing transfer, so both are stopped.
        if (_outgoing.TryGetValue(id, out var cts))
        {
            try { cts.Cancel(); } catch { }
        }
    }

    private void Abort(uint id)
    {
        if (!_incoming.TryRemove(id, out var f)) return;
        try { f.Stream.Dispose(); File.Delete(f.Path); } catch { }
    }

    // --- helpers ---------------------------------------------------------------------------

    private static string SafeName(string name)
    {
        // Only the last segment is kept, with either slash as separator, so a name like
        // "a/b\c.txt" becomes "c.txt". Trailing dots and spaces are stripped because Windows drops
        // them.
        name = Path.GetFileName((name ?? "").Replace('\\', '/').Split('/').Last()).Trim().TrimEnd('.');
        foreach (var c in Path.GetInvalidFileNameChars().Concat("<>:\"|?*")) name = name.Replace(c, '_');
        // Long names are cut to 120 chars plus the extension. A 200 char "x.pdf" becomes 120 chars
        // + ".pdf".
        if (name.Length > 180) name = name[..120] + Path.GetExtension(name);
        var stem = Path.GetFileNameWithoutExtension(name).ToUpperInvariant();
        // These are Windows device names. A file named with one as its stem would address the
        // device, even with an extension.
        string[] reserved = ["CON", "PRN", "AUX", "NUL", "COM1", "COM2", "COM3", "COM4", "COM5", "COM6", "COM7", "COM8", "COM9",
            "LPT1", "LPT2", "LPT3", "LPT4", "LPT5", "LPT6", "LPT7", "LPT8", "LPT9"];
        if (name.Length == 0 || name == "." || name == ".." || reserved.Contains(stem))
            throw new InvalidOperationException("שם קובץ לא תקין");
        return name;
    }

    private string FreePath(string name)
    {
        var path = Path.Combine(_folder, name);
        // Tries "name (2).ext" up to "name (999).ext". If all of them exist, the last one is
        // returned and CreateNew then fails.
        for (int i = 2; File.Exists(path) && i < 1000; i++)
            path = Path.Combine(_folder, $"{Path.GetFileNameWithoutExtension(name)} ({i}){Path.GetExtension(name)}");
        return path;
    }

    private void Reply(object o)
    {
        // Send failures are only logged, so a closed channel never throws back into message
        // handling.
        try { _sendText(JsonSerializer.Serialize(o)); }
        catch (Exception e) { Log.Error("File channel reply", e); }
    }

    public void Dispose()
    {
        // Partial incoming files are deleted when the session ends.
        foreach (var id in _incoming.Keys) Abort(id);
        foreach (var s in _outgoing.Values) { try { s.Cancel(); } catch { } }
    }

    private sealed class Incoming
    {
        public FileStream Stream;
        public string Path;
        public long Size;
        public long Received;
        public Incoming(FileStream stream, string path, long size) { Stream = stream; Path = path; Size = size; }
    }
}
