// STAND-IN for Windows DPAPI (System.Security.Cryptography.ProtectedData), used only where
// Windows isn't: the test project and examples/ on Linux. Same Protect/Unprotect calls; data is
// encrypted for real (AES-GCM, the entropy as associated data) with a random key kept in a file
// on this machine, so what is protected here unprotects only here. Not the Windows format.
using System.IO;

namespace System.Security.Cryptography;

public enum DataProtectionScope
{
    CurrentUser = 0,
    LocalMachine = 1,
}

public static class ProtectedData
{
    private const int NonceSize = 12, TagSize = 16;

    /// <summary>The machine key file.</summary>
    private static string KeyFile => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "VelvaNor-dpapi-standin", "machine.key");

    private static readonly object Gate = new();

    private static byte[] Key(DataProtectionScope scope)
    {
        lock (Gate)
        {
            string path = scope == DataProtectionScope.LocalMachine ? KeyFile : KeyFile + "." + Environment.UserName;
            if (!File.Exists(path))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                File.WriteAllBytes(path, RandomNumberGenerator.GetBytes(32));
            }
            return File.ReadAllBytes(path);
        }
    }

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        ArgumentNullException.ThrowIfNull(userData);
        byte[] nonce = RandomNumberGenerator.GetBytes(NonceSize);
        byte[] cipher = new byte[userData.Length];
        byte[] tag = new byte[TagSize];
        using var aes = new AesGcm(Key(scope), TagSize);
        aes.Encrypt(nonce, userData, cipher, tag, optionalEntropy);
        return [.. nonce, .. tag, .. cipher];
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        ArgumentNullException.ThrowIfNull(encryptedData);
        if (encryptedData.Length < NonceSize + TagSize)
            throw new CryptographicException("The data is not protected data.");
        var nonce = encryptedData.AsSpan(0, NonceSize);
        var tag = encryptedData.AsSpan(NonceSize, TagSize);
        var cipher = encryptedData.AsSpan(NonceSize + TagSize);
        byte[] plain = new byte[cipher.Length];
        using var aes = new AesGcm(Key(scope), TagSize);
        aes.Decrypt(nonce, cipher, tag, plain, optionalEntropy);
        return plain;
    }
}
