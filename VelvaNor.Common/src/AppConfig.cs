using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace VelvaNor.Common;

/// <summary>
/// The bay's settings: %ProgramData%\VelvaNor\config.json, camelCase JSON inside the
/// <see cref="ConfigProtection"/> envelope. Every part of VelvaNor reads its settings here.
///
/// Load never returns null. A file that cannot be read, or a plain-text config.json once this
/// PC's settings are encrypted, gives defaults marked <see cref="IsUnreadableFallback"/>,
/// with config.* rows in the activity log, and
/// <see cref="Save"/> refuses such an object so it can never write defaults over the file.
/// </summary>
public sealed class AppConfig
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
    };

    /// <summary>The file this object was loaded from, and is saved to.</summary>
    private string? _path;

    /// <summary>True when the file could not be read: these are defaults, never saved.</summary>
    [JsonIgnore]
    public bool IsUnreadableFallback { get; private set; }

    /// <summary>The encrypted-here marker, for the real config path only.</summary>
    internal static IConfigEncryptionMarker EncryptionMarker { get; set; } =
        new RegistryConfigEncryptionMarker(GetConfigFilePath());

    // ---- bay and licence ----
    public string MachineId { get; set; } = "";
    public string LicenseKey { get; set; } = "";
    public string LicenseToken { get; set; } = "";
    public bool IsActivated { get; set; }
    public string ActivationEmail { get; set; } = "";
    public string ActivationDate { get; set; } = "";
    public string LicenseVerifiedUtc { get; set; } = "";
    public string LicenseRejectedUtc { get; set; } = "";
    public string LicenseRejectedReason { get; set; } = "";
    public string LicenseClockHighWaterUtc { get; set; } = "";
    /// <summary>End of a Manager Override (ISO "o"); empty = none.</summary>
    public string MaintenanceUntilIso { get; set; } = "";

    /// <summary>ReservationCalendar = booking bay; any other value = staff-unlock. The installer writes Session.</summary>
    public string OperatingMode { get; set; } = "Session";
    public bool SetupModeConfirmed { get; set; }

    // ---- credentials (PBKDF2 hashes once loaded) ----
    public string AdminPassword { get; set; } = "admin123";
    public string UnlockCode { get; set; } = "1234";
    public AuthLockoutState? AdminAuthLockout { get; set; }
    public AuthLockoutState? PinAuthLockout { get; set; }

    // ---- launching and supervision ----
    /// <summary>None, Uneekor3rdParty, GsProOnly, VTrack or UneekorViewAndGsPro.</summary>
    public string SessionLaunchMode { get; set; } = "None";
    public string GsProExePath { get; set; } = @"C:\GSProV1\Core\GSP\GSPro.exe";
    public string GsProConnectExePath { get; set; } = @"C:\GSProV1\Core\GSPC\GSPconnect.exe";
    public int UneekorCdpPort { get; set; } = 9333;
    public bool AdvancedModeEnabled { get; set; }
    /// <summary>\\.\DISPLAYn; empty = the first non-primary display.</summary>
    public string VTrackToolkitMonitor { get; set; } = "";
    /// <summary>Process name without .exe.</summary>
    public string MonitoredProcessName { get; set; } = "GSPro";
    public bool WatchdogEnabled { get; set; }
    public bool ConnectorLinkRepairEnabled { get; set; }
    public bool CloseSimulatorAtSessionEnd { get; set; }

    // ---- Google Calendar ----
    public string MyBayCalendarId { get; set; } = "";
    public string MyBayCalendarName { get; set; } = "";
    public string MyBayTitleName { get; set; } = "";
    public List<string> CrossBayCalendarIds { get; set; } = new();
    public string CustomerNameStripWords { get; set; } = "";
    public int CalendarPollIntervalSeconds { get; set; } = 30;
    public int CalendarPollLookbackHours { get; set; } = 24;
    public int CalendarPollLookaheadDays { get; set; } = 14;
    public string CalendarLastSyncStatus { get; set; } = "";
    public string CalendarLastSyncIso { get; set; } = "";
    public string CalendarLastOkSyncIso { get; set; } = "";
    public int CalendarLastSyncEventCount { get; set; }
    /// <summary>Empty = the embedded OAuth client.</summary>
    public string GoogleClientId { get; set; } = "";
    public string GoogleClientSecret { get; set; } = "";

    // ---- warnings ----
    public bool BookingWarningsEnabled { get; set; } = true;
    public int BookingFirstWarningMinutes { get; set; } = 10;
    public int BookingFinalWarningMinutes { get; set; } = 2;
    public int WarningFirstSeconds { get; set; } = 20;
    public int WarningFinalSeconds { get; set; }
    public string WarningFirstText { get; set; } = "";
    public string WarningFinalText { get; set; } = "";
    public string WarningPosition { get; set; } = "TopCenter";
    public string WarningSize { get; set; } = "Medium";
    /// <summary>Theme or Custom.</summary>
    public string WarningColorMode { get; set; } = "Theme";
    public string WarningCustomBackground { get; set; } = "#146C43";
    public string WarningCustomText { get; set; } = "#FFFFFF";

    // ---- members ----
    public bool MemberModeEnabled { get; set; }
    public bool MemberRequireMemberFlag { get; set; }
    public int MemberFirstWarningMinutes { get; set; } = 10;
    public int MemberFinalWarningMinutes { get; set; } = 2;
    public int MemberMaxSessionMinutes { get; set; } = 120;
    public int MemberMinFreeMinutes { get; set; } = 30;
    public int MemberBookingGapMinutes { get; set; } = 5;
    public int MemberSyncMaxAgeMinutes { get; set; } = MemberSyncPolicy.DefaultMaxAgeMinutes;
    public string MemberSignInButtonText { get; set; } = "Sign In";
    public string MemberNotFoundMessage { get; set; } = "We couldn't find that number. Please ask a member of staff.";
    public string MemberBookedMessage { get; set; } = "This bay is booked from {nextTime}.";

    // ---- support button ----
    public bool SupportButtonEnabled { get; set; }
    public double SupportButtonIdleOpacity { get; set; } = 0.6;
    public string SupportButtonLabel { get; set; } = "";
    public string SupportButtonSize { get; set; } = "Medium";
    public string SupportButtonPosition { get; set; } = "BottomRight";
    public string SupportHelpPhone { get; set; } = "";
    public string? SupportHelpTitle { get; set; }
    public string? SupportHelpBody { get; set; }
    public List<SupportMenuItem> SupportMenuItems { get; set; } = new();

    // ---- lock screen buttons and media ----
    public bool ShowReturningGolferButton { get; set; } = true;
    public bool ShowManagerOverrideButton { get; set; } = true;
    public string ManagerOverrideButtonText { get; set; } = "Manager Override";
    public bool ShowTutorialButton { get; set; }
    public bool AutoPlayIntroForNewCustomers { get; set; }
    public string LocalVideoPath { get; set; } = "";
    public string VideoUrl { get; set; } = "";
    public bool InstructionsEnabled { get; set; }
    public bool ShowInstructionsButton { get; set; }
    /// <summary>pdf, or anything else for a web page.</summary>
    public string InstructionsMode { get; set; } = "web";
    public string InstructionsUrl { get; set; } = "";
    public string InstructionsPdfPath { get; set; } = "";
    public int InstructionsDurationSeconds { get; set; } = 60;
    public bool ShowCustomButton1 { get; set; }
    public string CustomButton1Label { get; set; } = "";
    public string CustomButton1ActionType { get; set; } = "OpenUrl";
    public string CustomButton1Target { get; set; } = "";
    public bool ShowCustomButton2 { get; set; }
    public string CustomButton2Label { get; set; } = "";
    public string CustomButton2ActionType { get; set; } = "OpenUrl";
    public string CustomButton2Target { get; set; } = "";

    // ---- lock screen text ----
    public string SplashTitle { get; set; } = "Welcome";
    public string SplashSubtitle { get; set; } = "";
    public bool ShowCustomMessage { get; set; }
    public string CustomMessage { get; set; } = "";
    public string PinScreenTitle { get; set; } = "Enter your 4-digit code";
    public string IdleEyebrow { get; set; } = "";
    public string IdleTitle { get; set; } = "Welcome";
    public string IdleSubtitle { get; set; } = "Your session starts at your booking time.";
    public string WalkInToastMessage { get; set; } = "";
    public string WelcomeTitleTemplate { get; set; } = "Welcome, {firstName}!";
    public string WelcomeSessionTimeTemplate { get; set; } = "{startTime} – {endTime}";
    public string WelcomeStartButtonText { get; set; } = "Start";
    public string SessionEndedTitleTemplate { get; set; } = "Thanks for playing, {firstName}!";
    public string SessionEndedSubtitleTemplate { get; set; } = "Your session has ended.";

    // ---- look ----
    /// <summary>Rooted, or relative to the program folder (the built-in logo).</summary>
    public string LogoPath { get; set; } = @"Assets\logo.png";
    public double LockScreenLogoSize { get; set; } = 200;
    public double SplashTitleFontSize { get; set; } = 64;
    public double SplashSubtitleFontSize { get; set; } = 28;
    public double SplashHintFontSize { get; set; } = 20;
    public double SplashCustomMessageFontSize { get; set; } = 24;
    public double SplashTextBoxOpacity { get; set; } = 0.85;
    public double IdleTitleFontSize { get; set; } = 64;
    public double IdleSubtitleFontSize { get; set; } = 28;
    public double WelcomeTitleFontSize { get; set; } = 64;
    public double WelcomeSessionTimeFontSize { get; set; } = 28;
    public double SessionEndedTitleFontSize { get; set; } = 56;
    public double SessionEndedSubtitleFontSize { get; set; } = 28;
    public bool UseSplashBackgroundImage { get; set; }
    public string SplashBackgroundImagePath { get; set; } = "";
    public bool UseMenuBackgroundImage { get; set; }
    public string MenuBackgroundImagePath { get; set; } = "";
    public bool UsePinBackgroundImage { get; set; }
    public string PinBackgroundImagePath { get; set; } = "";
    public string ThemeFontFamily { get; set; } = "";
    public string ThemePrimaryColor { get; set; } = "#146C43";
    public string ThemeSecondaryColor { get; set; } = "#2E8B57";
    public string ThemeAccentColor { get; set; } = "#146C43";
    public string ThemeBackgroundColor { get; set; } = "#F4F7F5";
    public string ThemeSurfaceColor { get; set; } = "#FFFFFF";
    public string ThemeTextPrimaryColor { get; set; } = "#101814";
    public string ThemeTextSecondaryColor { get; set; } = "#59635D";
    public string ThemeErrorColor { get; set; } = "#B3261E";
    // Empty = derive from the theme.
    public string SplashBackgroundColor { get; set; } = "";
    public string MenuBackgroundColor { get; set; } = "";
    public string PinBackgroundColor { get; set; } = "";
    public string SplashOverlayColor { get; set; } = "";
    public string IdleEyebrowColor { get; set; } = "";
    public string IdleTitleColor { get; set; } = "";
    public string IdleSubtitleColor { get; set; } = "";

    /// <summary>%ProgramData%\VelvaNor, where every machine-wide file lives.</summary>
    internal static string DataFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "VelvaNor");

    public static string GetConfigFilePath() => Path.Combine(DataFolder, "config.json");

    public static AppConfig Load() => LoadFrom(GetConfigFilePath());

    /// <summary>
    /// Reads <paramref name="path"/>. A plain-text file, or one whose credentials were still
    /// plain, is saved back (encrypted, hashed) at once. A missing file gives the defaults.
    /// On the real config path a plain-text file is taken only on a PC whose settings were
    /// never encrypted (no marker, no config.lastgood); otherwise it is refused as unreadable.
    /// </summary>
    public static AppConfig LoadFrom(string path) => LoadFrom(path, readOnly: false);

    /// <summary>A read-only load neither saves the file nor logs an unreadable one.</summary>
    private static AppConfig LoadFrom(string path, bool readOnly)
    {
        if (!File.Exists(path)) return new AppConfig { _path = path };
        ConfigProtection.Kind kind;
        string? json, error;
        try { kind = ConfigProtection.Classify(File.ReadAllText(path), out json, out error); }
        catch (Exception ex)
        {
            return Fallback(path, readOnly, "config.read_failed", $"Could not read {path} ({ex.GetType().Name}: {ex.Message}).");
        }
        if (kind == ConfigProtection.Kind.Invalid)
            return Fallback(path, readOnly, "config.unreadable", $"{path}: {error}.");
        if (kind == ConfigProtection.Kind.Plaintext
            && string.Equals(Path.GetFullPath(path), Path.GetFullPath(GetConfigFilePath()), StringComparison.OrdinalIgnoreCase)
            && (EncryptionMarker.IsSet(path) || File.Exists(LastGoodPath(path))))
            return Fallback(path, readOnly, "config.plaintext_refused",
                $"{path} is plain text, but this PC's settings are encrypted (marker or config.lastgood).");

        AppConfig? cfg;
        try { cfg = JsonSerializer.Deserialize<AppConfig>(json!, JsonOptions); }
        catch (Exception ex)
        {
            return Fallback(path, readOnly, "config.unreadable", $"{path}: settings do not match ({ex.GetType().Name}: {ex.Message}).");
        }
        if (cfg is null) return Fallback(path, readOnly, "config.unreadable", $"{path}: settings are null.");
        cfg._path = path;
        cfg.CrossBayCalendarIds ??= new();
        cfg.SupportMenuItems ??= new();

        bool hashed = Credentials.MigratePlaintext(cfg);
        if (!readOnly && (kind == ConfigProtection.Kind.Plaintext || hashed))
        {
            // A failed save is logged as config.save_failed; the settings are still usable.
            try { cfg.Save(kind == ConfigProtection.Kind.Plaintext ? "encrypt plain-text settings" : "hash credentials"); }
            catch { }
        }
        return cfg;
    }

    /// <summary>config.lastgood beside <paramref name="path"/>: the copy each save keeps, which also marks the bay encrypted.</summary>
    private static string LastGoodPath(string path) =>
        Path.Combine(Path.GetDirectoryName(Path.GetFullPath(path))!, "config.lastgood");

    private static AppConfig Fallback(string path, bool readOnly, string eventType, string message)
    {
        if (!readOnly) Log(eventType, message + " Running on defaults; the file is left as it is.", Severity.Error);
        return new AppConfig { _path = path, IsUnreadableFallback = true };
    }

    /// <summary>
    /// Reads the settings without writing them, retrying until the file reads or
    /// <paramref name="timeout"/> passes; only a file still unreadable then is logged.
    /// </summary>
    public static AppConfig LoadReadable(TimeSpan timeout)
    {
        var sw = Stopwatch.StartNew();
        while (true)
        {
            AppConfig cfg = LoadFrom(GetConfigFilePath(), readOnly: true);
            if (!cfg.IsUnreadableFallback) return cfg;
            if (sw.Elapsed >= timeout)
            {
                Log("config.unreadable", $"{GetConfigFilePath()} stayed unreadable for {timeout.TotalSeconds:0}s; running on defaults.", Severity.Error);
                return cfg;
            }
            Thread.Sleep(500);
        }
    }

    /// <summary>
    /// Writes the settings encrypted, keeps a copy as config.lastgood, sets the encryption
    /// marker and records who saved what. Throws when it cannot save, and always for a
    /// fallback object.
    /// </summary>
    public void Save(string? source = null,
        [CallerMemberName] string caller = "", [CallerFilePath] string callerFile = "")
    {
        string path = _path ?? GetConfigFilePath();
        if (IsUnreadableFallback)
            throw new InvalidOperationException($"{path} could not be read; its defaults are never saved over it.");
        string who = ConfigSaveAudit.FormatSource(source, caller, callerFile);
        try
        {
            string json = JsonSerializer.Serialize(this, JsonOptions);
            string? oldJson = null;
            try { if (File.Exists(path)) oldJson = ConfigProtection.ReadJsonText(path); } catch { }

            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
            string tmp = path + ".tmp";
            File.WriteAllText(tmp, ConfigProtection.Wrap(json));
            File.Move(tmp, path, overwrite: true);
            File.Copy(path, LastGoodPath(path), overwrite: true);
            EncryptionMarker.Set(path);

            List<string> changed = ConfigSaveAudit.ChangedFields(oldJson, json);
            if (ConfigSaveAudit.IsWorthLogging(changed))
                Log("config.save", ConfigSaveAudit.Describe(who, Process.GetCurrentProcess().ProcessName, json, changed), Severity.Info);
        }
        catch (Exception ex)
        {
            Log("config.save_failed", $"{who}: {ex.GetType().Name}: {ex.Message}", Severity.Error);
            throw;
        }
    }

    internal static void Log(string eventType, string message, Severity severity) =>
        ActivityLog.Write(eventType, message, severity);

    /// <summary>The logo file the lock screen shows: rooted, or under the program folder.</summary>
    public string GetAbsoluteLogoPath() => Absolute(LogoPath, AppContext.BaseDirectory);

    /// <summary>The intro video (localVideoPath): rooted, or under %ProgramData%\VelvaNor.</summary>
    public string GetAbsoluteVideoPath() => Absolute(LocalVideoPath, DataFolder);

    /// <summary><paramref name="raw"/> trimmed: empty or rooted as it is, otherwise under <paramref name="folder"/>.</summary>
    internal static string Absolute(string? raw, string folder)
    {
        string p = (raw ?? "").Trim();
        return p.Length == 0 || Path.IsPathRooted(p) ? p : Path.Combine(folder, p);
    }

    /// <summary>
    /// Files from before the light standard look can lack theme colours; an empty required
    /// colour takes the standard one. Changes this object only.
    /// </summary>
    public void MigrateLegacyDarkTheme()
    {
        var defaults = new AppConfig();
        foreach (string key in LookPresets.RequiredColourKeys)
        {
            var prop = LookPresets.PropertyFor(key)!;
            if (string.IsNullOrWhiteSpace(prop.GetValue(this) as string))
                prop.SetValue(this, prop.GetValue(defaults));
        }
    }
}
