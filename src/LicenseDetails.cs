/// <summary>
/// Holds a licence's active flag, optional expiry date, user limit and edition.
/// </summary>
internal record LicenseDetails(bool IsActive, DateOnly? ExpiryDate, int? MaxUsers, string? Edition);
