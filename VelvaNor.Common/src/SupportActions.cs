using System.Diagnostics;

namespace VelvaNor.Common;

/// <summary>The outcome of one support action. <paramref name="Message"/> is the customer-facing line.</summary>
public record SupportActionResult(bool Ok, string Message, string Detail);

/// <summary>
/// Runs an action the customer chose themselves. Small on purpose: a customer
/// action touches the bay exactly as much as the admin's own
/// <see cref="SessionAppLauncher"/> restarts do, and no more.
/// </summary>
public static class SupportActions
{
    /// <summary>What the customer sees once the bay is back.</summary>
    public const string SuccessMessage = "You're good to go.";

    /// <summary>
    /// The line every failure shows. A customer stuck at this bay wants a
    /// person, so it gives the help number when one is configured and sends
    /// them to staff otherwise — not a code to write down.
    /// </summary>
    public static string FailureMessage(AppConfig config)
        => string.IsNullOrWhiteSpace(config.SupportHelpPhone)
            ? "We couldn't fix that automatically — please ask a member of staff."
            : $"We couldn't fix that automatically — please call {config.SupportHelpPhone}.";

    /// <summary>
    /// How long a customer tap is allowed to hold the screen up for. Restarting
    /// the simulator software can take close to a minute, so this leaves a wide
    /// margin: a real but slow fix is worth more than a fast "could not restart".
    /// </summary>
    public static readonly TimeSpan CustomerBudget = TimeSpan.FromMinutes(2);

    /// <summary>
    /// Runs an action for a caller that cannot afford an unbounded block.
    /// <para>
    /// Works by running the whole thing on a background thread and giving up
    /// waiting after <paramref name="budget"/>. The action itself is not
    /// killed at that point — <see cref="Run"/> carries on and writes its own
    /// <see cref="ActivityLog"/> entry, with whatever its real outcome turns out
    /// to be. The customer gets a clean, predictable answer either way.
    /// </para>
    /// </summary>
    public static SupportActionResult RunBounded(
        AppConfig config, SupportMenuItem item, TimeSpan budget)
    {
        // Run catches its own exceptions, so the task normally completes with a result rather than
        // faulting.
        Task<SupportActionResult> task = Task.Run(() => Run(config, item));
        // Result does not block here, because Wait has already returned true.
        if (task.Wait(budget)) return task.Result;

        // Leave a trace too: when this fires there is no acknowledgement at all
        // from the action for a while afterwards, so the log is the only way to
        // tell "still working" apart from someone tapping again by hand.
        try
        {
            // The budget is printed without decimals, e.g. "120s" for CustomerBudget.
            ActivityLog.Write("support.action",
                $"Support: '{item.Label}' still running after {budget.TotalSeconds:0}s — customer told to "
                + "get help; its outcome is logged when it finishes.", Severity.Error);
        }
        catch { /* never let a log write throw out of a recovery path */ }

        // Reports failure to the customer even though the action may still succeed later; its real
        // outcome reaches only the log.
        return new SupportActionResult(
            false, FailureMessage(config), $"timed out after {budget.TotalSeconds:0}s");
    }

    /// <summary>
    /// The action does what it says and every failure comes back as a message
    /// the customer can act on; an exception from a restart is reported, not
    /// thrown.
    /// </summary>
    public static SupportActionResult Run(AppConfig config, SupportMenuItem item)
    {
        // Validated again at the point of use, so a caller passing an unvetted item still cannot
        // run an unknown or wrong-mode action.
        string action = SupportActionCatalog.Normalize(item.Action);
        if (action == "") return Log(config, item, false, $"'{item.Action}' is not a support action.");
        if (!SupportActionCatalog.SupportedInMode(action, config.SessionLaunchMode))
            return Log(config, item, false, $"{action} cannot run on a bay whose launch mode is {config.SessionLaunchMode}.");

        // No stopwatch here, so this log line has no elapsed time and never gets launcher
        // diagnostics.
        if (action == SupportActionCatalog.ShowHelp)
            return Log(config, item, true, "ShowHelp");   // nothing to run — the lead area shows the message

        // Started after validation, so the elapsed time covers only the restart itself.
        Stopwatch? sw = Stopwatch.StartNew();
        try
        {
            switch (action)
            {
                case SupportActionCatalog.RestartConnector:
                    (bool connectorOk, string connectorDetail) = SessionAppLauncher.RestartConnector(config);
                    return Log(config, item, connectorOk, connectorDetail, sw);

                case SupportActionCatalog.RestartGsPro:
                    (bool gsProOk, string gsProDetail) = SessionAppLauncher.RestartSessionApp(config);
                    return Log(config, item, gsProOk, gsProDetail, sw);

                case SupportActionCatalog.RestartUneekorView:
                    (bool viewOk, string viewDetail) = SessionAppLauncher.RestartView(config);
                    return Log(config, item, viewOk, viewDetail, sw);

                case SupportActionCatalog.RestartAll:
                    (bool allOk, string allDetail) = SessionAppLauncher.RestartEverything(config);
                    return Log(config, item, allOk, allDetail, sw);

                // Reached only by a catalog name with no case above. It is logged without timing.
                default:
                    return Log(config, item, false, $"{action} is not implemented.");
            }
        }
        catch (Exception ex)
        {
            // Passing sw keeps the failure timed and makes it eligible for launcher diagnostics.
            return Log(config, item, false, "ERROR: " + ex.Message, sw);
        }
    }

    /// <summary>
    /// Launcher diagnostics are added only for a failure that carries a stopwatch (an attempted
    /// restart) on a Uneekor launcher bay. Validation failures log without them.
    /// </summary>
    private static SupportActionResult Log(AppConfig config, SupportMenuItem item, bool ok, string detail, Stopwatch? sw = null)
    {
        // A failed restart is the exact evidence an engineer needs, so the state
        // of the launcher processes is captured while it can still be read.
        string elapsed = sw == null ? "" : $" in {sw.Elapsed.TotalSeconds:0.0}s";
        // When the name does not normalize, the log shows the raw item.Action instead.
        string action = SupportActionCatalog.Normalize(item.Action);
        string result = ok ? "OK" : "FAILED";

        if (!ok && sw != null && SessionAppLauncher.UsesUneekorLauncher(config.SessionLaunchMode))
        {
            try { detail += "\n" + UneekorLauncherClient.DescribeLauncherProcesses(); }
            catch { /* diagnostics must never turn a failed action into a crash */ }
        }

        try
        {
            ActivityLog.Write("support.action",
                $"Support: '{item.Label}' -> {(action == "" ? item.Action : action)}: {result}{elapsed} ({detail})",
                ok ? Severity.Info : Severity.Error);
        }
        catch { /* logging must never throw out of a customer path */ }

        // Detail, including any diagnostics, goes back to the caller. The customer-facing Message
        // is only ever one of the two fixed lines.
        return new SupportActionResult(ok, ok ? SuccessMessage : FailureMessage(config), detail);
    }
}
