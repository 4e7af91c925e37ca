namespace VelvaNor.Common;

/// <summary>
/// What the visiting standby should do about the launch, judged on two facts:
/// whether GSPro has finished booting (app-driven, WebSocket) and whether
/// VTrack's launch monitor still fails the device check (device-driven, WMI).
///
/// The two facts are deliberately separate. They fail for different reasons,
/// and a bay installed without Uneekor has no WMI query that can ever succeed —
/// so gating the app's status message on the device would mean that bay never
/// releases, ever. Each fact releases the standby on its own.
/// </summary>
public static class StandbyPolicy
{
    /// <summary>
    /// Once the app has been reached, how long to hold open anyway. Covers the
    /// boot tail that "connected to the API" does not mean has finished —
    /// without it the standby can lower while the window behind it is still blank.
    /// </summary>
    public static readonly TimeSpan HoldAfterAppSeen = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Hard ceiling from the start of the launch. Past this the standby releases
    /// rather than holding the front door shut indefinitely on a slow boot, an
    /// unauthorised device, or a miscoded app port.
    /// </summary>
    public static readonly TimeSpan MaxWaitForApp = TimeSpan.FromSeconds(60);

    /// <summary>
    /// Once the app has been seen, neither the 60s ceiling nor the device flag applies. Example:
    /// launch at 0s, app seen at 55s, so the standby waits until 65s.
    /// </summary>
    public static StandbyDecision Decide(
        DateTime startedUtc, DateTime nowUtc, DateTime? appSeenUtc, bool deviceNotReady)
    {
        // deviceNotReady is only consulted before the app answers.
        if (appSeenUtc == null)
        {
            // GSPro has not answered yet. An unauthorised launch monitor is the only
            // thing that makes waiting longer pointless.
            if (deviceNotReady)
                return StandbyDecision.NeedsAssistance;

            // Strict less-than: at 59.9s the result is Wait, and at exactly 60s it is Release.
            return nowUtc - startedUtc < MaxWaitForApp
                ? StandbyDecision.Wait
                : StandbyDecision.Release;   // hard cap: never trap the bay
        }

        return nowUtc - appSeenUtc.Value < HoldAfterAppSeen
            ? StandbyDecision.Wait
            : StandbyDecision.Release;
    }

    /// <summary>
    /// Whether the launch monitor can stop the standby. A bay whose software is
    /// not the Uneekor Launcher has no launch monitor for the lock screen to
    /// manage, so its device check must never gate a standby that is waiting on
    /// an app that checks out fine.
    /// </summary>
    public static bool LaunchMonitorMatters(string sessionLaunchMode)
        => SessionAppLauncher.UsesUneekorLauncher(sessionLaunchMode);
}
