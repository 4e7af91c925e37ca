using System.Globalization;
using Microsoft.Data.Sqlite;

namespace VelvaNor.Common;

/// <summary>One line of the interaction log. TsUtc is stored in UTC and
/// converted for display; the Message is authored, never raw framework
/// detail (and call sites must not pass secrets).</summary>
public record ActivityLogEntry(
    long Id,
    DateTime TsUtc,
    string EventType,
    string Message,
    Severity Severity);

/// <summary>Durable record of what happened on this machine — the
/// "talk to us about your sim" trail. It lives in the same customers.db
/// as the sessions it describes (data that outlives updates, one backup,
/// one restore covers it). Everything here is best-effort: a failure to
/// write a log line must never take down a real session.</summary>
public static class ActivityLog
{
    /// <summary>Rolling cap — only the most recent rows are kept, so the
    /// table never grows without bound on a busy machine.</summary>
    private const int CapRows = 500;

    /// <summary>
    /// CommonApplicationData is machine-wide rather than per-user, so every account on the station
    /// resolves the same file.
    /// </summary>
    private static string DbPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "VelvaNor", "customers.db");

    private static string ConnString => $"Data Source={DbPath};";

    /// <summary>Append one line, then trim the table back to the cap.
    /// Never throws — a broken log must not break the session flow.</summary>
    public static void Write(string eventType, string message,
        Severity severity = Severity.Info)
    {
        try
        {
            // Called inside the try, so anything it throws is swallowed like the rest of the
            // write.
            CustomerDatabase.Initialize();
            using var conn = new SqliteConnection(ConnString);
            conn.Open();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = @"
                    INSERT INTO activity_log (ts_utc, event_type, message, severity)
                    VALUES ($ts, $type, $msg, $sev);";
            // The round-trip "o" format keeps the UTC kind and full precision as text. ReadRecent
            // parses it back with RoundtripKind, so it returns as a UTC value.
            cmd.Parameters.AddWithValue("$ts", DateTime.UtcNow.ToString("o"));
            cmd.Parameters.AddWithValue("$type", eventType ?? "");
            cmd.Parameters.AddWithValue("$msg", message ?? "");
            // Stored lowercase, so Warn becomes "warn". ReadRecent maps only "warn" and "error"
            // back and reads anything else as Info, so a new Severity value needs a case there
            // too.
            cmd.Parameters.AddWithValue("$sev", severity.ToString().ToLowerInvariant());
            cmd.ExecuteNonQuery();

            // Trimming follows every insert on the same connection. If the trim throws, the
            // inserted row stays and the cap is applied on the next successful write.
            TrimToCap(conn);
        }
        catch
        {
            // Best-effort: swallow everything.
        }
    }

    /// <summary>Most recent entries, newest first, for the dashboard panel.</summary>
    public static List<ActivityLogEntry> ReadRecent(int limit = 25)
    {
        // Created outside the try, so a failure partway through returns the rows already read
        // rather than nothing.
        var list = new List<ActivityLogEntry>();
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
            // SQLite treats a negative LIMIT as no limit, so a negative value returns the whole
            // table, at most CapRows rows.
            cmd.Parameters.AddWithValue("$limit", limit);
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                var sev = reader.GetString(4) switch
                {
                    "warn" => Severity.Warn,
                    "error" => Severity.Error,
                    _ => Severity.Info,
                };
                // A timestamp that fails to parse leaves ts at default, and it is shown as the
                // current time instead of year 1.
                DateTime.TryParse(reader.GetString(1), null,
                    DateTimeStyles.RoundtripKind, out var ts);
                list.Add(new ActivityLogEntry(
                    reader.GetInt64(0),
                    ts == default ? DateTime.UtcNow : ts,
                    reader.GetString(2),
                    reader.GetString(3),
                    sev));
            }
        }
        catch
        {
            // Best-effort: an unreadable log shows as empty.
        }
        return list;
    }

    /// <summary>
    /// Keeps the CapRows highest ids, the same ordering ReadRecent treats as newest. With 501 rows,
    /// only the row with the lowest id is deleted.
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
