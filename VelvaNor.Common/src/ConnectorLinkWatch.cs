using System.Diagnostics;

namespace VelvaNor.Common;

/// <summary>
/// When GSPro connector link repair is enabled, watches the chain
/// Uneekor Launcher → GSPconnect → GSPro every 10 s. It reports which link is missing,
/// restarts the connector when a link stays down, and gives up after the policy's restart limit.
/// </summary>
public sealed class ConnectorLinkWatch : IDisposable
{
  /// <summary>
  /// Used as both the due time and the period, so the first check runs one tick after start rather
  /// than immediately.
  /// </summary>
  private static readonly TimeSpan Tick = TimeSpan.FromSeconds(10);

  private readonly AppConfig _config;
  private readonly ConnectorLinkPolicy _policy = new(null, null, null, ConnectorLinkPolicy.DefaultMaxRestarts);

  private Timer? _timer;
  /// <summary>
  /// Holds 1 while a tick is running. System.Threading.Timer does not wait for the previous
  /// callback, and a restart can outlast the 10 s period, so overlapping ticks must bail out.
  /// </summary>
  private int _busy;
  /// <summary>
  /// Set by Stop on one thread and read on timer threads between steps.
  /// </summary>
  private volatile bool _stopped;

  // Don't spam the activity log with the same transient read failure every 10 s.
  private string? _lastError;

  private ConnectorLinkWatch(AppConfig config) => _config = config;

  /// <summary>Is there anything for the watcher to do under this config?</summary>
  public static bool AppliesTo(AppConfig config) =>
      config.ConnectorLinkRepairEnabled &&
      string.Equals(config.SessionLaunchMode, "Uneekor3rdParty", StringComparison.OrdinalIgnoreCase);

  /// <summary>Starts the watcher, or returns null when there is nothing to watch on this machine.</summary>
  public static ConnectorLinkWatch? StartIfEnabled(AppConfig config)
  {
    if (!AppliesTo(config)) return null;
    var w = new ConnectorLinkWatch(config);
    w._timer = new Timer(_ => w.OnTick(), null, Tick, Tick);
    return w;
  }

  /// <summary>Stops watching. In-flight work is allowed to finish; it checks the flag between steps.</summary>
  public void Stop()
  {
    _stopped = true;
    // Disposing the timer does not wait for a callback that is already running, which is why
    // _stopped is checked again after each slow step.
    try { _timer?.Dispose(); } catch { /* best effort */ }
    _timer = null;
  }

  public void Dispose() => Stop();

  // ---------------------------------------------------------------------------

  private void OnTick()
  {
    // A tick that finds the flag already at 1 returns before the try, so its finally never clears
    // the flag held by the running tick.
    if (_stopped || Interlocked.Exchange(ref _busy, 1) == 1) return;
    try
    {
      // A session launch is in progress; don't restart the connector under it.
      if (SessionAppLauncher.IsBusy) return;

      var snapshot = ConnectorLinkProbe.Probe();
      if (snapshot.Error is not null)
      {
        // Not fatal: read failures are usually transient. Log the first occurrence only,
        // and never restart the connector on a failed read.
        if (snapshot.Error != _lastError)
          Log("connector.link", "Could not read the connector links: " + snapshot.Error, Severity.Warn);
        _lastError = snapshot.Error;
        return;
      }
      // Cleared on a good read so that the same error, if it comes back later, is logged again.
      _lastError = null;

      var d = _policy.Evaluate(DateTime.UtcNow, snapshot);
      if (_stopped) return;

      switch (d.Transition)
      {
        case ConnectorLinkTransition.Linked:
          Log("connector.link", "GSPro connector linked: Uneekor Launcher → GSPconnect → GSPro all connected.", Severity.Info);
          break;
        case ConnectorLinkTransition.Recovered:
          Log("connector.link", "GSPro connector link recovered: Uneekor Launcher → GSPconnect → GSPro all connected again.", Severity.Info);
          break;
        case ConnectorLinkTransition.Unhealthy:
          Log("connector.link",
              $"GSPro connector link missing for {d.UnhealthyFor.TotalSeconds:0}s: {d.Missing}.",
              Severity.Warn);
          break;
      }

      switch (d.Action)
      {
        case ConnectorLinkAction.Restart: Repair(d); break;
        case ConnectorLinkAction.GiveUp:
          Log("connector.giveup",
              $"Giving up on the GSPro connector for this session: {d.Missing} after {d.Attempt} restart(s). " +
              $"The golfer may need help from staff (is the launch monitor on, and Uneekor set to 3rd-party?).",
              Severity.Error);
          break;
      }
    }
    catch (Exception ex)
    {
      // Keeps an exception from escaping onto the timer thread, where it would end the process.
      Log("connector.link", "Connector link check failed: " + ex.Message, Severity.Error);
    }
    finally { Interlocked.Exchange(ref _busy, 0); }
  }

  private void Repair(ConnectorLinkDecision d)
  {
    Log("connector.repair", $"Restarting the GSPro connector (attempt {d.Attempt} of {_policy.MaxRestarts}): {d.Missing} for {d.UnhealthyFor.TotalSeconds:0}s.", Severity.Warn);
    var sw = Stopwatch.StartNew();

    (bool ok, string message) result;
    try { result = SessionAppLauncher.RestartConnector(_config); }
    catch (Exception ex) { result = (false, "ERROR: " + ex.Message); }

    // A restart that finishes after Stop is neither counted nor logged.
    if (_stopped) return;

    // Whatever it answered, it ran: this attempt is spent. Counting only the ones that
    // "worked" would retry forever.
    _policy.RecordRestart(DateTime.UtcNow);

    Log("connector.repair",
        $"GSPro connector restart {(result.ok ? "OK" : "FAILED")} in {sw.Elapsed.TotalSeconds:0.0}s ({result.message})",
        result.ok ? Severity.Info : Severity.Error);
  }

  private static void Log(string kind, string message, Severity severity)
  {
    try { ActivityLog.Write(kind, message, severity); }
    catch { /* the activity log is best-effort */ }
  }
}
