/*
 * Encodes the MD5 digest of a licence key's UTF-8 bytes as 24 Base64 characters.
 */
using System.Security.Cryptography;
using System.Text;

namespace Oblatix.ManicTime.Server.Licensing;

public static class LicenseKeyHashGenerator
{
    public static string GenerateHash(string licenseKey)
    {
        return Convert.ToBase64String(MD5.HashData(Encoding.UTF8.GetBytes(licenseKey)));
    }
}
