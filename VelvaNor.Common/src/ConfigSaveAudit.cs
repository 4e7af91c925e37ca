using System.IO;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace VelvaNor.Common;

/// <summary>
/// Tells apart "something saved settings through the Settings API" from "the file
/// changed under us", named with who did it and which settings moved. Pure: nothing to
/// file and nothing to log here, so the decisions are testable and every caller shares
/// one rule.
/// </summary>
public static class ConfigSaveAudit
{
    /// <summary>
    /// Describe lists at most this many changed names and folds the rest into ",+N more", which
    /// Friendly reads back as a count.
    /// </summary>
    private const int MaxNamesListed = 12;

    /// <summary>
    /// Calendar sync bookkeeping. The bay rewrites config.json often while sync is on,
    /// so counting these as a change would bury every real setting change in noise.
    /// </summary>
    private static bool IsSyncBookkeeping(string name)
    {
        // A prefix match, so every calendarLastSync... field counts as bookkeeping, not just one.
        return name.StartsWith("calendarLastSync", StringComparison.OrdinalIgnoreCase)
            || name.Equals("calendarLastOkSyncIso", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The top-level properties that differ between the file before a save and the file
    /// after one. Whole-value comparison, so a nested change counts as its top-level property.
    /// </summary>
    public static List<string> ChangedFields(string? oldJson, string newJson)
    {
        var oldObj = TryParse(oldJson);
        var newObj = TryParse(newJson);
        // The new file is checked first, so an unreadable new file is reported even when the old
        // one is missing too. Both markers start with "(", so IsWorthLogging always keeps them.
        if (newObj is null)
            return new List<string> { "(new json unparseable)" };
        if (oldObj is null)
            return new List<string> { "(no readable previous file)" };
        // Sorted and de-duplicated, so Describe's first twelve are the same names for the same
        // change.
        var changed = new SortedSet<string>(StringComparer.Ordinal);
        foreach (var (name, value) in newObj)
        {
            // A property missing from the old file leaves oldValue null. A new property whose
            // value is JSON null therefore compares equal and is not listed.
            oldObj.TryGetPropertyValue(name, out var oldValue);
            // Compares re-serialised text, so whitespace in the file does not count, but reordered
            // keys inside a nested object do.
            if (oldValue?.ToJsonString() != value?.ToJsonString())
                changed.Add(name);
        }
        // Properties removed in the new file are only caught by this second pass.
        foreach (var (name, _) in oldObj)
        {
            if (!newObj.ContainsKey(name))
                changed.Add(name);
        }
        return changed.ToList();
    }

    /// <summary>
    /// Does this change say something worth recording? Calendar sync bookkeeping on
    /// its own does not (see <see cref="IsSyncBookkeeping"/>); an unparseable or
    /// previously-unreadable file always does.
    /// </summary>
    public static bool IsWorthLogging(IReadOnlyList<string> changed)
    {
        // An empty list is not worth logging.
        return changed.Any(n => n.StartsWith("(") || !IsSyncBookkeeping(n));
    }

    /// <summary>
    /// The content half of a save record, from the saved JSON alone: the handful of
    /// switches that explain a bay's behaviour, plus which settings moved. Calendar id and
    /// maintenance time are only shown as "set" / "empty".
    /// </summary>
    public static string Describe(
        string source,
        string processName,
        string newJson,
        IReadOnlyList<string> changed)
    {
        var o = TryParse(newJson);
        string F(string name)
        {
            if (o is null || !o.TryGetPropertyValue(name, out var v)) return "?";
            return v?.ToString() ?? "";
        }
        // A missing property reads "?" and JSON null reads "", and both count as empty.
        bool Present(string name) => !string.IsNullOrWhiteSpace(F(name)) && F(name) != "?";
        var shown = changed.Where(n => !IsSyncBookkeeping(n)).ToList();
        var names = shown.Take(MaxNamesListed).ToList();
        var extra = shown.Count - names.Count;
        // With 14 shown names this gives the first 12 joined by commas, then ",+2 more".
        var changedShown = string.Join(",", names) + (extra > 0 ? $",+{extra} more" : "");
        return $"source={source}; process={processName}; " +
               $"isActivated={F("isActivated")}; operatingMode={F("operatingMode")}; " +
               $"myBayCalendarId={(Present("myBayCalendarId") ? "set" : "empty")}; " +
               $"maintenanceUntilIso={(Present("maintenanceUntilIso") ? "set" : "empty")}; " +
               $"changed=[{changedShown}]";
    }

    private static readonly Dictionary<string, string> FriendlyNames = new(StringComparer.OrdinalIgnoreCase)
    {
        ["adminPassword"] = "admin password",
        ["unlockCode"] = "unlock code",
        ["operatingMode"] = "how this bay works",
        ["myBayCalendarId"] = "this bay's calendar",
        ["myBayTitleName"] = "bay name in booking titles",
        ["crossBayCalendarIds"] = "other bays' calendars",
        ["sessionLaunchMode"] = "what starts at Start",
        ["isActivated"] = "licence",
        ["maintenanceUntilIso"] = "Manager Override",
        ["logoPath"] = "logo",
    };

    /// <summary>
    /// The short sentence shown after a save — in words rather than the log's field list.
    /// <paramref name="rawMessage"/> is the save record as produced by <see cref="Describe"/>.
    /// </summary>
    public static string Friendly(string? rawMessage)
    {
        // Anything without a changed=[...] part, including null, gets the plain message.
        var m = Regex.Match(rawMessage ?? "", @"changed=\[(?<f>[^\]]*)\]");
        if (!m.Success)
            return "Settings saved.";
        var names = new List<string>();
        int extra = 0;
        foreach (var f in m.Groups["f"].Value.Split(',',
                     StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (f.StartsWith("+") && f.EndsWith(" more"))
            {
                // "+2 more" yields "2". A number that does not parse adds nothing.
                int.TryParse(f[1..^5], out var n);
                extra += n;
            }
            else if (FriendlyNames.TryGetValue(f, out var friendly))
            {
                names.Add(friendly);
            }
            else
            {
                // Settings with no friendly name are counted but not named.
                extra++;
            }
        }
        // With no names and no count this is just "Settings saved."
        if (names.Count == 0)
            return extra == 1 ? "Settings saved (1 setting changed)." :
                   extra <= 1 ? "Settings saved." : $"Settings saved ({extra} settings changed).";
        // The lookup ignores case, so names differing only in case would give the same words
        // twice.
        var list = string.Join(", ", names.Distinct());
        return extra > 0 ? $"Settings saved: {list} and {extra} more." : $"Settings saved: {list}.";
    }

    /// <summary>
    /// "AdminWindow.SaveToolkitPath (AdminWindow.cs)", or just the file name when the
    /// caller did not say who it is. An explicit <paramref name="explicitSource"/> runs in front.
    /// </summary>
    public static string FormatSource(string? explicitSource, string caller, string callerFile)
    {
        // Backslashes are turned into slashes so that a Windows caller path gives its file name on
        // any platform.
        var file = string.IsNullOrEmpty(callerFile)
            ? ""
            : Path.GetFileName(callerFile.Replace('\\', '/'));
        var body = string.IsNullOrEmpty(caller) ? file
            : file.Length > 0 ? caller + " (" + file + ")" : caller;
        // For example, "Admin" with SaveToolkitPath in AdminWindow.cs gives "Admin:
        // SaveToolkitPath (AdminWindow.cs)".
        return string.IsNullOrWhiteSpace(explicitSource) ? body : explicitSource + ": " + body;
    }

    private static JsonObject? TryParse(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return null;
        try
        {
            // A top-level array or scalar is treated as unreadable, the same as a parse error.
            return JsonNode.Parse(json) as JsonObject;
        }
        catch
        {
            return null;
        }
    }
}
