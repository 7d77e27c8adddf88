// Stand-in for DPAPI (System.Security.Cryptography.ProtectedData), compiled into the app in place
// of the framework's type only when the build is not on Windows (see src/Artisync.csproj). Data
// is encrypted with AES-GCM under a per-user key kept in the user's ApplicationData folder,
// outside the app's own folder: what one run protects a later run of the same user reads back,
// and anything else fails to decrypt with a CryptographicException, as with DPAPI.
using System.IO;

namespace System.Security.Cryptography;

internal enum DataProtectionScope { CurrentUser, LocalMachine }

internal static class ProtectedData
{
    private const int NonceSize = 12;
    private const int TagSize = 16;

    private static readonly string KeyPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ProtectedDataStub", "user.key");

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        // Layout: nonce, tag, then the ciphertext. The entropy is bound as associated data.
        var output = new byte[NonceSize + TagSize + userData.Length];
        var nonce = output.AsSpan(0, NonceSize);
        RandomNumberGenerator.Fill(nonce);
        using var aes = new AesGcm(UserKey(), TagSize);
        aes.Encrypt(nonce, userData, output.AsSpan(NonceSize + TagSize), output.AsSpan(NonceSize, TagSize), optionalEntropy);
        return output;
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        if (encryptedData.Length < NonceSize + TagSize)
            throw new CryptographicException("The data is not protected data.");
        var plain = new byte[encryptedData.Length - NonceSize - TagSize];
        using var aes = new AesGcm(UserKey(), TagSize);
        aes.Decrypt(encryptedData.AsSpan(0, NonceSize), encryptedData.AsSpan(NonceSize + TagSize),
            encryptedData.AsSpan(NonceSize, TagSize), plain, optionalEntropy);
        return plain;
    }

    /// <summary>Reads the user's key, creating it at first use.</summary>
    private static byte[] UserKey()
    {
        if (File.Exists(KeyPath)) return File.ReadAllBytes(KeyPath);
        var key = RandomNumberGenerator.GetBytes(32);
        Directory.CreateDirectory(Path.GetDirectoryName(KeyPath)!);
        File.WriteAllBytes(KeyPath, key);
        return key;
    }
}
