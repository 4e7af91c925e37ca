using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using VelvaNor.Common;
using Xunit;

namespace VelvaNor.Tests;

/// <summary>
/// Session launching against the stand-ins in stubs/: GSPro and GSPconnect programs, and
/// headless chromium showing the Launcher page on a free loopback port.
/// </summary>
public class LaunchTests : IDisposable
{
    private static readonly string Repo = FindRepo(AppContext.BaseDirectory);
    // tests/VelvaNor.Tests/bin/<Configuration>/<tfm>/: the stand-ins are built in the same configuration.
    private static readonly string Configuration = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd('/', '\\')).Parent!.Name;

    private readonly List<Process> _started = new();
    private readonly List<string> _profiles = new();

    private static string FindRepo(string dir) =>
        File.Exists(Path.Combine(dir, "VelvaNor.slnx")) ? dir : FindRepo(Path.GetDirectoryName(dir.TrimEnd('/', '\\'))!);

    private static string StandIn(string name) => Path.Combine(Repo, "stubs", name, "bin", Configuration, "net10.0",
        OperatingSystem.IsWindows() ? name + ".exe" : name);

    private static AppConfig Config(string mode, int cdpPort = 9333) => new()
    {
        SessionLaunchMode = mode,
        GsProExePath = StandIn("GSPro"),
        GsProConnectExePath = StandIn("GSPconnect"),
        UneekorCdpPort = cdpPort,
        MonitoredProcessName = "GSPro",
        WatchdogEnabled = true,
    };

    /// <summary>Kills the stand-ins this run started (found by their path) and the chromium it started, with its profile.</summary>
    public void Dispose()
    {
        foreach (var name in new[] { "GSPro", "GSPconnect" })
            foreach (var p in Process.GetProcessesByName(name))
            {
                try { if (p.MainModule?.FileName == StandIn(name)) { p.Kill(true); p.WaitForExit(5000); } } catch { }
            }
        foreach (var p in _started)
        {
            try { p.Kill(true); p.WaitForExit(5000); } catch { }
        }
        foreach (var dir in _profiles)
        {
            try { Directory.Delete(dir, true); } catch { }
        }
    }

    /// <summary>Starts the Launcher stand-in on a free port and waits for its page; returns the port.</summary>
    private int StartLauncher(string query = "")
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var profile = Directory.CreateTempSubdirectory("velvanor-launcher-").FullName;
        _profiles.Add(profile);
        var page = new Uri(Path.Combine(Repo, "stubs", "UneekorLauncher", "index.html")) + query + "#/home";
        _started.Add(Process.Start(new ProcessStartInfo("/usr/bin/chromium",
            "--headless --no-sandbox --disable-gpu --disable-quic --no-first-run --disable-background-networking " +
            "--disable-component-update --disable-sync " +
            $"--user-data-dir={profile} --remote-debugging-port={port} \"{page}\"")
        { RedirectStandardError = true, RedirectStandardOutput = true })!);
        var deadline = DateTime.UtcNow.AddSeconds(30);
        while (UneekorLauncherClient.GetPageWebSocketUrlAsync(port).Result is null && DateTime.UtcNow < deadline)
            Thread.Sleep(250);
        Assert.True(UneekorLauncherClient.WaitForTileAsync(port, TimeSpan.FromSeconds(10)).Result.Item1);
        return port;
    }

    [Fact]
    public void GsProOnly_LaunchStartsGsPro_AndStopClosesIt()
    {
        var cfg = Config("GsProOnly");
        SessionAppLauncher.LaunchForSession(cfg);
        Assert.True(SessionAppLauncher.WaitForSessionApp(TimeSpan.FromSeconds(10)));

        SessionAppLauncher.StopForSession(cfg);
        Assert.True(SessionAppLauncher.WaitForSessionAppGone(TimeSpan.FromSeconds(10)));
    }

    [Fact]
    public async Task Uneekor3rdParty_ClicksTheGsProTile_AndStartsGsProWhileTheLauncherWaits()
    {
        var port = StartLauncher();
        SessionAppLauncher.LaunchForSession(Config("Uneekor3rdParty", port));

        Assert.True(SessionAppLauncher.IsSessionAppRunning());
        Assert.False(SessionAppLauncher.LaunchMonitorNotReady);
        Assert.Equal("/third-party", await UneekorLauncherClient.GetLocationAsync(port));
        Assert.True(await UneekorLauncherClient.IsWaitingForThirdPartyAsync(port));

        // Exit takes the Launcher back to its tile grid.
        Assert.True((await UneekorLauncherClient.StopSessionAsync(port)).Ok);
        Assert.Equal("/home", await UneekorLauncherClient.GetLocationAsync(port));
    }

    [Fact]
    public void DeviceNotReady_SetsTheFlag_StartsNoGsPro_AndTheStandbyAsksForHelp()
    {
        var port = StartLauncher("?device=notready");
        SessionAppLauncher.LaunchForSession(Config("Uneekor3rdParty", port));

        Assert.True(SessionAppLauncher.LaunchMonitorNotReady);
        // What the Launcher logged after the click reaches the failure through its diagnostics.
        Assert.Contains(ActivityLog.ReadRecent(20), e => e.Message.Contains("console.error: Device Not Ready"));
        Assert.False(SessionAppLauncher.IsSessionAppRunning());
        var now = DateTime.UtcNow;
        Assert.Equal(StandbyDecision.NeedsAssistance,
            StandbyPolicy.Decide(now, now, null, SessionAppLauncher.LaunchMonitorNotReady));
    }

    [Fact]
    public void WatchdogSelfTest_KillsGsPro_AndTheWatchdogBringsItBack()
    {
        var cfg = Config("GsProOnly");
        SessionAppLauncher.LaunchForSession(cfg);
        Assert.True(SessionAppLauncher.WaitForSessionApp(TimeSpan.FromSeconds(10)));
        var said = new List<string>();

        Assert.True(WatchdogSelfTest.Run(cfg, said.Add) == 0, string.Join("\n", said));
        Assert.Contains(said, s => s.Contains("PASS crash recovered"));
    }

    [Fact]
    public void SupportRestartGsPro_RestartsTheStandIn()
    {
        var cfg = Config("GsProOnly");
        SessionAppLauncher.LaunchForSession(cfg);
        Assert.True(SessionAppLauncher.WaitForSessionApp(TimeSpan.FromSeconds(10)));
        var before = Process.GetProcessesByName("GSPro").Single().Id;

        var result = SupportActions.Run(cfg, new SupportMenuItem { Label = "Restart GSPro", Action = "RestartGsPro" });

        Assert.True(result.Ok, result.Detail);
        Assert.Equal(SupportActions.SuccessMessage, result.Message);
        Assert.NotEqual(before, Process.GetProcessesByName("GSPro").Single().Id);
    }
}
