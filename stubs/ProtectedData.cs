/*
 * Stand-in for Windows Data Protection (System.Security.Cryptography.ProtectedData and
 * DataProtectionScope), compiled in when not building on Windows. Protect really encrypts, with
 * AES-GCM under a key derived from this machine's id, plus the user name in CurrentUser scope, so
 * bytes protected in another scope or on another machine fail to unprotect with a
 * CryptographicException, as with the real API. The output is nonce, tag, then ciphertext.
 */
using System.Text;

namespace System.Security.Cryptography;

internal enum DataProtectionScope { CurrentUser, LocalMachine }

internal static class ProtectedData
{
    private const int NonceSize = 12;
    private const int TagSize = 16;

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        var output = new byte[NonceSize + TagSize + userData.Length];
        RandomNumberGenerator.Fill(output.AsSpan(0, NonceSize));
        using var aes = new AesGcm(Key(scope), TagSize);
        aes.Encrypt(output.AsSpan(0, NonceSize), userData, output.AsSpan(NonceSize + TagSize),
            output.AsSpan(NonceSize, TagSize), optionalEntropy);
        return output;
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        if (encryptedData.Length < NonceSize + TagSize)
            throw new CryptographicException("The data is not protected data.");
        var plaintext = new byte[encryptedData.Length - NonceSize - TagSize];
        using var aes = new AesGcm(Key(scope), TagSize);
        aes.Decrypt(encryptedData.AsSpan(0, NonceSize), encryptedData.AsSpan(NonceSize + TagSize),
            encryptedData.AsSpan(NonceSize, TagSize), plaintext, optionalEntropy);
        return plaintext;
    }

    private static byte[] Key(DataProtectionScope scope)
    {
        var machineId = File.Exists("/etc/machine-id") ? File.ReadAllText("/etc/machine-id").Trim() : Environment.MachineName;
        var owner = scope == DataProtectionScope.CurrentUser ? $"{machineId}\n{Environment.UserName}" : machineId;
        return HKDF.DeriveKey(HashAlgorithmName.SHA256, Encoding.UTF8.GetBytes(owner), 32,
            info: Encoding.UTF8.GetBytes(scope.ToString()));
    }
}
