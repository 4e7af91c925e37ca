using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using VelvaNor.Common;
using Xunit;

namespace VelvaNor.Tests;

/// <summary>UpdateService against a small update server on 127.0.0.1, and the pinned-tool check.</summary>
public class UpdateServiceTests : IDisposable
{
    private readonly HttpListener _server = new();
    private readonly Dictionary<string, byte[]> _files = new();
    private readonly string _url;

    public UpdateServiceTests()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        _url = $"http://127.0.0.1:{port}";
        _server.Prefixes.Add(_url + "/");
        _server.Start();
        _ = Task.Run(async () =>
        {
            while (_server.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await _server.GetContextAsync(); } catch { return; }
                var path = ctx.Request.Url!.AbsolutePath;
                if (_files.TryGetValue(path, out var body)) await ctx.Response.OutputStream.WriteAsync(body);
                else ctx.Response.StatusCode = 404;
                ctx.Response.Close();
            }
        });
    }

    public void Dispose() => _server.Close();

    private static byte[] InstallerZip(string version, byte[] exe)
    {
        var ms = new MemoryStream();
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, leaveOpen: true))
        using (var s = zip.CreateEntry($"VelvaNor_Setup_v{version}.exe").Open())
            s.Write(exe);
        return ms.ToArray();
    }

    private UpdateManifest Publish(string version, byte[] exe)
    {
        var zip = InstallerZip(version, exe);
        var sha = Convert.ToHexString(SHA256.HashData(zip));   // upper case on the wire
        _files["/api/latest-version"] = Encoding.UTF8.GetBytes($$"""{"version":"{{version}}","sha256":"{{sha}}","size":{{zip.Length}}}""");
        _files[$"/static/VelvaNor_Setup_v{version}.zip"] = zip;
        return new UpdateManifest(version, sha.ToLowerInvariant(), zip.Length);
    }

    [Fact]
    public async Task FetchesTheManifest_DownloadsAndVerifiesTheInstaller()
    {
        var exe = Encoding.UTF8.GetBytes("installer bytes");
        var published = Publish("1.3.0", exe);
        var updates = new UpdateService(_url + "/");

        var m = await updates.FetchManifestAsync();
        Assert.Equal(published, m);
        Assert.True(UpdateService.IsNewer(m.Version, new Version(1, 2)));

        var progress = new List<double>();
        var path = await updates.DownloadAndVerifyAsync(m, new SyncProgress(progress));

        Assert.Equal("VelvaNor_Setup_v1.3.0.exe", Path.GetFileName(path));
        Assert.Equal(exe, File.ReadAllBytes(path));
        Assert.Equal(1.0, progress[^1]);
    }

    [Fact]
    public async Task RefusesAWrongChecksumOrSize_AndAServerError()
    {
        var m = Publish("1.3.0", new byte[] { 1, 2, 3 });
        var updates = new UpdateService(_url);

        var sha = await Assert.ThrowsAsync<InvalidOperationException>(() => updates.DownloadAndVerifyAsync(m with { Sha256 = new string('0', 64) }));
        Assert.Contains("checksum", sha.Message);
        var size = await Assert.ThrowsAsync<InvalidOperationException>(() => updates.DownloadAndVerifyAsync(m with { Size = m.Size + 1 }));
        Assert.Contains($"{m.Size} bytes", size.Message);
        Assert.Empty(Directory.GetFiles(UpdateService.WorkDir));

        _files.Remove("/api/latest-version");
        var missing = await Assert.ThrowsAsync<InvalidOperationException>(() => updates.FetchManifestAsync());
        Assert.Contains("404", missing.Message);
    }

    [Theory]
    [InlineData("""{"version":"1.2","sha256":"{sha}","size":5}""")]
    [InlineData("""{"version":"../1.2.3","sha256":"{sha}","size":5}""")]
    [InlineData("""{"version":"1.2.3","sha256":"abc","size":5}""")]
    [InlineData("""{"version":"1.2.3","sha256":"{sha}","size":"5"}""")]
    [InlineData("""{"version":"1.2.3","sha256":"{sha}"}""")]
    public void ParseManifest_RefusesAnythingButAPlainVersionChecksumAndSize(string json)
        => Assert.Throws<InvalidOperationException>(() => UpdateService.ParseManifest(json.Replace("{sha}", new string('a', 64))));

    [Theory]
    [InlineData("1.2.0", "1.2", false)]
    [InlineData("1.2.1", "1.2", true)]
    [InlineData("1.10.0", "1.9.9", true)]
    [InlineData("1.2.3", "1.2.3", false)]
    [InlineData("latest", "1.0", false)]
    public void IsNewer(string latest, string current, bool expected)
        => Assert.Equal(expected, UpdateService.IsNewer(latest, Version.Parse(current)));

    [Fact]
    public void TakeResult_HandsTheOutcomeOverOnce()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(UpdateService.ResultPath)!);
        File.WriteAllText(UpdateService.ResultPath, "OK 1.3.0\r\n");

        Assert.Equal("OK 1.3.0", UpdateService.TakeResult());
        Assert.Null(UpdateService.TakeResult());
    }

    [Fact]
    public void PinnedTools_RunOnlyTheExactPinnedFile()
    {
        var data = Encoding.UTF8.GetBytes("yt-dlp build");
        var pin = PinnedTools.YtDlp with { Sha256 = PinnedTools.ComputeSha256(data).ToUpperInvariant() };

        Assert.True(PinnedTools.Verify(pin, data, out _));
        Assert.False(PinnedTools.Verify(pin, Encoding.UTF8.GetBytes("yt-dlp build!"), out var detail));
        Assert.Contains("FAILED verification", detail);
        Assert.False(PinnedTools.Verify(pin, Array.Empty<byte>(), out detail));
        Assert.Contains("download was empty", detail);
        Assert.False(PinnedTools.Verify(PinnedTools.YtDlp, data, out _));
    }

    /// <summary>Progress&lt;T&gt; posts to the thread pool; this records in order.</summary>
    private sealed class SyncProgress(List<double> into) : IProgress<double>
    {
        public void Report(double value) => into.Add(value);
    }
}
