using System.Diagnostics;
using VelvaNor.Locker;
using Xunit;

namespace VelvaNor.Tests;

/// <summary>The Locker's part that runs without WPF: <c>--probe-exit</c> (ProcessExitProbeCli).</summary>
public class LockerTests
{
    private static string FindRepo(string dir) =>
        File.Exists(Path.Combine(dir, "VelvaNor.slnx")) ? dir : FindRepo(Path.GetDirectoryName(dir.TrimEnd('/', '\\'))!);

    [Fact]
    public async Task ProbeExit_ReportsTheStandInsExitCode_AndFailsWhenNothingExits()
    {
        // The GSPro stand-in, copied under a name of its own so other runs' GSPro processes stay out of the count.
        string configuration = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd('/', '\\')).Parent!.Name;
        string built = Path.Combine(FindRepo(AppContext.BaseDirectory), "stubs", "GSPro", "bin", configuration, "net10.0");
        string dir = Directory.CreateTempSubdirectory("velvanor-probe-").FullName;
        string ext = OperatingSystem.IsWindows() ? ".exe" : "";
        foreach (var file in Directory.GetFiles(built, "GSPro.*")) File.Copy(file, Path.Combine(dir, Path.GetFileName(file)));
        string exe = Path.Combine(dir, "GSProProbe" + ext);
        File.Copy(Path.Combine(built, "GSPro" + ext), exe);
        using var standIn = Process.Start(exe)!;
        try
        {
            var said = new List<string>();
            var run = Task.Run(() => ProcessExitProbeCli.Run("GSProProbe.exe", TimeSpan.FromSeconds(4), s => { lock (said) said.Add(s); }));
            await Task.Delay(1500);
            standIn.Kill();
            standIn.WaitForExit();

            Assert.Equal(0, await run);
            Assert.Contains($"[probe-exit] GSProProbe pid {standIn.Id} exited: {VelvaNor.Common.ProcessExitProbe.Describe(standIn.ExitCode)}", said);
            Assert.Equal(3, ProcessExitProbeCli.Run("GSProProbe", TimeSpan.FromSeconds(1), _ => { }));
        }
        finally
        {
            try { standIn.Kill(); } catch { }
            Directory.Delete(dir, true);
        }
    }
}
