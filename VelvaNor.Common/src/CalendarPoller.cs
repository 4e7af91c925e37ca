using System.Text.Json;

namespace VelvaNor.Common;

/*
 * How the bay learns about bookings: one background loop inside the resident process.
 *
 * Every `CalendarPollIntervalSeconds` (floor 5) it:
 *   1. builds the calendar list — this bay's own + each cross-bay shared calendar,
 *   2. polls a sliding window (`CalendarPollLookbackHours` back, `CalendarPollLookaheadDays`
 *      forward) on each calendar,
 *   3. upserts the events and the customer database, then drops the events that vanished
 *      from that calendar's window, so a cancelled booking is gone within one cycle.
 *
 * A poll that fails or does not finish within PollTimeout is swallowed so the bay keeps
 * working, but the failure is not invisible: it is recorded as an activity event and
 * stamped into CalendarLastSyncStatus.
 */
public class CalendarPoller : IDisposable
{
    private AppConfig _config;
    private GoogleCalendarService? _gcal;
    private int _polling;                                  // interlocked — never overlap
    private CancellationTokenSource? _loopCts;
    private Task? _loopTask;
    private readonly object _lock = new();

    /// <summary>
    /// The same 90 seconds bounds both the cancellation token and the timeout race below.
    /// </summary>
    private static readonly TimeSpan PollTimeout = TimeSpan.FromSeconds(90);
    /// <summary>
    /// An unchanged sync result is logged again at most once every 6 hours.
    /// </summary>
    private static readonly TimeSpan SyncLogHeartbeat = TimeSpan.FromHours(6);

    /// <summary>
    /// An empty signature never equals a built one, which always contains '|', so the first sync is
    /// always logged. MinValue makes the first heartbeat due at once.
    /// </summary>
    private string _lastLoggedSyncSignature = "";
    private DateTime _lastSyncLogUtc = DateTime.MinValue;
    private string _lastBayTitleSplit = "";

    public DateTime LastPollCompletedUtc { get; private set; } = DateTime.MinValue;

    public CalendarPoller(AppConfig config)
    {
        _config = config;
    }

    /// <summary>Swap in a freshly written config. Drops the API client so it reconnects with the
    /// new calendar ids and credentials.</summary>
    public void ReloadConfig(AppConfig newConfig)
    {
        // The same lock guards the client disposal in the timeout path of PollOnceAsync.
        lock (_lock)
        {
            _config = newConfig;
            _gcal?.Dispose();
            _gcal = null;
        }
    }

    /// <summary>Starts the poll loop. Runs one pass immediately, then every
    /// CalendarPollIntervalSeconds (never sooner than 5 seconds).</summary>
    public void Start()
    {
        // Initialized before the loop starts, so the immediate first pass can already upsert.
        CustomerDatabase.Initialize();
        _loopCts = new CancellationTokenSource();
        _loopTask = Task.Run(() => RunLoopAsync(_loopCts.Token));
    }

    public void Stop()
    {
        // This only ends the wait between passes and the while check. A pass already running does
        // not get this token and finishes under its own PollTimeout.
        try { _loopCts?.Cancel(); } catch { /* already disposed */ }
    }

    private async Task RunLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try { await PollOnceAsync(); }
            catch (Exception ex)
            {
                // Last-resort guard so the poll LOOP can never die on one bad cycle.
                try
                {
                    ActivityLog.Write("calendar.sync.error",
                        "Calendar sync iteration failed: " + ex.Message + ". Polling continues.", Severity.Error);
                }
                catch { }
            }

            // Read on every pass, so an interval from ReloadConfig applies at the next wait. Zero
            // or negative values become 5.
            int seconds = Math.Max(5, _config.CalendarPollIntervalSeconds);
            try { await Task.Delay(TimeSpan.FromSeconds(seconds), ct); } catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>One poll of the configured window. Skips when a poll is already running; a poll
    /// that does not finish within <see cref="PollTimeout"/> is abandoned and its client dropped.</summary>
    public async Task PollOnceAsync()
    {
        // Exchange returns the old value. A 1 means another pass holds the flag, so this call
        // returns at once without waiting. The finally block clears the flag.
        if (Interlocked.Exchange(ref _polling, 1) == 1) return;
        try
        {
            using CancellationTokenSource cts = new(PollTimeout);
            // Lookback is in hours and lookahead in days. For example, 24 and 14 give a window
            // from now−24h to now+14d.
            Task<int> poll = DoPollAsync(TimeSpan.FromHours(_config.CalendarPollLookbackHours),
                TimeSpan.FromDays(_config.CalendarPollLookaheadDays), cts.Token);

            // The separate delay makes this return on time even if DoPollAsync does not react to
            // the token. The abandoned task is not awaited.
            if (await Task.WhenAny(poll, Task.Delay(PollTimeout)) != poll)
            {
                cts.Cancel();
                // Dropping the client forces a fresh connect on the next pass.
                lock (_lock) { _gcal?.Dispose(); _gcal = null; }
                SaveSyncStatus("error: sync timed out");
                ActivityLog.Write("calendar.sync.error",
                    $"Calendar sync did not finish within {PollTimeout.TotalSeconds:0}s — abandoned. "
                    + "Reservations are NOT being read. If this repeats, reconnect Google in Admin → Calendar.",
                    Severity.Error);
                return;
            }

            await poll;
            // Set only when the pass finished without throwing.
            LastPollCompletedUtc = DateTime.UtcNow;
        }
        catch (Exception ex)
        {
            SaveSyncStatus("error: " + Explain(ex));
            try { ActivityLog.Write("calendar.sync.error", "Calendar sync failed: " + Explain(ex), Severity.Error); }
            catch { }
        }
        finally
        {
            Interlocked.Exchange(ref _polling, 0);
        }
    }

    /// <summary>A sync on demand reaching <paramref name="lookbackDays"/> back (at least one day)
    /// and at least a week forward. Returns the number of events read.</summary>
    public async Task<int> ManualSyncAsync(int lookbackDays)
    {
        // Waits for a background pass to finish, so the two never overlap on the same client.
        while (Interlocked.Exchange(ref _polling, 1) == 1) await Task.Delay(250);
        try
        {
            using CancellationTokenSource cts = new(PollTimeout);
            // For example, lookbackDays 0 becomes 1 day, and a configured lookahead of 3 days
            // becomes 7.
            return await DoPollAsync(TimeSpan.FromDays(Math.Max(1, lookbackDays)),
                TimeSpan.FromDays(Math.Max(_config.CalendarPollLookaheadDays, 7)), cts.Token);
        }
        finally
        {
            Interlocked.Exchange(ref _polling, 0);
        }
    }

    private async Task<int> DoPollAsync(TimeSpan lookback, TimeSpan lookahead, CancellationToken ct)
    {
        // Pick up calendar choices saved since the last cycle
        AppConfig fresh = AppConfig.Load();
        // When the file could not be read, the current in-memory selections are kept rather than
        // replaced.
        if (!fresh.IsUnreadableFallback)
        {
            // Only these four settings are refreshed here. The interval, the window and the
            // credentials come from the constructor or ReloadConfig.
            _config.MyBayCalendarId = fresh.MyBayCalendarId;
            _config.CrossBayCalendarIds = fresh.CrossBayCalendarIds;
            _config.MyBayTitleName = fresh.MyBayTitleName;
            _config.CustomerNameStripWords = fresh.CustomerNameStripWords;
        }
        // An existing client is reused, so it needs the refreshed strip words too.
        if (_gcal != null)
            _gcal.NameStripWords = BayTitleMatcher.NameStripWords(_config.CustomerNameStripWords, _config.MyBayTitleName);

        if (!GoogleOAuthClient.Available(_config))
        {
            SaveSyncStatus("error: no Google credentials");
            return 0;
        }

        // This bay's calendar goes first, then the distinct cross-bay ids. Blanks and this bay's
        // id are skipped, so no calendar is polled twice in one pass.
        List<(string Id, bool IsMyBay)> calendars = new();
        if (!string.IsNullOrWhiteSpace(_config.MyBayCalendarId))
            calendars.Add((_config.MyBayCalendarId, true));
        foreach (string id in _config.CrossBayCalendarIds.Distinct())
        {
            if (!string.IsNullOrWhiteSpace(id) && id != _config.MyBayCalendarId)
                calendars.Add((id, false));
        }
        if (calendars.Count == 0)
        {
            SaveSyncStatus("error: no calendars selected");
            return 0;
        }

        if (_gcal == null)
        {
            (string clientId, string clientSecret) = GoogleOAuthClient.Resolve(_config);
            _gcal = new GoogleCalendarService(clientId, clientSecret)
            {
                NameStripWords = BayTitleMatcher.NameStripWords(_config.CustomerNameStripWords, _config.MyBayTitleName)
            };
            // On failure the field is cleared, so the next pass builds and connects a new client.
            if (!await _gcal.EnsureConnectedAsync(ct))
            {
                string why = string.IsNullOrEmpty(_gcal.LastConnectError) ? "not connected" : _gcal.LastConnectError;
                _gcal.Dispose();
                _gcal = null;
                SaveSyncStatus("error: " + why);
                return 0;
            }
        }

        // One window per pass, shared by every calendar and by the orphan delete, so only events
        // inside the polled range can be removed.
        DateTimeOffset timeMin = DateTimeOffset.UtcNow.Subtract(lookback);
        DateTimeOffset timeMax = DateTimeOffset.UtcNow.Add(lookahead);
        int totalEvents = 0;
        List<UpcomingEvent> syncedEvents = new();
        List<string> failures = new();

        foreach ((string cid, bool isMyBay) in calendars)
        {
            try
            {
                // A failing calendar is recorded and the others still sync. Its orphan delete is
                // skipped, so its stored events stay.
                List<UpcomingEvent> events = await _gcal.PollEventsAsync(cid, isMyBay, timeMin, timeMax, ct);
                HashSet<string> seenIds = new();
                // A shared calendar for several bays: only bookings titled for this bay are ours
                bool filterByTitle = isMyBay && !string.IsNullOrWhiteSpace(_config.MyBayTitleName);
                int matched = 0;
                int other = 0;

                foreach (UpcomingEvent ev in events)
                {
                    if (filterByTitle)
                    {
                        ev.IsMyBay = BayTitleMatcher.IsForBay(ev.Summary, _config.MyBayTitleName);
                        if (ev.IsMyBay) matched++;
                        else other++;
                    }
                    seenIds.Add(ev.GoogleEventId);
                    CustomerDatabase.UpsertEvent(ev);
                    // A customer row is only created or updated when the event has an email or a
                    // phone. A name alone is not enough.
                    if (!string.IsNullOrEmpty(ev.AttendeeEmail) || !string.IsNullOrEmpty(ev.AttendeePhone))
                    {
                        (string first, string last) = SplitName(ev.AttendeeName);
                        CustomerDatabase.UpsertCustomerFromEvent(ev.AttendeeEmail, ev.AttendeePhone, first, last, "calendar");
                    }
                    totalEvents++;
                    syncedEvents.Add(ev);
                }

                // Reached only after every event of this calendar was read and stored.
                CustomerDatabase.DeleteOrphanedEventsForCalendar(cid, seenIds, timeMin.UtcDateTime, timeMax.UtcDateTime);
                if (filterByTitle) LogBayTitleSplit(matched, other);
            }
            catch (Exception ex)
            {
                failures.Add(cid + ": " + ex.Message);
            }
        }

        // Runs even when every calendar failed this pass.
        foreach (UpcomingEvent ev in CustomerDatabase.GetEventsWithUnseenArrivedMarkers())
        {
            (string first, string last) = SplitName(ev.AttendeeName);
            CustomerDatabase.EnsureMinTimesArrivedForEvent(ev.AttendeeEmail, ev.AttendeePhone, first, last, 1);
        }
        CustomerDatabase.DeleteOldEvents(TimeSpan.FromHours(1));

        string status;
        // For example, 1 of 3 failing gives "partial: 1/3 calendars failed — <id>: <message>".
        // Only the first failure's text is kept.
        if (failures.Count == 0)
            status = "ok";
        else if (failures.Count == calendars.Count)
            status = "error: all calendars failed — " + failures[0];
        else
            status = $"partial: {failures.Count}/{calendars.Count} calendars failed — {failures[0]}";
        SaveSyncStatus(status, totalEvents);

        // Log when the result changed, on any failure, or as a periodic heartbeat
        string described = CalendarSyncSummary.Describe(syncedEvents, CalendarSyncSummary.MaxLength);
        // The described line is part of the signature, so a change in which bookings arrived is
        // logged even when the count is the same.
        string signature = $"{status}|{totalEvents}|{described}";
        DateTime now = DateTime.UtcNow;
        bool changed = signature != _lastLoggedSyncSignature;
        bool heartbeatDue = now - _lastSyncLogUtc > SyncLogHeartbeat;
        // Failures are logged on every pass, even when unchanged.
        if (changed || heartbeatDue || failures.Count > 0)
        {
            _lastLoggedSyncSignature = signature;
            _lastSyncLogUtc = now;
            ActivityLog.Write("calendar.sync",
                $"Calendar sync · {totalEvents} events · {status}"
                + (changed ? "" : " (heartbeat)")
                + (described.Length > 0 ? "\nEvents: " + described : ""),
                failures.Count == 0 ? Severity.Info : Severity.Warn);
        }

        return totalEvents;
    }

    /// <summary>Logs how a shared calendar's bookings split between this bay and the others,
    /// only when the split changes.</summary>
    private void LogBayTitleSplit(int matched, int other)
    {
        string split = $"{matched}|{other}";
        if (split == _lastBayTitleSplit) return;
        _lastBayTitleSplit = split;

        ActivityLog.Write("calendar.bay_filter",
            $"Shared calendar · {matched} booking(s) for \"{_config.MyBayTitleName}\" · {other} for other bays",
            matched == 0 && other > 0 ? Severity.Warn : Severity.Info);
    }

    private void SaveSyncStatus(string status, int? eventCount = null)
    {
        // One timestamp is used for both the saved and the in-memory copy.
        string nowIso = DateTime.UtcNow.ToString("o");
        try
        {
            // The file is reloaded before saving, so other settings written since this process
            // loaded its copy are kept.
            AppConfig saved = AppConfig.Load();
            saved.CalendarLastSyncStatus = status;
            saved.CalendarLastSyncIso = nowIso;
            if (status == "ok") saved.CalendarLastOkSyncIso = nowIso;
            if (eventCount.HasValue) saved.CalendarLastSyncEventCount = eventCount.Value;
            saved.Save();
        }
        catch { }

        // The in-memory copy is updated even when the save failed.
        _config.CalendarLastSyncStatus = status;
        _config.CalendarLastSyncIso = nowIso;
        if (status == "ok") _config.CalendarLastOkSyncIso = nowIso;
        if (eventCount.HasValue) _config.CalendarLastSyncEventCount = eventCount.Value;
    }

    private static string Explain(Exception ex)
    {
        string message = ex.Message ?? "";
        if (message.Contains("readonly database", StringComparison.OrdinalIgnoreCase)
            || message.Contains("SQLite Error 8", StringComparison.OrdinalIgnoreCase))
        {
            return "cannot write the VelvaNor data folder (C:\\ProgramData\\VelvaNor) — reservations are NOT being read. "
                 + "Reinstall VelvaNor to repair folder permissions.";
        }
        if (message.Contains("database is locked", StringComparison.OrdinalIgnoreCase))
            return "the customer database is locked by another VelvaNor process — " + message;
        return message;
    }

    /// <summary>"First Last" or "Last, First" into (first, last).</summary>
    private static (string First, string Last) SplitName(string? fullName)
    {
        // "Doe, Jane" gives ("Jane", "Doe"), "Jane van Doe" gives ("Jane", "van Doe"), and "Cher"
        // gives ("Cher", ""). Only the first comma or space splits.
        if (string.IsNullOrWhiteSpace(fullName)) return ("", "");
        string name = fullName.Trim();
        if (name.Contains(','))
        {
            string[] parts = name.Split(',', 2);
            return (parts[1].Trim(), parts[0].Trim());
        }
        string[] words = name.Split(' ', 2);
        return words.Length == 1 ? (words[0], "") : (words[0], words[1]);
    }

    /// <summary>Wind-down: stops the loop and disposes the API client.</summary>
    public void Dispose()
    {
        // Order matters: cancel first, then dispose the token source, then drop the client under
        // the lock.
        Stop();
        try { _loopCts?.Dispose(); } catch { }
        lock (_lock) { _gcal?.Dispose(); _gcal = null; }
    }
}
