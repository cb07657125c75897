// Stand-in for Windows DPAPI (System.Security.Cryptography.ProtectedData), which does not exist on
// Linux: the NuGet package throws there. It really protects: AES-GCM under a random per-user key
// kept in the user's config folder, with the entropy bound in as associated data, so data from
// another user, with other entropy or tampered with fails with CryptographicException.
// Compiled in place of the package when not building on Windows.
namespace System.Security.Cryptography;

internal enum DataProtectionScope
{
    CurrentUser,
    LocalMachine
}

internal static class ProtectedData
{
    private const int NonceSize = 12;
    private const int TagSize = 16;

    public static byte[] Protect(byte[] userData, byte[] optionalEntropy, DataProtectionScope scope)
    {
        ArgumentNullException.ThrowIfNull(userData);
        byte[] nonce = RandomNumberGenerator.GetBytes(NonceSize);
        byte[] cipher = new byte[userData.Length];
        byte[] tag = new byte[TagSize];
        using (var aes = new AesGcm(UserKey(), TagSize))
            aes.Encrypt(nonce, userData, cipher, tag, optionalEntropy);
        return [.. nonce, .. tag, .. cipher];
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[] optionalEntropy, DataProtectionScope scope)
    {
        ArgumentNullException.ThrowIfNull(encryptedData);
        if (encryptedData.Length < NonceSize + TagSize)
            throw new CryptographicException("The protected data is too short.");
        byte[] plain = new byte[encryptedData.Length - NonceSize - TagSize];
        using (var aes = new AesGcm(UserKey(), TagSize))
        {
            aes.Decrypt(encryptedData.AsSpan(0, NonceSize), encryptedData.AsSpan(NonceSize + TagSize),
                encryptedData.AsSpan(NonceSize, TagSize), plain, optionalEntropy);
        }
        return plain;
    }

    /// <summary>
    /// The key is made once per user and kept readable by that user only, as DPAPI's master key is.
    /// </summary>
    private static byte[] UserKey()
    {
        string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ".protecteddata");
        string path = Path.Combine(folder, "user.key");
        if (File.Exists(path))
            return File.ReadAllBytes(path);

        Directory.CreateDirectory(folder);
        byte[] key = RandomNumberGenerator.GetBytes(32);
        File.WriteAllBytes(path, key);
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        return key;
    }
}
