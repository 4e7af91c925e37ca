using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace VelvaNor.Common;

/// <summary>
/// Export and import of a bay's settings as a profile file, so one bay's setup can be copied
/// to other bays.
///
/// A profile is the serialized <see cref="AppConfig"/>, using the same key names, with the
/// machine-specific fields removed and a few provenance headers added. A field added to
/// <see cref="AppConfig"/> is therefore automatically part of the profile format.
///
/// Machine-specific fields (machine identity, license state and the calendar engine's
/// per-bay state) are never exported and are never overwritten on import.
///
/// <c>profileVersion</c> lets <see cref="Apply"/> refuse a profile written by a newer build
/// instead of guessing.
/// </summary>
public static class SettingsProfile
{
    /// <summary>Profile envelope version. <see cref="Apply"/> rejects anything newer.</summary>
    public const int CurrentProfileVersion = 1;

    /// <summary>JSON keys that never ride along in a profile.</summary>
    private static readonly HashSet<string> MachineSpecific = new(System.StringComparer.OrdinalIgnoreCase)
    {
        // Machine identity and license state.
        "machineId", "licenseKey", "licenseToken", "licenseVerifiedUtc",
        "licenseRejectedUtc", "licenseRejectedReason", "licenseClockHighWaterUtc",
        // The calendar engine's state on this bay.
        "myBayCalendarId", "myBayCalendarName", "myBayTitleName", "crossBayCalendarIds",
        "calendarLastSyncIso", "calendarLastSyncStatus", "calendarLastSyncEventCount", "maintenanceUntilIso",
    };

    /// <summary>
    /// Export and Apply share these options. The camelCase policy makes serialized keys match the
    /// MachineSpecific spellings (for example "machineId"), and Remove and ContainsKey compare
    /// against those spellings exactly.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    /// <summary>
    /// The fields <see cref="Export"/> leaves out — for callers that merge JSON themselves
    /// rather than going through <see cref="Apply"/>.
    /// </summary>
    public static IReadOnlyCollection<string> ExcludedFields => MachineSpecific;

    /// <summary>
    /// Serialize <paramref name="config"/> to profile JSON, with the machine-specific fields
    /// removed and provenance headers added. The output is indented so it can be read in any
    /// text editor.
    /// </summary>
    public static string Export(AppConfig config, string appVersion = "", string sourceBay = "")
    {
        var node = JsonSerializer.SerializeToNode(config, JsonOptions)?.AsObject()
            ?? throw new System.InvalidOperationException("Could not serialize settings.");
        // This only works because the serializer wrote these exact camelCase names. A key spelled
        // differently in JSON would stay in the profile.
        foreach (var key in MachineSpecific)
            node.Remove(key);

        // Wrapped rather than flat so the headers cannot collide with an AppConfig property
        // name, and so a profile is self-describing at a glance.
        var envelope = new JsonObject
        {
            ["profileVersion"] = CurrentProfileVersion,
            ["appVersion"] = appVersion,
            ["sourceBay"] = sourceBay,
            ["exportedUtc"] = System.DateTime.UtcNow.ToString("o"),
            ["settings"] = node,
        };
        // The same options keep the envelope indented and the headers camelCase, matching the
        // settings body.
        return envelope.ToJsonString(JsonOptions);
    }

    /// <summary>
    /// Merge a profile into <paramref name="local"/> and return the bay's new settings:
    /// everything in the profile replaces the bay's value except the machine-specific
    /// fields, which always stay the bay's own. Keys the profile does not mention keep the
    /// bay's value, and keys this build does not know are ignored.
    /// </summary>
    /// <exception cref="System.IO.InvalidDataException">
    /// The profile is not a valid JSON object, has no settings section or a setting of the
    /// wrong type, or was written by a newer build (<c>profileVersion</c> above
    /// <see cref="CurrentProfileVersion"/>).
    /// </exception>
    public static AppConfig Apply(string profileJson, AppConfig local)
    {
        if (string.IsNullOrWhiteSpace(profileJson))
            throw new System.ArgumentException("Profile file is empty.", nameof(profileJson));

        JsonObject envelope;
        try
        {
            envelope = JsonNode.Parse(profileJson) as JsonObject
                ?? throw new InvalidDataException("Profile file is not a JSON object.");
        }
        catch (JsonException e)
        {
            throw new InvalidDataException($"Profile file is not valid JSON: {e.Message}", e);
        }

        // A missing "settings" key, a null value, or a non-object value are all rejected alike.
        if (!envelope.TryGetPropertyValue("settings", out var settingsNode) ||
            settingsNode is not JsonObject settings)
            throw new InvalidDataException("Profile file has no 'settings' section — is this a VelvaNor profile?");

        // A profile with no profileVersion, or a null one, counts as version 0 and is accepted.
        var version = envelope.TryGetPropertyValue("profileVersion", out var v) && v is not null
            ? v.GetValue<int>() : 0;
        if (version > CurrentProfileVersion)
            throw new InvalidDataException(
                $"Profile was written by a newer VelvaNor (profile version {version}, this build understands {CurrentProfileVersion}). Update this bay first.");

        // Local settings are round-tripped to JSON so the merge works on the same key names as the
        // profile. Keys the profile leaves out keep the bay's values.
        var node = JsonSerializer.SerializeToNode(local, JsonOptions)?.AsObject()
            ?? throw new System.InvalidOperationException("Could not serialize local settings.");

        foreach (var kv in settings)
        {
            if (MachineSpecific.Contains(kv.Key)) continue;     // always the bay's own
            // An unknown key is skipped rather than added, so it never reaches deserialization.
            if (!node.ContainsKey(kv.Key)) continue;            // a field this build does not know
            // The value is cloned because a JsonNode can belong to only one parent, and this one
            // still belongs to the profile. A JSON null is copied as null.
            node[kv.Key] = kv.Value?.DeepClone();
        }

        // A new AppConfig is built from the merged JSON, and local is left untouched.
        try
        {
            return JsonSerializer.Deserialize<AppConfig>(node.ToJsonString(JsonOptions), JsonOptions)
                ?? throw new InvalidDataException("Merged settings could not be read back.");
        }
        catch (JsonException e)
        {
            throw new InvalidDataException($"Profile file has a setting of the wrong type: {e.Message}", e);
        }
    }
}
