using System;
using System.Diagnostics;
using System.Threading.Tasks;

namespace VelvaNor.Common;

/// <summary>
/// The result of a support action.
/// </summary>
/// <param name="Ok">Whether the action succeeded.</param>
/// <param name="Message">What the customer sees.</param>
/// <param name="Detail">The mechanism detail, for the log — never shown to the customer.</param>
public record SupportActionResult(bool Ok, string Message, string Detail);

/// <summary>
/// Executes one support-overlay action through the session launcher's restart verbs and logs
/// the outcome to the activity log.
/// </summary>
public static class SupportActions
{
    public const string SuccessMessage = "You're good to go.";

    /// <summary>
    /// The customer sentence for a failed support action, naming the help number when one is
    /// configured.
    /// </summary>
    public static string FailureMessage(AppConfig config) =>
        string.IsNullOrWhiteSpace(config.SupportHelpPhone)
            ? "We couldn't fix that automatically — please ask a member of staff."
            : "We couldn't fix that automatically — please call " + config.SupportHelpPhone + ".";

    /// <summary>
    /// The customer-facing time budget for a support action.
    /// </summary>
    public static readonly TimeSpan CustomerBudget = TimeSpan.FromMinutes(2);

    /// <summary>
    /// <see cref="Run"/> bounded by <paramref name="budget"/>: past it the customer is told to
    /// get help, while the action keeps running and logs its own outcome when it finishes.
    /// </summary>
    public static SupportActionResult RunBounded(AppConfig config, SupportMenuItem item, TimeSpan budget)
    {
        // The action runs on the thread pool so the wait can be bounded. It is not cancelled when
        // the budget runs out.
        var work = Task.Run(() => Run(config, item));

        if (work.Wait(budget))
            return work.Result;

        try
        {
            // This entry comes before the outcome entry that Run writes when the action eventually
            // finishes.
            ActivityLog.Write("support.action",
                $"Support: '{item.Label}' still running after {budget.TotalSeconds:0}s — customer told to get help; " +
                $"its outcome is logged when it finishes.", Severity.Error);
        }
        catch { /* logging never blocks the customer's flow */ }

        return new SupportActionResult(false, FailureMessage(config),
            $"timed out after {budget.TotalSeconds:0}s");
    }

    public static SupportActionResult Run(AppConfig config, SupportMenuItem item)
    {
        // Unknown and unsupported actions are logged without a stopwatch, so they carry no elapsed
        // time and no launcher diagnostics.
        var action = SupportActionCatalog.Normalize(item.Action);
        if (action == "")
            return Log(config, item, false, $"'{item.Action}' is not a support action.");

        // Defense in depth: refuse an action the bay's launch mode cannot perform.
        if (!SupportActionCatalog.SupportedInMode(action, config.SessionLaunchMode))
            return Log(config, item, false, $"{action} cannot run on a bay whose launch mode is {config.SessionLaunchMode}.");

        // ShowHelp touches no process here; it is logged as a success.
        if (action == SupportActionCatalog.ShowHelp)
            return Log(config, item, true, "ShowHelp");

        // Passing this stopwatch to Log marks the call as a restart attempt. That adds the elapsed
        // time and, on failure, allows launcher diagnostics.
        var sw = Stopwatch.StartNew();
        try
        {
            switch (action)
            {
                case SupportActionCatalog.RestartConnector:
                {
                    var (startOk, msg) = SessionAppLauncher.RestartConnector(config);
                    return Log(config, item, startOk, msg, sw);
                }

                case SupportActionCatalog.RestartGsPro:
                {
                    var (started, msg) = SessionAppLauncher.RestartSessionApp(config);
                    return Log(config, item, started, msg, sw);
                }

                case SupportActionCatalog.RestartUneekorView:
                {
                    var (started, msg) = SessionAppLauncher.RestartView(config);
                    return Log(config, item, started, msg, sw);
                }

                case SupportActionCatalog.RestartAll:
                {
                    var (started, msg) = SessionAppLauncher.RestartEverything(config);
                    return Log(config, item, started, msg, sw);
                }

                default:
                    // No stopwatch here, so this failure gets no elapsed time and no launcher
                    // diagnostics.
                    return Log(config, item, false, $"{action} is not implemented.");
            }
        }
        catch (Exception ex)
        {
            // An exception from a restart verb becomes a failed result. Its message goes to the
            // detail only.
            return Log(config, item, false, $"ERROR: {ex.Message}", sw);
        }
    }

    private static SupportActionResult Log(AppConfig config, SupportMenuItem item, bool ok, string detail, Stopwatch sw = null)
    {
        // A restart taking 12.34 s logs as " in 12.3s"; calls without a stopwatch log no time.
        var elapsed = sw == null ? "" : $" in {sw.Elapsed.TotalSeconds:0.0}s";
        // The log names the canonical action, or the raw text when the action is not in the
        // catalog.
        var canonical = SupportActionCatalog.Normalize(item.Action);
        var verdict = ok ? "OK" : "FAILED";
        // On a failed restart on a Uneekor launcher bay, attach the launcher process details.
        if (!ok && sw != null && SessionAppLauncher.UsesUneekorLauncher(config.SessionLaunchMode))
        {
            try { detail = $"{detail}\n{UneekorLauncherClient.DescribeLauncherProcesses()}"; }
            catch { /* diagnostics are best-effort — the failure verdict stands alone */ }
        }

        try
        {
            const string eventSource = "support.action";
            ActivityLog.Write(eventSource,
                $"Support: '{item.Label}' -> {(canonical == "" ? item.Action : canonical)}: {verdict}{elapsed} ({detail})",
                ok ? Severity.Info : Severity.Error);
        }
        catch { /* logging never blocks the customer's flow */ }

        // The customer sees only the generic success text or FailureMessage. The launcher's own
        // message stays in Detail.
        return new SupportActionResult(ok,
            ok ? SuccessMessage : FailureMessage(config), detail);
    }
}
