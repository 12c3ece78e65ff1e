// Stand-in for the licence key checker, which is not part of this source. It refuses every key:
// no key is accepted, so no licence check is passed here.

namespace Oblatix.ManicTime.Server;

internal interface ILicenseInfoSource
{
    /// <summary>The state of a licence name and key, or null when the key is not valid.</summary>
    LicenseDetails? GetStateByKey(string? licenseName, string? licenseKey);

    /// <summary>Checks a licence name and key; null when the key is not valid.</summary>
    LicenseDetails? CheckLicense(string? licenseName, string? licenseKey);
}

internal class RefusingLicenseInfoSource : ILicenseInfoSource
{
    public LicenseDetails? GetStateByKey(string? licenseName, string? licenseKey) => null;

    public LicenseDetails? CheckLicense(string? licenseName, string? licenseKey) => null;
}
