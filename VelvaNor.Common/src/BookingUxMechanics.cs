using System.Text.RegularExpressions;

namespace VelvaNor.Common;

/// <summary>
/// Maps calendar event titles onto the bay they were booked against, and names
/// what that means.
/// </summary>
public static class BayTitleMatcher
{
    /// <summary>
    /// True when the title names THIS bay as its last word.
    /// An empty <paramref name="bayName"/> matches everything: a calendar that
    /// names no bay is this unit's calendar, not evidence of another bay.
    /// </summary>
    public static bool IsForBay(string title, string bayName)
    {
        if (string.IsNullOrWhiteSpace(bayName)) return true;
        if (string.IsNullOrWhiteSpace(title)) return false;
        // Example: "Smith  -  Bay 2." becomes "Smith - Bay 2", so trailing punctuation cannot hide
        // the bay name.
        var t = Regex.Replace(title, "\\s+", " ").Trim()
                     .TrimEnd('.', ',', '-', '–', '—', ' ');
        // Regex.Escape turns each space into "\ ", and that is widened to \s+. The start-or-space
        // anchor keeps bay "Bay 2" from matching "Bay 12".
        var pattern = "(?:^|\\s)" + Regex.Escape(Regex.Replace(bayName.Trim(), "\\s+", " "))
            .Replace("\\ ", "\\s+") + "$";
        return Regex.IsMatch(t, pattern, RegexOptions.IgnoreCase);
    }

    /// <summary>
    /// The operator's strip list with this bay's own name folded in.
    /// </summary>
    /// <remarks>
    /// The bay name is not shown to the customer as part of their name, so it
    /// is stripped along with the operator's own words.
    /// </remarks>
    public static IReadOnlyList<string> NameStripWords(string stripWordsCsv, string bayName)
        => NameCleaner.ParseWords(string.IsNullOrWhiteSpace(bayName) ? stripWordsCsv : stripWordsCsv + "," + bayName);
}

/// <summary>
/// Decides whether one of this bay's calendar entries carries on the current
/// booking, so back-to-back entries for one customer read as one booking.
/// </summary>
public static class BookingContinuation
{
    /// <summary>How far apart two entries may be and still count as back to back.</summary>
    public static readonly TimeSpan Tolerance = TimeSpan.FromMinutes(2);

    private static readonly Regex Spaces = new("\\s+");

    /// <summary>
    /// True when <paramref name="next"/> is a different entry on this bay that
    /// starts where <paramref name="current"/> ends, for the same customer.
    /// </summary>
    public static bool Continues(UpcomingEvent current, UpcomingEvent next)
    {
        if (current == null || next == null) return false;
        if (!next.IsMyBay) return false;
        // The same entry seen twice is not its own continuation.
        if (string.Equals(current.GoogleEventId, next.GoogleEventId, StringComparison.Ordinal)) return false;
        // Duration makes this symmetric: a gap or an overlap of up to 2 minutes both count as back
        // to back.
        if ((next.StartTime - current.EndTime).Duration() > Tolerance) return false;
        return SameCustomer(current, next);
    }

    /// <summary>
    /// Whether one person holds both entries: phone first, then e-mail, then
    /// name — the first detail both entries carry decides.
    /// </summary>
    public static bool SameCustomer(UpcomingEvent a, UpcomingEvent b)
    {
        var pa = PhoneHelper.Normalize(a.AttendeePhone);
        var pb = PhoneHelper.Normalize(b.AttendeePhone);
        // When both entries carry a phone number, it alone decides, even if the e-mails differ.
        if (pa.Length > 0 && pb.Length > 0) return pa == pb;
        var ea = (a.AttendeeEmail ?? "").Trim();
        var eb = (b.AttendeeEmail ?? "").Trim();
        if (ea.Length > 0 && eb.Length > 0) return string.Equals(ea, eb, StringComparison.OrdinalIgnoreCase);
        var na = Name(a);
        // An empty name never matches, so two entries with no details at all are not joined.
        return na.Length > 0 && na == Name(b);
    }

    /// <summary>
    /// The event title stands in when no attendee name is given.
    /// </summary>
    private static string Name(UpcomingEvent e) => Spaces.Replace(
        ((string.IsNullOrWhiteSpace(e.AttendeeName) ? e.Summary : e.AttendeeName) ?? "").Trim(), " ").ToLowerInvariant();

    /// <summary>
    /// When the run of entries continuing <paramref name="current"/> ends,
    /// following at most 50 links.
    /// </summary>
    public static DateTime ChainEnd(UpcomingEvent current, IEnumerable<UpcomingEvent> later)
    {
        // Sorted so the earliest continuation is taken at each step. Each link is removed so it
        // cannot be followed twice.
        var remaining = later.OrderBy(e => e.StartTime).ToList();
        var cur = current;
        for (var i = 0; i < 50; i++)
        {
            var next = remaining.FirstOrDefault(e => Continues(cur, e));
            if (next == null) break;
            remaining.Remove(next);
            cur = next;
        }
        // With no continuation this is simply the current entry's own end.
        return cur.EndTime;
    }
}
