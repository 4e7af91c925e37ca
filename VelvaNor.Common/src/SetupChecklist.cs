using System.IO;
using System.Reflection;

namespace VelvaNor.Common;

/// <summary>
/// The implementer's to-do list, computed from the bay's configuration and
/// reality. It removes the need to read the README: open the checklist, work
/// down it. Each step names the sub-screen that fixes it.
///
/// Which steps a bay needs depends on its mode — a Reservation bay needs Google
/// and a calendar, a Session bay needs a program and an unlock code — so the
/// same list would be wrong half the time.
///
/// Logic over config the caller has already read, so the rules that matter can
/// be unit-tested rather than exercised by hand in a showroom.
/// </summary>
public static class SetupChecklist
{
    /// <summary>
    /// Compared ordinally and case-sensitively, so any other spelling of the mode is treated as a
    /// Session bay.
    /// </summary>
    private const string Reservation = "ReservationCalendar";

    /// <summary>
    /// Steps come back in display order. A calendar bay gets seven (licence, mode, Google,
    /// calendar, simulator, look, password) and a session bay gets six (licence, mode, program,
    /// look, password, unlock code).
    /// </summary>
    public static IReadOnlyList<SetupStep> Compute(
        AppConfig cfg, bool licenceActive, bool googleConnected)
    {
        ArgumentNullException.ThrowIfNull(cfg);
        bool calendarBay = cfg.OperatingMode == Reservation;
        var steps = new List<SetupStep>();

        bool licenceDone = licenceActive;
        steps.Add(new SetupStep(
            "licence", "Activate the licence", licenceDone, "Licence",
            licenceDone
                ? "This PC holds a valid licence."
                : "Until it is activated the lock screen shows \"Activation Required\" in every mode.",
            "licence.activationEmail"));

        // Deliberately does NOT default to Done. A new bay sits on the installer's
        // own default mode (Session), and a step that read Done by default would
        // mislead whoever just installed the bay.
        bool modeOk = cfg.SetupModeConfirmed || calendarBay;
        // A calendar bay passes without the flag: the installer default is Session, so a calendar
        // bay has already been moved off it.
        steps.Add(new SetupStep(
            "mode", "Choose how golfers get on the bay", modeOk, "Dashboard",
            modeOk
                ? (calendarBay ? "They book online (Google Calendar)." : "Staff unlock it with a 4-digit code.")
                : "This bay is still on the installer's default (staff unlock with a code). "
                  + "Confirm it or switch to bookings.",
            "home.operatingMode"));

        if (calendarBay)
        {
            steps.Add(new SetupStep(
                "google", "Connect Google", googleConnected, "Calendar",
                googleConnected
                    ? "Signed in to Google."
                    : "VelvaNor cannot read any bookings until a Google account is connected.",
                "calendar.connectGoogle"));

            // Only the id decides the step. A blank name just falls back to generic wording in the
            // message.
            bool picked = !string.IsNullOrWhiteSpace(cfg.MyBayCalendarId);
            steps.Add(new SetupStep(
                "calendar", "Choose this bay's calendar", picked, "Calendar",
                picked
                    ? $"Bookings on {(string.IsNullOrWhiteSpace(cfg.MyBayCalendarName) ? "the chosen calendar" : cfg.MyBayCalendarName)} unlock this bay."
                    : "Nothing happens at a booking until this bay's calendar is chosen.",
                "calendar.myBayCalendarId"));

            (bool simOk, string simNote) = SimulatorState(cfg);
            steps.Add(new SetupStep(
                "simulator", "Choose what starts when a golfer taps Start", simOk, "Launch", simNote,
                "launch.sessionLaunchMode"));
        }
        else
        {
            // Null and whitespace-only names both count as unset. The trimmed name is shown with
            // ".exe" appended.
            string process = (cfg.MonitoredProcessName ?? "").Trim();
            bool programSet = process.Length > 0;
            steps.Add(new SetupStep(
                "program", "Choose the program to watch", programSet, "KioskMode",
                programSet
                    ? $"The lock screen comes up when {process}.exe starts."
                    : "Without a program to watch, the lock screen never comes up.",
                "kiosk.monitoredProcessName"));
        }

        (bool lookOk, string lookNote) = LookState(cfg);
        steps.Add(new SetupStep(
            "look", "Add your logo or pick a look", lookOk, "Branding", lookNote,
            "look.logoPath"));

        // Credentials decides what counts as default, so the checklist keeps no copy of the
        // default values.
        bool passwordOk = !Credentials.IsDefaultAdminPassword(cfg.AdminPassword);
        steps.Add(new SetupStep(
            "password", "Change the admin password", passwordOk, "Security",
            passwordOk
                ? "The admin password is your own."
                : "Admin still opens with the default password \"admin123\", which anyone can look up.",
            "security.adminPassword"));

        // The unlock code is the session bay's PIN; a calendar bay never uses it.
        if (!calendarBay)
        {
            // Only added on non-calendar bays, which matches the step count given above.
            bool codeOk = !Credentials.IsDefaultUnlockCode(cfg.UnlockCode);
            steps.Add(new SetupStep(
                "unlockCode", "Change the unlock code", codeOk, "Security",
                codeOk
                    ? "The unlock code is your own."
                    : "The lock screen still opens with the default code 1234.",
                "security.unlockCode"));
        }

        return steps;
    }

    /// <summary>
    /// All() is true for an empty list, but Compute always returns at least six steps.
    /// </summary>
    public static bool IsComplete(IReadOnlyList<SetupStep> steps) => steps.All(s => s.Done);

    /// <summary>
    /// Describes both things that have to be settled together: VelvaNor must be
    /// able to find what it is to launch, and must be allowed to launch it. Two
    /// separate booleans would let a bay be half-configured and still say "good".
    /// </summary>
    private static (bool Ok, string Note) SimulatorState(AppConfig cfg)
    {
        // A string switch matches exactly and case-sensitively. A differently cased value, or a
        // null one, falls to default and is reported as unknown.
        switch (cfg.SessionLaunchMode)
        {
            case "None":
                // Starting nothing ticks only after the mode was confirmed, so an untouched bay is
                // not marked done just because it launches nothing.
                return cfg.SetupModeConfirmed
                    ? (true, "Nothing is started: the simulator software stays open.")
                    : (false,
                       "VelvaNor starts nothing at Start. Fine if your simulator stays open "
                       + "all day; otherwise pick what this bay plays.");
            case "GsProOnly":
            case "UneekorViewAndGsPro":
                // Both GSPro-starting options need the path. Only its presence is checked here,
                // not that the file exists.
                if (string.IsNullOrWhiteSpace(cfg.GsProExePath))
                    return (false, "This option starts GSPro, but no GSPro program is set.");
                return cfg.SessionLaunchMode == "GsProOnly"
                    ? (true, "GSPro starts at Start.")
                    : (true, "Uneekor VIEW and GSPro start at Start.");
            // These options need no path from this config, so they always tick.
            case "Uneekor3rdParty":
                return (true, "The Uneekor Launcher's GSPro tile is pressed at Start.");
            case "VTrack":
                return (true, "VTrack ToolKit is started and moved to its monitor at Start.");
            default:
                return (false,
                    $"\"{cfg.SessionLaunchMode}\" is not a launch option VelvaNor knows. Pick one.");
        }
    }

    /// <summary>
    /// True only when a real, non-empty image is at the configured logo path.
    /// A stale path pointing at a file that can no longer be read must not tick
    /// this step: the lock screen shows the built-in look, so the checklist has
    /// to show that too. <see cref="AppConfig.GetAbsoluteLogoPath"/> is the same
    /// resolution the lock screen uses (supports an absolute path).
    /// </summary>
    private static bool LogoFileUsable(AppConfig cfg)
    {
        // Any failure resolving or reading the path counts as unusable, and so does a zero-byte
        // file.
        try
        {
            var f = new FileInfo(cfg.GetAbsoluteLogoPath());
            return f.Exists && f.Length > 0;
        }
        catch
        {
            return false;
        }
    }

    private static (bool Ok, string Note) LookState(AppConfig cfg)
    {
        // A fresh AppConfig supplies the baselines, so the defaults are defined in one place only.
        var defaults = new AppConfig();
        string logo = (cfg.LogoPath ?? "").Trim();
        // The default logo path never counts as "your logo", even if that file exists and is
        // readable.
        if (logo.Length > 0
            && !string.Equals(logo, defaults.LogoPath, StringComparison.OrdinalIgnoreCase)
            && LogoFileUsable(cfg))
        {
            return (true, "Your logo is set.");
        }
        // Matching the Fairway preset does not tick the step; matching any other preset does.
        LookPreset? matched = LookPresets.Matching(cfg);
        if (matched != null && matched != LookPresets.Fairway)
            return (true, $"The {matched.Name} look is picked.");
        // One colour that differs from the fresh config, ignoring case, is enough. A null on
        // either side compares as "".
        foreach (string key in LookPresets.AllColourKeys)
        {
            PropertyInfo prop = LookPresets.PropertyFor(key);
            // The cast assumes every colour property is a string.
            string current = (string?)prop.GetValue(cfg) ?? "";
            string baseline = (string?)prop.GetValue(defaults) ?? "";
            if (!string.Equals(current, baseline, StringComparison.OrdinalIgnoreCase))
                return (true, "Your own colours are set.");
        }
        return (false, "The lock screen still shows VelvaNor's standard look and no logo.");
    }
}
