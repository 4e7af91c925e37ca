using System.Data;
using Microsoft.Data.Sqlite;

namespace VelvaNor.Common;

public class CustomerDatabase
{
    // Shared by every process on this machine that needs customer or booking data.
    //
    // CommonApplicationData points at "C:\ProgramData" on Windows, so processes
    // running under different accounts all read/write this same DB.
    private static readonly string DbPath = System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "VelvaNor", "customers.db");
    private static string ConnectionString => $"Data Source={DbPath}";

    // Public accessor so callers can show the actual shared DB path to the user.
    public static string GetDbPath() => DbPath;

    private const string SelectColumns =
        "SELECT id, email, phone, first_name, last_name, notes, source, times_arrived, first_seen, last_visit FROM customers";

    /// <summary>
    /// Schema init. Idempotent. Migrations:
    ///   - If a customers table exists WITHOUT an id or phone column (legacy schema),
    ///     the legacy table is dropped and recreated.
    /// Then CREATE IF NOT EXISTS everything at the current shape.
    /// </summary>
    public static void Initialize()
    {
        var dir = Path.GetDirectoryName(DbPath);
        if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
            Directory.CreateDirectory(dir);

        using var connection = new SqliteConnection(ConnectionString);
        connection.Open();

        // 1) Legacy detection: a customers table that's missing the id or phone
        //    column is from an older schema. Drop it and recreate fresh.
        bool legacyCustomersTable = false;
        try
        {
            using var cmd = connection.CreateCommand();
            cmd.CommandText = "PRAGMA table_info(customers);";
            using var rdr = cmd.ExecuteReader();
            bool sawSchema = false;
            bool hasId = false;
            bool hasPhone = false;
            while (rdr.Read())
            {
                sawSchema = true;
                string colName = rdr.GetString(1);
                if (colName == "id") hasId = true;
                if (colName == "phone") hasPhone = true;
            }
            if (sawSchema && (!hasId || !hasPhone))
                legacyCustomersTable = true;
        }
        catch
        {
            // Best-effort — never let a migration check crash startup.
        }

        // Dropping the legacy table discards every row in it. No data is copied across before the
        // CREATE below rebuilds the table empty.
        if (legacyCustomersTable)
        {
            using var drop = connection.CreateCommand();
            drop.CommandText = "DROP TABLE IF EXISTS customers;";
            drop.ExecuteNonQuery();
        }

        // 2) Schema (idempotent CREATE IF NOT EXISTS).
        var cmdInit = connection.CreateCommand();
        cmdInit.CommandText = @"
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
        cmdInit.ExecuteNonQuery();

        // Migration: older upcoming_events tables don't have a phone column.
        // Add it on upgrade so arrivals can be matched by phone as well
        // as email. Idempotent via ALTER … and the column-existence check.
        try
        {
            using var colCheck = connection.CreateCommand();
            colCheck.CommandText = "PRAGMA table_info(upcoming_events);";
            using var rdrCols = colCheck.ExecuteReader();
            bool hasPhone = false;
            while (rdrCols.Read())
            {
                if (rdrCols.GetString(1) == "attendee_phone") hasPhone = true;
            }
            // This runs after the CREATE above. A fresh table already has attendee_phone, so the
            // ALTER only fires on tables created before that column existed.
            if (!hasPhone)
            {
                using var alter = connection.CreateCommand();
                alter.CommandText = "ALTER TABLE upcoming_events ADD COLUMN attendee_phone TEXT;";
                alter.ExecuteNonQuery();
            }
        }
        catch
        {
            // Column-existence migration is best-effort.
        }

        // 3) SQLite's default journal mode is DELETE, which is single-writer
        //    and produces "database is locked" exceptions the moment two
        //    processes try to write at once. WAL lets multiple readers + a
        //    single writer coexist with minimal lock contention.
        //    The setting is persistent on the database file, so this only
        //    actually changes journal mode the first time after upgrade;
        //    subsequent connections inherit it.
        try
        {
            using var walCmd = connection.CreateCommand();
            walCmd.CommandText = "PRAGMA journal_mode=WAL;";
            walCmd.ExecuteNonQuery();
        }
        catch
        {
            // WAL is an optimization, not a correctness requirement. If the
            // FS rejects it, leaving DELETE mode is still functionally correct.
        }

        // 4) Activity log table.
        using var actCmd = connection.CreateCommand();
        actCmd.CommandText = @"
                CREATE TABLE IF NOT EXISTS activity_log (
                    id          INTEGER PRIMARY KEY AUTOINCREMENT,
                    ts_utc      TEXT    NOT NULL,
                    event_type  TEXT    NOT NULL,
                    message     TEXT    NOT NULL,
                    severity    TEXT    NOT NULL DEFAULT 'info'
                );
                CREATE INDEX IF NOT EXISTS idx_activity_log_id_desc ON activity_log (id DESC);";
        actCmd.ExecuteNonQuery();
    }

    public static int GetCustomerCount()
    {
        Initialize();
        using var connection = new SqliteConnection(ConnectionString);
        // GetCustomerCount runs Initialize first, so it works on a fresh machine before anything
        // else has created the file or the tables; the other methods assume the schema already
        // exists.
        connection.Open();
        using var cmd = connection.CreateCommand();
        cmd.CommandText = "SELECT COUNT(*) FROM customers;";
        return Convert.ToInt32(cmd.ExecuteScalar());
    }

    // ──────────────────────────────────────────────────────────
    // Matching helpers
    // ──────────────────────────────────────────────────────────

    public static Customer? GetCustomerByEmail(string email)
    {
        if (string.IsNullOrWhiteSpace(email)) return null;
        using var connection = new SqliteConnection(ConnectionString);
        connection.Open();
        using var cmd = connection.CreateCommand();
        cmd.CommandText = SelectColumns + " WHERE email = $email LIMIT 1;";
        cmd.Parameters.AddWithValue("$email", email.Trim().ToLowerInvariant());
        using var rdr = cmd.ExecuteReader();
        return rdr.Read() ? ReadCustomer(rdr) : null;
    }

    /// <summary>
    /// Look up by normalized phone + first + last name. Same phone may have multiple customer rows
    /// (family sharing a phone) — first-name + last-name disambiguates.
    /// </summary>
    public static Customer? GetCustomerByPhoneAndName(string? phone, string firstName, string lastName)
    {
        string pn = PhoneHelper.Normalize(phone);
        // A phone that normalizes to empty returns no match. It does not match every row with an
        // empty phone_normalized.
        if (string.IsNullOrEmpty(pn)) return null;
        using var connection = new SqliteConnection(ConnectionString);
        connection.Open();
        using var cmd = connection.CreateCommand();
        // An empty $fn or $ln acts as a wildcard for that part of the name. The ORDER BY ranks a
        // full first+last match ahead of a partial one. For example, phone 5551234567 with first
        // "Ann" and last "" matches any Ann on that phone, and an exact Ann with an empty stored
        // last name ranks first.
        cmd.CommandText = SelectColumns + @" WHERE phone_normalized = $pn
                 AND (first_name = $fn OR $fn = '')
                 AND (last_name  = $ln OR $ln = '')
              ORDER BY (CASE WHEN first_name = $fn AND last_name = $ln THEN 0 ELSE 1 END) ASC
              LIMIT 1;";
        cmd.Parameters.AddWithValue("$pn", pn);
        cmd.Parameters.AddWithValue("$fn", firstName ?? "");
        cmd.Parameters.AddWithValue("$ln", lastName ?? "");
        using var rdr = cmd.ExecuteReader();
        return rdr.Read() ? ReadCustomer(rdr) : null;
    }

    /// <summary>
    /// Reverse lookup by phone alone. Prefers the customer with the most arrivals.
    /// Returns null if no row matches; ignores short phones (under 7 digits).
    /// </summary>
    public static Customer? GetCustomerByPhone(string phone)
    {
        string pn = PhoneHelper.Normalize(phone);
        // Fewer than 7 normalized digits is treated as too ambiguous to identify anyone, so it
        // returns no match.
        if (pn.Length < 7) return null;
        using var connection = new SqliteConnection(ConnectionString);
        connection.Open();
        using var cmd = connection.CreateCommand();
        // When several people share one phone, the most frequent visitor wins, and the lowest id
        // breaks ties so the result is stable.
        cmd.CommandText = SelectColumns + " WHERE phone_normalized = $pn ORDER BY times_arrived DESC, id ASC LIMIT 1;";
        cmd.Parameters.AddWithValue("$pn", pn);
        using var rdr = cmd.ExecuteReader();
        return rdr.Read() ? ReadCustomer(rdr) : null;
    }

    /// <summary>
    /// Name-only fallback: matches first-name exactly (case-insensitive, trimmed), and last-name
    /// either exactly or with a trailing space-separated word on either side (a title or
    /// credential present on one side only). Prefers exact-last-name matches, then higher
    /// times_arrived as a tiebreaker.
    /// </summary>
    public static Customer? GetCustomerByName(string firstName, string lastName)
    {
        if (string.IsNullOrWhiteSpace(firstName) || string.IsNullOrWhiteSpace(lastName)) return null;
        using var connection = new SqliteConnection(ConnectionString);
        connection.Open();
        using var cmd = connection.CreateCommand();
        // Three buckets, checked in priority order via the CASE ORDER BY:
        //   1. Exact normalized last name (case-insensitive, TRIMmed)
        //   2. Input last name is the stored last name plus a trailing word.
        //   3. Stored last name is the input last name plus a trailing word.
        //   The space in ' %' keeps the match on a word boundary.
        cmd.CommandText = SelectColumns + @" WHERE LOWER(TRIM(first_name)) = LOWER(TRIM($fn))
                 AND ( LOWER(TRIM(last_name)) = LOWER(TRIM($ln))
                    OR LOWER(TRIM($ln)) LIKE LOWER(TRIM(last_name)) || ' %'
                    OR LOWER(TRIM(last_name)) LIKE LOWER(TRIM($ln)) || ' %' )
              ORDER BY (CASE WHEN LOWER(TRIM(last_name)) = LOWER(TRIM($ln)) THEN 0 ELSE 1 END) ASC,
                       times_arrived DESC, id ASC
              LIMIT 1;";
        cmd.Parameters.AddWithValue("$fn", firstName);
        cmd.Parameters.AddWithValue("$ln", lastName);
        using var rdr = cmd.ExecuteReader();
        return rdr.Read() ? ReadCustomer(rdr) : null;
    }

    /// <summary>
    /// Resolve the customer for a particular identity tuple. Tries three matchers in priority order:
    ///   1. Exact email (unique index, fastest) — preferred identity.
    ///   2. Phone + first + last name. Phone is sticky (parents/kids share a phone) — name is the discriminator
    ///      when email is missing.
    ///   3. Name alone (with optional trailing-word allowance) — the last-resort safety net.
    /// </summary>
    public static Customer? FindCustomer(string? email, string? phone, string? firstName, string? lastName)
    {
        // Each step runs only when the step before it found nothing. An email that is given but
        // unknown still falls through to phone and name, so a new email can attach to an existing
        // customer found by those.
        if (!string.IsNullOrWhiteSpace(email))
        {
            var byEmail = GetCustomerByEmail(email);
            if (byEmail != null) return byEmail;
        }
        if (!string.IsNullOrWhiteSpace(phone))
        {
            var byPhoneName = GetCustomerByPhoneAndName(phone, firstName ?? "", lastName ?? "");
            if (byPhoneName != null) return byPhoneName;
        }
        // The name-only fallback runs even when no phone was given. It returns no match if either
        // name part is blank.
        return GetCustomerByName(firstName ?? "", lastName ?? "");
    }

    // ──────────────────────────────────────────────────────────
    // Upsert (used by the auto-detect path; manual dialog uses UpsertCustomerManual)
    // ──────────────────────────────────────────────────────────

    /// <summary>
    /// Match-or-insert from arrival data. Returns the customer's Id (for stamping onto the
    /// arrival row as customer_id). Existing fields are only filled in if currently empty.
    /// </summary>
    public static long UpsertCustomerFromEvent(string? email, string? phone, string? firstName, string? lastName,
                                               string source = "calendar")
    {
        // The lookup and the write that follows use separate connections with no transaction. Two
        // processes upserting the same new person at the same time can both miss here, and the
        // second insert can then fail on a unique index.
        var existing = FindCustomer(email, phone, firstName, lastName);
        using var connection = new SqliteConnection(ConnectionString);
        connection.Open();

        if (existing != null)
        {
            using var upd = connection.CreateCommand();
            // COALESCE(NULLIF(x,'')) keeps any existing non-empty value and fills only blanks.
            // Incoming data never overwrites what is stored, so a changed phone or email is not
            // picked up on this path.
            upd.CommandText = @"
                UPDATE customers SET
                  email           = COALESCE(NULLIF(email, ''), $email),
                  phone           = COALESCE(NULLIF(phone, ''), $phone),
                  phone_normalized = COALESCE(NULLIF(phone_normalized, ''), $pn),
                  first_name      = CASE WHEN first_name IS NULL OR first_name = '' THEN $fn ELSE first_name END,
                  last_name       = CASE WHEN last_name IS NULL OR last_name = '' THEN $ln ELSE last_name END
                WHERE id = $id;";
            upd.Parameters.AddWithValue("$email", (email ?? "").Trim().ToLowerInvariant());
            upd.Parameters.AddWithValue("$phone", phone ?? "");
            upd.Parameters.AddWithValue("$pn", PhoneHelper.Normalize(phone));
            upd.Parameters.AddWithValue("$fn", firstName ?? "");
            upd.Parameters.AddWithValue("$ln", lastName ?? "");
            upd.Parameters.AddWithValue("$id", existing.Id);
            upd.ExecuteNonQuery();
            return existing.Id;
        }
        else
        {
            // Don't create empty rows — need at least one identifier to be useful later
            if (string.IsNullOrWhiteSpace(email) && string.IsNullOrWhiteSpace(phone)) return 0;

            using var ins = connection.CreateCommand();
            ins.CommandText = @"
            INSERT INTO customers (email, phone, phone_normalized, first_name, last_name, source, first_seen)
            VALUES ($email, $phone, $pn, $fn, $ln, $source, $first_seen);
            SELECT last_insert_rowid();";
            // An absent email is stored as '' rather than NULL. That keeps it out of the email
            // unique index and lets the phone+name index apply.
            ins.Parameters.AddWithValue("$email", (email ?? "").Trim().ToLowerInvariant());
            ins.Parameters.AddWithValue("$phone", phone ?? "");
            ins.Parameters.AddWithValue("$pn", PhoneHelper.Normalize(phone));
            ins.Parameters.AddWithValue("$fn", firstName ?? "");
            ins.Parameters.AddWithValue("$ln", lastName ?? "");
            ins.Parameters.AddWithValue("$source", source);
            ins.Parameters.AddWithValue("$first_seen", DateTime.UtcNow.ToString("o"));
            // The INSERT and the SELECT last_insert_rowid() run in one command on this connection,
            // so the id returned is the row just inserted.
            return Convert.ToInt64(ins.ExecuteScalar() ?? 0L);
        }
    }

    // ──────────────────────────────────────────────────────────
    // Manual CRUD
    // ──────────────────────────────────────────────────────────

    public static List<Customer> GetAllCustomers()
    {
        var list = new List<Customer>();
        using var connection = new SqliteConnection(ConnectionString);
        connection.Open();
        using var cmd = connection.CreateCommand();
        cmd.CommandText = SelectColumns + " ORDER BY last_name, first_name;";
        using var rdr = cmd.ExecuteReader();
        while (rdr.Read())
            list.Add(ReadCustomer(rdr));
        return list;
    }

    public static long UpsertCustomerManual(Customer c)
    {
        long id = c.Id;
        // A new customer is created or matched through the event path first so the duplicate
        // matching rules apply. The UPDATE below then overwrites every field of an edited or newly
        // created row with the dialog values, including blanks; a matched row keeps its own, as
        // it may be a different customer of the same name.
        bool matched = id <= 0 && FindCustomer(c.Email, c.Phone, c.FirstName, c.LastName) != null;
        if (id <= 0)
            id = UpsertCustomerFromEvent(c.Email, c.Phone, c.FirstName, c.LastName,
                source: string.IsNullOrEmpty(c.Source) ? "manual" : c.Source);
        // If nothing was created (no email and no phone), the UPDATE is skipped and the 0 is
        // passed back to the caller.
        if (id <= 0 || matched) return id;

        using var connection = new SqliteConnection(ConnectionString);
        connection.Open();
        using var cmd = connection.CreateCommand();
        cmd.CommandText = @"
            UPDATE customers
               SET email = $email, phone = $phone, phone_normalized = $pn,
                   first_name = $first, last_name = $last,
                   notes = $notes, times_arrived = $visits
             WHERE id = $id;";
        // Trimmed and lowercased as the event path stores it, so the email lookup finds it.
        cmd.Parameters.AddWithValue("$email", (c.Email ?? "").Trim().ToLowerInvariant());
        cmd.Parameters.AddWithValue("$phone", c.Phone ?? "");
        cmd.Parameters.AddWithValue("$pn", PhoneHelper.Normalize(c.Phone));
        cmd.Parameters.AddWithValue("$first", c.FirstName ?? "");
        cmd.Parameters.AddWithValue("$last", c.LastName ?? "");
        cmd.Parameters.AddWithValue("$notes", c.Notes ?? "");
        // Negative visit counts are clamped to 0.
        cmd.Parameters.AddWithValue("$visits", Math.Max(0, c.TimesArrived));
        cmd.Parameters.AddWithValue("$id", id);
        cmd.ExecuteNonQuery();
        return id;
    }

    public static void DeleteCustomer(long id)
    {
        using var connection = new SqliteConnection(ConnectionString);
        connection.Open();
        using var cmd = connection.CreateCommand();
        cmd.CommandText = "DELETE FROM customers WHERE id = $id;";
        cmd.Parameters.AddWithValue("$id", id);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Strips the given words from every customer's first/last name (via NameCleaner).
    /// Returns the count of rows actually updated.
    /// </summary>
    public static int StripWordsFromAllNames(IReadOnlyList<string> words)
    {
        if (words.Count == 0) return 0;
        using var connection = new SqliteConnection(ConnectionString);
        connection.Open();

        int updated = 0;
        var rows = new List<(long Id, string First, string Last)>();
        using (var sel = connection.CreateCommand())
        {
            sel.CommandText = "SELECT id, first_name, last_name FROM customers;";
            using var rdr = sel.ExecuteReader();
            while (rdr.Read())
            {
                rows.Add((
                    rdr.GetInt64(0),
                    rdr.IsDBNull(1) ? "" : rdr.GetString(1),
                    rdr.IsDBNull(2) ? "" : rdr.GetString(2)));
            }
        }

        // All ids and names are read fully into memory first, so the reader is closed before any
        // updates run on the same connection.
        foreach (var (id, first, last) in rows)
        {
            string newFirst = NameCleaner.Strip(first, words);
            string newLast  = NameCleaner.Strip(last,  words);
            if (newFirst == first && newLast == last) continue;
            // Guard against a row whose name *was entirely* stripped words.
            // Setting both to empty would orphan the row, so skip it.
            if (string.IsNullOrWhiteSpace(newFirst) && string.IsNullOrWhiteSpace(newLast)) continue;

            using var upd = connection.CreateCommand();
            upd.CommandText = "UPDATE customers SET first_name = $f, last_name = $l WHERE id = $id;";
            upd.Parameters.AddWithValue("$f", newFirst);
            upd.Parameters.AddWithValue("$l", newLast);
            upd.Parameters.AddWithValue("$id", id);
            updated += upd.ExecuteNonQuery();
        }
        return updated;
    }

    public static int MarkAllAsReturning()
    {
        using var connection = new SqliteConnection(ConnectionString);
        connection.Open();
        var cmd = connection.CreateCommand();
        // This only raises rows at 0 to 1. Customers with existing counts are left as they are,
        // and the return value is how many rows changed.
        cmd.CommandText = "UPDATE customers SET times_arrived = 1 WHERE times_arrived = 0;";
        return cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Called each time an arrival is marked for a customer event.
    /// </summary>
    public static void IncrementTimesArrived(long customerId)
    {
        // Ids of 0 or less come from failed upserts and have no row to update.
        if (customerId <= 0) return;
        using var connection = new SqliteConnection(ConnectionString);
        connection.Open();
        using var cmd = connection.CreateCommand();
        cmd.CommandText = @"
            UPDATE customers
               SET times_arrived = times_arrived + 1,
                   last_visit    = $now
             WHERE id = $id;";
        cmd.Parameters.AddWithValue("$id", customerId);
        cmd.Parameters.AddWithValue("$now", DateTime.UtcNow.ToString("o"));
        cmd.ExecuteNonQuery();
    }

    public static void EnsureMinTimesArrivedForEvent(string? email, string? phone, string? firstName, string? lastName, int minimum)
    {
        var c = FindCustomer(email, phone, firstName, lastName);
        if (c == null) return;
        using var connection = new SqliteConnection(ConnectionString);
        connection.Open();
        using var cmd = connection.CreateCommand();
        // SQLite's two-argument MAX only ever raises the count, so calling this repeatedly for the
        // same event is harmless.
        cmd.CommandText = "UPDATE customers SET times_arrived = MAX(times_arrived, $min) WHERE id = $id;";
        cmd.Parameters.AddWithValue("$min", minimum);
        cmd.Parameters.AddWithValue("$id", c.Id);
        cmd.ExecuteNonQuery();
    }

    private static Customer ReadCustomer(System.Data.IDataReader r) => new()
    {
        Id = r.IsDBNull(0) ? 0L : r.GetInt64(0),
        Email = r.IsDBNull(1) ? "" : r.GetString(1),
        Phone = r.IsDBNull(2) ? "" : r.GetString(2),
        FirstName = r.IsDBNull(3) ? "" : r.GetString(3),
        LastName = r.IsDBNull(4) ? "" : r.GetString(4),
        Notes = r.IsDBNull(5) ? "" : r.GetString(5),
        Source = r.IsDBNull(6) ? "manual" : r.GetString(6),
        TimesArrived = r.IsDBNull(7) ? 0 : r.GetInt32(7),
        FirstSeen = r.IsDBNull(8) ? DateTime.UtcNow : DateTime.Parse(r.GetString(8)),
        LastVisit = r.IsDBNull(9) ? null : DateTime.Parse(r.GetString(9)),
    };

    // ──────────────────────────────────────────────────────────
    // Upcoming events (Google Calendar cache)
    // ──────────────────────────────────────────────────────────

    public static void UpsertEvent(UpcomingEvent e)
    {
        using var connection = new SqliteConnection(ConnectionString);
        connection.Open();
        using var cmd = connection.CreateCommand();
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
        cmd.Parameters.AddWithValue("$eid", e.GoogleEventId);
        cmd.Parameters.AddWithValue("$cid", e.GoogleCalendarId);
        cmd.Parameters.AddWithValue("$mybay", e.IsMyBay ? 1 : 0);
        // Store as ISO-8601 UTC. SQLite compares ISO strings lexicographically inside WHERE start_time <= $now,
        // so all values must be in the same form — always a UTC DateTime formatted to "o".
        cmd.Parameters.AddWithValue("$start", e.StartTime.ToUniversalTime().ToString("o"));
        // The end time must use the same UTC "o" form as the start time for the range comparisons
        // in the active and orphan queries to hold.
        cmd.Parameters.AddWithValue("$end", e.EndTime.ToUniversalTime().ToString("o"));
        cmd.Parameters.AddWithValue("$email", e.AttendeeEmail ?? "");
        cmd.Parameters.AddWithValue("$phone", e.AttendeePhone ?? "");
        cmd.Parameters.AddWithValue("$name", e.AttendeeName ?? "");
        cmd.Parameters.AddWithValue("$summary", e.Summary ?? "");
        cmd.Parameters.AddWithValue("$marker", e.ArrivedMarker ?? "");
        cmd.Parameters.AddWithValue("$synced", DateTime.UtcNow.ToString("o"));
        cmd.ExecuteNonQuery();
    }

    public static UpcomingEvent? GetActiveMyBayEvent()
    {
        using var connection = new SqliteConnection(ConnectionString);
        connection.Open();
        using var cmd = connection.CreateCommand();
        cmd.CommandText = @"
            SELECT google_event_id, google_calendar_id, is_my_bay, start_time, end_time,
                   attendee_email, attendee_phone, attendee_name, summary, arrived_marker, last_synced
              FROM upcoming_events
             WHERE is_my_bay = 1
               AND start_time <= $now
               AND end_time   >  $now
             ORDER BY start_time ASC LIMIT 1;";
        // $now must also be UTC "o" text, so the string comparison lines up with the stored times.
        // The active event is the earliest-starting one whose window contains now.
        cmd.Parameters.AddWithValue("$now", DateTime.UtcNow.ToString("o"));
        using var r = cmd.ExecuteReader();
        return r.Read() ? ReadEvent(r) : null;
    }

    public static UpcomingEvent? GetNextMyBayEvent()
    {
        using var connection = new SqliteConnection(ConnectionString);
        connection.Open();
        using var cmd = connection.CreateCommand();
        cmd.CommandText = @"
            SELECT google_event_id, google_calendar_id, is_my_bay, start_time, end_time,
                   attendee_email, attendee_phone, attendee_name, summary, arrived_marker, last_synced
              FROM upcoming_events
             WHERE is_my_bay = 1
               AND start_time > $now
             ORDER BY start_time ASC LIMIT 1;";
        // This takes the earliest event that starts strictly after now. An event already running
        // is handled by GetActiveMyBayEvent instead.
        cmd.Parameters.AddWithValue("$now", DateTime.UtcNow.ToString("o"));
        using var r = cmd.ExecuteReader();
        return r.Read() ? ReadEvent(r) : null;
    }

    /// <summary>
    /// Returns all known events that have a non-empty arrived marker and an attendee email or phone.
    /// </summary>
    public static List<UpcomingEvent> GetEventsWithUnseenArrivedMarkers()
    {
        var list = new List<UpcomingEvent>();
        using var connection = new SqliteConnection(ConnectionString);
        connection.Open();
        using var cmd = connection.CreateCommand();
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

    public static void DeleteOldEvents(TimeSpan olderThan)
    {
        using var connection = new SqliteConnection(ConnectionString);
        connection.Open();
        using var cmd = connection.CreateCommand();
        cmd.CommandText = "DELETE FROM upcoming_events WHERE end_time < $cutoff;";
        // The cutoff is measured from end_time. For example, olderThan = 1 day removes events that
        // finished more than 24 hours ago, whatever their start time.
        cmd.Parameters.AddWithValue("$cutoff", DateTime.UtcNow.Subtract(olderThan).ToString("o"));
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Removes cached upcoming_events rows for a Google calendar that are no longer present in
    /// the latest sync response within the given time window. Without this, events cancelled or
    /// deleted upstream stay in the DB. Scoped to one calendar so that other calendars' rows
    /// are untouched.
    /// </summary>
    public static int DeleteOrphanedEventsForCalendar(
        string calendarId, IEnumerable<string> seenEventIds, DateTime timeMin, DateTime timeMax)
    {
        using var connection = new SqliteConnection(ConnectionString);
        connection.Open();

        var seenList = (seenEventIds ?? Enumerable.Empty<string>()).ToList();
        using var cmd = connection.CreateCommand();

        // Build a parameterized NOT IN clause for the seen ids.
        var sb = new System.Text.StringBuilder();
        sb.Append(@"DELETE FROM upcoming_events
                     WHERE google_calendar_id = $cid
                       AND end_time   > $tmin
                       AND start_time < $tmax");
        // With no seen ids there is no NOT IN clause, so every event for this calendar that
        // overlaps the window is deleted. An empty sync response therefore clears the window.
        if (seenList.Count > 0)
        {
            sb.Append(" AND google_event_id NOT IN (");
            for (int i = 0; i < seenList.Count; i++)
            {
                if (i > 0) sb.Append(',');
                // Each id gets its own numbered parameter, so every id is bound as a value rather
                // than spliced into the SQL. A very large seen list is bounded by SQLite's
                // host-parameter limit.
                var paramName = "$id" + i;
                sb.Append(paramName);
                cmd.Parameters.AddWithValue(paramName, seenList[i]);
            }
            sb.Append(')');
        }
        sb.Append(';');

        cmd.CommandText = sb.ToString();
        cmd.Parameters.AddWithValue("$cid", calendarId);
        cmd.Parameters.AddWithValue("$tmin", timeMin.ToUniversalTime().ToString("o"));
        cmd.Parameters.AddWithValue("$tmax", timeMax.ToUniversalTime().ToString("o"));
        return cmd.ExecuteNonQuery();
    }

    private static UpcomingEvent ReadEvent(System.Data.IDataReader r) => new()
    {
        GoogleEventId = r.IsDBNull(0) ? "" : r.GetString(0),
        GoogleCalendarId = r.IsDBNull(1) ? "" : r.GetString(1),
        IsMyBay = !r.IsDBNull(2) && r.GetInt32(2) == 1,
        StartTime = r.IsDBNull(3) ? DateTime.MinValue : DateTime.Parse(r.GetString(3)).ToUniversalTime(),
        EndTime = r.IsDBNull(4) ? DateTime.MinValue : DateTime.Parse(r.GetString(4)).ToUniversalTime(),
        AttendeeEmail = r.IsDBNull(5) ? "" : r.GetString(5),
        AttendeePhone = r.IsDBNull(6) ? "" : r.GetString(6),
        AttendeeName = r.IsDBNull(7) ? "" : r.GetString(7),
        Summary = r.IsDBNull(8) ? "" : r.GetString(8),
        ArrivedMarker = r.IsDBNull(9) ? "" : r.GetString(9),
        LastSynced = r.IsDBNull(10) ? DateTime.UtcNow : DateTime.Parse(r.GetString(10)),
    };
}
