using System.Text.RegularExpressions;

namespace VelvaNor.Common;

/// <summary>
/// Strict-mode name cleanup: remove configured greeting words/phrases ("Hi", "Hi there", "Hello")
/// from a participant's name, whole-word and case-insensitively. Applied at sign-in so the stored,
/// synced and displayed/logged name is just "Jane Smith" (not "Hi — Jane Smith"). Pure.
/// </summary>
public static class NameCleaner
{
    /// <summary>Parse a comma-separated config value into distinct, non-empty words/phrases.</summary>
    public static IReadOnlyList<string> ParseWords(string? commaSeparated)
        => (commaSeparated ?? "")
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(w => w.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

    /// <summary>
    /// Strip each word/phrase as a whole token (case-insensitive), then tidy whitespace and any
    /// leftover separator punctuation at either end ("Hi - Jane" → "Jane").
    /// </summary>
    public static string Strip(string? name, IReadOnlyList<string> words)
    {
        // With nothing to strip, null becomes empty and other names are only trimmed.
        if (string.IsNullOrWhiteSpace(name) || words.Count == 0) return (name ?? "").Trim();
        string result = name;
        foreach (string w in words)
        {
            // Whole-token match: the word must be preceded by start/space and followed by end/space,
            // so "Hi" doesn't eat the "hi" inside "Shirin". Internal spaces in a phrase ("Hi there")
            // are matched loosely as any whitespace run.
            string pattern = "(?<!\\S)" + Regex.Escape(w).Replace("\\ ", "\\s+") + "(?!\\S)";
            // Each match becomes a space so neighbouring words do not fuse; runs are collapsed
            // below. Words apply in list order, so "Hi" listed before "Hi there" leaves "there"
            // behind.
            result = Regex.Replace(result, pattern, " ", RegexOptions.IgnoreCase);
        }
        result = Regex.Replace(result, @"\s+", " ").Trim();
        // Drop dangling separators left at either end where a greeting was removed ("- Jane" → "Jane").
        result = result.Trim(',', '-', '–', '—').Trim();
        // This can be empty when the whole name was greeting words.
        return result;
    }
}
