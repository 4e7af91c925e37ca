namespace VelvaNor.Common;

/// <summary>
/// One way a member can end their session — shown as a button on the "time's up"
/// overlay, which is no longer purely advisory.
/// </summary>
/// <param name="Minutes">Minutes from now to the end.</param>
/// <param name="EndUtc">The absolute end this option represents.</param>
/// <param name="UntilNextBooking">True when this runs right up to (minus the gap of) the
/// next esports booking, which may be less than a full <see cref="MemberSessionPolicy.StepMinutes"/> away.</param>
public sealed record MemberTimeOption(int Minutes, DateTime EndUtc, bool UntilNextBooking);

/// <summary>
/// Whether a member who hasn't finished can pick a different end time, based on when
/// their next esports booking starts — without eating into it.
/// </summary>
public static partial class MemberSessionPolicy
{
    /// <summary>Member-selectable time is offered in steps of this size.</summary>
    public const int StepMinutes = 30;

    /// <summary>The latest a session may run, given when their next esports booking starts.</summary>
    /// <remarks>
    /// Unlike the admin "Next (any)" path, this isn't allowed to eat into an esports booking
    /// — if someone else is about to need that slot, the member either ends early or waits
    /// for the later "until next booking" option. Null means nothing's booked after, so
    /// there's no cap.
    /// </remarks>
    public static DateTime? LatestEndUtc(DateTime? nextBookingStartUtc, int gapMinutes)
    {
        // A negative gap is treated as zero, so the cap never moves past the booking start itself.
        return nextBookingStartUtc?.AddMinutes(-Math.Max(0, gapMinutes));
    }

    /// <summary>
    /// The end-time options to offer a member whose session hasn't finished. Everything
    /// except the tail-end option is a multiple of <see cref="StepMinutes"/>, up to
    /// <paramref name="maxMinutes"/> (floored at one step, so a misconfigured 0 can't
    /// produce an empty list). If the next booking forces a cut-off sooner than every
    /// step would allow, a single extra option runs things right up to that deadline
    /// (minus the gap) — even if that's less than a full step away.
    /// </summary>
    public static IReadOnlyList<MemberTimeOption> Options(DateTime nowUtc, DateTime? nextBookingStartUtc, int maxMinutes, int minFreeMinutes, int gapMinutes)
    {
        var ceiling = Math.Max(StepMinutes, maxMinutes);
        var latestEnd = LatestEndUtc(nextBookingStartUtc, gapMinutes);
        // Free time is floored to whole minutes, so 47.9 minutes to the cut-off counts as 47 and
        // no option can overshoot it.
        var freeMinutes = latestEnd is { } end
            ? (int)Math.Floor((end - nowUtc).TotalMinutes)
            : int.MaxValue;

        var options = new List<MemberTimeOption>();
        // The minimum is floored at one minute, so a zero or negative cut-off gap always yields an
        // empty list rather than an option with no time in it.
        if (freeMinutes < Math.Max(1, minFreeMinutes))
        {
            return options; // not enough runway left since the original booking's grace window closed
        }

        // Steps stop at whichever comes first, the configured maximum or the cut-off; e.g. a 120
        // ceiling with 75 free minutes gives 30 and 60.
        var stepLimit = Math.Min(ceiling, freeMinutes);
        for (var minutes = StepMinutes; minutes <= stepLimit; minutes += StepMinutes)
        {
            options.Add(new MemberTimeOption(minutes, nowUtc.AddMinutes(minutes), UntilNextBooking: false));
        }

        // The tail option is only added when the cut-off sits below the ceiling and off the step
        // grid; with 75 free minutes it adds 75, with 90 free it adds nothing because 90 is
        // already a step.
        if (latestEnd is { } deadline && freeMinutes < ceiling && freeMinutes % StepMinutes != 0)
        {
            // the cut-off isn't a clean multiple of a step (either already passed one, or a
            // grid step would overshoot it) — give them the tail-end they actually have
            options.Add(new MemberTimeOption(freeMinutes, deadline, UntilNextBooking: true));
        }

        return options;
    }

    /// <summary>Clamp an admin-set end time so it doesn't run past the latest allowed end.</summary>
    public static DateTime ClampEndUtc(DateTime endUtc, DateTime? nextBookingStartUtc, int gapMinutes)
    {
        var latestEnd = LatestEndUtc(nextBookingStartUtc, gapMinutes);
        // Only ever pulls the end earlier; an end already before the cut-off, or no next booking,
        // is returned unchanged.
        return latestEnd is { } cutoff && cutoff < endUtc ? cutoff : endUtc;
    }

    /// <summary>Which blocking overlay the member's warning readout / gating should use right now.</summary>
    public static MemberWarningStage WarningStage(TimeSpan remaining, int firstWarningMinutes, int finalWarningMinutes)
    {
        // Final is checked first because its window lies inside the first-warning window; a zero
        // or negative setting turns that stage off.
        if (finalWarningMinutes > 0 && remaining <= TimeSpan.FromMinutes(finalWarningMinutes))
        {
            return MemberWarningStage.Final;
        }

        if (firstWarningMinutes > 0 && remaining <= TimeSpan.FromMinutes(firstWarningMinutes))
        {
            return MemberWarningStage.First;
        }

        return MemberWarningStage.None;
    }

    /// <summary>e.g. "2 hr 30 min", "1 hr", "45 min" — for showing how long a chosen end time is away.</summary>
    public static string FormatDuration(int minutes)
    {
        // Negative input gives negative parts, e.g. -30 becomes "-30 min".
        var hours = minutes / 60;
        var mins = minutes % 60;
        if (hours == 0)
        {
            return $"{mins} min";
        }

        return mins == 0 ? $"{hours} hr" : $"{hours} hr {mins} min";
    }

    /// <summary>
    /// "…1234" — only the last four digits, for the member-facing booking display (the
    /// control app still knows who's who in full; a passer-by standing at the monitor
    /// doesn't need it).
    /// </summary>
    public static string MaskPhone(string phone)
    {
        var digits = PhoneHelper.Normalize(phone);
        // A number with four or fewer digits is shown whole after the ellipsis, including an empty
        // string for no digits.
        return digits.Length <= 4 ? $"…{digits}" : $"…{digits[^4..]}";
    }
}
