using System.Globalization;

namespace VelvaNor.Common;

/// <summary>
/// Fail-closed gate for member sign-in. When enforcement is on, a phone number marked as a member
/// may only sign in if the calendar import succeeded recently enough that its member list can be
/// trusted — otherwise an un-synced (possibly empty) member table would silently open the kiosk.
/// Pure and shared by every host (kiosk and canteens).
/// </summary>
public static class MemberSyncPolicy
{
    /// <summary>Default freshness window for the last successful sync, in minutes.</summary>
    public const int DefaultMaxAgeMinutes = 15;

    /// <summary>
    /// The newest trustworthy sync-success instant. An explicit success timestamp wins; otherwise
    /// an older status "ok" with a last-sync time is accepted for databases predating that key.
    /// False-path notes like "never synced" or "42 minutes ago" are not parseable instants.
    /// </summary>
    public static DateTime? LastSuccessUtc(string? lastOkIso, string? lastSyncIso, string? lastSyncStatus)
    {
        if (TryParse(lastOkIso, out DateTime explicitOk))
            return explicitOk;
        // The comparison is ordinal, so only exactly "ok" accepts the older last-sync time.
        if (string.Equals(lastSyncStatus, "ok", StringComparison.Ordinal) && TryParse(lastSyncIso, out DateTime legacyOk))
            return legacyOk;
        return null;
    }

    /// <summary>
    /// Whether a member session may proceed, and a human reason for the kiosk/log line. A failed or
    /// stale sync is refused.
    /// <paramref name="lastSyncStatus"/> is folded into the reason for the human reading the log.
    /// </summary>
    public static Decision Evaluate(DateTime nowUtc, DateTime? lastSuccessUtc, string? lastSyncStatus, int maxAgeMinutes)
    {
        // A zero or negative window turns the gate off and always allows.
        if (maxAgeMinutes <= 0)
            return new Decision(true, "check disabled");
        if (lastSuccessUtc is not { } ok)
            return new Decision(false, "calendar has never synced successfully (last status: " + Describe(lastSyncStatus) + ")");
        TimeSpan age = nowUtc - ok;
        // An age exactly at the limit still passes. With a 15-minute limit, an age of 16.5 minutes
        // is refused and reported as "16 min ago".
        if (age > TimeSpan.FromMinutes(maxAgeMinutes))
        {
            return new Decision(false,
                $"last successful calendar sync was {(int)Math.Floor(age.TotalMinutes)} min ago " +
                $"(limit {maxAgeMinutes} min; last status: {Describe(lastSyncStatus)})");
        }
        return new Decision(true, "calendar sync is current");
    }

    private static string Describe(string? s) => string.IsNullOrWhiteSpace(s) ? "unknown" : s;

    private static bool TryParse(string? iso, out DateTime utc)
    {
        utc = default;
        if (string.IsNullOrWhiteSpace(iso)) return false;
        // Strings without an offset are read as UTC, and offset strings are converted to UTC, so
        // the age compares like with like against nowUtc.
        return DateTime.TryParse(iso, CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out utc);
    }

    public sealed record Decision(bool Allowed, string Reason);
}
