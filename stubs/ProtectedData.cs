/*
 * Stand-in for Windows DPAPI (System.Security.Cryptography.ProtectedData), compiled instead of the
 * Windows-only package on other systems. It encrypts for real with AES-GCM under a random 256-bit
 * key per user, kept in ~/.dorvolor-dpapi.key, which only that user can read and which is made on
 * first use. A blob is nonce (12 bytes), tag (16 bytes), then the ciphertext.
 */
namespace System.Security.Cryptography;

public enum DataProtectionScope
{
    CurrentUser = 0,
}

public static class ProtectedData
{
    private const int NonceSize = 12, TagSize = 16;

    private static byte[] UserKey()
    {
        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".dorvolor-dpapi.key");
        if (!File.Exists(path))
        {
            try
            {
                using var fs = new FileStream(path, new FileStreamOptions
                {
                    Mode = FileMode.CreateNew, Access = FileAccess.Write,
                    UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite
                });
                fs.Write(RandomNumberGenerator.GetBytes(32));
            }
            catch (IOException) when (File.Exists(path)) { } // made meanwhile by another caller
        }
        return File.ReadAllBytes(path);
    }

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        var blob = new byte[NonceSize + TagSize + userData.Length];
        var nonce = blob.AsSpan(0, NonceSize);
        RandomNumberGenerator.Fill(nonce);
        using var aes = new AesGcm(UserKey(), TagSize);
        aes.Encrypt(nonce, userData, blob.AsSpan(NonceSize + TagSize), blob.AsSpan(NonceSize, TagSize), optionalEntropy);
        return blob;
    }

    /// <summary>Throws CryptographicException for data that was changed or written under another key.</summary>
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
}
