using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace VelvaNor.Common;

/// <summary>
/// Asks the server for the newest version, downloads and verifies its installer, and
/// hands it to an unattended install that records its own outcome.
/// </summary>
public sealed class UpdateService
{
    private static readonly Regex VersionRx = new(@"^\d+\.\d+\.\d+$", RegexOptions.Compiled);
    private static readonly Regex Sha256Rx = new("^[0-9a-f]{64}$", RegexOptions.Compiled);

    private readonly HttpClient _http;
    private readonly string _serverUrl;

    public UpdateService(string serverUrl = "https://updates.example", HttpClient? http = null)
    {
        // Trimmed so the paths appended below never produce a double slash.
        _serverUrl = serverUrl.TrimEnd('/');
        _http = http ?? new HttpClient { Timeout = TimeSpan.FromMinutes(15) };
    }

    /// <summary>The result of the install script. Outside WorkDir on
    /// purpose: that folder is deleted at the start of every download, and the result must
    /// outlive the process that wrote it. In the user's own folder, so that the unelevated
    /// monitor may delete what the elevated script wrote.</summary>
    public static string ResultPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "VelvaNor", "update-result.txt");
    public static string WorkDir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "VelvaNor", "Update");

    public async Task<UpdateManifest> FetchManifestAsync(CancellationToken ct = default)
    {
        using var resp = await _http.GetAsync($"{_serverUrl}/api/latest-version", ct);
        if (!resp.IsSuccessStatusCode)
            throw new InvalidOperationException($"updates.example answered {(int)resp.StatusCode} when asked for the newest version.");
        return ParseManifest(await resp.Content.ReadAsStringAsync(ct));
    }

    /// <summary>Public so it can be tested without a network: a manifest is parsed, not
    /// deserialised, because a bad version here names a file we then download and run.</summary>
    public static UpdateManifest ParseManifest(string json)
    {
        using var doc = JsonDocument.Parse(json);
        var r = doc.RootElement;
        var version = r.TryGetProperty("version", out var v) ? v.GetString() ?? "" : "";
        // Lowercased so an uppercase checksum still passes the lowercase-only pattern and matches
        // Sha256Of.
        var sha = r.TryGetProperty("sha256", out var s) ? (s.GetString() ?? "").ToLowerInvariant() : "";
        // A missing or non-integer size becomes 0 and is refused below.
        var size = r.TryGetProperty("size", out var z) && z.TryGetInt64(out var size0) ? size0 : 0;

        // Anything that is not a plain version is refused rather than cleaned: the string
        // is about to become "VelvaNor_Setup_v{version}.zip" on disk.
        if (!VersionRx.IsMatch(version))
            throw new InvalidOperationException($"The server sent an invalid version: '{version}'.");
        if (!Sha256Rx.IsMatch(sha))
            throw new InvalidOperationException("The server sent an invalid checksum for the installer.");
        if (size <= 0)
            throw new InvalidOperationException("The server sent an invalid installer size.");

        return new UpdateManifest(version, sha, size);
    }

    /// <summary>A current version without a build number counts as build 0.</summary>
    public static bool IsNewer(string latest, Version current)
    {
        // An unparseable latest version is never offered as an update.
        if (!Version.TryParse(latest, out var l)) return false;
        // A two-part Version has Build -1; clamping makes 1.2 compare as 1.2.0, so a latest of
        // "1.2.0" is not newer, while "1.2.1" is.
        var c = new Version(current.Major, current.Minor, Math.Max(0, current.Build));
        return l > c;
    }

    /// <summary>Throws with a reason rather than returning an installer that is
    /// half-downloaded or unverified.</summary>
    public async Task<string> DownloadAndVerifyAsync(UpdateManifest m, IProgress<double>? progress = null,
                                                     CancellationToken ct = default)
    {
        // Starting from an empty folder means extraction cannot collide with files from an earlier
        // attempt, and no stale installer can be found below.
        if (Directory.Exists(WorkDir))
            Directory.Delete(WorkDir, true);
        Directory.CreateDirectory(WorkDir);
        var zipPath = Path.Combine(WorkDir, $"VelvaNor_Setup_v{m.Version}.zip");

        // ResponseHeadersRead streams the body to disk as it arrives instead of buffering the
        // whole installer in memory, which is also what lets progress be reported.
        using (var resp = await _http.GetAsync(
                   $"{_serverUrl}/static/VelvaNor_Setup_v{m.Version}.zip", HttpCompletionOption.ResponseHeadersRead, ct))
        {
            if (!resp.IsSuccessStatusCode)
                throw new InvalidOperationException($"updates.example answered {(int)resp.StatusCode} for the installer download.");
            await using var src = await resp.Content.ReadAsStreamAsync(ct);
            await using var dst = File.Create(zipPath);
            var buf = new byte[1 << 20];
            long done = 0;
            for (int n; (n = await src.ReadAsync(buf, ct)) > 0;)
            {
                await dst.WriteAsync(buf.AsMemory(0, n), ct);
                done += n;
                // The cap keeps progress at 1.0 if the body runs longer than the announced size;
                // ParseManifest guarantees Size is positive, so this never divides by zero.
                progress?.Report(Math.Min(1.0, (double)done / m.Size));
            }
        }

        // The size is checked before the hash because it is cheap and catches a truncated
        // download.
        var got = new FileInfo(zipPath).Length;
        if (got != m.Size)
        {
            File.Delete(zipPath);
            throw new InvalidOperationException($"The download is {got} bytes; the server says the installer is {m.Size}.");
        }
        if (!string.Equals(Sha256Of(zipPath), m.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            File.Delete(zipPath);
            throw new InvalidOperationException("The downloaded installer does not match its checksum, so it was discarded. Try again.");
        }

        var dir = Path.Combine(WorkDir, "x");
        ZipFile.ExtractToDirectory(zipPath, dir);
        // Only the top level of the archive is searched, for exactly this file name.
        var exe = Directory.GetFiles(dir, $"VelvaNor_Setup_v{m.Version}.exe").FirstOrDefault();
        if (exe == null) throw new InvalidOperationException($"The download did not contain VelvaNor_Setup_v{m.Version}.exe.");
        return exe;
    }

    public static string Sha256Of(string path)
    {
        using var fs = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(fs)).ToLowerInvariant();
    }

    /// <summary>
    /// Hands the unattended install to a detached, elevated PowerShell script, which records
    /// the outcome in ResultPath and then starts the monitor again.
    /// </summary>
    public static void LaunchInstaller(string installerExe, string version, string installDir)
    {
        var log = Path.Combine(WorkDir, "install.log");
        var monitor = Path.Combine(installDir, "VelvaNor.Monitor.exe");
        var ps1 = Path.Combine(WorkDir, "apply-update.ps1");
        var sb = new System.Text.StringBuilder();
        sb.AppendLine("$ErrorActionPreference = 'Stop'");
        sb.AppendLine($"$result = '{ResultPath.Replace("'", "''")}'");
        sb.AppendLine("try {");
        // PowerShell single-quoted strings escape a quote by doubling it, so a path such as one
        // under a user's name with an apostrophe stays one argument.
        sb.AppendLine($"  $p = Start-Process '{installerExe.Replace("'", "''")}' -ArgumentList '/VERYSILENT','/SUPPRESSMSGBOXES','/NORESTART','/LOG=\"{log.Replace("'", "''")}\"' -Wait -PassThru");
        // Exit 0 is the installer reporting that it ran - verified against the log, not assumed.
        sb.AppendLine($"  $ok = ($p.ExitCode -eq 0) -and (Select-String -Path '{log.Replace("'", "''")}' -CaseSensitive -Pattern '\\sInstallation process succeeded' -Quiet)");
        sb.AppendLine($"  if ($ok) {{ 'OK {version.Replace("'", "''")}' | Out-File $result -Encoding utf8 }} else {{ (\"FAIL installer exit code $($p.ExitCode); see \" + '{log.Replace("'", "''")}') | Out-File $result -Encoding utf8 }}");
        sb.AppendLine("} catch { \"FAIL $($_.Exception.Message)\" | Out-File $result -Encoding utf8 }");
        // The monitor is started again whatever the outcome, through explorer.exe so that it
        // does not inherit this script's elevation.
        sb.AppendLine($"explorer.exe '{monitor.Replace("'", "''")}'");
        // PowerShell reads a BOM-less file as the ANSI codepage, and the installer path is,
        // more often than not, under a user's own name.
        File.WriteAllText(ps1, sb.ToString(), new System.Text.UTF8Encoding(encoderShouldEmitUTF8Identifier: true));
        // Verb "runas" only takes effect with UseShellExecute set; it prompts for elevation, and
        // Start throws if that is declined.
        Process.Start(new ProcessStartInfo
        {
            FileName = "powershell.exe",
            Arguments = $"-NoProfile -ExecutionPolicy Bypass -WindowStyle Hidden -File \"{ps1}\"",
            UseShellExecute = true, Verb = "runas", WindowStyle = ProcessWindowStyle.Hidden
        });
    }

    /// <summary>Consumes whatever the install script wrote. Null while it has not
    /// finished; at most once, so one attempt can never announce two outcomes.</summary>
    public static string? TakeResult()
    {
        try
        {
            // Any failure to read or delete, such as the script still holding the file, is treated
            // as not finished yet, so a later call can try again.
            if (!File.Exists(ResultPath)) return null;
            var s = File.ReadAllText(ResultPath).Trim();
            File.Delete(ResultPath);
            return s.Length == 0 ? null : s;
        }
        catch { return null; }
    }
}
