using System.Text.Json.Serialization;

namespace VelvaNor.Common;

/// <summary>
/// The wrong-entry counters for one credential: the unlock code (PIN) or the
/// admin password.
/// </summary>
public sealed class AuthLockoutState
{
    /// <summary>
    /// Counts wrong entries since the last lockout or correct entry; set back to zero when a pause
    /// is imposed, so it stays between 0 and 4 between calls.
    /// </summary>
    public int Failures { get; set; }
    public int Lockouts { get; set; }
    public DateTime? LockedUntilUtc { get; set; }
    public DateTime? LastFailureUtc { get; set; }

    /// <summary>
    /// Derived from the four stored fields, so it is not written out alongside them.
    /// </summary>
    [JsonIgnore]
    public bool IsClear => Failures == 0 && Lockouts == 0 && LockedUntilUtc == null && LastFailureUtc == null;

    /// <summary>
    /// Every field is an int or a nullable DateTime, so a memberwise copy shares nothing with the
    /// original.
    /// </summary>
    public AuthLockoutState Clone() => (AuthLockoutState)MemberwiseClone();
}

/// <summary>
/// How repeated wrong entries are slowed down: a timed pause after a run of
/// mistakes, doubling with each further lockout up to a cap.
/// </summary>
public static class AuthLockoutPolicy
{
    /// <summary>How many wrong entries are allowed before a pause is imposed.</summary>
    public const int FailuresBeforeLockout = 5;

    /// <summary>The first pause.  Long enough to break a fumble, short enough not to punish one.</summary>
    public static readonly TimeSpan FirstLockout = TimeSpan.FromSeconds(30);

    /// <summary>Where doubling stops.</summary>
    public static readonly TimeSpan MaxLockout = TimeSpan.FromMinutes(15);

    /// <summary>
    /// How long wrong entries are remembered.  After a quiet gap this long the
    /// next wrong entry starts counting from scratch.
    /// </summary>
    public static readonly TimeSpan ForgetAfter = TimeSpan.FromDays(1);

    /// <summary>
    /// The pause for the nth lockout: 30s, 1m, 2m, 4m, 8m, 15m, and then 15m
    /// for good.
    /// </summary>
    public static TimeSpan LockoutFor(int lockoutNumber)
    {
        if (lockoutNumber <= 1) return FirstLockout;
        // Overflow guard.  The cap is reached long before this, so returning
        // early keeps the doubling from growing without bound.
        if (lockoutNumber > 16) return MaxLockout;
        // Example: lockout 3 gives 30 × 2² = 120s (2 minutes); lockout 6 gives 30 × 2⁵ = 960s,
        // which is over 900s, so the cap of 15 minutes applies.
        var seconds = FirstLockout.TotalSeconds * Math.Pow(2, lockoutNumber - 1);
        return seconds >= MaxLockout.TotalSeconds ? MaxLockout : TimeSpan.FromSeconds(seconds);
    }

    /// <summary>
    /// How long until entry is possible again.  Zero when it is not locked.
    /// Capped at <see cref="MaxLockout"/>.
    /// </summary>
    public static TimeSpan Remaining(AuthLockoutState s, DateTime nowUtc)
    {
        // A null state or no pause set both mean not locked.
        if (s?.LockedUntilUtc is not DateTime until) return TimeSpan.Zero;
        var r = until - nowUtc;
        if (r <= TimeSpan.Zero) return TimeSpan.Zero;
        // A stored end time can lie further out than any pause this policy sets, for instance
        // after the clock was set back, so the wait is still held to 15 minutes.
        return r > MaxLockout ? MaxLockout : r;
    }

    public static bool IsLocked(AuthLockoutState s, DateTime nowUtc) => Remaining(s, nowUtc) > TimeSpan.Zero;

    /// <summary>How many more wrong entries before the next pause; never below zero.</summary>
    public static int FailuresLeft(AuthLockoutState s) => Math.Max(0, FailuresBeforeLockout - s.Failures);

    /// <summary>
    /// Record a wrong entry and say whether this one tipped it into lockout.
    /// Returns the pause imposed, or null while still counting.
    /// </summary>
    public static TimeSpan? RecordFailure(AuthLockoutState s, DateTime nowUtc)
    {
        // Already locked: a wrong entry costs nothing extra and does NOT extend
        // the pause.  Otherwise a burst of failures would double how long the
        // genuine owner waits.
        if (IsLocked(s, nowUtc)) return null;

        // A long quiet gap gives back everything.
        if (s.LastFailureUtc is DateTime last && nowUtc - last > ForgetAfter) RecordSuccess(s);

        // Any pause that was set has run out by now.
        s.LockedUntilUtc = null;

        // The counter may have just been cleared by the quiet-gap rule above, so this can be the
        // first failure again.
        s.Failures++;
        s.LastFailureUtc = nowUtc;
        if (s.Failures < FailuresBeforeLockout) return null;

        // Failures restart at zero, so a full run of five is needed before the next pause.
        // Lockouts keep climbing, so each pause is longer until a correct entry or a quiet day.
        s.Failures = 0;
        s.Lockouts++;
        var wait = LockoutFor(s.Lockouts);
        s.LockedUntilUtc = nowUtc + wait;
        return wait;
    }

    /// <summary>A correct entry forgives everything.</summary>
    public static void RecordSuccess(AuthLockoutState s)
    {
        // Also used by RecordFailure to forget everything after a gap longer than ForgetAfter.
        s.Failures = 0;
        s.Lockouts = 0;
        s.LockedUntilUtc = null;
        s.LastFailureUtc = null;
    }

    /// <summary>
    /// The length of a pause as a person reads it aloud — "1 minute" not "1
    /// minutes".  Rounded UP to whole seconds, and never less than one.
    /// </summary>
    public static string Describe(TimeSpan wait)
    {
        static string Unit(int n, string word) => n == 1 ? "1 " + word : n + " " + word + "s";
        // Rounding up keeps the message from promising less than the real wait. Example: 61.2s
        // becomes 62, shown as "1 minute 2 seconds". Zero or negative shows "1 second".
        var s = Math.Max(1, (int)Math.Ceiling(wait.TotalSeconds));
        var m = s / 60;
        var r = s % 60;
        if (m == 0) return Unit(r, "second");
        return r == 0 ? Unit(m, "minute") : Unit(m, "minute") + " " + Unit(r, "second");
    }

    public static string LockedMessage(TimeSpan wait) => "Too many attempts. Try again in " + Describe(wait) + ".";
}

/// <summary>What one wrong entry did, for the screen to say.</summary>
/// <param name="LockedFor">The pause this wrong entry started; null while still counting.</param>
/// <param name="FailuresLeft">How many more wrong entries before the next pause.</param>
public readonly record struct AuthFailureOutcome(TimeSpan? LockedFor, int FailuresLeft);

/// <summary>
/// A wrong-entry counter that outlives the process.
/// </summary>
/// <remarks>
/// Kept in the configuration so a restart does not reset it, and held in
/// memory as well, so a count that could not be saved yet is not lost.
/// </remarks>
public sealed class AuthLockoutStore
{
    private readonly Func<AppConfig> _load;
    private readonly Action<AppConfig> _save;
    private readonly Func<DateTime> _clock;
    private readonly Action<string, string, Severity> _log;
    // Serialises every read-decide-write below.
    private readonly object _gate = new();
    // The last state recorded for each channel.
    private readonly Dictionary<AuthChannel, AuthLockoutState> _memory = new();
    // Channels whose latest count has not yet been confirmed saved.
    private readonly HashSet<AuthChannel> _unsaved = new();

    public AuthLockoutStore(Func<AppConfig> load, Action<AppConfig> save, Func<DateTime> clock, Action<string, string, Severity> log)
    {
        _load = load; _save = save; _clock = clock; _log = log;
    }

    /// <summary>The process-wide store, with activity-log attribution on.</summary>
    public static AuthLockoutStore Default => _default.Value;

    /// <summary>
    /// A configuration read only as a fallback yields null, so nothing is saved over it and the
    /// count lives in memory alone.
    /// </summary>
    private static readonly Lazy<AuthLockoutStore> _default = new(() => new AuthLockoutStore(
        load: () =>
        {
            var cfg = AppConfig.Load();
            return cfg.IsUnreadableFallback ? null : cfg;
        },
        save: c => c.Save("auth lockout"),
        clock: () => DateTime.UtcNow,
        log: (t, m, s) => { try { ActivityLog.Write(t, m, s); } catch { } }));

    /// <summary>The counter a configuration holds for a channel, or a clear one.</summary>
    public static AuthLockoutState Get(AppConfig cfg, AuthChannel ch)
        => (ch == AuthChannel.Pin ? cfg.PinAuthLockout : cfg.AdminAuthLockout) ?? new();

    private static void Set(AppConfig cfg, AuthChannel ch, AuthLockoutState s)
    {
        // The configuration gets its own copy, so later changes to the caller's state do not reach
        // it unsaved.
        if (ch == AuthChannel.Pin) cfg.PinAuthLockout = s.Clone();
        else cfg.AdminAuthLockout = s.Clone();
    }

    private static string Noun(AuthChannel ch) => ch == AuthChannel.Pin ? "unlock code" : "admin password";

    public TimeSpan Remaining(AuthChannel ch)
    {
        // Goes through Current so that a count still waiting to be saved also keeps the channel
        // locked.
        lock (_gate) return AuthLockoutPolicy.Remaining(Current(_load(), ch), _clock());
    }

    /// <summary>Record a wrong entry on a channel.  Thread-safe.</summary>
    public AuthFailureOutcome RecordFailure(AuthChannel ch, string where)
    {
        lock (_gate)
        {
            var now = _clock();
            var cfg = _load();
            var s = Current(cfg, ch);
            var locked = AuthLockoutPolicy.RecordFailure(s, now);
            // Saved even when the entry was ignored because the channel was already locked; the
            // state is then unchanged.
            Persist(cfg, ch, s);
            // Read after recording: right after a lockout, Failures is back to zero, so this shows
            // the full five again.
            var left = AuthLockoutPolicy.FailuresLeft(s);
            _log("auth.failed", locked is null
                ? $"Wrong {Noun(ch)} at {where} ({left} more before a pause)."
                : $"Wrong {Noun(ch)} at {where}.", Severity.Warn);
            if (locked is TimeSpan held)
                _log("auth.lockout", $"{AuthLockoutPolicy.FailuresBeforeLockout} wrong {Noun(ch)}s in a row (last at {where}) — {Noun(ch)} entry paused for {AuthLockoutPolicy.Describe(held)} (lockout {s.Lockouts} since the last correct entry).", Severity.Warn);
            return new AuthFailureOutcome(locked, left);
        }
    }

    /// <summary>Forgive everything on a channel — a correct entry.  Thread-safe.</summary>
    public void RecordSuccess(AuthChannel ch)
    {
        lock (_gate)
        {
            var cfg = _load();
            var s = Current(cfg, ch);
            // Nothing to forgive, so a correct entry does not cause a configuration write.
            if (s.IsClear) return;
            AuthLockoutPolicy.RecordSuccess(s);
            Persist(cfg, ch, s);
        }
    }

    private AuthLockoutState Current(AppConfig? cfg, AuthChannel ch)
    {
        var fromFile = cfg is null ? null : Get(cfg, ch);
        var fromMemory = _memory.TryGetValue(ch, out var m) ? m : null;
        // No readable file: only memory can hold the count.
        if (fromFile is null) return fromMemory?.Clone() ?? new();
        // Memory wins only while it holds a count not yet saved and stands
        // further along than what the file holds.
        if (m is null || !_unsaved.Contains(ch)) return fromFile.Clone();
        var now = _clock();
        // Tuples compare field by field: remaining pause first, then lockouts, then failures.
        // Example: memory (0, 1, 3) beats file (0, 1, 2).
        if (Position(m, now).CompareTo(Position(fromFile, now)) > 0)
            return m.Clone();
        return fromFile.Clone();
    }

    /// <summary>
    /// Record the state in memory and try to save it; if the save fails the
    /// memory still holds it.
    /// </summary>
    private void Persist(AppConfig? cfg, AuthChannel ch, AuthLockoutState state)
    {
        _memory[ch] = state.Clone();
        // Marked unsaved before the save is tried, so a throw leaves the mark in place.
        _unsaved.Add(ch);
        // With no readable configuration there is nowhere to save; memory carries the count until
        // a later load succeeds.
        if (cfg is null) return;
        try
        {
            Set(cfg, ch, state);
            _save(cfg);
            // Cleared only after the save has returned normally.
            _unsaved.Remove(ch);
        }
        catch (Exception e)
        {
            // Not silently ignored: a lost record would otherwise look exactly
            // like "no attempts happened".
            _log("auth.save_failed", $"Could not save the {Noun(ch)} attempt counter: {e.Message}", Severity.Error);
        }
    }

    /// <summary>
    /// Where a counter stands: how long it keeps anyone out, then how many
    /// lockouts it has reached, then how many failures it holds.
    /// </summary>
    internal static (TimeSpan Left, int Lockouts, int Failures) Position(AuthLockoutState s, DateTime nowUtc)
        => (AuthLockoutPolicy.Remaining(s, nowUtc), s.Lockouts, s.Failures);

}
