using System.Windows.Media;

namespace VelvaNor.Common;

/// <summary>
/// The single source of truth for which typefaces VelvaNor offers, so the admin
/// only ever offers names the lock screen will actually load.
/// </summary>
public static class ThemeFonts
{
    /// <summary>
    /// The family an existing bay's theme stores if no one has ever opened the
    /// Theme tab. Kept on disk so upgrading VelvaNor never rewrites a deployed
    /// bay's settings — see Resolve().
    /// </summary>
    public const string LegacyDefaultFontName = "Segoe UI";

    /// <summary>
    /// Installed Windows font families, via System.Windows.Media.Fonts — the same API
    /// WPF resolves font-family names against, so every name returned here
    /// actually renders.
    ///
    /// Cached for the process: enumerating is not free, and the set cannot
    /// change under a running kiosk.
    /// </summary>
    private static IReadOnlyList<string>? _installed;

    /// <summary>Whether <paramref name="name"/> is one of the shipped families.</summary>
    public static bool IsBundled(string? name) =>
        name != null && BundledFonts.Any(f => string.Equals(f.Family, name.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// The family to draw text in when a theme names <paramref name="saved"/>.
    /// Pure so the rule can be pinned by a test instead of inferred from a
    /// renderer.
    /// </summary>
    public static string Resolve(string? saved)
    {
        // Null, empty and whitespace-only all resolve to Inter.
        string s = saved?.Trim() ?? "";

        if (string.IsNullOrEmpty(s)) return "Inter";

        // "Segoe UI" is what every pre-rebrand install has on disk. Mapping it
        // here, rather than rewriting anyone's settings, keeps the correction a
        // pure function of what is on disk.
        if (string.Equals(s, LegacyDefaultFontName, StringComparison.OrdinalIgnoreCase)) return "Inter";

        // Any other name is returned trimmed and unchecked.
        return s;
    }

    /// <summary>
    /// The full list the admin's font picker shows: bundled faces first, then
    /// every other installed family (<see cref="AvailableFrom"/>).
    /// </summary>
    public static IReadOnlyList<string> Available => AvailableFrom(InstalledFontNames());

    /// <summary>
    /// The testable half of <see cref="Available"/>: the list built from whatever
    /// fonts are installed. Vertical ('@') families, the legacy default and
    /// families already in <see cref="Bundled"/> are left out of the installed
    /// part, which is de-duplicated and sorted by name.
    /// </summary>
    public static IReadOnlyList<string> AvailableFrom(IEnumerable<string> installed)
    {
        // Order still matters: the admin pre-selects by *name*, so moving the
        // bundled faces out of positions 0–4 would change which one a fresh
        // install lands on.
        var list = new List<string>(Bundled);
        // Names are trimmed before Distinct, so "Arial" and "arial " collapse to the first one
        // seen. Example: installed "Arial", "@SimSun", "arial ", "Segoe UI", "Roboto" adds only
        // "Arial" after the five bundled names.
        list.AddRange(installed
            .Where(n => !string.IsNullOrWhiteSpace(n))
            .Select(n => n.Trim())
            .Where(n => !n.StartsWith('@'))
            .Where(n => !string.Equals(n, LegacyDefaultFontName, StringComparison.OrdinalIgnoreCase))
            .Where(n => !IsBundled(n))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(n => n, StringComparer.OrdinalIgnoreCase));
        return list;
    }

    /// <summary>Installed font-family names, cached (see <see cref="_installed"/>).</summary>
    public static IReadOnlyList<string> InstalledFontNames()
    {
        if (_installed != null) return _installed;

        try
        {
            // ToArray takes a snapshot, so the cached list is never re-enumerated.
            _installed = Fonts.SystemFontFamilies.Select(f => f.Source).ToArray();
        }
        catch (Exception ex)
        {
            // Say so once rather than offering a blank list with no trace. The
            // lock screen resolves shipped faces independently of this list, so
            // this failing only narrows the admin's font choice.
            try
            {
                ActivityLog.Write("theme.font",
                    "Could not list installed fonts: " + ex.Message, Severity.Warn);
            }
            catch { /* logging must never throw */ }
            // An empty list is cached after a failure, so the enumeration and its warning happen
            // once per process.
            _installed = Array.Empty<string>();
        }

        return _installed;
    }

    /// <summary>
    /// The shipped family to draw <paramref name="name"/> in, or <c>null</c> if
    /// it is not one of <see cref="Bundled"/> or its file is not embedded in
    /// the application.
    /// </summary>
    public static FontFamily? BundledFamily(string name)
    {
        (string Family, string File) match = BundledFonts.FirstOrDefault(
            f => string.Equals(f.Family, name.Trim(), StringComparison.OrdinalIgnoreCase));
        // FirstOrDefault on this tuple array returns a default tuple with a null Family when
        // nothing matches.
        if (match.Family == null) return null;

        // Only return the family if its file is actually embedded as a pack
        // resource, so a missing file falls back softly instead of failing.
        return BundledFileShipped(match.File)
            ? new FontFamily(new Uri("pack://application:,,,/"), "./Fonts/#" + match.Family)
            : null;
    }

    /// <summary>
    /// Whether <c>&lt;stem&gt;-Regular.ttf</c> is actually embedded in the
    /// application as a pack resource. Cached per stem.
    /// </summary>
    private static bool BundledFileShipped(string stem)
    {
        // Serialises access to the dictionary when callers come from more than one thread.
        lock (ShippedCache)
        {
            if (ShippedCache.TryGetValue(stem, out bool cached)) return cached;

            bool shipped;
            try
            {
                // Only the Regular file is probed; other weights are not checked.
                Uri uri = new Uri($"pack://application:,,,/Fonts/{stem}-Regular.ttf");
                System.Windows.Resources.StreamResourceInfo? info = System.Windows.Application.GetResourceStream(uri);
                // A missing resource can surface either as null or as an exception, and both count
                // as not shipped.
                shipped = info != null;
                info?.Stream.Dispose();
            }
            catch
            {
                // A negative result is cached too, so a missing file is probed only once per stem.
                shipped = false;
            }

            ShippedCache[stem] = shipped;
            return shipped;
        }
    }

    /// <summary>
    /// Family name and file stem for each shipped face: the family is what a
    /// theme stores, the stem names the file under Fonts/.
    /// </summary>
    private static readonly (string Family, string File)[] BundledFonts =
    {
        ("Inter",        "Inter"),
        ("Roboto",       "Roboto"),
        ("Open Sans",    "OpenSans"),
        ("Montserrat",   "Montserrat"),
        ("Space Grotesk", "SpaceGrotesk"),
    };

    /// <summary>
    /// Case-insensitive, so stems differing only in case share one cache entry.
    /// </summary>
    private static readonly Dictionary<string, bool> ShippedCache =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The families shipped in the app's Fonts/ directory.</summary>
    public static IReadOnlyList<string> Bundled { get; } = BundledFonts.Select(f => f.Family).ToArray();
}
