namespace VelvaNor.Common;

/// <summary>
/// Resolves the font the venue screens render in.
/// </summary>
public static class ThemeFonts
{
    /// <summary>
    /// The font name older bays stored as the default; it is read as "no choice made".
    /// </summary>
    public const string LegacyDefaultFontName = "Segoe UI";

    /// <summary>
    /// The font a bay renders in: the saved choice, or "Inter" when nothing is saved or the
    /// saved name is the legacy default.
    /// </summary>
    public static string Resolve(string? saved)
    {
        // Trimmed first, so " Segoe UI " counts as the legacy default and a whitespace-only value
        // counts as nothing saved.
        var name = saved?.Trim();
        if (string.IsNullOrEmpty(name)) return "Inter";
        if (string.Equals(name, LegacyDefaultFontName, System.StringComparison.OrdinalIgnoreCase))
            return "Inter";
        // Any other name is returned trimmed, without checking that the font is installed.
        return name;
    }
}
