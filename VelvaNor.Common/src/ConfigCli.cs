using System.Text.Json;
using System.Text.Json.Nodes;

namespace VelvaNor.Common;

/// <summary>
/// The minimal command-line surface of the config protection: settings are read back
/// through THE SAME decrypting path the app uses, never by reading the file raw.
///
///   VelvaNor.exe --config-get &lt;key&gt;   one setting's value (secrets REDACTED)
///   VelvaNor.exe --config-dump          the whole document (secrets REDACTED)
///   VelvaNor.exe --config-migrate       load config.json (saving it encrypted) and set
///                                      the encrypted-here marker
///
/// A flag is found anywhere in the arguments, not only as the first one; the key is the
/// argument after --config-get.
/// </summary>
public static class ConfigCli
{
    public const int Ok = 0;
    public const int Unreadable = 1;   // settings could not be read
    public const int Usage = 2;        // bad arguments

    /// <summary>Returns the exit code, or null when the arguments are not one of these flags.</summary>
    public static int? TryRun(string[] args, TextWriter stdout, TextWriter stderr) =>
        TryRun(args, AppConfig.GetConfigFilePath(), stdout, stderr);

    /// <summary><paramref name="configPath"/> is injectable so a test can run against a throwaway file;
    /// production reads the default config path.</summary>
    internal static int? TryRun(string[] args, string configPath, TextWriter stdout, TextWriter stderr)
    {
        // Whole-argument match, ignoring case.
        int IndexOf(string flag) =>
            Array.FindIndex(args, c => string.Equals(c, flag, StringComparison.OrdinalIgnoreCase));

        // When several flags are given, get wins over dump, and dump over migrate.
        int getIndex = IndexOf("--config-get");
        if (getIndex >= 0)
        {
            // --config-get as the last argument is a usage error (exit 2).
            if (getIndex + 1 >= args.Length)
            {
                stderr.WriteLine("usage: VelvaNor.exe --config-get <key>");
                return Usage;
            }
            // The next argument is taken as the key even if it is another flag.
            return Get(configPath, args[getIndex + 1], stdout, stderr);
        }
        if (IndexOf("--config-dump") >= 0) return Dump(configPath, stdout, stderr);
        if (IndexOf("--config-migrate") >= 0) return Migrate(configPath, stdout, stderr);
        // Null lets the caller go on with normal startup.
        return null;
    }

    /// <summary>The settings document with secrets redacted, or null (reported on stderr) when unreadable.</summary>
    private static JsonObject? ReadRedacted(string configPath, TextWriter stderr)
    {
        try
        {
            // Redaction happens on the text before parsing, so the returned object never holds
            // secret values.
            return (JsonObject)JsonNode.Parse(ConfigProtection.Redact(ConfigProtection.ReadJsonText(configPath)))!;
        }
        catch (Exception ex)
        {
            stderr.WriteLine($"[config] cannot read {configPath}: {ex.GetType().Name}: {ex.Message}");
            return null;
        }
    }

    internal static int Get(string configPath, string key, TextWriter stdout, TextWriter stderr)
    {
        JsonObject? root = ReadRedacted(configPath, stderr);
        if (root is null) return Unreadable;

        KeyValuePair<string, JsonNode?> hit =
            root.FirstOrDefault(p => string.Equals(p.Key, key, StringComparison.OrdinalIgnoreCase));
        if (hit.Key is null)
        {
            stderr.WriteLine("[config] no setting named '" + key + "'");
            // An unknown key is a usage error (2), not Unreadable.
            return Usage;
        }

        // Strings print unquoted. Numbers, booleans, objects and arrays print as JSON, and a JSON
        // null prints "null".
        if (hit.Value is JsonValue v && v.TryGetValue(out string? s))
            stdout.WriteLine(s);
        else
            stdout.WriteLine(hit.Value?.ToJsonString() ?? "null");
        return Ok;
    }

    internal static int Dump(string configPath, TextWriter stdout, TextWriter stderr)
    {
        JsonObject? root = ReadRedacted(configPath, stderr);
        if (root is null) return Unreadable;
        stdout.WriteLine(root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        return Ok;
    }

    internal static int Migrate(string configPath, TextWriter stdout, TextWriter stderr)
    {
        if (!File.Exists(configPath))
        {
            stdout.WriteLine("[config-migrate] no config.json yet — nothing to do");
            return Ok;
        }
        // Loading is what rewrites the file encrypted. The envelope is checked only afterwards, so
        // the marker is never set over plain text.
        if (AppConfig.LoadFrom(configPath).IsUnreadableFallback)
        {
            stderr.WriteLine("[config-migrate] settings could not be read — see config.* rows in the activity log");
            return Unreadable;
        }
        if (!ConfigProtection.FileLooksEncrypted(configPath))
        {
            stderr.WriteLine("[config-migrate] config.json is still plain text (the save failed — see config.save_failed)");
            return Unreadable;
        }
        AppConfig.EncryptionMarker.Set(configPath);
        // Reports IsSet after Set, because Set gives up quietly without elevation and for paths
        // that are not the real config.
        stdout.WriteLine($"[config-migrate] config.json is encrypted; marker set: {AppConfig.EncryptionMarker.IsSet(configPath)}");
        return Ok;
    }
}
