using System.Globalization;
using System.Reflection;
using System.Text.Json;

namespace VelvaNor.Common;

/// <summary>
/// One whole-app "look": a set of the shared theme (colour) settings that better
/// suits a given venue or mood. Applying a preset sets exactly the fields in its
/// <see cref="Values"/> dictionary and leaves every other setting alone.
/// </summary>
/// <remarks>
/// Values are the same hex colour strings <see cref="AppConfig"/> stores.
/// </remarks>
public sealed record LookPreset(
    string Id,
    string Name,
    string Description,
    IReadOnlyDictionary<string, string> Values,
    string ButtonTextColor);

/// <summary>The built-in list of one-click looks.</summary>
public static class LookPresets
{
    /// <summary>
    /// Button text colours live outside Values, so ApplyTo never writes them and Matching never
    /// compares them.
    /// </summary>
    public const string WhiteText = "#FFFFFF";
    public const string DarkButtonText = "#0D0F0D";

    /// <summary>Finds a preset by its stable <see cref="LookPreset.Id"/>, or null.</summary>
    public static LookPreset? Find(string id) =>
        All.FirstOrDefault(p => string.Equals(p.Id, id, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Sets each of the named settings on <paramref name="config"/>, leaving every
    /// other setting untouched. Unknown keys throw <see cref="InvalidOperationException"/>
    /// so a renamed setting cannot silently make a preset lie.
    /// </summary>
    public static void ApplyTo(LookPreset preset, AppConfig config)
    {
        ArgumentNullException.ThrowIfNull(preset);
        ArgumentNullException.ThrowIfNull(config);

        // Keys are written one at a time, so an unknown key throws after any keys enumerated
        // before it have already been set on config.
        foreach (var (key, value) in preset.Values)
        {
            var prop = PropertyFor(key)
                ?? throw new InvalidOperationException($"Look '{preset.Name}' sets unknown setting '{key}'.");
            prop.SetValue(config, value);
        }
    }

    /// <summary>
    /// The first preset whose named settings all match <paramref name="config"/>, or
    /// null when it has been hand-tuned away from every one.
    /// </summary>
    public static LookPreset? Matching(AppConfig config)
    {
        // A key with no matching string property reads as empty, so it matches only an empty
        // preset value. Every preset sets the optional colours to empty, so an optional colour
        // that was never set still matches. Case is ignored, so "#3ddc84" matches "#3DDC84". When
        // several presets match, the earliest in All wins.
        return All.FirstOrDefault(preset => preset.Values.All(kv =>
            string.Equals(
                PropertyFor(kv.Key)?.GetValue(config) as string ?? "",
                kv.Value,
                StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>
    /// Resolves a config key (camelCase, as it appears in appsettings.json) to the
    /// writable <see cref="AppConfig"/> string property it is named after, or null
    /// when there is none.
    /// </summary>
    public static PropertyInfo? PropertyFor(string key)
    {
        // An empty key would make key[0] throw, so it maps to nothing instead.
        if (string.IsNullOrEmpty(key))
        {
            return null;
        }

        // Capitalise only the first letter (camelCase -> PascalCase); the match is
        // then confirmed by converting the found property's name back to camelCase.
        var pascal = char.ToUpper(key[0], CultureInfo.InvariantCulture) + key[1..];
        // GetProperty matches case-sensitively here: "themePrimaryColor" becomes
        // "ThemePrimaryColor". A key already written in PascalCase also finds its property but
        // fails the round-trip check below.
        var prop = typeof(AppConfig).GetProperty(pascal, BindingFlags.Public | BindingFlags.Instance);
        // Only writable string properties qualify, because ApplyTo assigns strings and Matching
        // reads them back as strings.
        if (prop is null || prop.PropertyType != typeof(string) || !prop.CanWrite)
        {
            return null;
        }

        // Reject anything that does not round-trip back to the caller's key, so a
        // made-up key can never accidentally map onto an unrelated setting.
        return JsonNamingPolicy.CamelCase.ConvertName(prop.Name) == key ? prop : null;
    }

    /// <summary>
    /// The eight theme colours every preset sets explicitly.
    /// See <see cref="OptionalColourKeys"/> for the rest.
    /// </summary>
    public static IReadOnlyList<string> RequiredColourKeys { get; } =
    [
        "themePrimaryColor",    "themeSecondaryColor",    "themeAccentColor",
        "themeBackgroundColor", "themeSurfaceColor",
        "themeTextPrimaryColor", "themeTextSecondaryColor", "themeErrorColor",
    ];

    /// <summary>
    /// Colours a preset resets to empty, so they derive from the theme again.
    /// </summary>
    public static IReadOnlyList<string> OptionalColourKeys { get; } =
    [
        "splashBackgroundColor", "menuBackgroundColor", "pinBackgroundColor",
        "splashOverlayColor", "idleEyebrowColor", "idleTitleColor", "idleSubtitleColor",
    ];

    /// <summary>Every colour setting, in display order (how the advanced editors list them).</summary>
    public static IReadOnlyList<string> AllColourKeys { get; } =
        RequiredColourKeys.Concat(OptionalColourKeys).ToArray();

    /// <summary>
    /// Static initialisers run in declaration order. The key lists must stay above the presets,
    /// because Theme reads OptionalColourKeys. The presets must stay above All, or All would hold
    /// nulls.
    /// </summary>
    public static LookPreset Fairway { get; } = Build(
        "fairway", "Fairway",
        "Clean greens on a light background. VelvaNor's standard look.",
        FromDefaults(),
        WhiteText);

    public static LookPreset Clubhouse { get; } = Build(
        "clubhouse", "Clubhouse",
        "Warm cream and leather brown, like a members' lounge.",
        Theme("#8B5E34", "#B07D4F", "#8B5E34", "#F6F1E7", "#FFFDF8", "#2A2118", "#6B5D4F", "#A12C1F"),
        WhiteText);

    public static LookPreset NightRange { get; } = Build(
        "night-range", "Night range",
        "Dark screens with bright green buttons. Easy on the eyes in a dim bay.",
        Theme("#17804A", "#3DDC84", "#3DDC84", "#0E1512", "#17211C", "#F2F6F3", "#A7B5AD", "#FF8A80"),
        "#06200F");

    public static LookPreset Championship { get; } = Build(
        "championship", "Championship",
        "Deep navy with gold buttons, for a premium feel.",
        Theme("#2B5CA8", "#F7D27A", "#F2C14E", "#0B1B33", "#12284A", "#FFFFFF", "#C3CEE0", "#FF8A80"),
        "#1A1300");

    /// <summary>Every look the UIs offer, in the order they appear.</summary>
    public static IReadOnlyList<LookPreset> All { get; } = new[]
    {
        Fairway, Clubhouse, NightRange, Championship
    };

    private static Dictionary<string, string> FromDefaults()
    {
        // The Fairway look is built from a real AppConfig instance's defaults, so it
        // always says whatever AppConfig's defaults say.
        var defaults = new AppConfig();
        return Theme(
            primary: defaults.ThemePrimaryColor,
            secondary: defaults.ThemeSecondaryColor,
            accent: defaults.ThemeAccentColor,
            background: defaults.ThemeBackgroundColor,
            surface: defaults.ThemeSurfaceColor,
            text: defaults.ThemeTextPrimaryColor,
            textSecondary: defaults.ThemeTextSecondaryColor,
            error: defaults.ThemeErrorColor);
    }

    /// <summary>
    /// The eight theme colours every preset defines, with every optional
    /// idle/splash/menu colour explicitly empty.
    /// </summary>
    private static Dictionary<string, string> Theme(
        string primary, string secondary, string accent, string background, string surface,
        string text, string textSecondary, string error)
    {
        // Ordinal keys, because they must be the exact camelCase names that PropertyFor accepts.
        var values = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["themePrimaryColor"] = primary,
            ["themeSecondaryColor"] = secondary,
            ["themeAccentColor"] = accent,
            ["themeBackgroundColor"] = background,
            ["themeSurfaceColor"] = surface,
            ["themeTextPrimaryColor"] = text,
            ["themeTextSecondaryColor"] = textSecondary,
            ["themeErrorColor"] = error,
        };
        foreach (var key in OptionalColourKeys)
        {
            values[key] = ""; // back to Derive from the theme.
        }

        return values;
    }

    private static LookPreset Build(
        string id, string name, string description,
        Dictionary<string, string> values, string buttonText) =>
        new(id, name, description, values, buttonText);
}
