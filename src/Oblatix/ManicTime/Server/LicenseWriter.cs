using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server;

/// <summary>
/// Stores a licence identity as the global settings' licensing text.
/// </summary>
internal class LicenseWriter(GlobalAppSettings globalAppSettings)
{
    public async Task SetLicenseIdentity(LicenseKey licenseIdentity, CancellationToken cancellationToken)
    {
        using var updater = await globalAppSettings.GetUpdaterForGlobalScopeAsync(cancellationToken);
        updater.Set("licensing.license", licenseIdentity.FormatPair());
        await updater.CommitAsync(cancellationToken);
    }
}
