namespace SelraFen.RemoteAgent;

// One line per call, to stderr and to agent.log beside the program, which outlives the session.
public static class Log
{
    private static readonly object _lock = new();
    private static readonly string _path = Path.Combine(AppContext.BaseDirectory, "agent.log");

    public static void Info(string message) => Write("INFO", message, null);

    public static void Error(string message, Exception? e) => Write("ERROR", message, e);

    private static void Write(string level, string message, Exception? e)
    {
        var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {level} {message}{(e is null ? "" : ": " + e)}";
        lock (_lock)
        {
            Console.Error.WriteLine(line);
            // A log file that cannot be written must not end the session.
            try { File.AppendAllText(_path, line + Environment.NewLine); } catch { }
        }
    }
}
