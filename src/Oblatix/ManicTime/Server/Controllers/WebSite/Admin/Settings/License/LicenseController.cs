/*
 * Admin web API under ui-api/license: GET reports the current license, GET check passes a
 * candidate name and key to CheckLicense and maps the outcome to a LicenseCheckResult, and POST
 * stores a license or switches to trial. Each action first tests EditSettings on the caller's
 * token; the two GETs return null or LicenseCheckResult.Null when it is missing, while POST calls
 * AssertAuthorized instead. The license source, resolver and writer are taken from the service
 * provider in the constructor.
 */
using Oblatix.ManicTime.Server.Security;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.License;

[Route("ui-api/license")]
public class LicenseController : Controller
{
    private readonly ILicenseInfoSource _licenseDataProvider;
    private readonly LicenseResolver _licenseReader;
    private readonly LicenseWriter _licenseWriter;
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;

    public LicenseController(IServiceProvider serviceProvider, IAuthorizationTokenAccessor authorizationTokenAccessor)
    {
        _licenseDataProvider = serviceProvider.GetRequiredService<ILicenseInfoSource>();
        _licenseReader = serviceProvider.GetRequiredService<LicenseResolver>();
        _licenseWriter = serviceProvider.GetRequiredService<LicenseWriter>();
        _authorizationTokenAccessor = authorizationTokenAccessor;
    }

    [Authorize]
    [HttpGet]
    public LicenseViewModel? Get()
    {
        if (!_authorizationTokenAccessor.Token.IsAuthorized(Operation.EditSettings))
            return null;
        
        var license = _licenseReader.ResolveLicense();
        if (license is null)
            return null;
        
        // A default identity Kind marks a trial: only the user limit is reported, with no name,
        // key, expiry or key hash.
        if (license.Identity.Kind == default)
            return new LicenseViewModel
            {
                LicenseType = "trial",
                Quantity = license.Status.MaxUsers,
            };
        
        return new LicenseViewModel
        {
            LicenseType = "license",
            LicenseName = license.Identity.Name,
            LicenseKey = license.Identity.Value,
            FreeUpgradeExpirationDate = license.Status.ExpiryDate?.ToDateTime(TimeOnly.MinValue),
            Quantity = license.Status.MaxUsers,
            LicenseKeyHash = Licensing.LicenseKeyHashGenerator.GenerateHash(license.Identity.Value!),
        };
    }

    [Authorize]
    [HttpGet]
    [Route("check")]
    public LicenseCheckResult Check(string? licenseName, string? licenseKey)
    {
        if (!_authorizationTokenAccessor.Token.IsAuthorized(Operation.EditSettings))
            return LicenseCheckResult.Null;
        
        try
        {
            // Surrounding whitespace is trimmed from both inputs before the check, and null inputs
            // stay null.
            var license = _licenseDataProvider.CheckLicense(licenseName?.Trim(), licenseKey?.Trim());
            // A null result means the key is not valid; an inactive licence has expired.
            return license is null
                ? LicenseCheckResult.InvalidLicenseKey
                : (!license.IsActive
                    ? LicenseCheckResult.Expired
                    : new LicenseCheckResult(null, license.ExpiryDate?.ToDateTime(TimeOnly.MinValue), license.MaxUsers));
        }
        catch (Infralution.SHA1EncryptionNotSupportedException)
        {
            return LicenseCheckResult.SHA1NotSupported;
        }
    }

    [Authorize]
    [HttpPost]
    public async Task Post([FromBody] LicensePostViewModel viewModel, CancellationToken cancellationToken)
    {
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditSettings);

        LicenseKey licenseIdentity;
        // Only "license" and "trial" change anything; any other value, including null, returns
        // without writing.
        switch (viewModel.LicenseType)
        {
            case "license":
                licenseIdentity = LicenseKey.Create(viewModel.LicenseName!, viewModel.LicenseKey!);
                break;
            case "trial":
                // Trial is stored as the empty license key.
                licenseIdentity = LicenseKey.Empty;
                break;
            default:
                return;
        }

        await _licenseWriter.SetLicenseIdentity(licenseIdentity, cancellationToken);
    }
}
