/*
 * Keeps a single token in token.dat under the user's roaming application data folder. The token is
 * encrypted with Windows DPAPI in current-user scope, so only that Windows account can decrypt it.
 * Save overwrites any previous token.
 */
using System.Text;
using System.IO;

namespace Artisync.Services;

public static class TokenStore
{
    private static readonly string Dir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Artisync");
    private static readonly string FilePath = Path.Combine(Dir, "token.dat");

    public static void Save(string token)
    {
        Directory.CreateDirectory(Dir);
        var encrypted = System.Security.Cryptography.ProtectedData.Protect(
            Encoding.UTF8.GetBytes(token), null,
            System.Security.Cryptography.DataProtectionScope.CurrentUser);
        File.WriteAllBytes(FilePath, encrypted);
    }

    public static string? Load()
    {
        if (!File.Exists(FilePath)) return null;
        // Load returns null both when the file is missing and when reading or decryption fails,
        // for example on a corrupted file.
        try
        {
            var encrypted = File.ReadAllBytes(FilePath);
            var plain = System.Security.Cryptography.ProtectedData.Unprotect(
                encrypted, null, System.Security.Cryptography.DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(plain);
        }
        catch { return null; }
    }

    public static void Clear()
    {
        if (File.Exists(FilePath)) File.Delete(FilePath);
    }
}
