/*
 * Checks an AppConfig before Settings saves it and returns a list of ValidationIssue, each naming
 * a property key and a message for the operator; an empty list means nothing blocks the save.
 * Validate first runs colour, range and choice checks that apply to every bay. It then runs file,
 * launch and monitor checks that depend on whether OperatingMode makes this a booking bay or a
 * lock bay. File lookups go through a fileExists predicate that the caller can pass in, defaulting
 * to File.Exists, and monitor checks use an optional monitor list. The local helpers Exists, Check
 * and Add all append to one issues list, and no check returns early, so one call reports every
 * problem together.
 */
using System.IO;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace VelvaNor.Common;

/// <summary>One thing the operator can fix: which <see cref="AppConfig"/> property, and why it prevents saving.</summary>
public sealed record ValidationIssue(string Key, string Message);

/// <summary>
/// Rules run each time the operator goes to save Settings, so "does not allow" means the save
/// cannot finish until whatever these name is fixed.
/// </summary>
public static class ConfigValidation
{
    /// <summary>
    /// Compared with OperatingMode by exact, case-sensitive equality; any other value, including
    /// different casing or null, makes the bay a lock bay.
    /// </summary>
    private const string Reservation = "ReservationCalendar";

    /// <summary>
    /// Exactly 3, 4, 6 or 8 hex digits after a leading '#': "#146C43" matches, while "146C43" (no
    /// hash) and "#12345" (five digits) do not.
    /// </summary>
    private static readonly Regex Hex = new(
        "^#([0-9A-Fa-f]{3}|[0-9A-Fa-f]{4}|[0-9A-Fa-f]{6}|[0-9A-Fa-f]{8})$",
        RegexOptions.CultureInvariant);

    // A display device name such as \\.\DISPLAY2.
    private static readonly Regex DisplayDevice = new(
        @"^\\\\\.\\DISPLAY\d+$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>What Settings offers, in the same order.</summary>
    public static IReadOnlyList<string> LaunchModes { get; } =
        new[] { "None", "Uneekor3rdParty", "GsProOnly", "VTrack", "UneekorViewAndGsPro" };

    /// <summary>Whether the text is a colour WPF will accept: #RGB, #ARGB, #RRGGBB or #AARRGGBB.</summary>
    public static bool IsHexColour(string? value) => value is not null && Hex.IsMatch(value.Trim());

    /// <summary>
    /// Returns issues in the order the checks run. A key can get more than one message:
    /// memberFirstWarningMinutes = 40 with final = 50 and member mode on fails both its 0–30 range
    /// check and the ordering check.
    /// </summary>
    public static IReadOnlyList<ValidationIssue> Validate(
        AppConfig cfg,
        Func<string, bool>? fileExists = null,
        IReadOnlyList<MonitorInfo>? monitors = null)
    {
        // A null cfg throws here, before any issue is collected.
        ArgumentNullException.ThrowIfNull(cfg);
        // After this, fileExists is never null, which is why Exists can use the null-forgiving
        // operator.
        fileExists ??= File.Exists;
        var issues = new List<ValidationIssue>();

        // The two flags are exact opposites, so every check below that is gated on one of them
        // applies to exactly one kind of bay.
        bool bookingBay = cfg.OperatingMode == Reservation;
        bool lockBay = !bookingBay;

        // Colours have to be read, because the bay paints its screens from them.
        foreach (var key in LookPresets.RequiredColourKeys)
        {
            // The property is found through LookPresets and read by reflection. A null value fails
            // IsHexColour and is reported with an empty quoted value.
            var value = (string?)LookPresets.PropertyFor(key).GetValue(cfg);
            if (!IsHexColour(value))
                issues.Add(new(key, $"\"{value}\" is not a colour. Type a hex colour such as #146C43."));
        }
        foreach (var key in LookPresets.OptionalColourKeys)
        {
            // Null becomes empty and the value is trimmed; an empty optional colour is skipped
            // entirely, so leaving it blank is always accepted.
            var value = (((string?)LookPresets.PropertyFor(key).GetValue(cfg)) ?? "").Trim();
            if (value.Length == 0) continue;
            // splashOverlayColor uses its own rule: the word Transparent in any case, or exactly
            // six hex digits with the '#' optional. So "FFFFFF" passes here, while "#FFF" and
            // "#80FFFFFF" fail here even though IsHexColour would accept them.
            if (key == "splashOverlayColor")
            {
                if (!string.Equals(value, "Transparent", StringComparison.OrdinalIgnoreCase)
                    && !Regex.IsMatch(value, @"^#?[0-9A-Fa-f]{6}$"))
                {
                    issues.Add(new(key,
                        $"\"{value}\" is not usable here. Type a 6-digit colour such as #FFFFFF, Transparent, or leave it empty."));
                }
            }
            else if (!IsHexColour(value))
            {
                issues.Add(new(key, $"\"{value}\" is not a colour. Type a hex colour such as #146C43, or leave it empty."));
            }
        }

        // Both bounds are inclusive, so 1 and 65535 pass and 0 or 70000 fail.
        if (cfg.UneekorCdpPort is < 1 or > 65535)
            issues.Add(new("uneekorCdpPort", $"The Launcher port must be between 1 and 65535 (usually 9333); it is {cfg.UneekorCdpPort}."));
        // These two settings have only a lower limit of 5 seconds; no upper limit is checked.
        if (cfg.InstructionsDurationSeconds < 5)
            issues.Add(new("instructionsDurationSeconds", $"The instructions screen must stay up at least 5 seconds; it is {cfg.InstructionsDurationSeconds}."));
        if (cfg.CalendarPollIntervalSeconds < 5)
            issues.Add(new("calendarPollIntervalSeconds", $"Calendar checks run at most every 5 seconds; it is {cfg.CalendarPollIntervalSeconds}."));

        // Check bounds are inclusive: a logo size of 80 or 600 passes, 79 or 601 fails. Integer
        // settings convert to double for the comparison.
        Check("lockScreenLogoSize", cfg.LockScreenLogoSize, 80, 600, "px");
        Check("splashTitleFontSize", cfg.SplashTitleFontSize, 24, 120, "px");
        Check("splashSubtitleFontSize", cfg.SplashSubtitleFontSize, 12, 72, "px");
        Check("splashHintFontSize", cfg.SplashHintFontSize, 10, 48, "px");
        Check("splashCustomMessageFontSize", cfg.SplashCustomMessageFontSize, 10, 48, "px");
        Check("idleTitleFontSize", cfg.IdleTitleFontSize, 24, 120, "px");
        Check("idleSubtitleFontSize", cfg.IdleSubtitleFontSize, 12, 72, "px");
        Check("welcomeTitleFontSize", cfg.WelcomeTitleFontSize, 24, 120, "px");
        Check("welcomeSessionTimeFontSize", cfg.WelcomeSessionTimeFontSize, 12, 72, "px");
        Check("sessionEndedTitleFontSize", cfg.SessionEndedTitleFontSize, 24, 120, "px");
        Check("sessionEndedSubtitleFontSize", cfg.SessionEndedSubtitleFontSize, 12, 72, "px");
        // Opacities are fractions; the lower bound of 0.2 for the support button prints as "0.2"
        // because of the 0.## format.
        Check("splashTextBoxOpacity", cfg.SplashTextBoxOpacity, 0, 1d, "");
        Check("supportButtonIdleOpacity", cfg.SupportButtonIdleOpacity, 0.2, 1d, "");
        Check("memberMaxSessionMinutes", cfg.MemberMaxSessionMinutes, 30, 480, "minutes");
        Check("memberMinFreeMinutes", cfg.MemberMinFreeMinutes, 15, 120, "minutes");
        Check("memberBookingGapMinutes", cfg.MemberBookingGapMinutes, 0, 15, "minutes");
        Check("memberSyncMaxAgeMinutes", cfg.MemberSyncMaxAgeMinutes, 0, 120, "minutes");
        Check("memberFirstWarningMinutes", cfg.MemberFirstWarningMinutes, 0, 30, "minutes");
        Check("memberFinalWarningMinutes", cfg.MemberFinalWarningMinutes, 0, 10, "minutes");
        // The first warning must come before the final countdown, or it never shows.
        if (cfg.MemberModeEnabled
            && cfg.MemberFirstWarningMinutes > 0 && cfg.MemberFinalWarningMinutes > 0
            && cfg.MemberFirstWarningMinutes <= cfg.MemberFinalWarningMinutes)
        {
            // Runs only when member mode is on and both warnings are above zero; a zero on either
            // side skips it. For example, first = 5 and final = 5 is rejected, while first = 6 and
            // final = 5 passes.
            issues.Add(new("memberFirstWarningMinutes",
                $"The first warning ({cfg.MemberFirstWarningMinutes} min) must be longer than the final countdown "
                + $"({cfg.MemberFinalWarningMinutes} min), or it never shows."));
        }
        Check("bookingFirstWarningMinutes", cfg.BookingFirstWarningMinutes, 0, 60, "minutes");
        Check("bookingFinalWarningMinutes", cfg.BookingFinalWarningMinutes, 0, 10, "minutes");
        // These two second-based settings are only range-checked; no ordering rule between them is
        // applied.
        Check("warningFirstSeconds", cfg.WarningFirstSeconds, 0, 600, "seconds");
        Check("warningFinalSeconds", cfg.WarningFinalSeconds, 0, 600, "seconds");
        if (bookingBay && cfg.BookingWarningsEnabled
            && cfg.BookingFirstWarningMinutes > 0 && cfg.BookingFinalWarningMinutes > 0
            && cfg.BookingFirstWarningMinutes <= cfg.BookingFinalWarningMinutes)
        {
            // Same ordering rule as for member warnings, but applied only on a booking bay with
            // booking warnings turned on.
            issues.Add(new("bookingFirstWarningMinutes",
                $"The first warning ({cfg.BookingFirstWarningMinutes} min) must be longer than the final countdown "
                + $"({cfg.BookingFinalWarningMinutes} min), or it never shows."));
        }
        // Ordinal comparison, so the value must match an entry in SessionWarningPolicy's list
        // exactly, including case.
        if (!SessionWarningPolicy.Positions.Contains(cfg.WarningPosition, StringComparer.Ordinal))
            issues.Add(new("warningPosition", $"\"{cfg.WarningPosition}\" is not a warning position. Pick one from the list."));
        if (!SessionWarningPolicy.Sizes.Contains(cfg.WarningSize, StringComparer.Ordinal))
            issues.Add(new("warningSize", $"\"{cfg.WarningSize}\" is not a warning size. Pick Small, Medium or Large."));
        // The pattern accepts only the exact strings "Theme" and "Custom", case-sensitive.
        if (cfg.WarningColorMode is not ("Theme" or "Custom"))
            issues.Add(new("warningColorMode", $"\"{cfg.WarningColorMode}\" is not a colour option. Pick Theme or Custom."));
        // The custom colours are checked only in Custom mode; in Theme mode they are not validated
        // at all.
        if (cfg.WarningColorMode == "Custom")
        {
            if (!IsHexColour(cfg.WarningCustomBackground))
                issues.Add(new("warningCustomBackground", $"\"{cfg.WarningCustomBackground}\" is not a colour. Type a hex colour such as #146C43."));
            if (!IsHexColour(cfg.WarningCustomText))
                issues.Add(new("warningCustomText", $"\"{cfg.WarningCustomText}\" is not a colour. Type a hex colour such as #FFFFFF."));
        }
        // Null counts as empty text; 120 characters is allowed and 121 is not.
        if ((cfg.WarningFirstText ?? "").Length > 120)
            issues.Add(new("warningFirstText", "The first warning text is too long (120 characters at most)."));
        if ((cfg.WarningFinalText ?? "").Length > 120)
            issues.Add(new("warningFinalText", "The final countdown text is too long (120 characters at most)."));

        // Exact ordinal match against LaunchModes, so a differently cased name is rejected.
        if (!LaunchModes.Contains(cfg.SessionLaunchMode, StringComparer.Ordinal))
            issues.Add(new("sessionLaunchMode", $"\"{cfg.SessionLaunchMode}\" is not a launch option VelvaNor knows."));

        if (bookingBay)
        {
            // What the bay will actually be able to open: the resolved install where it can be found,
            // the typed path otherwise.
            if (cfg.SessionLaunchMode is "GsProOnly" or "UneekorViewAndGsPro"
                || (cfg.SessionLaunchMode == "Uneekor3rdParty" && cfg.AdvancedModeEnabled))
            {
                // GSPro is needed for GsProOnly, UneekorViewAndGsPro, or Uneekor3rdParty with
                // advanced mode on. The path checked is whatever GsProInstall.ResolveExe returns
                // from the typed path and the same fileExists predicate.
                Exists("gsProExePath", GsProInstall.ResolveExe(cfg.GsProExePath, fileExists), "GSPro program");
            }
            if (SessionAppLauncher.IsVTrack(cfg.SessionLaunchMode)
                && !string.IsNullOrWhiteSpace(cfg.VTrackToolkitMonitor))
            {
                // Reached only in a VTrack mode with a non-blank monitor name; a blank name skips
                // every monitor check.
                var device = cfg.VTrackToolkitMonitor.Trim();
                // The name must have the form \\.\DISPLAYn; any other text fails before the
                // monitor list is consulted.
                if (!DisplayDevice.IsMatch(device))
                {
                    issues.Add(new("vTrackToolkitMonitor",
                        $"\"{device}\" is not a display name. Pick a monitor, or leave it empty for the first "
                        + "non-main monitor."));
                }
                else if (monitors is not null)
                {
                    // Device names are compared case-insensitively. When no monitor list is
                    // passed, only the name format above is checked.
                    var found = monitors.FirstOrDefault(m =>
                        string.Equals(m.Device, device, StringComparison.OrdinalIgnoreCase));
                    if (found is null)
                    {
                        issues.Add(new("vTrackToolkitMonitor",
                            $"{device} is not connected to this PC. VTrack would go to the first non-main monitor "
                            + "instead."));
                    }
                    else if (found.Primary)
                    {
                        issues.Add(new("vTrackToolkitMonitor",
                            $"{device} is the main monitor, where the golfer plays. Pick the second monitor."));
                    }
                }
            }
            // The intro video is required on a booking bay only when auto-play for new customers
            // is on.
            if (cfg.AutoPlayIntroForNewCustomers)
                Exists("localVideoPath", cfg.GetAbsoluteVideoPath(), "intro video");
        }

        // The connector program is only needed when the support menu offers to restart it.
        if (cfg.SupportButtonEnabled
            && SupportActionCatalog.UsableItems(cfg).Any(
                i => SupportActionCatalog.Normalize(i.Action) == "RestartConnector"))
        {
            // This check sits outside both bay-kind blocks, so it applies to booking bays and lock
            // bays alike.
            Exists("gsProConnectExePath", cfg.GsProConnectExePath, "GSPro connector program");
        }

        // The settings that only matter on a lock bay.
        if (lockBay)
        {
            // The name is trimmed first, so a name made only of spaces counts as empty.
            var monitored = (cfg.MonitoredProcessName ?? "").Trim();
            if (monitored.Length == 0)
            {
                issues.Add(new("monitoredProcessName",
                    "Type the program to watch, e.g. gspro. Without it the lock screen never comes up."));
            }
            else if (monitored.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            {
                // monitored[..^4] removes the last four characters, so "gspro.exe" suggests
                // "gspro".
                issues.Add(new("monitoredProcessName",
                    $"Leave off \".exe\": type \"{monitored[..^4]}\". With it, the program is never recognised."));
            }

            // The Tutorial button plays this same file.
            if (cfg.ShowTutorialButton)
                Exists("localVideoPath", cfg.GetAbsoluteVideoPath(), "intro video");

            if (cfg.InstructionsEnabled && cfg.ShowInstructionsButton)
            {
                // "pdf" matches in any case; every other mode is treated as a web page and needs a
                // URL.
                if (string.Equals(cfg.InstructionsMode, "pdf", StringComparison.OrdinalIgnoreCase))
                {
                    var pdf = (cfg.InstructionsPdfPath ?? "").Trim();
                    // A relative PDF path is resolved against the application's base directory. An
                    // empty path stays empty, so Exists reports that nothing was chosen rather
                    // than that a file is missing.
                    var absolute = pdf.Length == 0 || Path.IsPathRooted(pdf)
                        ? pdf : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, pdf);
                    Exists("instructionsPdfPath", absolute, "instructions PDF");
                }
                else if (string.IsNullOrWhiteSpace(cfg.InstructionsUrl))
                {
                    issues.Add(new("instructionsUrl",
                        "Type the web page to show, or turn the instructions button off."));
                }
            }

            // Both buttons go through the same loop; the key is built from the slot number, for
            // example customButton2Target.
            foreach (var (slot, shown, type, target) in new[]
                     {
                         (1, cfg.ShowCustomButton1, cfg.CustomButton1ActionType, cfg.CustomButton1Target),
                         (2, cfg.ShowCustomButton2, cfg.CustomButton2ActionType, cfg.CustomButton2Target),
                     })
            {
                // A hidden button is not checked.
                if (!shown) continue;
                // A null result means the action is acceptable. Otherwise the returned text is the
                // message, prefixed with the button number.
                var fix = CustomActionPolicy.Reject(type, target, fileExists);
                if (fix is not null)
                    issues.Add(new($"customButton{slot}Target", $"Custom button {slot}: {fix}"));
            }

            // A bare file name is read as relative to the shared VelvaNor data folder.
            static string ResolvedBackground(string raw)
            {
                // Null is treated as empty. A relative name is combined with CommonApplicationData
                // and "VelvaNor", so "bg.png" becomes C:\ProgramData\VelvaNor\bg.png on a usual
                // Windows install. An empty path stays empty so Exists reports it as not chosen.
                var path = (raw ?? "").Trim();
                return path.Length == 0 || Path.IsPathRooted(path)
                    ? path
                    : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                        "VelvaNor", path);
            }

            // A local function so that each screen's check can use Exists and the shared issues
            // list.
            void CheckBackground(string key, bool use, string path, string screen)
            {
                // Only the screens that actually show the picture are checked.
                if (use) Exists(key, ResolvedBackground(path), $"{screen} background picture");
            }

            CheckBackground("splashBackgroundImagePath", cfg.UseSplashBackgroundImage, cfg.SplashBackgroundImagePath, "splash");
            CheckBackground("menuBackgroundImagePath", cfg.UseMenuBackgroundImage, cfg.MenuBackgroundImagePath, "menu");
            CheckBackground("pinBackgroundImagePath", cfg.UsePinBackgroundImage, cfg.PinBackgroundImagePath, "PIN");
        }

        // Execution ends here; the local functions below are only definitions used by the checks
        // above.
        return issues;

        // A blank path gets the "Choose" message; otherwise the path is passed to fileExists
        // exactly as given, with no trimming.
        void Exists(string key, string? path, string what)
        {
            if (string.IsNullOrWhiteSpace(path))
                Add(key, $"Choose the {what} — this bay needs it in the mode you picked.");
            else if (!fileExists!(path))
                Add(key, $"The {what} was not found at {path}.");
        }

        void Check(string key, double value, double min, double max, string unit)
        {
            // NaN is rejected explicitly, since every comparison with NaN is false. For example,
            // 0.15 against the range 0.2–1 produces "Must be between 0.2 and 1; it is 0.15."
            if (!double.IsNaN(value) && value >= min && value <= max) return;
            var suffix = unit.Length > 0 ? $" {unit}" : "";
            Add(key, $"Must be between {min:0.##} and {max:0.##}{suffix}; it is {value:0.##}.");
        }

        // Used by Exists and Check; the checks written inline call issues.Add directly, and both
        // paths append to the same list.
        void Add(string key, string message) => issues.Add(new(key, message));
    }
}
