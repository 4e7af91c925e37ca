using VelvaNor.Common;
using Xunit;

namespace VelvaNor.Tests;

/// <summary>Member sign-in and in-session warning rules.</summary>
public class MemberRulesTests
{
    private static readonly DateTime Now = new(2026, 3, 1, 10, 0, 0, DateTimeKind.Utc);

    // nextBooking in minutes from now (null = nothing booked), a 5-minute gap, 30 minutes free at least.
    // "*" marks the "until next booking" option.
    [Theory]
    [InlineData(80, 120, "30,60,75*")]
    [InlineData(95, 120, "30,60,90")]
    [InlineData(200, 120, "30,60,90,120")]
    [InlineData(null, 120, "30,60,90,120")]
    [InlineData(null, 0, "30")]
    [InlineData(30, 120, "")]
    public void Options_StepsOf30_UpToTheNextBookingLessTheGap(int? nextInMinutes, int max, string expected)
    {
        DateTime? next = nextInMinutes is int m ? Now.AddMinutes(m) : null;

        var options = MemberSessionPolicy.Options(Now, next, max, minFreeMinutes: 30, gapMinutes: 5);

        Assert.Equal(expected, string.Join(",", options.Select(o => o.Minutes + (o.UntilNextBooking ? "*" : ""))));
        Assert.All(options, o => Assert.Equal(Now.AddMinutes(o.Minutes), o.EndUtc));
    }

    [Fact]
    public void ClampEndUtc_OnlyPullsTheEndBackToTheBookingLessTheGap()
    {
        var next = Now.AddMinutes(80);

        Assert.Equal(Now.AddMinutes(75), MemberSessionPolicy.ClampEndUtc(Now.AddHours(2), next, 5));
        Assert.Equal(Now.AddMinutes(60), MemberSessionPolicy.ClampEndUtc(Now.AddMinutes(60), next, 5));
        Assert.Equal(Now.AddMinutes(80), MemberSessionPolicy.ClampEndUtc(Now.AddHours(2), next, -5));
        Assert.Equal(Now.AddHours(2), MemberSessionPolicy.ClampEndUtc(Now.AddHours(2), null, 5));
    }

    [Fact]
    public void MaySignIn_AndMaskPhone()
    {
        Assert.True(MemberSessionPolicy.MaySignIn(isMember: true, requireMemberFlag: true));
        Assert.False(MemberSessionPolicy.MaySignIn(isMember: false, requireMemberFlag: true));
        Assert.True(MemberSessionPolicy.MaySignIn(isMember: false, requireMemberFlag: false));

        Assert.Equal("…4567", MemberSessionPolicy.MaskPhone("+1 (555) 123-4567"));
        Assert.Equal("…12", MemberSessionPolicy.MaskPhone("12"));
    }

    [Theory]
    [InlineData(11, 10, 2, MemberWarningStage.None)]
    [InlineData(10, 10, 2, MemberWarningStage.First)]
    [InlineData(2, 10, 2, MemberWarningStage.Final)]
    [InlineData(1, 10, 0, MemberWarningStage.First)]
    [InlineData(1, 0, 0, MemberWarningStage.None)]
    public void WarningStage_FinalInsideFirst_ZeroTurnsAStageOff(int remaining, int first, int final, MemberWarningStage expected)
        => Assert.Equal(expected, MemberSessionPolicy.WarningStage(TimeSpan.FromMinutes(remaining), first, final));

    [Fact]
    public void MemberSync_FailsClosedOnAMissingOrStaleSync()
    {
        const string ok = "2026-03-01T09:45:00Z";
        Assert.Equal(DateTime.Parse(ok).ToUniversalTime(), MemberSyncPolicy.LastSuccessUtc(ok, "2026-03-01T09:59:00Z", "error: x"));
        Assert.Equal(new DateTime(2026, 3, 1, 9, 50, 0), MemberSyncPolicy.LastSuccessUtc("", "2026-03-01T09:50:00", "ok"));
        Assert.Null(MemberSyncPolicy.LastSuccessUtc("never synced", "2026-03-01T09:50:00Z", "error: offline"));

        Assert.True(MemberSyncPolicy.Evaluate(Now, null, "error: offline", 0).Allowed);
        var never = MemberSyncPolicy.Evaluate(Now, null, "error: offline", 15);
        Assert.False(never.Allowed);
        Assert.Contains("error: offline", never.Reason);
        Assert.True(MemberSyncPolicy.Evaluate(Now, Now.AddMinutes(-15), "ok", 15).Allowed);
        var stale = MemberSyncPolicy.Evaluate(Now, Now.AddMinutes(-16.5), "ok", 15);
        Assert.False(stale.Allowed);
        Assert.Contains("16 min ago", stale.Reason);
    }

    [Fact]
    public void WarningDecide_ShowsEachLaterStageOnce_ClearsWhenTimeIsAdded()
    {
        WarningDecision D(double minutes, MemberWarningStage shown)
            => SessionWarningPolicy.Decide(TimeSpan.FromMinutes(minutes), 10, 2, shown);

        Assert.Equal(new WarningDecision(true, false, MemberWarningStage.First), D(9, MemberWarningStage.None));
        Assert.Equal(new WarningDecision(false, false, MemberWarningStage.First), D(8, MemberWarningStage.First));
        Assert.Equal(new WarningDecision(true, false, MemberWarningStage.Final), D(1, MemberWarningStage.First));
        Assert.Equal(new WarningDecision(false, true, MemberWarningStage.None), D(30, MemberWarningStage.Final));
    }

    [Fact]
    public void WarningMinutes_BookingSwitchOff_NegativeCountsAsZero()
    {
        var c = new AppConfig { BookingFirstWarningMinutes = 10, BookingFinalWarningMinutes = -1, MemberFirstWarningMinutes = -3, MemberFinalWarningMinutes = 2 };

        Assert.Equal((10, 0), SessionWarningPolicy.BookingMinutes(c));
        Assert.Equal((0, 2), SessionWarningPolicy.MemberMinutes(c));
        c.BookingWarningsEnabled = false;
        Assert.Equal((0, 0), SessionWarningPolicy.BookingMinutes(c));
    }

    [Theory]
    [InlineData(null, 65, true, "Your session ends in 1:05")]
    [InlineData("", 61, false, "Your session ends in 2 min")]
    [InlineData("{Minutes} left", 7500, false, "2 hr 5 min left")]
    [InlineData("{minutes}", -5, true, "0:00")]
    public void FormatMessage_FillsTheMinutes(string? template, int seconds, bool countdown, string expected)
        => Assert.Equal(expected, SessionWarningPolicy.FormatMessage(template, TimeSpan.FromSeconds(seconds), countdown));

    [Theory]
    [InlineData("TopRight", 0, 400, 1496, 24)]
    [InlineData(" bottomleft ", 0, 400, 24, 956)]
    [InlineData("Center", 0, 400, 760, 490)]
    [InlineData("nowhere", 0, 400, 760, 24)]
    [InlineData("TopLeft", 1920, 400, 1944, 24)]
    [InlineData("TopRight", 0, 2000, 0, 24)]
    public void Place_PutsTheBannerInsideTheArea(string position, double left, double width, double x, double y)
        => Assert.Equal((x, y), SessionWarningPolicy.Place(position, left, 0, 1920, 1080, width, 100));
    // Seconds since the launch; appSeen null = GSPro has not answered yet.
    [Theory]
    [InlineData(null, 59.9, false, StandbyDecision.Wait)]
    [InlineData(null, 60, false, StandbyDecision.Release)]
    [InlineData(55.0, 64.9, true, StandbyDecision.Wait)]
    [InlineData(55.0, 65, false, StandbyDecision.Release)]
    public void Standby_HoldsAfterTheAppIsSeen_ReleasesAt60s(double? appSeen, double now, bool deviceNotReady, StandbyDecision expected)
    {
        DateTime? seen = appSeen is double a ? Now.AddSeconds(a) : null;
        Assert.Equal(expected, StandbyPolicy.Decide(Now, Now.AddSeconds(now), seen, deviceNotReady));
    }

    [Theory]
    [InlineData(true, true, false, false, true)]
    [InlineData(false, true, false, false, false)]
    [InlineData(true, false, false, false, false)]
    [InlineData(true, true, true, false, false)]
    [InlineData(true, true, false, true, false)]
    public void SupportButton_OnlyDuringASessionWithNothingOverIt(bool enabled, bool session, bool lockScreen, bool video, bool expected)
        => Assert.Equal(expected, SupportOverlayVisibility.ShouldShow(new AppConfig { SupportButtonEnabled = enabled }, session, lockScreen, video));
}
