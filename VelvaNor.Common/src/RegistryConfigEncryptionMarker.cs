using Microsoft.Win32;

namespace VelvaNor.Common;

/// <summary>
/// The encrypted-here alarm marker, per path: the one the bay observes is the real
/// config.json; test and verification runs point AppConfig at a throwaway file that must
/// never arm the alarm.
/// </summary>
internal sealed class RegistryConfigEncryptionMarker : IConfigEncryptionMarker
{
    public const string SubKey = "SOFTWARE\\VelvaNor";
    public const string ValueName = "ConfigEncrypted";

    private readonly string _realConfigPath;
    private bool _setFailedLogged;

    public RegistryConfigEncryptionMarker(string realConfigPath) { _realConfigPath = realConfigPath; }

    private bool Applies(string configPath)
    {
        // Full paths are compared ignoring case, so a relative and an absolute path to the same
        // file match. A path that GetFullPath rejects never applies.
        try { return string.Equals(Path.GetFullPath(configPath), Path.GetFullPath(_realConfigPath),
                                   System.StringComparison.OrdinalIgnoreCase); }
        catch { return false; }
    }

    // The 64-bit view on a 64-bit OS, so every process reads the same key
    private static RegistryKey BaseKey() =>
        RegistryKey.OpenBaseKey(RegistryHive.LocalMachine,
            Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Default);

    public bool IsSet(string configPath)
    {
        if (!Applies(configPath)) return false;
        try
        {
            using RegistryKey baseKey = BaseKey();
            using RegistryKey? k = baseKey.OpenSubKey(SubKey, writable: false);
            // Only a DWORD of 1 counts. A missing key, another value or type, or a read error
            // gives false.
            return k?.GetValue(ValueName) is int i && i == 1;
        }
        catch { return false; }
    }

    public void Set(string configPath)
    {
        if (!Applies(configPath) || IsSet(configPath)) return;   // already set: do not rewrite on every save
        try
        {
            using RegistryKey baseKey = BaseKey();
            using RegistryKey k = baseKey.CreateSubKey(SubKey, writable: true)!;
            k.SetValue(ValueName, 1, RegistryValueKind.DWord);
            AppConfig.Log("config.marker", $"Recorded that this PC's settings are encrypted (HKLM\\{SubKey} {ValueName}=1).", Severity.Info);
        }
        catch (Exception ex)
        {
            // Non-elevated processes cannot create below HKLM\SOFTWARE; report that once.
            if (_setFailedLogged) return;
            // The flag is per instance, so each marker object logs this at most once.
            _setFailedLogged = true;
            AppConfig.Log("config.marker",
                "Could not record the encryption marker in HKLM (" + ex.GetType().Name + "); "
                + "config.lastgood marks the bay instead. It is set by the installer or the next elevated "
                + "VelvaNor process.", Severity.Info);
        }
    }
}
