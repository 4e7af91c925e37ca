namespace VelvaNor.Common;

/// <summary>
/// Checks that the shared theme colours are actually readable. VelvaNor
/// lets an operator pick any hex values they like, so a choice that is valid can
/// still produce an unreadable UI (light text on a light background, dark text on
/// a dark one) -- that is a contrast problem, not a hex-format one, so
/// <see cref="ConfigValidation"/> does not catch it.
/// </summary>
public static class ColourContrast
{
    /// <summary>
    /// Parses a validated hex colour (see <see cref="ConfigValidation.IsHexColour"/>)
    /// into 0-255 red/green/blue channels.
    /// </summary>
    public static (int R, int G, int B) ParseRgb(string hex)
    {
        if (!ConfigValidation.IsHexColour(hex))
        {
            throw new FormatException($"'{hex}' is not a hex colour.");
        }

        var h = hex.Trim().TrimStart('#');

        // 3- or 4-digit shorthand expands by doubling each digit.
        if (h.Length == 3 || h.Length == 4)
        {
            // "F0A" becomes "FF00AA"; four digits become eight and then lose their alpha below.
            h = string.Concat(h.Select(c => new string(c, 2)));
        }

        // Drop any alpha byte.
        if (h.Length == 8)
        {
            // Eight digits are read as alpha first, then RGB: "#80FF0000" becomes "FF0000".
            h = h[2..];
        }

        return (
            Convert.ToInt32(h[..2], 16),
            Convert.ToInt32(h.Substring(2, 2), 16),
            Convert.ToInt32(h.Substring(4, 2), 16));
    }

    /// <summary>WCAG relative luminance, in [0, 1]. Takes any hex <see cref="ConfigValidation.IsHexColour"/> accepts.</summary>
    public static double RelativeLuminance(string hex)
    {
        var (r, g, b) = ParseRgb(hex);
        static double Lin(int channel)
        {
            var c = channel / 255.0;
            // Linearises one sRGB channel, so white has luminance 1 and black 0.
            return c <= 0.03928 ? c / 12.92 : Math.Pow((c + 0.055) / 1.055, 2.4);
        }
        return 0.2126 * Lin(r) + 0.7152 * Lin(g) + 0.0722 * Lin(b);
    }

    /// <summary>WCAG contrast ratio (>= 1), order-independent.</summary>
    public static double Ratio(string a, string b)
    {
        var la = RelativeLuminance(a);
        var lb = RelativeLuminance(b);
        var (light, dark) = la >= lb ? (la, lb) : (lb, la);
        // The 0.05 terms keep the ratio finite for black. White on black gives 1.05 / 0.05 = 21,
        // the maximum.
        return (light + 0.05) / (dark + 0.05);
    }
}
