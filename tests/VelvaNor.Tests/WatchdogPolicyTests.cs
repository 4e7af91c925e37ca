using VelvaNor.Common;
using Xunit;

namespace VelvaNor.Tests;

/// <summary>WatchdogPolicy decisions on recorded observations of GSPro and its connector.</summary>
public class WatchdogPolicyTests
{
    private static readonly DateTime T0 = new(2026, 3, 1, 10, 0, 0, DateTimeKind.Utc);
    private readonly WatchdogPolicy _policy = new(new[] { "GSPro", "GSPconnect" });

    private WatchdogDecision At(double seconds, params ComponentObservation[] seen)
        => _policy.Evaluate(T0.AddSeconds(seconds), seen);

    private static ComponentObservation Up(string name, bool? responding = null) => new(name, true, responding);
    private static ComponentObservation Gone(string name, int? exit = null) => new(name, false, null, exit);

    [Fact]
    public void Crash_RestartsAfterTheConfirmDelay_ThenEscalates_ThenGivesUp()
    {
        Assert.Equal(WatchdogAction.None, At(0, Gone("GSPro")).Action);      // never seen up: a slow first launch
        At(1, Up("GSPro"), Up("GSPconnect"));
        Assert.Equal(WatchdogAction.None, At(10, Gone("GSPro", -1)).Action);
        Assert.Equal(WatchdogAction.None, At(29, Gone("GSPro", -1)).Action);
        var first = At(30, Gone("GSPro", -1), Gone("GSPconnect"));
        Assert.Equal((WatchdogAction.RestartComponent, "GSPro"), (first.Action, first.Component));
        Assert.Contains("exit code -1 (0xFFFFFFFF)", first.Reason);

        _policy.RecordRecovery(T0.AddSeconds(31), first, ok: true);
        // The connector, missing since 30 s, is next; GSPro's new absence (from 50 s) starts its own 20 s.
        var second = At(50, Gone("GSPro"), Gone("GSPconnect"));
        Assert.Equal((WatchdogAction.RestartComponent, "GSPconnect"), (second.Action, second.Component));
        _policy.RecordRecovery(T0.AddSeconds(51), second, ok: true);
        // GSPro fails again after its own recent restart: everything restarts.
        var third = At(70, Gone("GSPro"));
        Assert.Equal(WatchdogAction.RestartAll, third.Action);
        _policy.RecordRecovery(T0.AddSeconds(71), third, ok: true);

        // A fourth failure within 15 minutes gives up.
        At(100, Gone("GSPro"));
        Assert.Equal(WatchdogAction.GiveUp, At(120, Gone("GSPro")).Action);
        Assert.True(_policy.GaveUp);
        Assert.Equal(WatchdogAction.None, At(200, Gone("GSPro")).Action);
    }

    [Fact]
    public void CleanExit_StandsDown_UntilTheProgramRunsAgain()
    {
        At(0, Up("GSPro"));
        At(1, Gone("GSPro", 0));
        Assert.Equal(WatchdogAction.None, At(100, Gone("GSPro", 0)).Action);
        Assert.Equal(new[] { "GSPro" }, _policy.TakeDeliberateExits());
        Assert.Empty(_policy.TakeDeliberateExits());

        At(110, Up("GSPro"));
        At(111, Gone("GSPro"));
        Assert.Equal(WatchdogAction.RestartComponent, At(131, Gone("GSPro")).Action);
    }

    [Fact]
    public void Hang_ActsAfter60sNotResponding_NoOpinionIsNotAHang()
    {
        At(0, Up("GSPro", responding: false), Up("GSPconnect"));
        Assert.Equal(WatchdogAction.None, At(59, Up("GSPro", false), Up("GSPconnect")).Action);
        var hang = At(60, Up("GSPro", false), Up("GSPconnect"));
        Assert.Equal((WatchdogAction.RestartComponent, "GSPro"), (hang.Action, hang.Component));
        Assert.Contains("has not responded for 60s", hang.Reason);

        var quiet = new WatchdogPolicy(new[] { "GSPro" });
        quiet.Evaluate(T0, new[] { Up("GSPro") });
        Assert.Equal(WatchdogAction.None, quiet.Evaluate(T0.AddHours(1), new[] { Up("GSPro") }).Action);
    }

    [Fact]
    public void FailedRestartAll_GivesUp()
    {
        _policy.RecordRecovery(T0, new WatchdogDecision(WatchdogAction.RestartAll, "GSPro", ""), ok: false);
        Assert.True(_policy.GaveUp);
    }
}
