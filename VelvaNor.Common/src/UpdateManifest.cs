namespace VelvaNor.Common;

/// <summary>What the update server says is the latest installer: its version, SHA-256 and size in bytes.</summary>
public sealed record UpdateManifest(string Version, string Sha256, long Size);
