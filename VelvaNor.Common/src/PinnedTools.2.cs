using System.Security.Cryptography;

namespace VelvaNor.Common;

/// <summary>An exact tool version to install, pinned by content hash.</summary>
public sealed record PinnedTool(string Name, string Version, string Url, string Sha256);

/// <summary>The tools the installer fetches, and how to check what comes back.</summary>
public static class PinnedTools
{
    /// <summary>Lowercase hex SHA-256 of the data.</summary>
    public static string ComputeSha256(byte[] data) =>
        Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();

    /// <summary>
    /// Checks a downloaded blob against its pinned hash. On mismatch the blob must not be installed.
    /// </summary>
    public static bool Verify(PinnedTool tool, byte[] data, out string detail)
    {
        // An empty download is refused before hashing, with its own message, so it never reaches
        // the hash comparison.
        if (data.Length == 0)
        {
            detail = tool.Name + " " + tool.Version + ": download was empty";
            return false;
        }

        var actual = ComputeSha256(data);
        // Comparison ignores case, so a pinned hash written in upper-case hex still matches the
        // lower-case computed one.
        if (string.Equals(actual, tool.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            // Only the first 16 hex characters of the hash go into the success message.
            detail = $"{tool.Name} {tool.Version} verified ({data.Length:N0} bytes, sha256 {actual[..16]}…)";
            return true;
        }

        // On failure both full hashes and the source URL are reported, so the mismatch can be
        // checked by hand.
        detail = $"{tool.Name} {tool.Version} FAILED verification — expected sha256 {tool.Sha256}, got {actual} ({data.Length:N0} bytes). Refusing to install it. " +
                 $"Source: {tool.Url}";
        return false;
    }

    // --- pinned versions ---------------------------------------------------
    // Bumping a version means updating both URL and SHA-256 together. The hash is what
    // saves us if the release asset is replaced.

    public static readonly PinnedTool YtDlp = new(
        "yt-dlp", "2026.08.19",
        "https://github.com/yt-dlp/yt-dlp/releases/download/2026.08.19/yt-dlp.exe",
        "66674953fe251b89f4d08c5f0e35e0728679bd67ab3d7d05c0562af101dd3e7a");

    /// <summary>
    /// The version string is free text for messages only; the URL and hash are what pin the exact
    /// file.
    /// </summary>
    public static readonly PinnedTool FFmpeg = new(
        "FFmpeg", "9.0.2 essentials (gyan.dev)",
        "https://github.com/GyanD/codexffmpeg/releases/download/9.0.2/ffmpeg-9.0.2-essentials_build.zip",
        "60f467265b1e312373dbcd92200c2618a74850f98d3d078e94296bb3fa2047ba");

    // The JavaScript runtime yt-dlp uses to clear YouTube's bot checks (`--js-runtimes deno`).
    public static readonly PinnedTool Deno = new(
        "Deno", "v2.9.6",
        "https://github.com/denoland/deno/releases/download/v2.9.6/deno-x86_64-pc-windows-msvc.zip",
        "15e5300b0ba3c3695a7621d90160a746ec9e710228cee639afa9d580f6e3cd11");
}
