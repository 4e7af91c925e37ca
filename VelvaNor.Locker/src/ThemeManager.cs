using System.Windows;
using System.Windows.Media;
using VelvaNor.Common;

namespace VelvaNor.Locker;

/// <summary>
/// Puts the bay's theme into the application's resources: one brush per theme colour under
/// the keys the windows look up, the text colours that read on the primary and accent
/// colours, and the lock screen font.
/// </summary>
public static class ThemeManager
{
    /// <summary>Sets the brushes and the font in <paramref name="app"/>'s resources.</summary>
    public static void ApplyTheme(Application app, AppConfig cfg)
    {
        var defaults = new AppConfig();
        var r = app.Resources;
        r["BackgroundBrush"] = Brush(cfg.ThemeBackgroundColor, defaults.ThemeBackgroundColor);
        r["SurfaceBrush"] = Brush(cfg.ThemeSurfaceColor, defaults.ThemeSurfaceColor);
        r["PrimaryBrush"] = Brush(cfg.ThemePrimaryColor, defaults.ThemePrimaryColor);
        r["AccentBrush"] = Brush(cfg.ThemeAccentColor, defaults.ThemeAccentColor);
        r["TextPrimaryBrush"] = Brush(cfg.ThemeTextPrimaryColor, defaults.ThemeTextPrimaryColor);
        r["TextSecondaryBrush"] = Brush(cfg.ThemeTextSecondaryColor, defaults.ThemeTextSecondaryColor);
        r["ErrorBrush"] = Brush(cfg.ThemeErrorColor, defaults.ThemeErrorColor);
        r["OnPrimaryBrush"] = Brush(TextOn(cfg.ThemePrimaryColor, defaults.ThemePrimaryColor), LookPresets.WhiteText);
        r["OnAccentBrush"] = Brush(TextOn(cfg.ThemeAccentColor, defaults.ThemeAccentColor), LookPresets.WhiteText);

        // A bundled face is drawn from the embedded file; any other name is looked up among
        // the installed fonts, and WPF falls back when it is not there.
        string font = ThemeFonts.Resolve(cfg.ThemeFontFamily);
        r["ThemeFontFamily"] = ThemeFonts.BundledFamily(font) ?? new FontFamily(font);
    }

    /// <summary>Dark or white, whichever contrasts more with the colour (white on a tie).</summary>
    private static string TextOn(string? hex, string fallback)
    {
        string back = ConfigValidation.IsHexColour(hex) ? hex!.Trim() : fallback;
        return ColourContrast.Ratio(back, LookPresets.DarkButtonText) > ColourContrast.Ratio(back, LookPresets.WhiteText)
            ? LookPresets.DarkButtonText
            : LookPresets.WhiteText;
    }

    /// <summary>A frozen brush of the colour, or of <paramref name="fallback"/> when it does not parse.</summary>
    internal static SolidColorBrush Brush(string? hex, string fallback)
    {
        Color colour;
        try { colour = (Color)ColorConverter.ConvertFromString((hex ?? "").Trim()); }
        catch { colour = (Color)ColorConverter.ConvertFromString(fallback); }
        var brush = new SolidColorBrush(colour);
        brush.Freeze();
        return brush;
    }
}
