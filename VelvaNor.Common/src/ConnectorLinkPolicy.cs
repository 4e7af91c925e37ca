namespace VelvaNor.Common;

/// <summary>
/// What the health watchdog should do this tick. `Nothing` is the common answer.
/// </summary>
public record ConnectorLinkDecision(
    ConnectorLinkAction Action,
    ConnectorLinkTransition Transition,
    string Missing,
    TimeSpan UnhealthyFor,
    int Attempt)
{
    public static readonly ConnectorLinkDecision Nothing =
        new(ConnectorLinkAction.None, ConnectorLinkTransition.None, "", TimeSpan.Zero, 0);
}

/// <summary>
/// Decides whether a half-broken sim chain should be rebuilt by restarting GSPconnect.
///
/// The ground rules:
///   • A broken chain and a healthy one look identical to every external check —
///     every port is listening, every process is alive. The only difference is that a
///     healthy chain has data sockets open between the three. So "healthy" means the
///     launcher link AND the GSPro link both being present.
///   • Restarting is only any good while the whole chain is running. So a restart is
///     never even considered while any of GSPro, GSPconnect or the launcher isn't running.
///
/// This class is pure: it takes plain values and gives back a decision, holding only its
/// own state between calls. That is what makes it testable without any of the
/// processes this talks about existing.
/// </summary>
public sealed class ConnectorLinkPolicy
{
    public static readonly TimeSpan DefaultGrace = TimeSpan.FromSeconds(45);
    public static readonly TimeSpan DefaultConfirm = TimeSpan.FromSeconds(20);
    public static readonly TimeSpan DefaultSpacing = TimeSpan.FromSeconds(90);

    /// <summary>How many restarts are allowed before giving up.</summary>
    public const int DefaultMaxRestarts = 3;

    private readonly TimeSpan _grace;
    private readonly TimeSpan _confirm;
    private readonly TimeSpan _spacing;
    private readonly int _maxRestarts;

    private bool _connectorWasRunning;
    private DateTime? _graceUntil;
    private DateTime? _unhealthySince;
    private bool _everLinked;
    private bool _reportedUnhealthy;
    private int _restarts;
    private DateTime? _lastRestart;
    private bool _gaveUp;

    /// <param name="confirm">how long the chain must be continuously wrong before it counts.</param>
    /// <param name="grace">how long after GSPconnect starts before its links are expected, and the wait after any restart</param>
    /// <param name="spacing">the shortest gap allowed between two restarts</param>
    public ConnectorLinkPolicy(TimeSpan? grace = null, TimeSpan? confirm = null, TimeSpan? spacing = null,
                               int maxRestarts = DefaultMaxRestarts)
    {
        _grace = grace ?? DefaultGrace;
        _confirm = confirm ?? DefaultConfirm;
        _spacing = spacing ?? DefaultSpacing;
        _maxRestarts = maxRestarts;
    }

    /// <summary>Whether this has stopped restarting and is only reporting.</summary>
    public bool GaveUp => _gaveUp;

    public int Restarts => _restarts;
    public int MaxRestarts => _maxRestarts;

    /// <param name="nowUtc">always pass UTC — all of this compares instants.</param>
    public ConnectorLinkDecision Evaluate(DateTime nowUtc, LinkSnapshot s)
    {
        // Returns before _connectorWasRunning is touched. A failed probe reports every process as
        // down, and letting that through would make the next good read look like GSPconnect
        // starting, which would re-arm the grace period.
        if (s.Error is not null) return ConnectorLinkDecision.Nothing;

        // GSPconnect has just come up — its links haven't been made yet and won't be for a
        // while, so nothing it shows in that window means anything.
        if (s.ConnectorRunning && !_connectorWasRunning)
            _graceUntil = nowUtc + _grace;
        // Tracked on every tick, even while another process is down, so grace is timed from
        // GSPconnect's own start rather than from when the whole chain comes up.
        _connectorWasRunning = s.ConnectorRunning;

        // Something in the chain isn't running: stand clear and start over next time it
        // all comes up.
        if (!s.AllRunning)
        {
            _unhealthySince = null;
            return ConnectorLinkDecision.Nothing;
        }

        if (s.Healthy)
        {
            _unhealthySince = null;
            var transition = ConnectorLinkTransition.None;
            // Recovered wins over Linked. Linked is reported only on the first healthy tick ever
            // seen.
            if (_reportedUnhealthy) transition = ConnectorLinkTransition.Recovered;
            else if (!_everLinked) transition = ConnectorLinkTransition.Linked;
            _everLinked = true;
            _reportedUnhealthy = false;
            return transition == ConnectorLinkTransition.None
                ? ConnectorLinkDecision.Nothing
                : new ConnectorLinkDecision(ConnectorLinkAction.None, transition, "", TimeSpan.Zero, _restarts);
        }

        // Still inside the grace period after GSPconnect started or was restarted: its
        // links are not expected yet, so that is not a fault.
        if (_graceUntil is { } g && nowUtc < g)
        {
            // Cleared so the confirm window starts when grace ends, not before.
            _unhealthySince = null;
            return ConnectorLinkDecision.Nothing;
        }

        // The first wrong tick stamps the start. With the default 20 s confirm and a 5 s tick, the
        // fourth tick after that is the first to act.
        var since = _unhealthySince ?? (_unhealthySince = nowUtc).Value;
        var unhealthyFor = nowUtc - since;
        if (unhealthyFor < _confirm) return ConnectorLinkDecision.Nothing;

        var statusTransition = ConnectorLinkTransition.None;
        // Unhealthy is reported once per episode. Only a healthy tick clears it.
        if (!_reportedUnhealthy) { _reportedUnhealthy = true; statusTransition = ConnectorLinkTransition.Unhealthy; }

        if (_gaveUp)
            return new ConnectorLinkDecision(ConnectorLinkAction.None, statusTransition, s.Missing, unhealthyFor, _restarts);
        // Checked before spacing, so once the limit of restarts is recorded, the next confirmed
        // fault returns GiveUp exactly once. _gaveUp is never reset.
        if (_restarts >= _maxRestarts)
        {
            _gaveUp = true;
            return new ConnectorLinkDecision(ConnectorLinkAction.GiveUp, statusTransition, s.Missing, unhealthyFor, _restarts);
        }
        // With the defaults, a restart's 45 s grace plus 20 s confirm ends at 65 s, so spacing
        // still holds it back until 90 s.
        if (_lastRestart is { } last && nowUtc - last < _spacing)
            return new ConnectorLinkDecision(ConnectorLinkAction.None, statusTransition, s.Missing, unhealthyFor, _restarts);

        // The count only moves in RecordRestart. If the restart isn't carried out, the next tick
        // asks again with the same Attempt.
        return new ConnectorLinkDecision(ConnectorLinkAction.Restart, statusTransition, s.Missing, unhealthyFor, _restarts + 1);
    }

    /// <summary>Call once a restart the watchdog asked for has actually been carried out.</summary>
    public void RecordRestart(DateTime nowUtc)
    {
        _restarts++;
        _lastRestart = nowUtc;
        _graceUntil = nowUtc + _grace;
        _unhealthySince = null;
    }
}
