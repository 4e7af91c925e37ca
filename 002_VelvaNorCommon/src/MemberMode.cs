namespace VelvaNor.Common;

/// <summary>
/// A time option offered when a booked member signs in: a fixed number of minutes, or an
/// open-ended entry capped just before the gap ahead of the next booking.
/// </summary>
public sealed record MemberTimeOption(int Minutes, DateTime EndUtc, bool UntilNextBooking);

/// <summary>
/// Policy for the booked-member flow: when a booked member may sign in, the time options they are
/// offered, their expiry warning, and the phone display formatting. Pure; the host owns the
/// actual dialogs and enforcement.
/// </summary>
public static class MemberSessionPolicy
{
    /// <summary>Spacing of the fixed time options, in minutes.</summary>
    public const int StepMinutes = 30;

    /// <summary>Latest moment a new session may end so it finishes <paramref name="gapMinutes"/> before the next booking.</summary>
    public static DateTime? LatestEndUtc(DateTime? nextBookingStartUtc, int gapMinutes)
    {
        // A negative gap counts as zero, so the end never falls after the booking start. For
        // example, a booking at 14:00 with a 5-minute gap gives 13:55.
        if (nextBookingStartUtc is not { } next) return null;
        return next.AddMinutes(-Math.Max(0, gapMinutes));
    }

    /// <summary>
    /// Time options for a member session starting at <paramref name="nowUtc"/>: 30-minute steps up
    /// to <paramref name="maxMinutes"/>, plus a final "until next booking" entry when that point
    /// comes before <paramref name="maxMinutes"/>. Empty when there is not enough time before the
    /// next booking to run at least <paramref name="minFreeMinutes"/>.
    /// </summary>
    public static IReadOnlyList<MemberTimeOption> Options(
        DateTime nowUtc, DateTime? nextBookingStartUtc, int maxMinutes, int minFreeMinutes, int gapMinutes)
    {
        // A max below one step is raised to 30, so when time allows at least one fixed option
        // exists.
        int max = Math.Max(StepMinutes, maxMinutes);
        DateTime? latestEnd = LatestEndUtc(nextBookingStartUtc, gapMinutes);
        // With no next booking, time is unlimited and only max caps the options. Flooring means
        // 44.9 minutes left counts as 44.
        int availableMinutes = latestEnd is null
            ? int.MaxValue
            : (int)Math.Floor((latestEnd.Value - nowUtc).TotalMinutes);

        var options = new List<MemberTimeOption>();
        // The minimum is floored at 1, so zero or negative time left always yields an empty list.
        if (availableMinutes < Math.Max(1, minFreeMinutes)) return options;

        int fixedMax = Math.Min(max, availableMinutes);
        for (int m = StepMinutes; m <= fixedMax; m += StepMinutes)
            options.Add(new MemberTimeOption(m, nowUtc.AddMinutes(m), false));

        // This is added only when the booking cuts in before max and the remaining time is not
        // already a step. With 75 available and max 120, the list is 30, 60, then 75 "until next
        // booking". With 90 available, the 90 step already ends at the cap.
        if (latestEnd is not null && availableMinutes < max && availableMinutes % StepMinutes != 0)
            options.Add(new MemberTimeOption(availableMinutes, latestEnd.Value, true));

        return options;
    }

    /// <summary>Cap a proposed end so the member always finishes <paramref name="gapMinutes"/> before the next booking.</summary>
    public static DateTime ClampEndUtc(DateTime endUtc, DateTime? nextBookingStartUtc, int gapMinutes)
    {
        DateTime? latest = LatestEndUtc(nextBookingStartUtc, gapMinutes);
        return latest is { } cap && cap < endUtc ? cap : endUtc;
    }

    /// <summary>Which expiry warning, if any, is due given the remaining time.</summary>
    public static MemberWarningStage WarningStage(TimeSpan remaining, int firstWarningMinutes, int finalWarningMinutes)
    {
        // Final is checked first so the more urgent stage wins when both thresholds are met. A
        // zero or negative threshold disables its stage.
        if (finalWarningMinutes > 0 && remaining <= TimeSpan.FromMinutes(finalWarningMinutes))
            return MemberWarningStage.Final;
        if (firstWarningMinutes > 0 && remaining <= TimeSpan.FromMinutes(firstWarningMinutes))
            return MemberWarningStage.First;
        return MemberWarningStage.None;
    }

    /// <summary>Human duration for warnings and dialogs: "45 min", "2 hr", "1 hr 30 min".</summary>
    public static string FormatDuration(int minutes)
    {
        // 90 gives "1 hr 30 min", 120 gives "2 hr" and 0 gives "0 min".
        int h = minutes / 60;
        int m = minutes % 60;
        if (h == 0) return $"{m} min";
        return m == 0 ? $"{h} hr" : $"{h} hr {m} min";
    }

    /// <summary>True when sign-in may proceed for this phone number.</summary>
    public static bool MaySignIn(bool isMember, bool requireMemberFlag)
        => isMember || !requireMemberFlag;

    /// <summary>Last four digits only ("…1234"), for the lock screen and logs.</summary>
    public static string MaskPhone(string phone)
    {
        string digits = PhoneHelper.Normalize(phone);
        // Four digits or fewer are shown whole after the ellipsis.
        return digits.Length > 4 ? "…" + digits[^4..] : "…" + digits;
    }
}

public enum MemberWarningStage
{
    None,
    First,
    Final,
}
