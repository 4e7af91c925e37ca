namespace VelvaNor.Common;

/// <summary>
/// The small, fixed set of things a customer is allowed to ask the bay to do to
/// itself from the support menu.
///
/// Deliberately a fixed list rather than a launcher: a customer-facing menu
/// that could start an arbitrary path would hand an untrusted person on the tee
/// exactly that. So the menu stores short <b>action names</b> ("RestartGsPro"),
/// never file paths, and every name that could do something is revalidated here
/// at the point of use — config on disk is not trusted just because an admin
/// typed it.
/// </summary>
public static class SupportActionCatalog
{
    /// <summary>
    /// These strings are what config stores. Renaming one makes existing menu entries unknown.
    /// </summary>
    public const string RestartConnector = "RestartConnector";
    public const string RestartGsPro = "RestartGsPro";
    public const string RestartUneekorView = "RestartUneekorView";
    public const string RestartAll = "RestartAll";
    public const string ShowHelp = "ShowHelp";

    /// <summary>The actions a menu entry may name. Order is the order the Admin offers them.</summary>
    public static readonly IReadOnlyList<string> All = new[]
    {
        RestartConnector, RestartGsPro, RestartUneekorView, RestartAll, ShowHelp,
    };

    /// <summary>True only when this is one of the known actions. Compare-insensitive, since it lives in hand-edited JSON.</summary>
    public static bool IsKnown(string action) => Normalize(action) != "";

    /// <summary>Returns the canonical spelling of a known action, or "" for anything else.</summary>
    public static string Normalize(string action)
    {
        // Null and blank never match. Nothing is trimmed, so " RestartGsPro" with a leading space
        // is unknown. A match returns the spelling from All, which lets callers compare with ==.
        if (string.IsNullOrWhiteSpace(action)) return "";
        foreach (string known in All)
            if (string.Equals(known, action, StringComparison.OrdinalIgnoreCase)) return known;
        return "";
    }

    /// <summary>
    /// The gate that keeps an entry from acting on software this bay's mode does
    /// not run. A GSPro-only bay has no Uneekor software to restart, and a bay
    /// that starts nothing has nothing to restart — so an item for the wrong mode
    /// validates as meaningless rather than silently doing something else.
    /// </summary>
    public static bool SupportedInMode(string action, string launchMode)
    {
        // Normalizing first is what makes the == checks against the constants below work for any
        // casing.
        string a = Normalize(action);
        if (a == "") return false;
        // ShowHelp passes in every mode, including "None" and unknown ones.
        if (a == ShowHelp) return true;

        string mode = launchMode ?? "";
        // A null mode becomes "" and ends up at the final false.
        if (string.Equals(mode, "None", StringComparison.OrdinalIgnoreCase)) return false;

        if (string.Equals(mode, "GsProOnly", StringComparison.OrdinalIgnoreCase)
            || SessionAppLauncher.IsVTrack(mode))
        {
            // GSPro-only and VTrack bays allow only the connector and GSPro restarts.
            return a == RestartConnector || a == RestartGsPro;
        }
        // Uneekor launcher modes allow every action.
        if (SessionAppLauncher.UsesUneekorLauncher(mode)) return true;

        // Any other mode string rejects everything but ShowHelp.
        return false;
    }

    /// <summary>What the customer reads back once an action has worked.</summary>
    public static string DefaultDone(string action) => Normalize(action) switch
    {
        RestartConnector => "The GSPro connector has been restarted. Take your next shot.",
        RestartGsPro => "GSPro has been restarted. You're good to play.",
        RestartUneekorView => "The Uneekor software has been restarted. Take your next shot.",
        RestartAll => "The golf software has been restarted. You're good to play.",
        _ => "Done — you're good to go.",
    };

    /// <summary>
    /// The sentence the customer is asked before an entry acts. Restarting the
    /// program under someone's club has to be a deliberate button and never a
    /// default.
    /// </summary>
    public static string DefaultConfirm(string action) => Normalize(action) switch
    {
        RestartConnector => "This restarts the GSPro connector. Your round stays open. Continue?",
        RestartGsPro => "This restarts GSPro. Your current hole may be lost. Continue?",
        RestartUneekorView => "This restarts the Uneekor software. Your current hole may be lost. Continue?",
        RestartAll => "This restarts the golf software. Your current hole may be lost. Continue?",
        ShowHelp => "Show help and contact details?",
        _ => "Continue?",
    };

    /// <summary>
    /// Whether a menu entry is usable on a bay with this launch mode, and if not,
    /// why. Shared with <see cref="UsableItems"/> so the two can never disagree
    /// about what is "usable".
    /// </summary>
    public static (bool Ok, string Error) Validate(SupportMenuItem? item, string launchMode)
    {
        // The message names the first failing check. A null Action reaches IsKnown and is reported
        // as not a support action.
        if (item == null) return (false, "Menu entry is empty.");
        if (string.IsNullOrWhiteSpace(item.Label)) return (false, "Each menu entry needs a label the customer will read.");
        if (!IsKnown(item.Action)) return (false, $"'{item.Action}' is not a support action.");
        if (!SupportedInMode(item.Action, launchMode))
            return (false, $"{Normalize(item.Action)} cannot run on a bay whose launch mode is {launchMode}.");
        return (true, "");
    }

    /// <summary>
    /// The support menu a bay actually offers. A bay with nothing usable
    /// configured still has a Support button, and a single "Contact Support"
    /// entry is its whole content; a bay with its own entries gets exactly those.
    /// </summary>
    public static List<SupportMenuItem> EffectiveItems(AppConfig config)
    {
        // usable first — only a menu that would end up empty falls back to the
        // catch-all, rather than always tacking it on the end of every menu.
        List<SupportMenuItem> usable = UsableItems(config);
        // Returns the usable list itself; the catch-all is never appended to it.
        if (usable.Count > 0) return usable;

        // A new list on every call, so a caller that edits it changes nothing shared.
        return new List<SupportMenuItem>
        {
            new() { Label = "Contact Support", Action = ShowHelp },
        };
    }

    /// <summary>
    /// The entries with a usable label and an action this bay's mode supports,
    /// unchanged — no catch-all substitution.
    /// </summary>
    public static List<SupportMenuItem> UsableItems(AppConfig config)
    {
        var defs = new List<SupportMenuItem>();
        // Config order and duplicates are kept; only entries failing Validate are dropped.
        foreach (SupportMenuItem candidate in config.SupportMenuItems)
        {
            (bool ok, _) = Validate(candidate, config.SessionLaunchMode);
            if (ok) defs.Add(candidate);
        }
        return defs;
    }
}
