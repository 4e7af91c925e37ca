using System.Collections.Generic;

namespace VelvaNor.Common;

/// <summary>
/// The support overlay's fixed action catalog — the only things the overlay may do.
/// </summary>
public static class SupportActionCatalog
{
    /// <summary>
    /// These strings are what stored menu entries carry, matched case-insensitively. Renaming one
    /// would make existing stored entries unknown.
    /// </summary>
    public const string RestartConnector = "RestartConnector";
    public const string RestartGsPro = "RestartGsPro";
    public const string RestartUneekorView = "RestartUneekorView";
    public const string RestartAll = "RestartAll";
    public const string ShowHelp = "ShowHelp";

    /// <summary>The fixed, complete catalog.</summary>
    public static readonly IReadOnlyList<string> All = new[]
    {
        RestartConnector, RestartGsPro, RestartUneekorView, RestartAll, ShowHelp,
    };

    /// <summary>
    /// False for null, blank or unrecognised text.
    /// </summary>
    public static bool IsKnown(string action) => Normalize(action) != "";

    /// <summary>Canonical spelling, or "" when this isn't an action the overlay may perform.</summary>
    public static string Normalize(string action)
    {
        // Guards null as well as blank, so callers may pass a stored value unchecked.
        if (string.IsNullOrWhiteSpace(action)) return "";
        foreach (var known in All)
            if (string.Equals(known, action, System.StringComparison.OrdinalIgnoreCase)) return known;
        return "";
    }

    /// <summary>
    /// Whether <paramref name="action"/> can run on a bay launching <paramref name="launchMode"/>.
    /// <list type="bullet">
    /// <item><term>ShowHelp</term><description>Every mode.</description></item>
    /// <item><term>"None"</term><description>No other action.</description></item>
    /// <item><term>"GsProOnly"</term><description>RestartConnector and RestartGsPro only.</description></item>
    /// <item><term>Uneekor launcher modes</term><description>Every action.</description></item>
    /// </list>
    /// </summary>
    public static bool SupportedInMode(string action, string launchMode)
    {
        // Normalizing first lets the constant comparisons below accept any casing, such as
        // "restartgspro".
        var canonical = Normalize(action);
        if (canonical == "") return false;

        // Help is offered in every mode.
        if (canonical == ShowHelp) return true;

        // The mode comes straight from storage, so unknown values degrade to a refusal.
        var mode = launchMode ?? "";
        // "None" means no restarts at all; only ShowHelp, returned above, gets through.
        if (string.Equals(mode, "None", System.StringComparison.OrdinalIgnoreCase))
            return false;

        if (string.Equals(mode, "GsProOnly", System.StringComparison.OrdinalIgnoreCase))
            return canonical is RestartConnector or RestartGsPro;

        // Every mode for which SessionAppLauncher.UsesUneekorLauncher() holds.
        if (SessionAppLauncher.UsesUneekorLauncher(mode))
            return true;

        // An empty, null or unrecognised mode refuses everything except ShowHelp.
        return false;
    }

    /// <summary>Default confirm text for an action.</summary>
    public static string DefaultConfirm(string action) => Normalize(action) switch
    {
        RestartConnector  => "This restarts the GSPro connector. Your round stays open. Continue?",
        RestartGsPro      => "This restarts GSPro. Your current hole may be lost. Continue?",
        RestartUneekorView => "This restarts the Uneekor software. Your current hole may be lost. Continue?",
        RestartAll        => "This restarts the golf software. Your current hole may be lost. Continue?",
        ShowHelp          => "Show help and contact details?",
        _                 => "Continue?",
    };

    /// <summary>Default friendly message shown once the action has completed.</summary>
    public static string DefaultDone(string action) => Normalize(action) switch
    {
        RestartConnector  => "The GSPro connector has been restarted. Take your next shot.",
        RestartGsPro      => "GSPro has been restarted. You're good to play.",
        RestartUneekorView => "The Uneekor software has been restarted. Take your next shot.",
        RestartAll        => "The golf software has been restarted. You're good to play.",
        _                 => "Done — you're good to go.",
    };

    /// <summary>
    /// Validate one configured entry. Label is required and the action must be known and
    /// supported in the launch mode. Returns (ok, reason) — the reason is for the console,
    /// never shown to a customer.
    /// </summary>
    public static (bool ok, string reason) Validate(SupportMenuItem item, string launchMode)
    {
        // Checks run in this order, and only the first failing reason is returned.
        if (item == null) return (false, "Menu entry is empty.");
        if (string.IsNullOrWhiteSpace(item.Label))
            return (false, "Each menu entry needs a label the customer will read.");
        if (!IsKnown(item.Action))
            return (false, $"'{item.Action}' is not a support action.");
        if (!SupportedInMode(item.Action, launchMode))
            return (false, $"{Normalize(item.Action)} cannot run on a bay whose launch mode is {launchMode}.");
        return (true, "");
    }

    /// <summary>
    /// The menu the customer actually gets: the usable configured entries, or — when none
    /// survive, including for an empty menu — a single help-only entry.
    /// </summary>
    public static List<SupportMenuItem> EffectiveItems(AppConfig config)
    {
        var usable = UsableItems(config);
        if (usable.Count > 0) return usable;

        // A new list on every call, so a caller may change it freely.
        return new List<SupportMenuItem>
        {
            new() { Label = "Contact Support", Action = ShowHelp },
        };
    }

    /// <summary>
    /// The stored menu entries that pass <see cref="Validate"/> for this bay's launch mode,
    /// in stored order.
    /// </summary>
    public static List<SupportMenuItem> UsableItems(AppConfig config)
    {
        var usable = new List<SupportMenuItem>();
        foreach (var item in config.SupportMenuItems)
        {
            // Invalid entries are dropped silently. Kept entries keep their stored Action spelling
            // and their order.
            if (Validate(item, config.SessionLaunchMode).ok)
                usable.Add(item);
        }
        return usable;
    }
}
