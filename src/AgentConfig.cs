using System.Text.Json;

namespace SelraFen.RemoteAgent;

// The device's enrolment: agent.json beside the program, {"hub": "https://…", "deviceId": "…", "key": "…"}.
public sealed class AgentConfig
{
    public static readonly string Version = typeof(AgentConfig).Assembly.GetName().Version!.ToString(3);

    public string Hub { get; init; } = "";
    public string DeviceId { get; init; } = "";
    public string Key { get; init; } = "";

    // Null means not enrolled: no file, or one of the three left empty.
    public static AgentConfig? Load()
    {
        var path = Path.Combine(AppContext.BaseDirectory, "agent.json");
        if (!File.Exists(path)) return null;
        var cfg = JsonSerializer.Deserialize<AgentConfig>(File.ReadAllText(path), new JsonSerializerOptions(JsonSerializerDefaults.Web));
        return cfg is null || cfg.Hub == "" || cfg.DeviceId == "" || cfg.Key == "" ? null : cfg;
    }

    // The Hub is configured by its web address; its WebSocket endpoints sit under the same path.
    public static Uri WsUri(string hub, string path)
    {
        var uri = new UriBuilder(hub);
        uri.Scheme = uri.Scheme switch { "http" => "ws", "https" => "wss", var other => other };
        uri.Path = uri.Path.TrimEnd('/') + path;
        return uri.Uri;
    }
}
