namespace VelvaNor.Common;

/// <summary>One decision of the watchdog.</summary>
public record WatchdogDecision(WatchdogAction Action, string Component, string Reason)
{
    /// <summary>The value every 'nothing to do' path returns.</summary>
    public static readonly WatchdogDecision Nothing = new(WatchdogAction.None, "", "");
}
