using System.Text.RegularExpressions;

namespace VelvaNor.Common;

/// <summary>
/// Strips admin-configured "discard words" out of a display name.
/// </summary>
/// <remarks>
/// Sim bookings come in from people's real Google/Microsoft accounts, so the booking
/// title often carries junk words. The admin lists the word(s) to drop ("Gmail",
/// "Outlook"…); each is removed only as a whole token, so "Name Gmail" → "Name" while
/// "Gmailer" is left alone. Everything is case-insensitive.
/// </remarks>
public static class NameCleaner
{
    /// <summary>
    /// Parses the settings value ("Gmail,Outlook") into a word list. A blank setting
    /// gives an empty list.
    /// </summary>
    public static IReadOnlyList<string> ParseWords(string? commaSeparated)
    {
        // A null setting reads as blank, and repeats differing only in case are kept once, first
        // spelling wins.
        return (commaSeparated ?? "")
            .Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
            .Where(w => w.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Removes each word (whole-word, case-insensitive), then tidies the leftover spaces
    /// and trailing separators.
    /// A null or whitespace-only name comes back as an empty string.
    /// </summary>
    public static string Strip(string? name, IReadOnlyList<string> words)
    {
        // With nothing to remove the name is still trimmed, so output is always trimmed.
        if (string.IsNullOrWhiteSpace(name) || words.Count == 0)
        {
            return (name ?? "").Trim();
        }

        var result = name;
        foreach (var word in words)
        {
            // Match the word on token boundaries only, so "Gmailer" is left alone.
            var pattern = @"(?<!\S)" + Regex.Escape(word).Replace(@"\ ", @"\s+") + @"(?!\S)";
            // Each match becomes a space rather than nothing, so the words either side stay apart;
            // the later whitespace collapse removes the extras.
            result = Regex.Replace(result, pattern, " ", RegexOptions.IgnoreCase);
        }

        // Separator characters are trimmed only at the ends, then spaces trimmed again, so "Name -
        // Gmail" ends as "Name"; separators inside the name are kept.
        return Regex.Replace(result, @"\s+", " ")
            .Trim()
            .Trim(',', '-', '–', '—')
            .Trim();
    }
}
