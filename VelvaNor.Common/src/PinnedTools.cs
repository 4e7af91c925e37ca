using System.Security.Cryptography;

namespace VelvaNor.Common;

/// <summary>
/// A third-party executable the kiosk downloads and runs on its own. Pinning pairs the version
/// with the checksum of the exact file at that version, taken from that tool's official
/// release asset. That checksum is our only supply-chain control for these, so a mismatch means
/// "don't run it", not "retry".
/// </summary>
public sealed record PinnedTool(string Name, string Version, string Url, string Sha256);

/// <summary>
/// The hash covers the whole byte array in memory, exactly as downloaded.
/// </summary>
public static class PinnedTools
{
    /// <summary>SHA-256 of the downloaded file, lower-case hex.</summary>
    public static string ComputeSha256(byte[] data)
        => Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();

    /// <summary>
    /// True when the data matches the pin. A mismatch is the one result that is NOT a mere warning:
    /// the caller must keep the existing binary and discard this one.
    /// </summary>
    public static bool Verify(PinnedTool tool, byte[] data, out string detail)
    {
        // An empty download is rejected before hashing, giving a clearer detail than a checksum
        // mismatch.
        if (data.Length == 0)
        {
            detail = $"{tool.Name} {tool.Version}: download was empty";
            return false;
        }
        string got = ComputeSha256(data);
        // The comparison ignores case, so an upper-case pin still matches the lower-case computed
        // hex.
        if (string.Equals(got, tool.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            // On success only the first 16 hex characters are shown. On failure both full values
            // are shown so they can be compared.
            detail = $"{tool.Name} {tool.Version} verified ({data.Length:N0} bytes, sha256 {got[..16]}…)";
            return true;
        }
        detail = $"{tool.Name} {tool.Version} FAILED verification — expected sha256 {tool.Sha256}, got {got} ({data.Length:N0} bytes). " +
                 $"Refusing to install it. Source: {tool.Url}";
        return false;
    }

    // Pins — refresh deliberately and bump version, URL and checksum as one set.

    public static readonly PinnedTool YtDlp = new(
        "yt-dlp", "2026.08.19",
        "https://github.com/yt-dlp/yt-dlp/releases/download/2026.08.19/yt-dlp.exe",
        "66674953fe251b89f4d08c5f0e35e0728679bd67ab3d7d05c0562af101dd3e7a");

    /// <summary>
    /// For archive downloads the checksum is of the archive as fetched, not of anything extracted
    /// from it.
    /// </summary>
    public static readonly PinnedTool FFmpeg = new(
        "FFmpeg", "9.0.2 essentials (gyan.dev)",
        "https://github.com/GyanD/codexffmpeg/releases/download/9.0.2/ffmpeg-9.0.2-essentials_build.zip",
        "60f467265b1e312373dbcd92200c2618a74850f98d3d078e94296bb3fa2047ba");

    /// <summary>
    /// As with FFmpeg, this pins the downloaded archive itself.
    /// </summary>
    public static readonly PinnedTool Deno = new(
        "Deno", "v2.9.6",
        "https://github.com/denoland/deno/releases/download/v2.9.6/deno-x86_64-pc-windows-msvc.zip",
        "15e5300b0ba3c3695a7621d90160a746ec9e710228cee639afa9d580f6e3cd11");
}
