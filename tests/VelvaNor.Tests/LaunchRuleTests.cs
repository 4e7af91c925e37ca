using VelvaNor.Common;
using Xunit;

namespace VelvaNor.Tests;

/// <summary>The pure rules launching rests on, fed recorded observations.</summary>
public class LaunchRuleTests
{
    private static readonly DateTime T0 = new(2026, 1, 1, 12, 0, 0, DateTimeKind.Utc);

    private static LinkSnapshot Up(bool launcherLink, bool gsProLink) => new(true, true, true, launcherLink, gsProLink);

    [Fact]
    public void ConnectorLinkPolicy_WaitsOutGraceAndConfirm_Restarts_ReportsRecovery_ThenGivesUp()
    {
        var policy = new ConnectorLinkPolicy(grace: TimeSpan.FromSeconds(10), confirm: TimeSpan.FromSeconds(5),
            spacing: TimeSpan.FromSeconds(30), maxRestarts: 1);
        ConnectorLinkDecision At(int s, LinkSnapshot snapshot) => policy.Evaluate(T0.AddSeconds(s), snapshot);

        Assert.Equal(ConnectorLinkTransition.Linked, At(0, Up(true, true)).Transition);
        Assert.Same(ConnectorLinkDecision.Nothing, At(5, Up(false, true)));   // inside the grace after GSPconnect came up
        Assert.Same(ConnectorLinkDecision.Nothing, At(12, Up(false, true)));  // wrong, not yet for the confirm time
        Assert.Same(ConnectorLinkDecision.Nothing, At(14, new(true, true, false, false, false)));  // Launcher down: stand clear
        Assert.Same(ConnectorLinkDecision.Nothing, At(16, Up(false, true)));  // the confirm starts over

        var restart = At(21, Up(false, true));
        Assert.Equal((ConnectorLinkAction.Restart, ConnectorLinkTransition.Unhealthy, 1),
            (restart.Action, restart.Transition, restart.Attempt));
        Assert.Equal("Uneekor Launcher is not connected to GSPconnect", restart.Missing);
        policy.RecordRestart(T0.AddSeconds(21));

        Assert.Same(ConnectorLinkDecision.Nothing, At(40, new(false, false, false, false, false, "probe failed")));
        Assert.Equal(ConnectorLinkTransition.Recovered, At(41, Up(true, true)).Transition);

        At(60, Up(true, false));
        var giveUp = At(65, Up(true, false));
        Assert.Equal((ConnectorLinkAction.GiveUp, "GSPconnect is not connected to GSPro"), (giveUp.Action, giveUp.Missing));
        Assert.True(policy.GaveUp);
        Assert.Equal(ConnectorLinkAction.None, At(70, Up(true, false)).Action);
    }

    [Fact]
    public void ConnectorLinkProbe_MatchesLinksInARecordedTable()
    {
        ISet<int> gsPro = new HashSet<int> { 100 }, connector = new HashSet<int> { 200 }, launcher = new HashSet<int> { 300, 301 };
        var rows = new List<TcpEntry>
        {
            new(301, TcpEntry.Established, 50123, 921),   // launcher -> connector, listed before the listener
            new(200, TcpEntry.Listen, 921, 0),
            new(100, TcpEntry.Listen, 2483, 0),
            new(300, TcpEntry.Established, 50124, 2483),  // launcher -> GSPro is not a link of the chain
        };

        Assert.Equal((true, false), ConnectorLinkProbe.Match(rows, gsPro, connector, launcher));
        rows.Add(new(200, TcpEntry.Established, 50125, 2483));
        Assert.Equal((true, true), ConnectorLinkProbe.Match(rows, gsPro, connector, launcher));
        rows.RemoveAt(1);  // GSPconnect no longer listening on 921
        Assert.Equal((false, true), ConnectorLinkProbe.Match(rows, gsPro, connector, launcher));
    }

    [Fact]
    public void ConfigValidation_FlagsAnUnknownLaunchModeAndAMissingGsPro_PassesAGoodConfig()
    {
        Assert.Empty(ConfigValidation.Validate(new AppConfig { SessionLaunchMode = "Uneekor3rdParty" }, _ => true));

        var bad = ConfigValidation.Validate(new AppConfig { SessionLaunchMode = "gsproonly" }, _ => true);
        Assert.Equal("sessionLaunchMode", Assert.Single(bad).Key);

        var booking = new AppConfig { OperatingMode = "ReservationCalendar", SessionLaunchMode = "GsProOnly", GsProExePath = "/nowhere/GSPro" };
        Assert.Equal("gsProExePath", Assert.Single(ConfigValidation.Validate(booking, _ => false)).Key);
    }

    [Fact]
    public void ToolkitMonitor_PicksTheConfiguredSecondMonitor_ElseTheLowestNamedOne()
    {
        var primary = new MonitorInfo(@"\\.\DISPLAY1", 0, 0, 1920, 1080, true);
        var right = new MonitorInfo(@"\\.\DISPLAY3", 1920, 0, 1920, 1080, false);
        var left = new MonitorInfo(@"\\.\DISPLAY2", -1920, 0, 1920, 1080, false);
        var monitors = new[] { primary, right, left };

        Assert.Same(right, ToolkitMonitor.Pick(monitors, @" \\.\display3 "));
        Assert.Same(left, ToolkitMonitor.Pick(monitors, @"\\.\DISPLAY1"));  // the primary is never the Toolkit monitor
        Assert.Same(left, ToolkitMonitor.Pick(monitors, null));
        Assert.Null(ToolkitMonitor.Pick(new[] { primary }, null));
        Assert.False(primary.Contains(1920, 0));  // right edge exclusive: that pixel is the next monitor's
        Assert.True(right.Contains(1920, 0));
    }
}
