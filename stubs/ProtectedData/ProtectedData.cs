// Stand-in for Windows DPAPI (System.Security.Cryptography.ProtectedData), which throws
// PlatformNotSupportedException on Linux. Same namespace and members as the program calls; the
// data is really encrypted (AES-GCM) under a random key kept in a file of the current user.
namespace System.Security.Cryptography;

public enum DataProtectionScope
{
    CurrentUser = 0,
}

public static class ProtectedData
{
    private const byte Version = 1;
    private const int NonceSize = 12, TagSize = 16, Header = 2 + NonceSize + TagSize;
    private static readonly object Gate = new();
    private static byte[]? _key;

    /// <summary>The user's key file.</summary>
    private static string KeyFile => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData,
        Environment.SpecialFolderOption.Create), "dpapi-standin", "user.key");

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        ArgumentNullException.ThrowIfNull(userData);
        var blob = new byte[Header + userData.Length];
        blob[0] = Version;
        blob[1] = (byte)scope;
        var nonce = blob.AsSpan(2, NonceSize);
        RandomNumberGenerator.Fill(nonce);
        using var aes = new AesGcm(Key(), TagSize);
        // The entropy is authenticated data: the same blob opens only with the same entropy.
        aes.Encrypt(nonce, userData, blob.AsSpan(Header), blob.AsSpan(2 + NonceSize, TagSize), optionalEntropy ?? []);
        return blob;
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        ArgumentNullException.ThrowIfNull(encryptedData);
        if (encryptedData.Length < Header || encryptedData[0] != Version || encryptedData[1] != (byte)scope)
            throw new CryptographicException("The data is invalid.");
        var plain = new byte[encryptedData.Length - Header];
        using var aes = new AesGcm(Key(), TagSize);
        // A wrong key (another user), entropy or a changed byte fails the tag check here.
        aes.Decrypt(encryptedData.AsSpan(2, NonceSize), encryptedData.AsSpan(Header),
            encryptedData.AsSpan(2 + NonceSize, TagSize), plain, optionalEntropy ?? []);
        return plain;
    }

    private static byte[] Key()
    {
        lock (Gate)
        {
            if (_key != null) return _key;
            var file = KeyFile;
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            if (!File.Exists(file))
            {
                File.WriteAllBytes(file, RandomNumberGenerator.GetBytes(32));
                if (!OperatingSystem.IsWindows())
                    File.SetUnixFileMode(file, UnixFileMode.UserRead | UnixFileMode.UserWrite);
            }
            var key = File.ReadAllBytes(file);
            if (key.Length != 32) throw new CryptographicException("Key file is damaged: " + file);
            return _key = key;
        }
    }
}
