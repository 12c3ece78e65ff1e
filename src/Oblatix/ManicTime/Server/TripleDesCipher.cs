/*
 * Encrypts and decrypts stored text with TripleDES in CBC mode under a process-wide key, producing
 * Base64 of an 8-byte IV followed by the ciphertext.
 */
using System.Security.Cryptography;
using System.Text;

namespace Oblatix.ManicTime.Server;

/// <summary>
/// Encrypts stored secrets with TripleDES under the key from the settings; each text gets its own IV.
/// </summary>
public static class TripleDesCipher
{
    private static byte[]? _key;

    /// <summary>
    /// Must be called before Encrypt or Decrypt get non-null text; otherwise Create throws
    /// InvalidOperationException.
    /// </summary>
    public static void SetKey(byte[] key) => _key = key;

    public static string? Encrypt(string? text)
    {
        // Null passes through both ways without needing a key.
        if (text == null)
            return null;
        using var algorithm = Create();
        algorithm.GenerateIV();
        return Convert.ToBase64String([.. algorithm.IV, .. algorithm.EncryptCbc(Encoding.UTF8.GetBytes(text), algorithm.IV)]);
    }

    public static string? Decrypt(string? text)
    {
        if (text == null)
            return null;
        using var algorithm = Create();
        var bytes = Convert.FromBase64String(text);
        // The first 8 bytes, one TripleDES block, are the IV that Encrypt wrote.
        return Encoding.UTF8.GetString(algorithm.DecryptCbc(bytes[8..], bytes[..8]));
    }

    private static TripleDES Create()
    {
        var algorithm = TripleDES.Create();
        algorithm.Key = _key ?? throw new InvalidOperationException("Missing secret encryption key.");
        return algorithm;
    }
}
