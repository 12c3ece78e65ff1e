/*
 * Finds the current licence from the global client settings. The stored text is parsed into a key.
 * A trial key maps to a fixed record, and a licensed key is looked up through the licence source.
 */
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Server.ClientSettings.Dto;
using Oblatix.ManicTime.Server.Licensing;
using Oblatix.ManicTime.Shared.AppSettings;

internal class LicenseResolver
{
    private readonly GlobalAppSettings _globalAppSettings;
    private readonly ILicenseInfoSource _licenseChecker;

    public LicenseResolver(GlobalAppSettings globalAppSettings, ILicenseInfoSource licenseChecker)
    {
        _globalAppSettings = globalAppSettings;
        _licenseChecker = licenseChecker;
    }

    public ApiKeyRecord? ResolveLicense()
    {
        var globalSettings = _globalAppSettings
            .GetSnapshotForGlobalScope()
            .GetClientSettings()
            .DeserializeGlobal();

        var licensingSettings = globalSettings?.Licensing;

        // Missing global settings and a missing licensing section both end here as an
        // ArgumentNullException, not as a null result.
        ArgumentNullException.ThrowIfNull(licensingSettings);

        var key = LicenseKey.Parse(licensingSettings.License);

        if (key == null)
            return null;

        if (key.Kind == LicenseKeyKind.Trial)
            return ApiKeyRecord.TrialKeyInfo;

        // A null state from the source also means no record is returned.
        var licensedStateInfo = _licenseChecker.GetStateByKey(key.Name, key.Value);
        if (licensedStateInfo == null)
            return null;

        return new ApiKeyRecord(key, licensedStateInfo);
    }
}
