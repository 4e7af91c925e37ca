using System.Net.WebSockets;
using System.Text.Json.Nodes;

namespace VelvaNor.Common;

/// <summary>
/// Watches the Uneekor Launcher's page over its own debug connection from just before a
/// tile click: console messages, exceptions and log entries are recorded so a failed click
/// can say what the Launcher itself reported. Never throws; a page it cannot watch is noted
/// in the report.
/// </summary>
public sealed class LauncherDiagnostics : IDisposable
{
    private const int MaxEntries = 20;

    private readonly int _cdpPort;
    private readonly ClientWebSocket? _ws;
    private readonly CancellationTokenSource _stop = new();
    private readonly List<string> _entries = new();
    private readonly string? _unavailable;
    // Enabling the domains replays what the page reported earlier; only what came after Start counts.
    private readonly double _sinceMs;

    private LauncherDiagnostics(int cdpPort, ClientWebSocket? ws, string? unavailable, double sinceMs = 0)
    {
        _cdpPort = cdpPort;
        _sinceMs = sinceMs;
        _ws = ws;
        _unavailable = unavailable;
        if (ws is not null) _ = Task.Run(RecordAsync);
    }

    /// <summary>Connects to <paramref name="pageWebSocketUrl"/> and starts recording.</summary>
    public static LauncherDiagnostics Start(int cdpPort, string? pageWebSocketUrl)
    {
        if (pageWebSocketUrl is null) return new LauncherDiagnostics(cdpPort, null, "no Launcher page to watch");
        double sinceMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var ws = new ClientWebSocket();
        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            ws.ConnectAsync(new Uri(pageWebSocketUrl), cts.Token).GetAwaiter().GetResult();
            Cdp.SendAsync(ws, 1, "Runtime.enable", null, cts.Token).GetAwaiter().GetResult();
            Cdp.SendAsync(ws, 2, "Log.enable", null, cts.Token).GetAwaiter().GetResult();
            return new LauncherDiagnostics(cdpPort, ws, null, sinceMs);
        }
        catch (Exception ex)
        {
            ws.Dispose();
            return new LauncherDiagnostics(cdpPort, null, "could not watch the Launcher page: " + ex.Message);
        }
    }

    /// <summary>What the page reported since <see cref="Start"/>, and the text it shows now.</summary>
    public string Report()
    {
        var lines = new List<string> { "Launcher diagnostics:" };
        if (_unavailable is not null) lines.Add("  " + _unavailable);
        lock (_entries)
        {
            if (_entries.Count == 0 && _unavailable is null) lines.Add("  no console messages or exceptions");
            lines.AddRange(_entries.Select(e => "  " + e));
        }
        try
        {
            var text = UneekorLauncherClient.PageTextAsync(_cdpPort).GetAwaiter().GetResult();
            if (text is not null) lines.Add("  page shows: " + text);
        }
        catch { /* the report must never throw */ }
        return string.Join("\n", lines);
    }

    private async Task RecordAsync()
    {
        try
        {
            while (await Cdp.ReceiveAsync(_ws!, _stop.Token) is JsonNode message)
            {
                var p = message["params"];
                if ((double?)(p?["timestamp"] ?? p?["entry"]?["timestamp"]) < _sinceMs) continue;
                var entry = Describe(message);
                if (entry is null) continue;
                lock (_entries)
                {
                    if (_entries.Count == MaxEntries) _entries.RemoveAt(0);
                    _entries.Add(entry);
                }
            }
        }
        catch { /* closed or cancelled */ }
    }

    /// <summary>One line for a console call, an exception or a log entry; null for anything else.</summary>
    private static string? Describe(JsonNode message)
    {
        var p = message["params"];
        switch ((string?)message["method"])
        {
            case "Runtime.consoleAPICalled":
                var args = p?["args"]?.AsArray().Select(a => a?["value"]?.ToString() ?? (string?)a?["description"] ?? "");
                return $"console.{(string?)p?["type"]}: " + string.Join(" ", args ?? Enumerable.Empty<string>());
            case "Runtime.exceptionThrown":
                var details = p?["exceptionDetails"];
                return "exception: " + ((string?)details?["exception"]?["description"] ?? (string?)details?["text"]);
            case "Log.entryAdded":
                return $"log.{(string?)p?["entry"]?["level"]}: {(string?)p?["entry"]?["text"]}";
            default:
                return null;
        }
    }

    public void Dispose()
    {
        _stop.Cancel();
        _ws?.Dispose();
    }
}
