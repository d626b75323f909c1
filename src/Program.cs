namespace SelraFen.RemoteAgent;

// Started once per support session as `helper <sessionId>`; the exit code is the session's.
public static class Program
{
    public static async Task<int> Main(string[] args)
    {
        if (args is not ["helper", var sessionId])
        {
            Console.Error.WriteLine("usage: RemoteAgent helper <sessionId>");
            return 1;
        }
        try { return await HelperSession.RunAsync(sessionId); }
        catch (Exception e)
        {
            // A Hub that cannot be reached ends up here.
            Log.Error("Session failed", e);
            return 1;
        }
    }
}
