using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace VelvaNor.Common;

/// <summary>
/// Renders a poll's events as ONE bounded text line so the event log shows WHICH bookings
/// arrived — not just how many. Bounded because one line per booking would flood the log
/// on every poll.
///
/// The line carries dates and booking titles only; emails and phone numbers inside titles
/// are masked defensively so the log never carries them.
/// </summary>
public static class CalendarSyncSummary
{
    /// <summary>Length cap for the log line.</summary>
    public const int MaxLength = 700;

    /// <summary>
    /// Group 1 is the domain, which the mask keeps.
    /// </summary>
    private static readonly Regex Email = new(
        @"[A-Za-z0-9._%+\-]+@([A-Za-z0-9.\-]+\.[A-Za-z]{2,})", RegexOptions.Compiled);
    /// <summary>
    /// Matches run from a digit to a digit, with at least seven characters in total, and may start
    /// with '+'.
    /// </summary>
    private static readonly Regex Phone = new(
        @"\+?\d[\d\-\s().]{5,}\d", RegexOptions.Compiled);

    /// <summary>Masks emails (keeps the domain) and phone numbers (keeps the last four digits).</summary>
    public static string Mask(string? text)
    {
        if (string.IsNullOrEmpty(text)) return "";

        string r = Email.Replace(text, m =>
        {
            string local = m.Value[..m.Value.IndexOf('@')];
            return $"{local[0]}***@{m.Groups[1].Value}";
        });

        r = Phone.Replace(r, m =>
        {
            string digits = new(m.Value.Where(char.IsDigit).ToArray());
            // "+1 (555) 123-4567" has 11 digits and becomes "***4567". A match with fewer than 7
            // digits, such as "12-34-56", is left as is.
            return digits.Length >= 7 ? "***" + digits[^4..] : m.Value;
        });

        return r;
    }

    /// <summary>One item per event, soonest first: "Demo (Jul 4 2:30 PM-4:00 PM, this bay)", in the
    /// bay's local time. Overflow collapses into "; +N more" so the line stays readable at a glance.</summary>
    public static string Describe(IEnumerable<UpcomingEvent> events, int maxLength = MaxLength)
    {
        List<UpcomingEvent> list = events.OrderBy(e => e.StartTime).ToList();
        if (list.Count == 0) return "";

        CultureInfo inv = CultureInfo.InvariantCulture;
        StringBuilder sb = new();
        int i = 0;
        foreach (UpcomingEvent e in list)
        {
            string title = Mask(string.IsNullOrWhiteSpace(e.Summary) ? "(no title)" : e.Summary.Trim());
            // 57 characters plus "..." keeps every title at 60 or fewer.
            if (title.Length > 60) title = title[..57] + "...";

            DateTime start = Local(e.StartTime);
            DateTime end = Local(e.EndTime);
            // Same-day collapses the end to a time; a booking that crosses midnight prints both dates
            string when = start.Date == end.Date
                ? start.ToString("MMM d h:mm tt", inv) + "-" + end.ToString("h:mm tt", inv)
                : start.ToString("MMM d h:mm tt", inv) + "-" + end.ToString("MMM d h:mm tt", inv);

            string item = $"{title} ({when}, {(e.IsMyBay ? "this bay" : "other bay")})";
            // i items are already written, so the count includes the current item.
            string overflow = $"; +{list.Count - i} more";

            // Once the next item would not fit, stop and report how many are left
            if (sb.Length + item.Length + 2 + overflow.Length > maxLength && i > 0)
            {
                sb.Append(overflow);
                return sb.ToString();
            }

            if (sb.Length > 0) sb.Append("; ");
            sb.Append(item);
            i++;
        }

        // Belt and braces for the single first-item case the loop counts as eligible
        return sb.Length <= maxLength ? sb.ToString() : sb.ToString(0, maxLength - 3) + "...";
    }

    /// <summary>
    /// ToLocalTime treats an Unspecified time as UTC.
    /// </summary>
    private static DateTime Local(DateTime t) =>
        t.Kind != DateTimeKind.Local ? t.ToLocalTime() : t;
}
