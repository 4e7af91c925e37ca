using System.Security.Cryptography;
using System.Text;

namespace VelvaNor.Common;

/// <summary>
/// Hashing for the kiosk's two secrets — the staff password and the member unlock code.
///
/// Stored format: pbkdf2-sha256$&lt;iterations&gt;$&lt;salt base64&gt;$&lt;hash base64&gt;
///
/// Backward compatible: a value without the prefix is treated as a legacy plaintext secret, so
/// an existing config keeps working and can be upgraded to a hash
/// (<see cref="MigratePlaintext"/>).
/// </summary>
public static class Credentials
{
  /// <summary>
  /// The trailing '$' makes a stored value split into exactly four parts: prefix, iterations, salt
  /// and hash.
  /// </summary>
  private const string Prefix = "pbkdf2-sha256$";
  private const int Iterations = 100_000;
  private const int SaltBytes = 16;
  private const int HashBytes = 32;

  public const string DefaultAdminPassword = "admin123";
  public const string DefaultUnlockCode = "1234";

  /// <summary>True if the stored admin password is still the factory default (matches by hash or legacy plaintext).</summary>
  public static bool IsDefaultAdminPassword(string? stored) => Verify(stored, DefaultAdminPassword);

  /// <summary>True if the stored unlock code is still the factory default (matches by hash or legacy plaintext).</summary>
  public static bool IsDefaultUnlockCode(string? stored) => Verify(stored, DefaultUnlockCode);

  public static bool IsHashed(string? stored) =>
    stored is not null && stored.StartsWith(Prefix, StringComparison.Ordinal);

  /// <summary>
  /// Each call draws a fresh random salt, so the same secret hashes differently every time. Compare
  /// with Verify, never by string equality.
  /// </summary>
  public static string Hash(string secret)
  {
    var salt = RandomNumberGenerator.GetBytes(SaltBytes);
    var hash = Rfc2898DeriveBytes.Pbkdf2(
      Encoding.UTF8.GetBytes(secret), salt, Iterations, HashAlgorithmName.SHA256, HashBytes);
    // 16 salt bytes give 24 base64 characters, and 32 hash bytes give 44.
    return $"{Prefix}{Iterations}${Convert.ToBase64String(salt)}${Convert.ToBase64String(hash)}";
  }

  /// <summary>Constant-time check. Accepts both the hashed format and a legacy plaintext secret.</summary>
  public static bool Verify(string? stored, string? input)
  {
    // An empty stored value never matches, not even an empty input.
    if (string.IsNullOrEmpty(stored) || input is null) return false;

    if (!IsHashed(stored))
      return CryptographicOperations.FixedTimeEquals(
        Encoding.UTF8.GetBytes(stored), Encoding.UTF8.GetBytes(input));

    var parts = stored.Split('$');
    // Iterations are read from the stored value, so hashes made with a different count still
    // verify.
    if (parts.Length != 4 || !int.TryParse(parts[1], out var iterations) || iterations < 1) return false;

    try
    {
      var salt = Convert.FromBase64String(parts[2]);
      var expected = Convert.FromBase64String(parts[3]);
      var actual = Rfc2898DeriveBytes.Pbkdf2(
        Encoding.UTF8.GetBytes(input), salt, iterations, HashAlgorithmName.SHA256, expected.Length);
      return CryptographicOperations.FixedTimeEquals(actual, expected);
    }
    catch (FormatException)
    {
      return false;
    }
  }

  /// <summary>
  /// Hashes any plaintext secret in <paramref name="cfg"/> in place. Returns true if anything
  /// changed, so the caller can persist the upgraded config.
  /// </summary>
  public static bool MigratePlaintext(AppConfig cfg)
  {
    var changed = false;

    // An empty secret is left empty.
    if (!string.IsNullOrEmpty(cfg.AdminPassword) && !IsHashed(cfg.AdminPassword))
    {
      cfg.AdminPassword = Hash(cfg.AdminPassword);
      changed = true;
    }

    if (!string.IsNullOrEmpty(cfg.UnlockCode) && !IsHashed(cfg.UnlockCode))
    {
      cfg.UnlockCode = Hash(cfg.UnlockCode);
      changed = true;
    }

    return changed;
  }
}
