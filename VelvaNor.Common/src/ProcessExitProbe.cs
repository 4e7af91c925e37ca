using System.Diagnostics;

namespace VelvaNor.Common;

/// <summary>
/// Holds a handle on one running process so its exit code can still be read after it is
/// gone. It must be opened while the process is alive; a probe outlives its process.
/// </summary>
public sealed class ProcessExitProbe : IDisposable
{
    private readonly Process? _process;
    private readonly bool _readable;

    private ProcessExitProbe(Process? process, bool readable = false) { _process = process; _readable = readable; }

    /// <summary>A probe on process <paramref name="pid"/>; one that could not be opened reports an unknown exit.</summary>
    public static ProcessExitProbe Open(int pid)
    {
        Process? process = null;
        try
        {
            process = Process.GetProcessById(pid);
            // Opening the handle now, while the process runs, is what lets ExitCode be read later.
            // Off Windows only the parent can learn an exit code (the runtime would say 0 for any
            // other process), so there the exit of a process this one did not start stays unknown.
            bool readable = OperatingSystem.IsWindows() || ParentOf(pid) == Environment.ProcessId;
            if (readable) _ = process.Handle;
            return new ProcessExitProbe(process, readable);
        }
        catch { process?.Dispose(); return new ProcessExitProbe(null); }
    }

    /// <summary>The exit code once the process has exited; null while it runs or when it cannot be read.</summary>
    public int? ExitCode
    {
        get
        {
            try { return _readable && _process is not null && _process.HasExited ? _process.ExitCode : null; }
            catch { return null; }
        }
    }

    /// <summary>"0 (normal)", "-1073741819 (0xC0000005)", or "unknown".</summary>
    public static string Describe(int? exitCode) => exitCode switch
    {
        null => "unknown",
        0 => "0 (normal)",
        int c => $"{c} (0x{c:X8})",
    };

    /// <summary>The parent process id from /proc (Linux), or null.</summary>
    private static int? ParentOf(int pid)
    {
        try { var stat = File.ReadAllText($"/proc/{pid}/stat"); return int.Parse(stat[(stat.LastIndexOf(')') + 2)..].Split(' ')[1]); }
        catch { return null; }
    }

    public void Dispose() => _process?.Dispose();
}
