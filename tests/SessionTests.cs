using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using SelraFen.Stubs;

namespace SelraFen.RemoteAgent.Tests;

// The session job as Program starts it, against the Hub stand-in run in-process.
public sealed class SessionTests
{
    private static readonly string ConfigPath = Path.Combine(AppContext.BaseDirectory, "agent.json");
    private static readonly TimeSpan Limit = TimeSpan.FromSeconds(60);

    [Fact]
    public async Task Session_IsRefusedOrRuns_AndCarriesAFile()
    {
        var port = FreePort();
        File.Delete(ConfigPath);
        Assert.Equal(2, await HelperSession.RunAsync("s0"));

        var sample = Path.Combine(Path.GetTempPath(), $"sample-{Guid.NewGuid():N}.bin");
        var data = RandomNumberGenerator.GetBytes(100_000);
        File.WriteAllBytes(sample, data);
        var hub = new Hub(new HubSettings(port, "dev1", "secret", "דנה"), new StringReader($"put {sample}\nquit\n"), TextWriter.Null).RunAsync();
        var stored = Path.Combine(FileTransfer.DefaultFolder(), Path.GetFileName(sample));
        try
        {
            WriteConfig(port, "wrong");
            Assert.Equal(3, await HelperSession.RunAsync("s1").WaitAsync(Limit));
            WriteConfig(port, "secret");
            Assert.Equal(0, await HelperSession.RunAsync("s2").WaitAsync(Limit));
            await hub.WaitAsync(Limit);
            Assert.Equal(data, File.ReadAllBytes(stored));
        }
        finally
        {
            File.Delete(ConfigPath);
            File.Delete(sample);
            if (File.Exists(stored)) File.Delete(stored);
        }
    }

    [Fact]
    public void WsUri_TurnsTheHubsWebAddressIntoItsWebSocketEndpoint()
    {
        Assert.Equal("ws://hub.local:8080/base/agent/session", AgentConfig.WsUri("http://hub.local:8080/base/", "/agent/session").ToString());
        Assert.Equal("wss://hub.example/agent/session", AgentConfig.WsUri("https://hub.example", "/agent/session").ToString());
    }

    private static void WriteConfig(int port, string key)
        => File.WriteAllText(ConfigPath, $$"""{"hub":"http://127.0.0.1:{{port}}","deviceId":"dev1","key":"{{key}}"}""");

    private static int FreePort()
    {
        using var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        return ((IPEndPoint)probe.LocalEndpoint).Port;
    }
}
