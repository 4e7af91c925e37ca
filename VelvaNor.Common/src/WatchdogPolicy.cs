namespace VelvaNor.Common;

/// <summary>
/// Pure decision logic for keeping the session programs alive: the failure it addresses is
/// GSPro or the connector being closed or crashing partway through a booking, which left the
/// sim dark until someone walked over and noticed.
/// <para>Kept out of the process-touching code so every rule here can be covered by tests
/// without launching anything.</para>
/// </summary>
public sealed class WatchdogPolicy
{
    /// <summary>A program has to be gone this long before it counts as closed rather than
    /// between our launching it and it appearing.</summary>
    public static readonly TimeSpan DefaultConfirm = TimeSpan.FromSeconds(20);

    /// <summary>How long an unresponsive program is tolerated before acting. Anything still
    /// not responding after it is a process that is running but no longer serving.</summary>
    public static readonly TimeSpan DefaultHang = TimeSpan.FromSeconds(60);

    /// <summary>Rolling window for the attempt budget.</summary>
    public static readonly TimeSpan DefaultWindow = TimeSpan.FromMinutes(15);

    public const int DefaultMaxAttempts = 3;

    private readonly List<string> _order;
    private readonly Dictionary<string, State> _state;
    private readonly TimeSpan _confirm;
    private readonly TimeSpan _hang;
    private readonly TimeSpan _window;
    private readonly int _maxAttempts;
    private readonly List<(DateTime At, string Scope)> _attempts = [];
    private readonly List<string> _deliberate = [];
    private bool _gaveUp;

    public WatchdogPolicy(
        IEnumerable<string> components,
        TimeSpan? confirm = null,
        TimeSpan? hang = null,
        int maxAttempts = DefaultMaxAttempts,
        TimeSpan? window = null)
    {
        // The configured order decides which program is acted on when several fail in the same
        // evaluation.
        _order = components.ToList();
        // Names match case-insensitively. Names that differ only by case make ToDictionary throw.
        _state = _order.ToDictionary(c => c, _ => new State(), StringComparer.OrdinalIgnoreCase);
        _confirm = confirm ?? DefaultConfirm;
        _hang = hang ?? DefaultHang;
        _maxAttempts = maxAttempts;
        _window = window ?? DefaultWindow;
    }

    public bool GaveUp => _gaveUp;

    /// <summary>Programs seen exiting normally since the last call.</summary>
    public List<string> TakeDeliberateExits()
    {
        // The list is copied and then cleared, so each clean exit is reported once.
        var taken = _deliberate.ToList();
        _deliberate.Clear();
        return taken;
    }

    public WatchdogDecision Evaluate(DateTime nowUtc, IReadOnlyList<ComponentObservation> observations)
    {
        foreach (var observation in observations)
        {
            // Observations for programs that are not configured are ignored.
            if (!_state.TryGetValue(observation.Name, out var state))
            {
                continue;
            }

            if (observation.Running)
            {
                // Running again clears Retired, so a program that closed cleanly and was
                // relaunched is watched again.
                state.SeenUp = true;
                state.Retired = false;
                state.MissingSince = null;
                // No opinion (not the API program) is not the same as refusing to answer.
                state.UnresponsiveSince = observation.Responding == false
                    ? state.UnresponsiveSince ?? nowUtc
                    : null;
                continue;
            }

            // A program never seen running is not counted as missing, so a slow first launch
            // triggers no restarts.
            if (!state.SeenUp || state.Retired)
            {
                continue;
            }

            state.UnresponsiveSince = null;
            state.ExitCode = observation.LastExitCode;
            // A null (unknown) or non-zero exit code counts as a crash.
            if (observation.LastExitCode == 0)
            {
                // A clean exit is a deliberate close, so the watchdog stands down instead of
                // restarting the program.
                state.Retired = true;
                state.MissingSince = null;
                _deliberate.Add(observation.Name);
                continue;
            }

            // The first missing time is kept, so the confirm delay runs from the first missing
            // reading and is not reset by each poll.
            state.MissingSince ??= nowUtc;
        }

        // After giving up, state is still updated but no further action is returned. This class
        // never clears _gaveUp.
        if (_gaveUp)
        {
            return WatchdogDecision.Nothing;
        }

        foreach (var name in _order)
        {
            var state = _state[name];

            // Exit is checked first because it is the stronger signal.
            string? reason = null;
            // With the default 20s, a program missing from 10:00:00 gives nothing at 10:00:19 and
            // acts at 10:00:20.
            if (state.MissingSince is { } missing && nowUtc - missing >= _confirm)
            {
                reason = $"{name} has been gone for {(nowUtc - missing).TotalSeconds:0}s (exit code {ProcessExitProbe.Describe(state.ExitCode)})";
            }
            else if (state.UnresponsiveSince is { } silent && nowUtc - silent >= _hang)
            {
                reason = $"{name} has not responded for {(nowUtc - silent).TotalSeconds:0}s";
            }

            if (reason is null)
            {
                continue;
            }

            // Attempts older than the window are dropped. With the defaults, a fourth failure
            // within 15 minutes gives up.
            _attempts.RemoveAll(a => nowUtc - a.At > _window);
            if (_attempts.Count >= _maxAttempts)
            {
                _gaveUp = true;
                return new WatchdogDecision(
                    WatchdogAction.GiveUp,
                    name,
                    reason + $"; {_attempts.Count} recoveries already tried in {_window.TotalMinutes:0} minutes");
            }

            // A repeat failure after a recent recovery escalates to restarting everything.
            var repeatFailure = _attempts.Any(a => a.Scope == name || a.Scope == "ALL");
            // Only one decision is made per evaluation. Other failing programs wait for a later
            // call.
            return repeatFailure
                ? new WatchdogDecision(WatchdogAction.RestartAll, name, reason + ", and it already failed once recently")
                : new WatchdogDecision(WatchdogAction.RestartComponent, name, reason);
        }

        return WatchdogDecision.Nothing;
    }

    /// <summary>Stops watching a component, such as one that is not meant to be running.</summary>
    public void Retire(string component)
    {
        if (_state.TryGetValue(component, out var state))
        {
            state.Retired = true;
            state.MissingSince = null;
            state.UnresponsiveSince = null;
        }
    }

    /// <summary>The component has just been started again. Give it the same fresh-launch
    /// grace as a brand-new session, otherwise it reads as failing before it can report.</summary>
    public void RecordRecovery(DateTime nowUtc, WatchdogDecision decision, bool ok)
    {
        // The attempt is recorded even when it failed, so failed restarts use up the budget.
        _attempts.Add((nowUtc, decision.Action == WatchdogAction.RestartAll ? "ALL" : decision.Component));
        foreach (var state in _state.Values)
        {
            // Unless the action is RestartAll, decision.Component must be a watched name, or the
            // lookup throws.
            if (decision.Action == WatchdogAction.RestartAll || ReferenceEquals(state, _state[decision.Component]))
            {
                state.MissingSince = null;
                state.UnresponsiveSince = null;
            }
        }

        // A failed RestartAll leaves nothing wider to try. A failed single restart escalates on
        // its next failure instead.
        if (!ok && decision.Action == WatchdogAction.RestartAll)
        {
            _gaveUp = true;
        }
    }

    private sealed class State
    {
        public bool SeenUp;
        public bool Retired;
        public DateTime? MissingSince;
        public DateTime? UnresponsiveSince;
        public int? ExitCode;
    }
}
