/*
 * Turns strings into a prefixed text form encrypted with AES and back, and lets callers test for
 * that prefix. Both directions derive the same key on each call from the fixed passphrase. The
 * stored form is the prefix followed by uppercase hex of a 16-byte IV and then the ciphertext.
 */
using System.Security.Cryptography;
using System.Text;

namespace PhotoGallery.Cli.Infrastructure;

public static class CryptoHelper
{
    private const string _prefix = "ENCRYPTED:";
    private const string _passphrase = "<PASSPHRASE_PLACEHOLDER>";

    public static bool IsEncrypted(string value) => value.StartsWith(_prefix, StringComparison.Ordinal);

    public static string Encrypt(string plainText)
    {
        byte[] key = deriveKey();
        // A fresh random IV on each call makes equal inputs encrypt differently; it is stored in
        // front of the ciphertext because Decrypt needs it.
        byte[] iv = RandomNumberGenerator.GetBytes(16);

        using Aes aes = Aes.Create();
        aes.Key = key;
        aes.IV = iv;

        using ICryptoTransform encryptor = aes.CreateEncryptor();
        byte[] plainBytes = Encoding.UTF8.GetBytes(plainText);
        byte[] encryptedBytes = encryptor.TransformFinalBlock(plainBytes, 0, plainBytes.Length);

        // Example: 5 UTF-8 bytes pad to one 16-byte block, so the result is 16 + 16 = 32 bytes, or
        // 64 hex characters after the prefix.
        byte[] result = new byte[iv.Length + encryptedBytes.Length];
        iv.CopyTo(result, 0);
        encryptedBytes.CopyTo(result, iv.Length);

        return _prefix + Convert.ToHexString(result);
    }

    public static string Decrypt(string encryptedValue)
    {
        if (!IsEncrypted(encryptedValue))
            throw new ArgumentException("Value is not encrypted.");

        string hex = encryptedValue[_prefix.Length..];
        byte[] fullBytes = Convert.FromHexString(hex);

        // Fewer than 16 decoded bytes make this slice throw.
        byte[] iv = fullBytes[..16];
        byte[] cipherBytes = fullBytes[16..];

        byte[] key = deriveKey();

        using Aes aes = Aes.Create();
        aes.Key = key;
        aes.IV = iv;

        using ICryptoTransform decryptor = aes.CreateDecryptor();
        byte[] plainBytes = decryptor.TransformFinalBlock(cipherBytes, 0, cipherBytes.Length);

        return Encoding.UTF8.GetString(plainBytes);
    }

    private static byte[] deriveKey()
    {
        // A SHA-256 hash is 32 bytes, so the key is an AES-256 key.
        return SHA256.HashData(Encoding.UTF8.GetBytes(_passphrase));
    }
}
