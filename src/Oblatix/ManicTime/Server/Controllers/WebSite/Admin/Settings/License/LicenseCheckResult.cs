/*
 * Outcome of checking a license key: an error message, or on success an optional free-upgrade
 * expiry and a user quantity, with shared static instances for the fixed outcomes.
 */
namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.License;

public class LicenseCheckResult
{
    public string? ErrorMessage { get; }
    public DateTime? FreeUpgradeExpirationDate { get; }
    public int? Quantity { get; }

    public LicenseCheckResult(string? errorMessage, DateTime? freeUpgradeExpirationDate, int? quantity)
    {
        ErrorMessage = errorMessage;
        FreeUpgradeExpirationDate = freeUpgradeExpirationDate;
        Quantity = quantity;
    }

    /// <summary>
    /// Null carries no error and no values; the controller returns it when the caller lacks the
    /// EditSettings permission.
    /// </summary>
    public static LicenseCheckResult Null = new LicenseCheckResult(null, default, default);
    
    public static LicenseCheckResult InvalidLicenseKey = new LicenseCheckResult("Invalid", default, default);
    public static LicenseCheckResult Expired = new LicenseCheckResult("Expired", default, default);
    public static LicenseCheckResult SHA1NotSupported = new LicenseCheckResult("SHA1NotSupported", default, default);
}
