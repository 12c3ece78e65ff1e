// ReSharper disable once CheckNamespace

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.License.Infralution;

/// <summary>
/// Exception indicating that SHA-1 encryption is NOT supported on the platform.
/// </summary>
public class SHA1EncryptionNotSupportedException : Exception
{
    public SHA1EncryptionNotSupportedException()
    {
    }

    public SHA1EncryptionNotSupportedException(string message) : base(message)
    {
    }

    /// <summary>
    /// Wraps the platform error as the inner exception, so callers catching this type can still see
    /// why SHA-1 was unavailable.
    /// </summary>
    public SHA1EncryptionNotSupportedException(string message, Exception inner) : base(message, inner)
    {
    }
}
