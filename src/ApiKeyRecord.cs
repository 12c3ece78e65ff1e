/// <summary>
/// A resolved licence: the identity from the settings and the state the licence checker gave for it.
/// </summary>
internal record ApiKeyRecord(LicenseKey Identity, LicenseDetails Status)
{
    public const int TrialQuantity = 10;

    public static readonly ApiKeyRecord TrialKeyInfo = new(LicenseKey.Empty, new LicenseDetails(true, null, TrialQuantity, null));

    /// <summary>The edition and the key text the category service key is made from.</summary>
    public (string? Edition, string? Key) Value => (Status.Edition, Identity.Value);
}

internal enum LicenseKeyKind
{
    Trial,
    Licensed
}
