using System.Collections.Generic;
using System.Linq;

namespace VelvaNor.Common;

/// <summary>The two outcomes the expire warning can reach, and the step that separates them.</summary>
public readonly record struct WarningDecision(bool Show, bool Hide, MemberWarningStage Shown);

/// <summary>
/// Decisions about the in-session warning banner: when it becomes due and when it clears,
/// where it sits, how big it is, and what it says.
/// </summary>
public static class SessionWarningPolicy
{
    /// <summary>The default banner text, with the session's minutes remaining filled in.</summary>
    public const string DefaultText = "Your session ends in {minutes}";

    /// <summary>
    /// The accepted names in their canonical spelling. NormalizePosition returns an entry from this
    /// list, so Place can match these exact strings.
    /// </summary>
    public static IReadOnlyList<string> Positions { get; } =
        new[] { "TopLeft", "TopCenter", "TopRight", "BottomLeft", "BottomCenter", "BottomRight", "Center" };

    public static IReadOnlyList<string> Sizes { get; } = new[] { "Small", "Medium", "Large" };

    /// <summary>
    /// Booking warnings count down from the end of the booking; both are zero when booking
    /// warnings are switched off.
    /// </summary>
    public static (int First, int Final) BookingMinutes(AppConfig c) =>
        c.BookingWarningsEnabled
            ? (Math.Max(0, c.BookingFirstWarningMinutes), Math.Max(0, c.BookingFinalWarningMinutes))
            : (0, 0);

    /// <summary>
    /// Member reminders are always on; a negative setting counts as zero.
    /// </summary>
    public static (int First, int Final) MemberMinutes(AppConfig c) =>
        (Math.Max(0, c.MemberFirstWarningMinutes), Math.Max(0, c.MemberFinalWarningMinutes));

    /// <summary>Show or clear the banner, derived from the same stages the live countdown uses.</summary>
    public static WarningDecision Decide(TimeSpan remaining, int firstMinutes, int finalMinutes, MemberWarningStage shown)
    {
        // Stages are compared by their enum order. A later stage than the one shown brings the
        // banner up. An earlier one clears it, for example when time is added and remaining goes
        // back above the first threshold.
        MemberWarningStage stage = MemberSessionPolicy.WarningStage(remaining, firstMinutes, finalMinutes);
        if (stage > shown) return new WarningDecision(true, false, stage);
        if (stage < shown) return new WarningDecision(false, true, stage);
        return new WarningDecision(false, false, shown);
    }

    /// <summary>
    /// Matching ignores case and surrounding spaces, and returns the canonical spelling. Null,
    /// blank or unknown input falls back to "TopCenter".
    /// </summary>
    public static string NormalizePosition(string? value) =>
        Positions.FirstOrDefault(p => string.Equals(p, value?.Trim(), StringComparison.OrdinalIgnoreCase)) ?? "TopCenter";

    /// <summary>
    /// Same rules as NormalizePosition, with "Medium" as the fallback.
    /// </summary>
    public static string NormalizeSize(string? value) =>
        Sizes.FirstOrDefault(p => string.Equals(p, value?.Trim(), StringComparison.OrdinalIgnoreCase)) ?? "Medium";

    /// <summary>The scale factor for a banner size.</summary>
    public static double ScaleFor(string? size) => NormalizeSize(size) switch
    {
        "Small" => 0.75,
        "Large" => 1.4,
        _ => 1.0
    };

    /// <summary>
    /// Fill <c>{minutes}</c> with the time left.
    ///
    /// The counting-down style passes <c>countdown: true</c> and gets "1:05"; otherwise the
    /// whole minutes left, rounded up, are filled in.
    /// </summary>
    public static string FormatMessage(string? template, TimeSpan remaining, bool countdown)
    {
        // Without this clamp, an overrun session would show a negative value such as "-0:-05".
        if (remaining < TimeSpan.Zero) remaining = TimeSpan.Zero;
        string t = string.IsNullOrWhiteSpace(template) ? DefaultText : template!;
        // Countdown truncates to whole minutes, so 65 s shows "1:05" and 125 min shows "125:00".
        // Otherwise the minutes are rounded up, so 61 s passes 2, and any time left above zero
        // never reads as 0.
        string value = countdown
            ? $"{(int)remaining.TotalMinutes}:{remaining.Seconds:D2}"
            : MemberSessionPolicy.FormatDuration((int)Math.Ceiling(remaining.TotalMinutes));
        // The placeholder is matched ignoring case, so "{Minutes}" is filled too.
        return t.Replace("{minutes}", value, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Place a width × height box inside an area, measured from that area's top-left.
    /// The box is kept inside the area; when the area is smaller than the box, it is pinned
    /// to the area's top-left.
    /// </summary>
    public static (double X, double Y) Place(string? position, double areaLeft, double areaTop,
        double areaWidth, double areaHeight, double width, double height, double margin = 24)
    {
        string p = NormalizePosition(position);

        // TopCenter, BottomCenter and Center all centre horizontally, and the margin is ignored on
        // that axis.
        double x = p switch
        {
            "TopLeft" or "BottomLeft" => areaLeft + margin,
            "TopRight" or "BottomRight" => areaLeft + areaWidth - width - margin,
            _ => areaLeft + (areaWidth - width) / 2
        };
        double y = p switch
        {
            "TopLeft" or "TopCenter" or "TopRight" => areaTop + margin,
            "BottomLeft" or "BottomCenter" or "BottomRight" => areaTop + areaHeight - height - margin,
            _ => areaTop + (areaHeight - height) / 2
        };

        // Clamping, for example: a 1920-wide area at 0 with a 400-wide TopRight box gives 1496. A
        // 2000-wide box first gives -104, and because the upper bound becomes areaLeft, it clamps
        // to 0.
        x = Math.Max(areaLeft, Math.Min(x, areaLeft + Math.Max(0, areaWidth - width)));
        y = Math.Max(areaTop, Math.Min(y, areaTop + Math.Max(0, areaHeight - height)));
        return (x, y);
    }
}
