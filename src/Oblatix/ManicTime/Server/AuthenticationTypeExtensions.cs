/*
 * Reads the authentication type from a global settings snapshot as the authentication.type string,
 * or null when unset.
 */
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server;

public static class AuthenticationTypeExtensions
{
    /// <summary>ManicTime, Windows or OpenIdConnect.</summary>
    public static string? AuthenticationType(this IGlobalAppSettingsSnapshot snapshot) => snapshot.Get<string>("authentication.type");
}
