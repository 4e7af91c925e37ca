using System.Diagnostics;
using VelvaNor.Common;

namespace VelvaNor.Locker;

/// <summary>
/// <c>--probe-exit [exe] [seconds]</c>: watches every process of that name for the duration
/// through <see cref="ProcessExitProbe"/>, the way the session watchdog does, and reports
/// each exit with its exit code.
/// </summary>
public static class ProcessExitProbeCli
{
    /// <summary>
    /// Returns 0 when at least one exit was seen and every exit code was read, 3 otherwise
    /// (nothing exited, or an exit code could not be read).
    /// </summary>
    public static int Run(string exe, TimeSpan duration, Action<string> say)
    {
        // Process names carry no ".exe" and no folder.
        string name = Path.GetFileNameWithoutExtension(exe.Trim());
        say($"[probe-exit] watching {name} for {duration.TotalSeconds:0}s");
        var probes = new Dictionary<int, ProcessExitProbe>();
        int exits = 0, unknown = 0;
        var sw = Stopwatch.StartNew();
        try
        {
            while (true)
            {
                var running = new HashSet<int>();
                foreach (var p in Process.GetProcessesByName(name))
                {
                    running.Add(p.Id);
                    // Opened while the process is alive, so its exit code can be read after it is gone.
                    if (!probes.ContainsKey(p.Id))
                    {
                        probes[p.Id] = ProcessExitProbe.Open(p.Id);
                        say($"[probe-exit] {name} pid {p.Id} running");
                    }
                    p.Dispose();
                }
                foreach (var (pid, probe) in probes.ToList())
                {
                    if (running.Contains(pid) && probe.ExitCode is null) continue;
                    int? code = probe.ExitCode;
                    exits++;
                    if (code is null) unknown++;
                    say($"[probe-exit] {name} pid {pid} exited: {ProcessExitProbe.Describe(code)}");
                    probe.Dispose();
                    probes.Remove(pid);
                }
                if (sw.Elapsed >= duration) break;
                Thread.Sleep(250);
            }
        }
        finally
        {
            foreach (var probe in probes.Values) probe.Dispose();
        }
        say($"[probe-exit] done: {exits} exit(s) seen, {unknown} with an unknown code");
        return exits > 0 && unknown == 0 ? 0 : 3;
    }
}
