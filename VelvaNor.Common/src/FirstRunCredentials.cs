namespace VelvaNor.Common;

/// <summary>
/// First-run credential setup: a unit shipping on its defaults must not stay
/// on them.
/// </summary>
public static class FirstRunCredentials
{
    /// <summary>The admin password's minimum length.</summary>
    public const int MinAdminPasswordLength = 6;

    /// <summary>True while the admin password is still the default.</summary>
    public static bool AdminChangeRequired(AppConfig cfg) => Credentials.IsDefaultAdminPassword(cfg.AdminPassword);

    /// <summary>
    /// Whether the unlock code must be set before the unit proceeds.  Units
    /// run from the reservation calendar do not use it.
    /// </summary>
    public static bool PinChangeRequired(AppConfig cfg)
        => !IsBookingMode(cfg) && Credentials.IsDefaultUnlockCode(cfg.UnlockCode);

    private static bool IsBookingMode(AppConfig cfg) => string.Equals(cfg.OperatingMode, "ReservationCalendar", StringComparison.OrdinalIgnoreCase);

    /// <summary>True at first run — either credential is still on its default.</summary>
    public static bool ChangeRequired(AppConfig cfg) => AdminChangeRequired(cfg) || PinChangeRequired(cfg);

    /// <summary>
    /// Why a new admin password is not acceptable, or <c>null</c> when it is.
    /// A blank password is rejected rather than adopted.
    /// </summary>
    public static string? CheckNewAdminPassword(string? password, string? confirm)
    {
        password ??= "";
        // A blank password is reported as missing rather than as too short.
        if (password.Length == 0) return "Type a new admin password.";
        // Checked before the length rule because the default is eight characters long and would
        // pass it. Case is ignored, so "ADMIN123" is refused too.
        if (string.Equals(password, "admin123", StringComparison.OrdinalIgnoreCase))
            return "Choose something other than the default \"admin123\".";
        if (password.Length < MinAdminPasswordLength)
            return $"Use at least {MinAdminPasswordLength} characters.";
        // No trim: what is compared is exactly what gets stored, so a
        // confirmation that forgave whitespace would mint a password nobody
        // can type again.
        if (!string.Equals(password, confirm ?? "", StringComparison.Ordinal))
            return "The two passwords do not match.";
        return null;
    }

    /// <summary>Why a new PIN is not acceptable, or <c>null</c> when it is.</summary>
    public static string? CheckNewPin(string? pin)
    {
        // Unlike the password, the code is trimmed: " 5678 " is accepted, and Apply trims it the
        // same way, so "5678" is what gets hashed.
        pin = (pin ?? "").Trim();
        if (pin.Length != 4 || !pin.All(char.IsAsciiDigit)) return "The unlock code must be exactly 4 digits.";
        if (pin == "1234") return "Choose a code other than the default 1234.";
        return null;
    }

    /// <summary>
    /// Applies what was accepted.  Each value is applied independently; an
    /// empty one leaves its credential as it was.
    /// </summary>
    public static void Apply(AppConfig cfg, string? newAdminPassword, string? newPin)
    {
        // An empty value means leave it unchanged. The password is hashed exactly as typed, with
        // no trim, matching what the confirmation compared.
        if (!string.IsNullOrEmpty(newAdminPassword)) cfg.AdminPassword = Credentials.Hash(newAdminPassword);
        if (!string.IsNullOrEmpty(newPin)) cfg.UnlockCode = Credentials.Hash(newPin.Trim());
    }
}
