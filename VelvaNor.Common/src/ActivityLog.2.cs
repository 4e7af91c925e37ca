/*
 * Keeps a small event log in the shared customers.db, in the activity_log table. Write inserts one
 * row and then trims the table to the newest CapRows ids. ReadRecent returns the newest rows
 * first. Both methods catch every exception, so a logging or reading failure never reaches the
 * caller.
 */
using System.Globalization;
using System.IO;
using Microsoft.Data.Sqlite;

namespace VelvaNor.Common;

public record ActivityLogEntry(long Id, DateTime TsUtc, string EventType, string Message, Severity Severity);

/// <summary>Shared ops event log, so support can see what happened and when.
/// Rides the same customers.db so it's carried by backups/exports for free.</summary>
public static class ActivityLog
{
    /// <summary>
    /// Trim threshold. After each write, only the 500 highest ids survive.
    /// </summary>
    private const int CapRows = 500;

    /// <summary>
    /// On Windows this is usually C:\ProgramData\VelvaNor\customers.db.
    /// </summary>
    private static string DbPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                     "VelvaNor", "customers.db");
    private static string ConnString => $"Data Source={DbPath};";

    /// <summary>Best-effort write — must never throw into a caller's normal
    /// flow (a logging failure should never break the thing being logged).</summary>
    public static void Write(string eventType, string message, Severity severity = Severity.Info)
    {
        try
        {
            // Runs inside the try, so a failure here is swallowed like any other.
            CustomerDatabase.Initialize();
            using var conn = new SqliteConnection(ConnString);
            conn.Open();
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = @"
                    INSERT INTO activity_log (ts_utc, event_type, message, severity)
                    VALUES ($ts, $type, $msg, $sev);";
                // The "o" format keeps the Z suffix. ReadRecent parses it with RoundtripKind, so
                // Kind comes back as Utc.
                cmd.Parameters.AddWithValue("$ts", DateTime.UtcNow.ToString("o"));
                cmd.Parameters.AddWithValue("$type", eventType ?? "");
                cmd.Parameters.AddWithValue("$msg", message ?? "");
                // Stored lowercase, which is why ReadRecent matches "warn" and "error".
                cmd.Parameters.AddWithValue("$sev", severity.ToString().ToLowerInvariant());
                cmd.ExecuteNonQuery();
            }
            // Trims on the same open connection right after the insert. For example, the 501st row
            // causes the lowest id to be deleted.
            TrimToCap(conn);
        }
        catch { /* logging failures are swallowed by design */ }
    }

    /// <summary>Most-recent-first reads, for the dashboard's event feed.</summary>
    public static List<ActivityLogEntry> ReadRecent(int limit = 25)
    {
        var result = new List<ActivityLogEntry>();
        try
        {
            CustomerDatabase.Initialize();
            using var conn = new SqliteConnection(ConnString);
            conn.Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = @"
                SELECT id, ts_utc, event_type, message, severity
                FROM activity_log
                ORDER BY id DESC
                LIMIT $limit;";
            // SQLite treats a negative LIMIT as no limit; zero returns no rows.
            cmd.Parameters.AddWithValue("$limit", limit);
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                // Any other stored string, including "info", reads back as Info.
                var sev = reader.GetString(4) switch
                {
                    "warn"  => Severity.Warn,
                    "error" => Severity.Error,
                    _       => Severity.Info
                };
                // If parsing fails, ts stays default and the row is shown with the current UTC
                // time.
                DateTime.TryParse(reader.GetString(1), null, DateTimeStyles.RoundtripKind, out DateTime ts);
                result.Add(new ActivityLogEntry(
                    reader.GetInt64(0),
                    ts == default ? DateTime.UtcNow : ts,
                    reader.GetString(2),
                    reader.GetString(3),
                    sev));
            }
        }
        catch { /* display-only; a read failure just shows an empty feed */ }
        // After a mid-read failure, this returns the rows already collected.
        return result;
    }

    /// <summary>
    /// Keeps the CapRows highest ids and deletes everything else.
    /// </summary>
    private static void TrimToCap(SqliteConnection conn)
    {
        using var cmd = conn.CreateCommand();
        cmd.CommandText = @"
            DELETE FROM activity_log
            WHERE id NOT IN (
                SELECT id FROM activity_log ORDER BY id DESC LIMIT $cap
            );";
        cmd.Parameters.AddWithValue("$cap", CapRows);
        cmd.ExecuteNonQuery();
    }
}
