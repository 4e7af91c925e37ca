using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Data.Sqlite;

namespace VelvaNor.Common;

/// <summary>
/// SQLite-backed customer database. Auto-populated from Google Calendar events.
/// Also handles walk-in customers and manual additions.
///
/// DATABASE PATH:
///   %ProgramData%\VelvaNor\customers.db
///
/// SCHEMA OVERVIEW:
///   customers       — one row per unique person, matched by email, then
///                     phone + name, then name only. Upserts never overwrite
///                     a non-empty field with an empty one
///   upcoming_events — one row per cached calendar event
///   activity_log    — activity records with timestamp, type, message and severity
/// </summary>
public class CustomerDatabase
{
    // ── Paths ────────────────────────────────────────────────────────────────

    private static readonly string DbPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "VelvaNor", "customers.db");

    private static string ConnectionString =>
        $"Data Source={DbPath}";

    /// <summary>Returns the full path to the SQLite database file.</summary>
    public static string GetDbPath() => DbPath;

    // ── Schema ───────────────────────────────────────────────────────────────

    /// <summary>Creates all tables and indexes if they don't already exist.</summary>
    public static void Initialize()
    {
        // SQLite creates the database file but not missing folders, so the directory is made
        // first.
        var dir = Path.GetDirectoryName(DbPath);
        if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
            Directory.CreateDirectory(dir);

        using var conn = new SqliteConnection(ConnectionString);
        conn.Open();

        // ── Migration handling (Ad-hoc for SQLite) ──
        // Since SQLite doesn't easily support adding constraints like UNIQUE to existing columns,
        // we'll handle the schema migration by checking if we need to drop and recreate the table.
        bool needsMigration = false;
        try
        {
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = "PRAGMA table_info(customers);";
                using var reader = cmd.ExecuteReader();
                bool hasId = false;
                bool hasPhone = false;
                bool tableExists = false;
                while (reader.Read())
                {
                    tableExists = true;
                    string colName = reader.GetString(1);
                    if (colName == "id") hasId = true;
                    if (colName == "phone") hasPhone = true;
                }
                
                // A legacy table lacking the id or phone column is dropped and recreated.
                if (tableExists && (!hasId || !hasPhone))
                {
                    needsMigration = true;
                }
            }
        }
        catch { } // Table doesn't exist, CREATE TABLE IF NOT EXISTS will handle it

        if (needsMigration)
        {
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = "DROP TABLE IF EXISTS customers;";
                cmd.ExecuteNonQuery();
            }
        }

        // Both unique indexes are partial. An email must be unique only when it is non-empty, and
        // phone_normalized plus both names must be unique only among rows with an empty email. A
        // conflicting INSERT throws instead of merging.
        var schemaCmd = conn.CreateCommand();
        schemaCmd.CommandText = @"
            CREATE TABLE IF NOT EXISTS customers (
              id              INTEGER PRIMARY KEY AUTOINCREMENT,
              email           TEXT,
              phone           TEXT,
              phone_normalized TEXT,
              first_name      TEXT,
              last_name       TEXT,
              notes           TEXT,
              source          TEXT NOT NULL DEFAULT 'manual',
              times_arrived   INTEGER NOT NULL DEFAULT 0,
              first_seen      TEXT NOT NULL DEFAULT CURRENT_TIMESTAMP,
              last_visit      TEXT
            );

            CREATE UNIQUE INDEX IF NOT EXISTS idx_customers_email
              ON customers(email)
              WHERE email IS NOT NULL AND email != '';

            CREATE UNIQUE INDEX IF NOT EXISTS idx_customers_phone_name
              ON customers(phone_normalized, first_name, last_name)
              WHERE (email IS NULL OR email = '')
                AND phone_normalized IS NOT NULL AND phone_normalized != '';

            CREATE TABLE IF NOT EXISTS upcoming_events (
              google_event_id     TEXT PRIMARY KEY,
              google_calendar_id  TEXT NOT NULL,
              is_my_bay           INTEGER NOT NULL,
              start_time          TEXT NOT NULL,
              end_time            TEXT NOT NULL,
              attendee_email      TEXT,
              attendee_phone      TEXT,
              attendee_name       TEXT,
              summary             TEXT,
              arrived_marker      TEXT,
              last_synced         TEXT NOT NULL DEFAULT CURRENT_TIMESTAMP
            );
            CREATE INDEX IF NOT EXISTS idx_events_mybay_start ON upcoming_events(is_my_bay, start_time);
        ";
        schemaCmd.ExecuteNonQuery();

        // Migration: add attendee_phone column if missing
        try
        {
            using (var pragma = conn.CreateCommand())
            {
                pragma.CommandText = "PRAGMA table_info(upcoming_events);";
                using var pr = pragma.ExecuteReader();
                bool hasPhone = false;
                while (pr.Read()) if (pr.GetString(1) == "attendee_phone") hasPhone = true;
                // CREATE TABLE IF NOT EXISTS leaves an older upcoming_events table untouched, so
                // the column has to be added here.
                if (!hasPhone)
                {
                    using var add = conn.CreateCommand();
                    add.CommandText = "ALTER TABLE upcoming_events ADD COLUMN attendee_phone TEXT;";
                    add.ExecuteNonQuery();
                }
            }
        }
        catch { /* swallow — table may not exist yet */ }

        // ── Migration: add customers.is_member (existing DBs only) ─────────
        // Existing customers.db files keep their data and gain the column.
        try
        {
            using (var pragma = conn.CreateCommand())
            {
                pragma.CommandText = "PRAGMA table_info(customers);";
                using var pr = pragma.ExecuteReader();
                bool hasMember = false;
                while (pr.Read()) if (pr.GetString(1) == "is_member") hasMember = true;
                // The reader is closed before the ALTER, so no read is pending on the connection
                // while the schema changes.
                pr.Close();
                if (!hasMember)
                {
                    using var add = conn.CreateCommand();
                    // SQLite allows adding a NOT NULL column only with a non-null default.
                    // Existing rows get 0.
                    add.CommandText = "ALTER TABLE customers ADD COLUMN is_member INTEGER NOT NULL DEFAULT 0;";
                    add.ExecuteNonQuery();
                }
            }
        }
        catch (System.Exception ex)
        {
            // Re-throw so initialization fails loudly rather than silently running
            // without the column. No-op when the column already exists.
            throw new System.InvalidOperationException(
                $"Could not add customers.is_member: {ex.Message}", ex);
        }

        // Enable WAL mode — allows simultaneous readers while a writer holds the lock.
        try
        {
            using var wal = conn.CreateCommand();
            // WAL mode is stored in the database file, so once set it also applies to later
            // connections.
            wal.CommandText = "PRAGMA journal_mode=WAL;";
            wal.ExecuteNonQuery();
        }
        catch { /* swallow — WAL is a perf optimization, non-essential */ }

        // Activity log, co-located with customers.db.
        using var activityLogCmd = conn.CreateCommand();
        activityLogCmd.CommandText = @"
                CREATE TABLE IF NOT EXISTS activity_log (
                    id          INTEGER PRIMARY KEY AUTOINCREMENT,
                    ts_utc      TEXT    NOT NULL,
                    event_type  TEXT    NOT NULL,
                    message     TEXT    NOT NULL,
                    severity    TEXT    NOT NULL DEFAULT 'info'
                );
                CREATE INDEX IF NOT EXISTS idx_activity_log_id_desc ON activity_log (id DESC);";
        activityLogCmd.ExecuteNonQuery();
    }

    // ── Customers ────────────────────────────────────────────────────────────

    /// <summary>Returns the total number of unique customers in the database.</summary>
    public static int GetCustomerCount()
    {
        // This runs the full schema setup and migrations on every call. The other methods assume
        // Initialize has already run.
        Initialize();
        using var conn = new SqliteConnection(ConnectionString);
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT COUNT(*) FROM customers;";
        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    // Canonical SELECT column list — shared across all read queries.
    // ReadCustomer() reads these columns by ordinal, with is_member at index 10.
    private const string SelectColumns =
        "SELECT id, email, phone, first_name, last_name, notes, source, times_arrived, first_seen, last_visit, is_member FROM customers";

    public static Customer? GetCustomerByEmail(string email)
    {
        if (string.IsNullOrWhiteSpace(email)) return null;
        using var conn = new SqliteConnection(ConnectionString);
        conn.Open();
        var cmd = conn.CreateCommand();
        cmd.CommandText = SelectColumns + " WHERE email = $email LIMIT 1;";
        // Trimmed and lowercased before the lookup, so only stored emails in that form can match.
        // Both upserts store them this way.
        cmd.Parameters.AddWithValue("$email", email.Trim().ToLowerInvariant());
        using var r = cmd.ExecuteReader();
        return r.Read() ? ReadCustomer(r) : null;
    }

    public static Customer? GetCustomerByPhoneAndName(string phone, string firstName, string lastName)
    {
        var normalized = PhoneHelper.Normalize(phone);
        if (string.IsNullOrEmpty(normalized)) return null;
        using var conn = new SqliteConnection(ConnectionString);
        conn.Open();
        var cmd = conn.CreateCommand();
        // An empty $fn or $ln acts as a wildcard for that name. The ORDER BY puts a row matching
        // both names first, so an exact match beats a partial one.
        cmd.CommandText = SelectColumns + @" WHERE phone_normalized = $pn
                 AND (first_name = $fn OR $fn = '')
                 AND (last_name  = $ln OR $ln = '')
              ORDER BY (CASE WHEN first_name = $fn AND last_name = $ln THEN 0 ELSE 1 END) ASC
              LIMIT 1;";
        cmd.Parameters.AddWithValue("$pn", normalized);
        cmd.Parameters.AddWithValue("$fn", firstName ?? "");
        cmd.Parameters.AddWithValue("$ln", lastName ?? "");
        using var r = cmd.ExecuteReader();
        return r.Read() ? ReadCustomer(r) : null;
    }

    /// <summary>Phone-number-only fallback. Prefers a member with arrival history.</summary>
    public static Customer? GetCustomerByPhone(string phone)
    {
        var normalized = PhoneHelper.Normalize(phone);
        // Minimum 7 normalized digits.
        if (normalized.Length < 7) return null;
        using var conn = new SqliteConnection(ConnectionString);
        conn.Open();
        var cmd = conn.CreateCommand();
        // When several customers share a number, members come first, then the most arrivals, then
        // the oldest id.
        cmd.CommandText = SelectColumns + " WHERE phone_normalized = $pn ORDER BY is_member DESC, times_arrived DESC, id ASC LIMIT 1;";
        cmd.Parameters.AddWithValue("$pn", normalized);
        using var r = cmd.ExecuteReader();
        return r.Read() ? ReadCustomer(r) : null;
    }

    /// <summary>Name-only fallback when no email or phone matches.</summary>
    public static Customer? GetCustomerByName(string firstName, string lastName)
    {
        // Both names must be non-blank, so FindCustomer's name fallback returns null when either
        // is missing.
        if (string.IsNullOrWhiteSpace(firstName) || string.IsNullOrWhiteSpace(lastName)) return null;
        using var conn = new SqliteConnection(ConnectionString);
        conn.Open();
        var cmd = conn.CreateCommand();
        // Match first_name exactly (case-insensitive) and last_name either exactly
        // or where one last name is the other followed by a space and more words.
        cmd.CommandText = SelectColumns + @" WHERE LOWER(TRIM(first_name)) = LOWER(TRIM($fn))
                 AND ( LOWER(TRIM(last_name)) = LOWER(TRIM($ln))
                    OR LOWER(TRIM($ln)) LIKE LOWER(TRIM(last_name)) || ' %'
                    OR LOWER(TRIM(last_name)) LIKE LOWER(TRIM($ln)) || ' %' )
              ORDER BY (CASE WHEN LOWER(TRIM(last_name)) = LOWER(TRIM($ln)) THEN 0 ELSE 1 END) ASC,
                       times_arrived DESC, id ASC
              LIMIT 1;";
        cmd.Parameters.AddWithValue("$fn", firstName);
        cmd.Parameters.AddWithValue("$ln", lastName);
        using var r = cmd.ExecuteReader();
        return r.Read() ? ReadCustomer(r) : null;
    }

    /// <summary>Find an existing customer by email, phone+name, or name-only (in that order).</summary>
    public static Customer? FindCustomer(string? email, string? phone, string firstName, string lastName)
    {
        // The lookups run in order of confidence: email first, then phone plus name, then name
        // only. The first hit wins, even if a later rule would find a different row.
        if (!string.IsNullOrWhiteSpace(email))
        {
            var c = GetCustomerByEmail(email);
            if (c != null) return c;
        }
        if (!string.IsNullOrWhiteSpace(phone))
        {
            var c = GetCustomerByPhoneAndName(phone, firstName ?? "", lastName ?? "");
            if (c != null) return c;
        }
        // Name-only fallback — catches customers who registered without a phone
        // or whose last name carries extra words.
        return GetCustomerByName(firstName ?? "", lastName ?? "");
    }

    /// <summary>
    /// Upsert a customer from a calendar event/kiosk/walk-in.
    /// Never overwrites non-empty values with empty ones.
    /// Returns the customer's row id.
    /// </summary>
    public static long UpsertCustomerFromEvent(
        string? email, string? phone,
        string firstName, string lastName,
        string source = "calendar")
    {
        var existing = FindCustomer(email, phone, firstName, lastName);

        using var conn = new SqliteConnection(ConnectionString);
        conn.Open();

        if (existing != null)
        {
            // Update — only fill in blanks, never overwrite non-empty data.
            var cmd = conn.CreateCommand();
            // NULLIF turns a stored '' into NULL, so COALESCE keeps any existing non-empty value
            // and takes the new one only for blanks. A blank can still receive '' if the caller
            // also passed nothing.
            cmd.CommandText = @"
                UPDATE customers SET
                  email           = COALESCE(NULLIF(email, ''), $email),
                  phone           = COALESCE(NULLIF(phone, ''), $phone),
                  phone_normalized = COALESCE(NULLIF(phone_normalized, ''), $pn),
                  first_name      = CASE WHEN first_name IS NULL OR first_name = '' THEN $fn ELSE first_name END,
                  last_name       = CASE WHEN last_name IS NULL OR last_name = '' THEN $ln ELSE last_name END
                WHERE id = $id;";
            cmd.Parameters.AddWithValue("$email", (email ?? "").Trim().ToLowerInvariant());
            cmd.Parameters.AddWithValue("$phone", phone ?? "");
            cmd.Parameters.AddWithValue("$pn", PhoneHelper.Normalize(phone));
            cmd.Parameters.AddWithValue("$fn", firstName ?? "");
            cmd.Parameters.AddWithValue("$ln", lastName ?? "");
            cmd.Parameters.AddWithValue("$id", existing.Id);
            cmd.ExecuteNonQuery();
            return existing.Id;
        }
        else if (!string.IsNullOrWhiteSpace(email) || !string.IsNullOrWhiteSpace(phone))
        {
            var cmd = conn.CreateCommand();
            cmd.CommandText = @"
            INSERT INTO customers (email, phone, phone_normalized, first_name, last_name, source, first_seen)
            VALUES ($email, $phone, $pn, $fn, $ln, $source, $first_seen);
            SELECT last_insert_rowid();";
            // A missing email is stored as '' rather than NULL. The partial indexes treat '' like
            // NULL, so phone-only rows fall under the phone+name index.
            cmd.Parameters.AddWithValue("$email", (email ?? "").Trim().ToLowerInvariant());
            cmd.Parameters.AddWithValue("$phone", phone ?? "");
            cmd.Parameters.AddWithValue("$pn", PhoneHelper.Normalize(phone));
            cmd.Parameters.AddWithValue("$fn", firstName ?? "");
            cmd.Parameters.AddWithValue("$ln", lastName ?? "");
            cmd.Parameters.AddWithValue("$source", source);
            // Stored as UTC "o" text, the same format used by last_visit.
            cmd.Parameters.AddWithValue("$first_seen", DateTime.UtcNow.ToString("o"));
            // ExecuteScalar returns the result of the trailing SELECT, which is the id of the row
            // just inserted on this connection.
            return Convert.ToInt64(cmd.ExecuteScalar() ?? 0L);
        }
        
        return 0;
    }

    /// <summary>Returns all customers, sorted by last name then first name.</summary>
    public static List<Customer> GetAllCustomers()
    {
        var list = new List<Customer>();
        using var conn = new SqliteConnection(ConnectionString);
        conn.Open();
        var cmd = conn.CreateCommand();
        cmd.CommandText = SelectColumns + " ORDER BY last_name, first_name;";
        using var r = cmd.ExecuteReader();
        while (r.Read()) list.Add(ReadCustomer(r));
        return list;
    }

    /// <summary>Insert a new customer or update an existing row by id.</summary>
    public static long UpsertCustomerManual(Customer c)
    {
        long id = c.Id;
        // A new customer that matches an existing row is merged as an event is (blanks filled in)
        // and not overwritten below: the match may be a different customer of the same name.
        bool matched = id <= 0 && FindCustomer(c.Email, c.Phone, c.FirstName, c.LastName) != null;
        if (id <= 0)
        {
            // Delegates to UpsertCustomerFromEvent which handles email/phone dedup.
            id = UpsertCustomerFromEvent(c.Email, c.Phone, c.FirstName, c.LastName,
                                         string.IsNullOrEmpty(c.Source) ? "manual" : c.Source);
        }

        // If the delegated upsert created nothing (no email and no phone), nothing is written and
        // 0 is returned; a matched row is returned as the event upsert left it.
        if (id <= 0 || matched) return id;

        using var conn = new SqliteConnection(ConnectionString);
        conn.Open();
        var cmd = conn.CreateCommand();
        // Unlike the event upsert, this overwrites every field, including with empty strings.
        // times_arrived is clamped to zero or above. The email is trimmed and lowercased, as the
        // event upsert stores it.
        cmd.CommandText = @"
            UPDATE customers
               SET email = $email, phone = $phone, phone_normalized = $pn,
                   first_name = $first, last_name = $last,
                   notes = $notes, times_arrived = $visits, is_member = $member
             WHERE id = $id;";
        cmd.Parameters.AddWithValue("$email", (c.Email ?? "").Trim().ToLowerInvariant());
        cmd.Parameters.AddWithValue("$phone", c.Phone ?? "");
        cmd.Parameters.AddWithValue("$pn", PhoneHelper.Normalize(c.Phone));
        cmd.Parameters.AddWithValue("$first", c.FirstName ?? "");
        cmd.Parameters.AddWithValue("$last", c.LastName ?? "");
        cmd.Parameters.AddWithValue("$notes", c.Notes ?? "");
        cmd.Parameters.AddWithValue("$visits", Math.Max(0, c.TimesArrived));
        cmd.Parameters.AddWithValue("$member", (c.IsMember ? 1 : 0));
        cmd.Parameters.AddWithValue("$id", id);
        cmd.ExecuteNonQuery();
        return id;
    }

    /// <summary>Bulk-set the member flag for the given customer ids.
    /// No-op for ids that don't exist. Returns the number of rows actually updated.</summary>
    public static int SetMember(System.Collections.Generic.IEnumerable<long> ids, bool isMember)
    {
        using var conn = new SqliteConnection(ConnectionString);
        conn.Open();
        // All ids share one transaction. If any update throws, the transaction is disposed without
        // Commit and none of the updates are applied.
        using var tx = conn.BeginTransaction();
        int updated = 0;
        foreach (var id in ids)
        {
            var cmd = conn.CreateCommand();
            cmd.Transaction = tx;
            // The is_member != $m guard leaves rows already at the target value untouched, so they
            // are not counted in the return value.
            cmd.CommandText = "UPDATE customers SET is_member = $m WHERE id = $id AND is_member != $m;";
            cmd.Parameters.AddWithValue("$m", isMember ? 1 : 0);
            cmd.Parameters.AddWithValue("$id", id);
            updated += cmd.ExecuteNonQuery();
        }
        tx.Commit();
        return updated;
    }

    public static void DeleteCustomer(long id)
    {
        using var conn = new SqliteConnection(ConnectionString);
        conn.Open();
        var cmd = conn.CreateCommand();
        cmd.CommandText = "DELETE FROM customers WHERE id = $id;";
        cmd.Parameters.AddWithValue("$id", id);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Bulk-remove redundant name words from every customer in the database.
    /// Returns how many rows were updated. Used to clean up names
    /// captured before the filter list was updated.
    /// </summary>
    public static int StripWordsFromAllNames(IReadOnlyList<string> words)
    {
        if (words.Count == 0) return 0;
        using var conn = new SqliteConnection(ConnectionString);
        conn.Open();
        int updated = 0;
        // All rows are read into memory first, so the reader is closed before any UPDATE runs on
        // the same connection.
        var rows = new System.Collections.Generic.List<(long id, string first, string last)>();
        using (var sel = conn.CreateCommand())
        {
            sel.CommandText = "SELECT id, first_name, last_name FROM customers;";
            using var r = sel.ExecuteReader();
            while (r.Read()) rows.Add((r.GetInt64(0),
                                       r.IsDBNull(1) ? "" : r.GetString(1),
                                       r.IsDBNull(2) ? "" : r.GetString(2)));
        }
        foreach (var row in rows)
        {
            var f = NameCleaner.Strip(row.first, words);
            var l = NameCleaner.Strip(row.last, words);
            if (f == row.first && l == row.last) continue;
            // A row is skipped if stripping would leave both names blank, so a customer never ends
            // up nameless.
            if (string.IsNullOrWhiteSpace(f) && string.IsNullOrWhiteSpace(l)) continue; // never wipe a row
            using var u = conn.CreateCommand();
            u.CommandText = "UPDATE customers SET first_name = $f, last_name = $l WHERE id = $id;";
            u.Parameters.AddWithValue("$f", f);
            u.Parameters.AddWithValue("$l", l);
            u.Parameters.AddWithValue("$id", row.id);
            updated += u.ExecuteNonQuery();
        }
        return updated;
    }

    /// <summary>
    /// For every existing customer row with times_arrived = 0, set it to 1.
    /// Returns the number of rows updated.
    /// </summary>
    public static int MarkAllAsReturning()
    {
        using var conn = new SqliteConnection(ConnectionString);
        conn.Open();
        var cmd = conn.CreateCommand();
        // Only rows at 0 change, and higher counts are left as they are.
        cmd.CommandText = "UPDATE customers SET times_arrived = 1 WHERE times_arrived = 0;";
        return cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Bump a customer's times_arrived counter by 1 and update last_visit.
    /// </summary>
    public static void IncrementTimesArrived(long customerId)
    {
        // Ids of 0 or below are ignored. The upserts return 0 when no row was created.
        if (customerId <= 0) return;
        using var conn = new SqliteConnection(ConnectionString);
        conn.Open();
        var cmd = conn.CreateCommand();
        cmd.CommandText = @"
            UPDATE customers
               SET times_arrived = times_arrived + 1,
                   last_visit    = $now
             WHERE id = $id;";
        cmd.Parameters.AddWithValue("$id", customerId);
        cmd.Parameters.AddWithValue("$now", DateTime.UtcNow.ToString("o"));
        cmd.ExecuteNonQuery();
    }

    /// <summary>Backfill: raise the matching customer's times_arrived to at least
    /// <paramref name="minimum"/>. No-op when no customer matches.</summary>
    public static void EnsureMinTimesArrivedForEvent(string email, string phone, string firstName, string lastName, int minimum)
    {
        var existing = FindCustomer(email, phone, firstName, lastName);
        if (existing == null) return;
        using var conn = new SqliteConnection(ConnectionString);
        conn.Open();
        var cmd = conn.CreateCommand();
        // MAX never lowers the count. With a minimum of 1, a stored 3 stays 3 and a stored 0
        // becomes 1.
        cmd.CommandText = "UPDATE customers SET times_arrived = MAX(times_arrived, $min) WHERE id = $id;";
        cmd.Parameters.AddWithValue("$min", minimum);
        cmd.Parameters.AddWithValue("$id", existing.Id);
        cmd.ExecuteNonQuery();
    }

    private static Customer ReadCustomer(System.Data.IDataReader r) => new()
    {
        // Explicit ordinal indices matching SelectColumns, with is_member at index 10.
        Id            = r.IsDBNull(0)  ? 0L  : r.GetInt64(0),
        Email         = r.IsDBNull(1)  ? ""  : r.GetString(1),
        Phone         = r.IsDBNull(2)  ? ""  : r.GetString(2),
        FirstName     = r.IsDBNull(3)  ? ""  : r.GetString(3),
        LastName      = r.IsDBNull(4)  ? ""  : r.GetString(4),
        Notes         = r.IsDBNull(5)  ? ""  : r.GetString(5),
        Source        = r.IsDBNull(6)  ? "manual" : r.GetString(6),
        TimesArrived  = r.IsDBNull(7)  ? 0   : r.GetInt32(7),
        FirstSeen     = r.IsDBNull(8)  ? DateTime.UtcNow : DateTime.Parse(r.GetString(8)),
        LastVisit     = r.IsDBNull(9)  ? null : DateTime.Parse(r.GetString(9)),
        IsMember      = !r.IsDBNull(10) && r.GetInt32(10) != 0,
    };

    // ── Cached Calendar Events ────────────────────────────────────────────────

    /// <summary>Insert or update a cached calendar event.</summary>
    public static void UpsertEvent(UpcomingEvent e)
    {
        using var conn = new SqliteConnection(ConnectionString);
        conn.Open();
        var cmd = conn.CreateCommand();
        cmd.CommandText = @"
            INSERT INTO upcoming_events (google_event_id, google_calendar_id, is_my_bay,
                                         start_time, end_time, attendee_email, attendee_phone,
                                         attendee_name, summary, arrived_marker, last_synced)
            VALUES ($eid, $cid, $mybay, $start, $end, $email, $phone, $name, $summary, $marker, $synced)
            ON CONFLICT(google_event_id) DO UPDATE SET
              google_calendar_id = excluded.google_calendar_id,
              is_my_bay          = excluded.is_my_bay,
              start_time         = excluded.start_time,
              end_time           = excluded.end_time,
              attendee_email     = excluded.attendee_email,
              attendee_phone     = excluded.attendee_phone,
              attendee_name      = excluded.attendee_name,
              summary            = excluded.summary,
              arrived_marker     = excluded.arrived_marker,
              last_synced        = excluded.last_synced;";
        cmd.Parameters.AddWithValue("$eid",    e.GoogleEventId);
        cmd.Parameters.AddWithValue("$cid",    e.GoogleCalendarId);
        // Stored as 1 or 0. ReadEvent treats only 1 as true.
        cmd.Parameters.AddWithValue("$mybay",  e.IsMyBay ? 1 : 0);
        // Converted to UTC and written with "o" so that the text comparisons in the My Bay queries
        // and in the delete queries sort by time.
        cmd.Parameters.AddWithValue("$start",  e.StartTime.ToUniversalTime().ToString("o"));
        cmd.Parameters.AddWithValue("$end",    e.EndTime.ToUniversalTime().ToString("o"));
        cmd.Parameters.AddWithValue("$email",   e.AttendeeEmail ?? "");
        cmd.Parameters.AddWithValue("$phone",   e.AttendeePhone ?? "");
        cmd.Parameters.AddWithValue("$name",    e.AttendeeName ?? "");
        cmd.Parameters.AddWithValue("$summary", e.Summary ?? "");
        cmd.Parameters.AddWithValue("$marker",  e.ArrivedMarker ?? "");
        cmd.Parameters.AddWithValue("$synced",  DateTime.UtcNow.ToString("o"));
        cmd.ExecuteNonQuery();
    }

    /// <summary>Returns the event currently in progress on "My Bay" calendars, or null.</summary>
    public static UpcomingEvent? GetActiveMyBayEvent()
    {
        using var conn = new SqliteConnection(ConnectionString);
        conn.Open();
        var cmd = conn.CreateCommand();
        // The bounds are half-open: an event counts from its start up to, but not including, its
        // end. If events overlap, the earliest start wins.
        cmd.CommandText = @"
            SELECT google_event_id, google_calendar_id, is_my_bay, start_time, end_time,
                   attendee_email, attendee_phone, attendee_name, summary, arrived_marker, last_synced
              FROM upcoming_events
             WHERE is_my_bay = 1
               AND start_time <= $now
               AND end_time   >  $now
             ORDER BY start_time ASC LIMIT 1;";
        // start_time and end_time are compared as text. This only orders by time because every
        // stored value and $now are UTC round-trip ("o") strings of the same width, so any writer
        // to these columns must use the same format.
        cmd.Parameters.AddWithValue("$now", DateTime.UtcNow.ToString("o"));
        using var r = cmd.ExecuteReader();
        return r.Read() ? ReadEvent(r) : null;
    }

    /// <summary>Returns the next upcoming "My Bay" event after now, or null.</summary>
    public static UpcomingEvent? GetNextMyBayEvent()
    {
        using var conn = new SqliteConnection(ConnectionString);
        conn.Open();
        var cmd = conn.CreateCommand();
        cmd.CommandText = @"
            SELECT google_event_id, google_calendar_id, is_my_bay, start_time, end_time,
                   attendee_email, attendee_phone, attendee_name, summary, arrived_marker, last_synced
              FROM upcoming_events
             WHERE is_my_bay = 1
               AND start_time > $now
             ORDER BY start_time ASC LIMIT 1;";
        cmd.Parameters.AddWithValue("$now", DateTime.UtcNow.ToString("o"));
        using var r = cmd.ExecuteReader();
        return r.Read() ? ReadEvent(r) : null;
    }

    public static List<UpcomingEvent> GetMyBayEventsStartingBetween(DateTime fromUtc, DateTime toUtc)
    {
        using var conn = new SqliteConnection(ConnectionString);
        conn.Open();
        var cmd = conn.CreateCommand();
        // The range includes from and excludes to, and the result is capped at 20 events.
        cmd.CommandText = @"
            SELECT google_event_id, google_calendar_id, is_my_bay, start_time, end_time,
                   attendee_email, attendee_phone, attendee_name, summary, arrived_marker, last_synced
              FROM upcoming_events
             WHERE is_my_bay = 1
               AND start_time >= $from
               AND start_time <  $to
             ORDER BY start_time ASC LIMIT 20;";
        cmd.Parameters.AddWithValue("$from", fromUtc.ToUniversalTime().ToString("o"));
        cmd.Parameters.AddWithValue("$to", toUtc.ToUniversalTime().ToString("o"));
        var list = new List<UpcomingEvent>();
        using var r = cmd.ExecuteReader();
        while (r.Read()) list.Add(ReadEvent(r));
        return list;
    }

    /// <summary>
    /// Returns events whose ArrivedMarker is non-empty and that have an
    /// attendee email or phone.
    /// </summary>
    public static List<UpcomingEvent> GetEventsWithUnseenArrivedMarkers()
    {
        var list = new List<UpcomingEvent>();
        using var conn = new SqliteConnection(ConnectionString);
        conn.Open();
        var cmd = conn.CreateCommand();
        cmd.CommandText = @"
            SELECT google_event_id, google_calendar_id, is_my_bay, start_time, end_time,
                   attendee_email, attendee_phone, attendee_name, summary, arrived_marker, last_synced
              FROM upcoming_events
             WHERE arrived_marker != ''
               AND (attendee_email != '' OR attendee_phone != '');";
        using var r = cmd.ExecuteReader();
        while (r.Read()) list.Add(ReadEvent(r));
        return list;
    }

    /// <summary>Delete cached events whose EndTime is older than the supplied cutoff.</summary>
    public static void DeleteOldEvents(TimeSpan olderThan)
    {
        using var conn = new SqliteConnection(ConnectionString);
        conn.Open();
        var cmd = conn.CreateCommand();
        cmd.CommandText = "DELETE FROM upcoming_events WHERE end_time < $cutoff;";
        // The cutoff is now minus olderThan. With two hours, only events that ended more than two
        // hours ago are removed.
        cmd.Parameters.AddWithValue("$cutoff", DateTime.UtcNow.Subtract(olderThan).ToString("o"));
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Delete cached events that are no longer visible in <paramref name="calendarId"/>
    /// for the given time window: any row in the DB for this calendar whose
    /// <c>google_event_id</c> is NOT in <paramref name="seenEventIds"/> is removed.
    ///
    /// Scoped to events that overlap
    /// <paramref name="timeMin"/>..<paramref name="timeMax"/> so rows outside
    /// the synced window are left alone.
    /// </summary>
    public static int DeleteOrphanedEventsForCalendar(
        string calendarId,
        IEnumerable<string> seenEventIds,
        DateTime timeMin,
        DateTime timeMax)
    {
        using var conn = new SqliteConnection(ConnectionString);
        conn.Open();

        // A null id set is treated as empty, which deletes every event of this calendar in the
        // window.
        var keep = seenEventIds?.ToList() ?? new List<string>();
        var cmd = conn.CreateCommand();

        // Build "WHERE google_event_id NOT IN ($id0, $id1, ...)" with explicit
        // placeholders. An empty keep-set deletes every event in the window.
        var sql = new System.Text.StringBuilder();
        // This is an overlap test. An event that only touches the window at a boundary, such as
        // ending exactly at timeMin, is kept.
        sql.Append(@"DELETE FROM upcoming_events
                     WHERE google_calendar_id = $cid
                       AND end_time   > $tmin
                       AND start_time < $tmax");
        if (keep.Count > 0)
        {
            sql.Append(" AND google_event_id NOT IN (");
            for (int i = 0; i < keep.Count; i++)
            {
                if (i > 0) sql.Append(',');
                // Each kept id gets its own numbered parameter, so event ids never become part of
                // the SQL text.
                var p = "$id" + i;
                sql.Append(p);
                cmd.Parameters.AddWithValue(p, keep[i]);
            }
            sql.Append(')');
        }
        sql.Append(';');

        cmd.CommandText = sql.ToString();
        cmd.Parameters.AddWithValue("$cid",  calendarId);
        cmd.Parameters.AddWithValue("$tmin", timeMin.ToUniversalTime().ToString("o"));
        cmd.Parameters.AddWithValue("$tmax", timeMax.ToUniversalTime().ToString("o"));
        return cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// The ordinals match the column list shared by every event SELECT in this class.
    /// </summary>
    private static UpcomingEvent ReadEvent(System.Data.IDataReader r) => new()
    {
        GoogleEventId    = r.IsDBNull(0) ? "" : r.GetString(0),
        GoogleCalendarId = r.IsDBNull(1) ? "" : r.GetString(1),
        IsMyBay          = !r.IsDBNull(2) && r.GetInt32(2) == 1,
        StartTime        = r.IsDBNull(3) ? DateTime.MinValue : DateTime.Parse(r.GetString(3)).ToUniversalTime(),
        EndTime          = r.IsDBNull(4) ? DateTime.MinValue : DateTime.Parse(r.GetString(4)).ToUniversalTime(),
        AttendeeEmail    = r.IsDBNull(5) ? "" : r.GetString(5),
        AttendeePhone    = r.IsDBNull(6) ? "" : r.GetString(6),
        AttendeeName     = r.IsDBNull(7) ? "" : r.GetString(7),
        Summary          = r.IsDBNull(8) ? "" : r.GetString(8),
        ArrivedMarker    = r.IsDBNull(9) ? "" : r.GetString(9),
        LastSynced       = r.IsDBNull(10) ? DateTime.UtcNow : DateTime.Parse(r.GetString(10)),
    };
}
