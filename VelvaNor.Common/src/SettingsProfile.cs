using System.Text.Json;
using System.Text.Json.Nodes;

namespace VelvaNor.Common;

/// <summary>
/// Move an install's settings to another bay as a single file.
///
/// <para><b>What carries over:</b> the lock screen's look and words, how sessions launch,
/// the help button, custom buttons, member sign-in, the Manager Override button, and the
/// warning wording — everything a venue has decided would be the same on both bays.</para>
///
/// <para><b>What deliberately doesn't:</b>
/// the licence and what was activated with it; the admin password and unlock code; Google
/// sign-in and the Google Cloud credentials; which TrackMan calendar this bay reads and which
/// bays it reads from; every customer and member; and live status such as the last sync.</para>
///
/// <para>Each of those is either a per-PC secret or real data about <i>this</i> facility, and
/// importing them would replace one bay's customers, calendar, or licence with another's.
/// The picture and video files named in the settings travel separately, by being copied to
/// the same place on the other bay.</para>
///
/// <para>Keys the importing build does not know are ignored, so a profile made on a newer
/// build degrades rather than failing — but <see cref="CurrentProfileVersion"/> guards the
/// one change that would make a merge wrong rather than merely incomplete.</para>
/// </summary>
public static class SettingsProfile
{
    /// Bumped only for a change a merge cannot reconcile by ignoring an unknown key.
    public const int CurrentProfileVersion = 1;

    /// Never carried — never in the file, never applied. A facility's identity and its credentials are not the look of a lock screen.
    private static readonly HashSet<string> MachineSpecific = new(StringComparer.OrdinalIgnoreCase)
    {
        "machineId", "licenseKey", "licenseToken", "isActivated", "activationEmail",
        "activationDate", "licenseVerifiedUtc", "licenseRejectedUtc", "licenseRejectedReason",
        "licenseClockHighWaterUtc", "myBayCalendarId", "myBayCalendarName", "myBayTitleName",
        "crossBayCalendarIds", "calendarLastSyncIso", "calendarLastOkSyncIso",
        "calendarLastSyncStatus", "calendarLastSyncEventCount",
        "maintenanceUntilIso", "adminAuthLockout", "pinAuthLockout",
        "setupModeConfirmed",
    };

    /// Credentials get their own, plainer account — a profile is something a manager emails, and a secret inside one is a secret on the internet.
    private static readonly HashSet<string> CredentialFields = new(StringComparer.OrdinalIgnoreCase)
    {
        "adminPassword", "unlockCode", "googleClientId", "googleClientSecret",
    };

    /// <summary>Everything this export refuses to carry. Surfaced to staff in the app so "apply" is not a silent decision.</summary>
    public static IReadOnlyCollection<string> ExcludedFields => NeverCarried;

    /// <summary>Credentials only — the after-a-swap subset the settings screen offers to restore from the backup the swap left behind.</summary>
    public static IReadOnlyCollection<string> CredentialFieldNames => CredentialFields;
    /// <summary>
    /// This must stay below both sets. Static field initializers run in textual order, and above
    /// them the sets would still be null.
    /// </summary>
    private static readonly HashSet<string> NeverCarried = new(
        MachineSpecific.Concat(CredentialFields), StringComparer.OrdinalIgnoreCase);

    /// What a profile import carries, in staff language — exposed so the screen can say it rather than assume the user has read the help.
    public static IReadOnlyList<string> CarriedSummary { get; } = new[]
    {
        "How golfers get on the bay (bookings or staff PIN) and the program to watch",
        "Lock screen look: colours, font, logo size, backgrounds and text box",
        "Every word on the lock screen and its size and colour",
        "Session start and end: what starts, GSPro paths, Uneekor port, auto-restart, Advanced Mode",
        "Intro video and instructions settings",
        "Help button: its text, position, size and menu",
        "Menu buttons and custom buttons (PIN mode)",
        "Member sign-in settings",
        "Manager Override button settings",
        "Words removed from customer names, and calendar check timings",
    };

    /// What an import deliberately leaves alone.
    public static IReadOnlyList<string> NotCarriedSummary { get; } = new[]
    {
        "Admin password and 4-digit unlock code — this bay keeps its own",
        "Google sign-in and your own Google Cloud client ID and secret",
        "This bay's calendar, its name in booking titles, and the other bays' calendars",
        "The licence and its activation — each PC activates its own",
        "Customers and members — they live in this bay's customer list",
        "Live status: last calendar sync and Manager Override",
        "The picture and video files themselves — copy them to the same place on the other bay",
    };

    /// <summary>
    /// The same options are used for export and apply, so the camelCase keys match the names in the
    /// exclusion sets and the keys of the local settings.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    public static string Export(AppConfig config, string appVersion = "", string sourceBay = "")
    {
        var settings = JsonSerializer.SerializeToNode(config, JsonOptions)?.AsObject()
            ?? throw new InvalidOperationException("Could not serialize settings.");

        foreach (string field in NeverCarried)
            settings.Remove(field);

        // settings can be attached here because it is a root node with no parent yet.
        var profile = new JsonObject
        {
            ["profileVersion"] = CurrentProfileVersion,
            ["appVersion"] = appVersion,
            ["sourceBay"] = sourceBay,
            ["exportedUtc"] = DateTime.UtcNow.ToString("o"),
            ["settings"] = settings,
        };
        return profile.ToJsonString(JsonOptions);
    }

    /// <summary>Take a profile's settings and leave everything this bay owns alone.</summary>
    public static AppConfig Apply(string profileJson, AppConfig local)
    {
        // An empty file raises ArgumentException. Content that fails to parse is reported as
        // InvalidDataException.
        if (string.IsNullOrWhiteSpace(profileJson))
            throw new ArgumentException("Profile file is empty.", nameof(profileJson));

        JsonObject profile;
        try { profile = JsonNode.Parse(profileJson) as JsonObject ?? throw new InvalidDataException("Profile file is not a JSON object."); }
        catch (JsonException ex)
        {
            throw new InvalidDataException("Profile file is not valid JSON: " + ex.Message, ex);
        }

        if (!profile.TryGetPropertyValue("settings", out var settingsNode) || settingsNode is not JsonObject incoming)
            throw new InvalidDataException("Profile file has no 'settings' section — is this a VelvaNor profile?");

        // A missing or null version counts as 0 and is accepted.
        int version = profile.TryGetPropertyValue("profileVersion", out var v) && v is not null ? v.GetValue<int>() : 0;
        if (version > CurrentProfileVersion)
            // A profile from a NEWER build can rename a field; merging it would silently write
            // nothing, which is a worse answer than telling them to update first.
            throw new InvalidDataException(
                $"Profile was written by a newer VelvaNor (profile version {version}, this build understands {CurrentProfileVersion}). " +
                "Update this bay first.");

        // Start from this bay's own settings, so anything the profile does not carry stays
        // as this install has it.
        var merged = JsonSerializer.SerializeToNode(local, JsonOptions)?.AsObject()
            ?? throw new InvalidOperationException("Could not serialize local settings.");

        // The keys of the serialized local settings define what this build knows.
        foreach (var (key, value) in incoming)
        {
            // Export never writes these keys, but this check also keeps them out of a hand-edited
            // file.
            if (NeverCarried.Contains(key)) continue;
            // A key this build does not know is ignored rather than added.
            if (!merged.ContainsKey(key)) continue;
            // A node still owned by incoming cannot be attached to another object, so it is
            // cloned. A JSON null in the profile is copied as null.
            merged[key] = value?.DeepClone();
        }

        // A value of the wrong type, such as a hand-edited null for a number, is reported like
        // content that fails to parse.
        try
        {
            return JsonSerializer.Deserialize<AppConfig>(merged.ToJsonString(JsonOptions), JsonOptions)
                ?? throw new InvalidDataException("Merged settings could not be read back.");
        }
        catch (JsonException ex)
        {
            throw new InvalidDataException("Profile file has a setting of the wrong type: " + ex.Message, ex);
        }
    }
}
