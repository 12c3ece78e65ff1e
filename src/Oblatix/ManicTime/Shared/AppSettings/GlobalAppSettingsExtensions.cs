/*
 * Typed accessors for fixed settings paths, with defaults when a value is absent.
 */
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Server.ClientSettings.Dto;

namespace Oblatix.ManicTime.Shared.AppSettings;

public static class AppSettingsAuthenticationTypes
{
    public const string ManicTime = "ManicTime";
}

/// <summary>
/// Typed readers and writers over the settings paths.
/// </summary>
public static class GlobalAppSettingsExtensions
{
    /// <summary>
    /// Absent or null reads as false.
    /// </summary>
    public static bool MultitenancyEnabled(this IGlobalAppSettingsSnapshot snapshot) => snapshot.Get<bool>("multitenancy.enabled");

    /// <summary>
    /// An absent section yields a new default DeploymentFileDto rather than null.
    /// </summary>
    public static DeploymentFileDto GetDeploymentContent(this IGlobalAppSettingsSnapshot snapshot) =>
        snapshot.Get<DeploymentFileDto>("deployment") ?? new DeploymentFileDto();

    public static void SetDeploymentContent(this IGlobalAppSettingsUpdater updater, DeploymentFileDto deploymentContent) =>
        updater.Set("deployment", deploymentContent);

    /// <summary>
    /// The empty path reads the whole settings document, not a sub-key.
    /// </summary>
    public static JObject? GetClientSettings(this IGlobalAppSettingsSnapshot snapshot) => snapshot.Get<JObject>("");

    /// <summary>
    /// Null input gives null.
    /// </summary>
    public static GlobalClientSettings? DeserializeGlobal(this JObject? clientSettings) => clientSettings?.ToObject<GlobalClientSettings>();
}
