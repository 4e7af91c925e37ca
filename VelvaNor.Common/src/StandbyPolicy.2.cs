using System;

namespace VelvaNor.Common;

/// <summary>
/// Decides how long a woken PC is held waiting for the session app to appear.
/// Pure logic with no clock of its own — the caller passes every timestamp.
/// </summary>
public static class StandbyPolicy
{
    /// <summary>
    /// How long to keep holding after the session app was first detected running.
    /// </summary>
    public static readonly TimeSpan HoldAfterAppSeen = TimeSpan.FromSeconds(10);

    /// <summary>Hard ceiling on how long to wait for the session app to appear.</summary>
    public static readonly TimeSpan MaxWaitForApp = TimeSpan.FromSeconds(60);

    /// <param name="appSeenUtc">
    /// When the session app was first detected running, or null if it has not been yet.
    /// </param>
    public static StandbyDecision Decide(DateTime startedUtc,
                                          DateTime nowUtc, DateTime? appSeenUtc,
                                          bool deviceNotReady)
    {
        // Once the app has been seen, only the 10 s hold counts, regardless of deviceNotReady or
        // the 60 s ceiling. Seen at 00:25, for example, it releases at 00:35.
        if (appSeenUtc is { } seen)
            return nowUtc - seen >= HoldAfterAppSeen ? StandbyDecision.Release : StandbyDecision.Wait;

        // A device that is not ready asks for assistance before the MaxWaitForApp check,
        // so help wins over a blind release.
        if (deviceNotReady)
            return StandbyDecision.NeedsAssistance;
        // Started at 12:00:00 with no app and the device ready, this releases from 12:01:00 on.
        return nowUtc - startedUtc >= MaxWaitForApp ? StandbyDecision.Release : StandbyDecision.Wait;
    }

    /// <summary>
    /// Whether the launch monitor is part of this bay's session-launch flow — true for the
    /// launch modes that use the Uneekor launcher.
    /// </summary>
    public static bool LaunchMonitorMatters(string? sessionLaunchMode)
        => SessionAppLauncher.UsesUneekorLauncher(sessionLaunchMode);
}
