using System.Text;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace VelvaNor.Common;

/// <summary>
/// config.json protection.
///
/// DPAPI's machine scope protects the AT-REST bytes — a copy of the file taken off the bay
/// does not decrypt — but it does not protect against a user logged on to the same machine.
/// Secret values never leave the PC through a read path that goes through <see cref="Redact"/>.
///
/// THE FORMAT. {"format":"velvanor-enc-1","data":"&lt;base64 of DPAPI-encrypted UTF-8 JSON&gt;"}
/// — a document of its own so <see cref="Classify"/> can tell plaintext, format-1 and
/// unknown-future apart. Changing the DPAPI entropy orphans every file already written.
/// </summary>
public static class ConfigProtection
{
    /// <summary>
    /// Compared exactly. Changing it makes every existing file Invalid.
    /// </summary>
    public const string Format = "velvanor-enc-1";
    public const string RedactedValue = "<redacted>";

    /// <summary>The settings keys whose values are secrets.</summary>
    public static readonly IReadOnlyList<string> SecretKeys = new[]
    {
        "adminPassword",
        "unlockCode",
        "googleClientSecret",
        "licenseToken",
        "licenseKey",
    };

    /// <summary>DPAPI entropy for the settings envelope.</summary>
    private static readonly byte[] Entropy =
        Encoding.UTF8.GetBytes("REPLACE_WITH_SETTINGS_ENTROPY");

    public enum Kind { Encrypted, Plaintext, Invalid }

    /// <summary>
    /// LocalMachine scope: any account on this PC can decrypt, and no other PC can.
    /// </summary>
    public static byte[] ProtectBytes(byte[] plain) =>
        ProtectedData.Protect(plain, Entropy, DataProtectionScope.LocalMachine);

    public static byte[] UnprotectBytes(byte[] cipher) =>
        ProtectedData.Unprotect(cipher, Entropy, DataProtectionScope.LocalMachine);

    /// <summary>The whole config.json document for a full parameter set.</summary>
    public static string Wrap(string json)
    {
        string blob = Convert.ToBase64String(ProtectBytes(Encoding.UTF8.GetBytes(json)));
        // The property names "format" and "data" must match what Classify reads.
        return new JsonObject { ["format"] = Format, ["data"] = blob }.ToJsonString();
    }

    /// <summary>
    /// Classifies config.json text. Plaintext = parses as JSON without the VelvaNor
    /// "format" property; Invalid is ALWAYS an error (unparseable, a format this build
    /// does not understand, or an envelope that does not decrypt here).
    /// </summary>
    public static Kind Classify(string text, out string? json, out string? error)
    {
        json = null;
        error = null;

        JsonNode? root;
        try { root = JsonNode.Parse(text); }
        catch (Exception ex)
        {
            error = "not JSON (" + ex.GetType().Name + ": " + ex.Message + ")";
            return Kind.Invalid;
        }

        if (root is not JsonObject obj)
        {
            error = "not a JSON object";
            return Kind.Invalid;
        }

        // Any object without "format" counts as plain text. An object with a "format" of any other
        // value is Invalid.
        if (!obj.TryGetPropertyValue("format", out JsonNode? format))
        {
            json = text;
            return Kind.Plaintext;
        }

        string? fmt = null, dataB64 = null;
        // A non-string format leaves fmt null and falls into unknown format.
        try { fmt = format?.GetValue<string>(); } catch { /* non-string format → unknown */ }
        try { dataB64 = obj["data"]?.GetValue<string>(); } catch { }

        // An envelope with an empty or missing data value is reported as an unknown format too.
        if (fmt != Format || string.IsNullOrEmpty(dataB64))
        {
            error = "unknown settings file format '" + fmt + "'";
            return Kind.Invalid;
        }

        try
        {
            // Bad base64 also ends in the catch below and is reported as "did not decrypt".
            json = Encoding.UTF8.GetString(UnprotectBytes(Convert.FromBase64String(dataB64)));
            return Kind.Encrypted;
        }
        catch (Exception ex)
        {
            error = "did not decrypt (" + ex.GetType().Name + ") — it was changed outside "
                  + "VelvaNor or copied from another PC";
            return Kind.Invalid;
        }
    }

    /// <summary>Does this JSON text already carry the VelvaNor protection document?</summary>
    public static bool LooksEncrypted(string text)
    {
        try
        {
            // A non-string format throws inside GetValue and yields false.
            return JsonNode.Parse(text) is JsonObject o &&
                   o.TryGetPropertyValue("format", out JsonNode? f) &&
                   (f?.GetValue<string>()) == Format;
        }
        catch { return false; }
    }

    /// <summary>Does the file at <paramref name="path"/> already carry the envelope? Never throws.</summary>
    public static bool FileLooksEncrypted(string path)
    {
        try { return File.Exists(path) && LooksEncrypted(File.ReadAllText(path)); }
        catch { return false; }
    }

    /// <summary>
    /// The shared read path for diagnostic verbs: decrypts the same way the settings load
    /// does. Never returns an unreadable file as a document — it throws.
    /// </summary>
    public static string ReadJsonText(string path)
    {
        string raw = File.ReadAllText(path);
        Kind k = Classify(raw, out string? json, out string? err);
        // Plain text is returned as is, so an unencrypted file is still readable. json is set for
        // both non-Invalid kinds.
        if (k != Kind.Invalid) return json!;
        throw new InvalidDataException(Path.GetFileName(path) + ": " + err);
    }

    /// <summary>
    /// Only top-level keys are checked. A secret setting not listed in SecretKeys appears in get
    /// and dump output.
    /// </summary>
    public static bool IsSecretKey(string key) =>
        SecretKeys.Any(k => string.Equals(k, key, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Settings JSON text with the SECRET VALUES replaced by <see cref="RedactedValue"/> —
    /// for every read path that may leave this PC. A key that is absent, null or empty
    /// stays as it is: redaction must never write a secret where none was configured.
    /// </summary>
    public static string Redact(string json)
    {
        JsonObject root = JsonNode.Parse(json) as JsonObject
                          ?? throw new InvalidDataException("settings JSON is not an object");
        // ToList takes a snapshot, because assigning root[key] while enumerating the object itself
        // would change the collection being iterated.
        foreach (KeyValuePair<string, JsonNode?> e in root.ToList())
        {
            if (!IsSecretKey(e.Key)) continue;
            if (e.Value is null) continue;
            // Non-string values such as numbers, booleans and objects are redacted too. Only null
            // and the empty string stay.
            if (e.Value is JsonValue v && v.TryGetValue<string>(out string? s) && s.Length == 0) continue;
            root[e.Key] = RedactedValue;
        }
        // Output is indented. ConfigCli parses it again.
        return root.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
    }
}
