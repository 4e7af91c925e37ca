using System.Diagnostics;

namespace VelvaNor.Common;

/// <summary>
/// Watches the programs a session launched, and restarts one that crashed or hangs within
/// the same session.
///
/// <para><b>Quiet about clean exits.</b> A program that closes with exit code 0 is not
/// something to restart.</para>
///
/// <para>Started with the watchdog switched off, it only observes and logs what it would
/// have done.</para>
///
/// <para>The pure decision lives in <see cref="WatchdogPolicy"/>; this class is the
/// part that reads processes and launches them.</para>
/// </summary>
public sealed class SessionWatchdog : IDisposable
{
    /// <summary>
    /// Also the delay before the first check, so nothing is looked at during the first 10 seconds.
    /// </summary>
    private static readonly TimeSpan Tick = TimeSpan.FromSeconds(10);

    /// Which processes a launch mode puts on the bay, and so which this watchdog watches.
    public static List<string> ComponentsFor(string? mode)
    {
        // Null, blank and "None" all mean nothing is watched, and StartIfEnabled then returns
        // null.
        if (string.Equals(mode, "None", StringComparison.OrdinalIgnoreCase) || string.IsNullOrWhiteSpace(mode))
            return new List<string>();

        // Order is restart order: bring VIEW up before the simulator that needs it.
        var parts = new List<string>();
        if (SessionAppLauncher.IsViewAndGsPro(mode)) parts.Add("VIEW");
        // GSPro and GSPconnect are always added as a pair, after VIEW when VIEW is present.
        if (string.Equals(mode, "GsProOnly", StringComparison.OrdinalIgnoreCase)
            || string.Equals(mode, "Uneekor3rdParty", StringComparison.OrdinalIgnoreCase)
            || SessionAppLauncher.IsViewAndGsPro(mode)
            || SessionAppLauncher.IsVTrack(mode))
        {
            parts.Add("GSPro");
            parts.Add("GSPconnect");
        }
        return parts;
    }

    private readonly AppConfig _config;
    private readonly WatchdogPolicy _policy;
    private readonly List<string> _components;
    private readonly bool _shadow;
    /// <summary>
    /// Keyed by component name, then process id. Each probe is kept after its process is gone so
    /// its exit code can still be read.
    /// </summary>
    private readonly Dictionary<string, Dictionary<int, ProcessExitProbe>> _probes =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Components already logged in shadow mode. A component is removed when it is seen running and
    /// responsive again, so a later failure is logged afresh.
    /// </summary>
    private readonly HashSet<string> _shadowReported = new(StringComparer.OrdinalIgnoreCase);
    private System.Threading.Timer? _timer;
    private int _busy;
    /// <summary>
    /// Volatile because Stop sets this from another thread while a timer callback may be reading
    /// it.
    /// </summary>
    private volatile bool _stopped;

    private SessionWatchdog(AppConfig config, List<string> components, bool shadow)
    {
        _config = config;
        _components = components;
        _shadow = shadow;
        _policy = new WatchdogPolicy(components);
    }

    /// <summary>Started with the watchdog off: it observes and logs the crashes a real one would have fixed.</summary>
    public bool IsShadow => _shadow;

    public static SessionWatchdog? StartIfEnabled(AppConfig config)
    {
        var parts = ComponentsFor(config.SessionLaunchMode);
        // No components means no timer and no watchdog, so callers must handle null.
        if (parts.Count == 0) return null;

        bool shadow = !config.WatchdogEnabled;
        var watchdog = new SessionWatchdog(config, parts, shadow);
        watchdog._timer = new System.Threading.Timer(_ => watchdog.OnTick(), null, Tick, Tick);

        Log("watchdog.start",
            shadow
                ? $"Watchdog off — observing only (shadow): {string.Join(", ", parts)}. Nothing will be restarted."
                : $"Watchdog on: watching {string.Join(", ", parts)} for this session.",
            Severity.Info);
        return watchdog;
    }

    public void Stop()
    {
        // Set before the timer is disposed. Disposing does not wait for a callback already
        // running, and that callback checks this flag before acting.
        _stopped = true;
        try { _timer?.Dispose(); } catch { }
        _timer = null;
        // Under the lock a tick's Observe holds, so no probe is opened after this clear.
        lock (_probes)
        {
            foreach (var byProcess in _probes.Values)
                foreach (var probe in byProcess.Values)
                {
                    try { probe.Dispose(); } catch { }
                }
            _probes.Clear();
        }
    }

    public void Dispose() => Stop();

    private void OnTick()
    {
        if (_stopped) return;
        // Skips this tick while the previous one is still running, since a restart can take longer
        // than the 10-second interval.
        if (Interlocked.Exchange(ref _busy, 1) == 1) return;
        try
        {
            // A launch is already bringing the bay up; looking now would see apps that do not
            // exist yet, and would interleave a restart with a launch.
            if (SessionAppLauncher.IsBusy) return;

            var now = DateTime.UtcNow;
            List<ComponentObservation> observations;
            lock (_probes)
            {
                if (_stopped) return;
                observations = Observe();
            }

            // A process that is back is healthy again; its next window is a new "since".
            foreach (var o in observations)
                if (o.Running && o.Responding is not false)
                    _shadowReported.Remove(o.Name);

            var decision = _policy.Evaluate(now, observations);

            // A program that closed normally is not a crash. Say so in the log, and then the
            // policy is quiet: this is how a watchdog learns not to fight the member who just
            // picked GSPro up and put it down.
            foreach (var name in _policy.TakeDeliberateExits())
                Log(_shadow ? "watchdog.shadow" : "watchdog.exit",
                    $"{name} was closed normally (exit code 0) — " + (_shadow ? "would leave it alone" : "not restarting it") + ".",
                    Severity.Info);

            // Stopped while we were looking: the bay is ending, and anything found now is us.
            if (_stopped) return;

            if (_shadow)
            {
                // Shadow mode reports a failure once, then retires it for the session, the same
                // as a real restart does — otherwise one frozen screen would log every ten
                // seconds and drown the activity log the decision rests on.
                if (decision.Action == WatchdogAction.None) return;
                // Add is false when this component was already reported, yet Retire still runs
                // every time.
                if (_shadowReported.Add(decision.Component))
                {
                    string what = decision.Action == WatchdogAction.RestartAll ? "restarted everything"
                        : decision.Action == WatchdogAction.GiveUp ? "given up"
                        : $"restarted {decision.Component}";
                    Log("watchdog.shadow", $"Watchdog (off, observing only): {decision.Reason}. Would have: {what}. Nothing was restarted.", Severity.Info);
                }
                _policy.Retire(decision.Component);
                return;
            }

            switch (decision.Action)
            {
                case WatchdogAction.None:
                    return;
                // Nothing is restarted or retired here, so the policy decides whether this is
                // reported again.
                case WatchdogAction.GiveUp:
                    Log("watchdog.giveup", $"Watchdog giving up for this session: {decision.Reason}. The golfer may need help from staff.", Severity.Error);
                    return;
                default:
                    Recover(decision);
                    return;
            }
        }
        catch (Exception ex)
        {
            Log("watchdog.error", "Watchdog check failed: " + ex.Message, Severity.Error);
        }
        finally
        {
            // Released in finally so a thrown check does not block every later tick.
            Interlocked.Exchange(ref _busy, 0);
        }
    }

    private void Recover(WatchdogDecision decision)
    {
        Log("watchdog.recover", $"Watchdog: {decision.Reason}. Action: {(decision.Action == WatchdogAction.RestartAll ? "restart everything" : $"restart {decision.Component}")}.", Severity.Warn);
        var sw = Stopwatch.StartNew();
        (bool ok, string message) result;
        try
        {
            // The component name is matched in lower case. An unknown name yields a failed result,
            // which is still recorded below.
            result = decision.Action == WatchdogAction.RestartAll
                ? SessionAppLauncher.RestartEverything(_config)
                : decision.Component.ToLowerInvariant() switch
                {
                    "gspro" => SessionAppLauncher.RestartSessionApp(_config),
                    "gspconnect" => SessionAppLauncher.RestartConnector(_config),
                    "view" => SessionAppLauncher.RestartView(_config),
                    _ => (false, $"no restart is defined for {decision.Component}")
                };
        }
        catch (Exception ex)
        {
            result = (false, "ERROR: " + ex.Message);
        }
        // Stopped mid-restart: do not log a recovery nobody asked about, or spend this
        // session's restart budget on it.
        if (_stopped) return;
        // Failed restarts are recorded as well as successful ones.
        _policy.RecordRecovery(DateTime.UtcNow, decision, result.ok);
        Log("watchdog.recover", $"Watchdog restart {(result.ok ? "OK" : "FAILED")} in {sw.Elapsed.TotalSeconds:0.0}s ({result.message})", result.ok ? Severity.Info : Severity.Error);
    }

    private List<ComponentObservation> Observe()
    {
        var observations = new List<ComponentObservation>();
        foreach (var name in _components)
        {
            var probes = _probes.TryGetValue(name, out var existing)
                ? existing
                : _probes[name] = new Dictionary<int, ProcessExitProbe>();

            var processes = Process.GetProcessesByName(name);
            try
            {
                if (processes.Length > 0)
                {
                    // Stays null unless some instance has a main window.
                    bool? responding = null;
                    // Only an instance with a main window says whether it responds; a process
                    // with no window yet neither responds nor hangs.
                    foreach (var p in processes)
                    {
                        // The process may exit between listing and reading, so errors here are
                        // skipped and the next instance is tried.
                        try { if (p.MainWindowHandle != IntPtr.Zero) { responding = p.Responding; break; } }
                        catch { }
                    }

                    // Probe every running instance so its exit can be read once it is gone,
                    // and drop the probes of instances that have already gone.
                    var live = processes.Select(p => p.Id).ToHashSet();
                    // The keys are copied with ToList because the loop removes entries from the
                    // same dictionary.
                    foreach (var dead in probes.Keys.Where(k => !live.Contains(k)).ToList())
                    {
                        probes[dead].Dispose();
                        probes.Remove(dead);
                    }
                    foreach (var id in live.Where(k => !probes.ContainsKey(k)))
                        probes[id] = ProcessExitProbe.Open(id);

                    observations.Add(new ComponentObservation(name, true, responding));
                }
                else
                {
                    // With nothing running, the probes are left in place, so each tick reads the
                    // same exit codes again until an instance reappears.
                    observations.Add(new ComponentObservation(name, false, null, ExitCodeOf(probes)));
                }
            }
            finally
            {
                // Process objects are fetched fresh each tick and released here, even when probing
                // throws.
                foreach (Process p in processes) p.Dispose();
            }
        }
        return observations;
    }

    /// <summary>
    /// The exit status for a program nobody saw close.
    ///
    /// Unknown while any instance's exit is unknown; otherwise the first non-zero code
    /// found, or 0 when every instance closed cleanly.
    /// </summary>
    internal static int? ExitCodeOf(IReadOnlyDictionary<int, ProcessExitProbe> probes)
    {
        // A component never seen running has no probes, so its exit code is unknown.
        if (probes.Count == 0) return null;
        int? crashed = null;
        foreach (var probe in probes.Values)
        {
            var code = probe.ExitCode;
            // One unknown exit makes the whole result unknown, even after a crash was found. Codes
            // {0, 3} give 3, {0, 0} give 0, and {3, unknown} give null.
            if (code is null) return null;
            if (code != 0 && crashed is null) crashed = code;
        }
        return crashed ?? 0;
    }

    private static void Log(string kind, string message, Severity severity)
    {
        // Logging failures are swallowed so they cannot fail a tick or a restart.
        try { ActivityLog.Write(kind, message, severity); } catch { }
    }
}
