using System.Diagnostics;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace VelvaNor.Common;

/// <summary>
/// Drives the Uneekor Launcher's window through its debug port (<c>UneekorCdpPort</c>, the
/// Chrome DevTools Protocol on this PC): the <c>/json</c> listing gives the page's WebSocket,
/// and <c>Runtime.evaluate</c> reads the route and the page and presses its tiles. No call
/// throws; a Launcher that cannot be reached is reported in the returned detail.
/// </summary>
public static class UneekorLauncherClient
{
    /// <summary>The tile grid's route; every location under it counts as the grid.</summary>
    private const string HomeRoute = "/home";

    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(3) };
    private static readonly TimeSpan CallBudget = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(500);
    private static readonly TimeSpan RecycleBudget = TimeSpan.FromSeconds(60);

    /// <summary>The WebSocket URL of the Launcher's page, or null when the port does not answer.</summary>
    public static async Task<string?> GetPageWebSocketUrlAsync(int cdpPort)
    {
        try
        {
            var listing = JsonNode.Parse(await Http.GetStringAsync($"http://127.0.0.1:{cdpPort}/json"));
            foreach (var target in listing?.AsArray() ?? new JsonArray())
            {
                if ((string?)target?["type"] == "page" && target?["webSocketDebuggerUrl"] is JsonNode url)
                    return (string?)url;
            }
        }
        catch { /* not answering is the answer */ }
        return null;
    }

    /// <summary>The Launcher's route ("/home…" is the tile grid), or null when it cannot be read.</summary>
    public static Task<string?> GetLocationAsync(int cdpPort) =>
        EvaluateAsync(cdpPort, "location.hash.indexOf('#/') === 0 ? location.hash.substring(1) : location.pathname");

    /// <summary>Waits up to <paramref name="budget"/> for the GSPro tile on the tile grid.</summary>
    public static Task<(bool, string)> WaitForTileAsync(int cdpPort, TimeSpan budget) =>
        WaitForLabelAsync(cdpPort, "GSPro", budget);

    /// <summary>Waits up to <paramref name="budget"/> for the Practice tile (Uneekor VIEW).</summary>
    public static Task<(bool, string)> WaitForPracticeTileAsync(int cdpPort, TimeSpan budget) =>
        WaitForLabelAsync(cdpPort, "Practice", budget);

    /// <summary>Left-clicks the GSPro tile.</summary>
    public static Task<(bool, string)> StartGsProTileAsync(int cdpPort) => ClickAsync(cdpPort, "GSPro");

    /// <summary>Left-clicks the Practice tile, which starts Uneekor VIEW.</summary>
    public static Task<(bool, string)> StartPracticeTileAsync(int cdpPort) => ClickAsync(cdpPort, "Practice");

    /// <summary>True when the Launcher shows its 'Third-party Searching' page, waiting for GSPro.</summary>
    public static async Task<bool> IsWaitingForThirdPartyAsync(int cdpPort) =>
        (await PageTextAsync(cdpPort, int.MaxValue))?.Contains("Third-party Searching", StringComparison.OrdinalIgnoreCase) == true;

    /// <summary>
    /// Ends the Launcher's session with its Exit button and waits for it to return to the tile
    /// grid. A Launcher already on the grid has nothing to end.
    /// </summary>
    public static async Task<(bool Ok, string Detail)> StopSessionAsync(int cdpPort)
    {
        var location = await GetLocationAsync(cdpPort);
        if (location is null) return (false, NotAnswering(cdpPort));
        if (IsHome(location)) return (true, "Launcher already on the tile grid");

        var (clicked, detail) = await ClickAsync(cdpPort, "Exit");
        if (!clicked) return (false, detail);
        var deadline = DateTime.UtcNow + TimeSpan.FromSeconds(10);
        while (DateTime.UtcNow < deadline)
        {
            location = await GetLocationAsync(cdpPort) ?? location;
            if (IsHome(location)) return (true, "Exit pressed on the Launcher; back on the tile grid");
            await Task.Delay(PollInterval);
        }
        return (false, "Exit pressed on the Launcher but it is still on " + location);
    }

    /// <summary>
    /// Restarts the Launcher with <paramref name="launchScript"/> (which starts it again with
    /// the debug port it was configured with) and waits for the port to answer again.
    /// </summary>
    public static async Task<(bool, string)> RecycleLauncherAsync(int cdpPort, string launchScript)
    {
        if (!File.Exists(launchScript)) return (false, "launch script not found: " + launchScript);
        var sw = Stopwatch.StartNew();
        try
        {
            using var script = Process.Start(new ProcessStartInfo
            {
                FileName = OperatingSystem.IsWindows() ? "cmd.exe" : "/bin/sh",
                Arguments = OperatingSystem.IsWindows() ? "/c \"" + launchScript + "\"" : "\"" + launchScript + "\"",
                WorkingDirectory = Path.GetDirectoryName(launchScript) ?? "",
                UseShellExecute = false,
                CreateNoWindow = true,
            });
            script?.WaitForExit((int)RecycleBudget.TotalMilliseconds);
            if (script is { HasExited: true, ExitCode: not 0 }) return (false, $"launch script exited {script.ExitCode}");
        }
        catch (Exception ex) { return (false, "launch script failed: " + ex.Message); }

        while (sw.Elapsed < RecycleBudget)
        {
            if (await GetPageWebSocketUrlAsync(cdpPort) is not null)
                return (true, $"Launcher restarted; debug port {cdpPort} answering after {sw.Elapsed.TotalSeconds:0.0}s");
            await Task.Delay(PollInterval);
        }
        return (false, $"Launcher script ran but debug port {cdpPort} did not answer within {RecycleBudget.TotalSeconds:0}s");
    }

    /// <summary>The Launcher's processes (name and pid), for the log.</summary>
    public static string DescribeLauncherProcesses()
    {
        var lines = new List<string>();
        foreach (var p in Process.GetProcessesByName(ConnectorLinkProbe.LauncherProcess))
        {
            try { lines.Add($"  {p.ProcessName} pid {p.Id}"); } catch { } finally { p.Dispose(); }
        }
        return lines.Count == 0
            ? "Uneekor Launcher processes: none running"
            : "Uneekor Launcher processes:\n" + string.Join("\n", lines);
    }

    /// <summary>The page's visible text, whitespace collapsed and shortened to <paramref name="max"/> for a log line.</summary>
    internal static async Task<string?> PageTextAsync(int cdpPort, int max = 300)
    {
        var text = await EvaluateAsync(cdpPort, "document.body ? document.body.innerText : ''");
        if (text is null) return null;
        text = string.Join(' ', text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        return text.Length > max ? text[..max] + "…" : text;
    }

    private static bool IsHome(string location) => location.StartsWith(HomeRoute, StringComparison.OrdinalIgnoreCase);

    private static string NotAnswering(int cdpPort) => $"the Launcher's debug port {cdpPort} is not answering";

    private static async Task<(bool, string)> WaitForLabelAsync(int cdpPort, string label, TimeSpan budget)
    {
        var sw = Stopwatch.StartNew();
        while (true)
        {
            var found = await EvaluateAsync(cdpPort, TileScript(label, click: false));
            if (!string.IsNullOrEmpty(found)) return (true, $"{label} tile ready after {sw.Elapsed.TotalSeconds:0.0}s");
            if (sw.Elapsed >= budget)
            {
                return found is null
                    ? (false, NotAnswering(cdpPort) + $" (waited {budget.TotalSeconds:0}s)")
                    : (false, $"no {label} tile within {budget.TotalSeconds:0}s on {await GetLocationAsync(cdpPort) ?? "unknown"}"
                              + " — page shows: " + await PageTextAsync(cdpPort));
            }
            await Task.Delay(PollInterval);
        }
    }

    private static async Task<(bool, string)> ClickAsync(int cdpPort, string label)
    {
        var clicked = await EvaluateAsync(cdpPort, TileScript(label, click: true));
        if (clicked is null) return (false, NotAnswering(cdpPort));
        return clicked == ""
            ? (false, $"no {label} button to press — page shows: " + await PageTextAsync(cdpPort))
            : (true, $"{label} pressed ({clicked})");
    }

    /// <summary>
    /// Finds the visible element whose own text is exactly <paramref name="label"/> and, when
    /// asked, clicks it (the click bubbles to the tile). Returns its tag, or "" when there is none.
    /// </summary>
    private static string TileScript(string label, bool click) =>
        "(function(label){var hit=null;document.querySelectorAll('body *').forEach(function(e){" +
        "if(!hit&&e.children.length===0&&e.getClientRects().length>0&&(e.textContent||'').trim().toLowerCase()===label)hit=e;});" +
        "if(!hit)return '';" + (click ? "hit.click();" : "") + "return hit.tagName.toLowerCase();})(" +
        JsonSerializer.Serialize(label.ToLowerInvariant()) + ")";

    /// <summary>Evaluates <paramref name="expression"/> in the page; its string value, or null when the Launcher cannot be reached.</summary>
    private static async Task<string?> EvaluateAsync(int cdpPort, string expression)
    {
        var url = await GetPageWebSocketUrlAsync(cdpPort);
        if (url is null) return null;
        try
        {
            using var cts = new CancellationTokenSource(CallBudget);
            using var ws = new ClientWebSocket();
            await ws.ConnectAsync(new Uri(url), cts.Token);
            await Cdp.SendAsync(ws, 1, "Runtime.evaluate",
                new JsonObject { ["expression"] = expression, ["returnByValue"] = true }, cts.Token);
            while (true)
            {
                var message = await Cdp.ReceiveAsync(ws, cts.Token);
                if (message is null) return null;
                if ((int?)message["id"] != 1) continue;
                // A protocol error or a script exception is no answer, not an empty one.
                if (message["error"] is not null || message["result"]?["exceptionDetails"] is not null) return null;
                var value = message["result"]?["result"]?["value"];
                try { await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "", cts.Token); } catch { }
                return value is null ? "" : value.GetValueKind() == JsonValueKind.String ? (string?)value : value.ToJsonString();
            }
        }
        catch { return null; }
    }
}

/// <summary>Sends and receives the debug protocol's JSON messages over a WebSocket.</summary>
internal static class Cdp
{
    public static Task SendAsync(ClientWebSocket ws, int id, string method, JsonObject? parameters, CancellationToken ct)
    {
        var message = new JsonObject { ["id"] = id, ["method"] = method, ["params"] = parameters ?? new JsonObject() };
        return ws.SendAsync(Encoding.UTF8.GetBytes(message.ToJsonString()), WebSocketMessageType.Text, true, ct);
    }

    /// <summary>The next whole message, or null once the socket has closed.</summary>
    public static async Task<JsonNode?> ReceiveAsync(ClientWebSocket ws, CancellationToken ct)
    {
        var buffer = new byte[16 * 1024];
        using var text = new MemoryStream();
        while (true)
        {
            var r = await ws.ReceiveAsync(buffer, ct);
            if (r.MessageType == WebSocketMessageType.Close) return null;
            text.Write(buffer, 0, r.Count);
            if (r.EndOfMessage) return JsonNode.Parse(text.ToArray());
        }
    }
}
