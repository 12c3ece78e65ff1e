/// <summary>
/// Read-only license record whose key, quantity and name are set once in the constructor; the key
/// is exposed through the base License's LicenseKey property, and Dispose releases nothing.
/// </summary>
internal class LicenseInfo : System.ComponentModel.License
{
    private readonly string _key;
    private readonly int _quantity;
    private readonly string _licenseName;

    public string LicenseName => _licenseName;

    public int Quantity => _quantity;

    public override string LicenseKey => _key;

    public LicenseInfo(string key, int quantity, string licenseName)
    {
        _key = key;
        _quantity = quantity;
        _licenseName = licenseName;
    }

    public override void Dispose()
    {
    }
}
