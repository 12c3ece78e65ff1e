/*
 * Hashes passwords with PBKDF2 and a random salt, storing salt and hash together as one Base64
 * text, and makes random URL-safe tokens.
 */
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;

namespace Oblatix.ManicTime.Server.Security;

/// <summary>
/// PBKDF2 password hashes: salt and hash, Base64.
/// </summary>
public class PasswordHasher
{
    private const int SaltSize = 16;

    public string HashPassword(string password)
    {
        // Sixteen salt bytes plus the 32-byte hash make 48 bytes, so a stored hash is 64 Base64
        // characters.
        var salt = RandomNumberGenerator.GetBytes(SaltSize);
        return Convert.ToBase64String([.. salt, .. Derive(password, salt)]);
    }

    public bool VerifyHashedPassword(string? hashedPassword, string password)
    {
        if (string.IsNullOrEmpty(hashedPassword))
            return false;
        var bytes = Convert.FromBase64String(hashedPassword);
        // The first 16 bytes are the salt; the rest is compared in fixed time, and a length
        // mismatch returns false.
        return CryptographicOperations.FixedTimeEquals(bytes[SaltSize..], Derive(password, bytes[..SaltSize]));
    }

    private static byte[] Derive(string password, byte[] salt) =>
        Rfc2898DeriveBytes.Pbkdf2(password, salt, 100_000, HashAlgorithmName.SHA256, 32);
}

public class TokenGenerator
{
    /// <summary>
    /// 32 random bytes encode to 43 unpadded URL-safe characters.
    /// </summary>
    public string Generate() => Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(32));
}
