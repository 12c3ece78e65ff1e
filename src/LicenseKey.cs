/// <summary>
/// Holds a licence key as a kind with an optional name and value, both trimmed when built, and
/// converts it from text with Parse and back to text with FormatPair.
/// </summary>
internal record LicenseKey(LicenseKeyKind Kind, string? Name, string? Value)
{
    public static readonly LicenseKey Empty = new(LicenseKeyKind.Trial, null, null);

    /// <summary>
    /// Redeclaring the positional properties makes the trimmed values the ones that are stored,
    /// compared for equality and returned.
    /// </summary>
    public string? Name { get; } = Name?.Trim();

    public string? Value { get; } = Value?.Trim();

    public static LicenseKey Create(string? name, string? value)
    {
        return new LicenseKey(LicenseKeyKind.Licensed, name, value);
    }

    public string FormatPair()
    {
        if (Kind == LicenseKeyKind.Trial)
            return StringResolver.Resolve(25092);

        // A licensed key whose name or value is null, empty or only whitespace before trimming
        // formats as an empty string.
        if (Kind == LicenseKeyKind.Licensed && !string.IsNullOrEmpty(Name) && !string.IsNullOrEmpty(Value))
            return Name + StringResolver.Resolve(25126) + Value;

        return string.Empty;
    }

    public static LicenseKey? Parse(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return null;

        if (text == StringResolver.Resolve(25262))
            return new LicenseKey(LicenseKeyKind.Trial, null, null);

        // Split keeps empty entries, so extra separators leave later parts ignored, while text
        // without a separator is no licence.
        var parts = text.Split(StringResolver.Resolve(25466), StringSplitOptions.None);
        if (parts.Length < 2)
            return null;
        return new LicenseKey(LicenseKeyKind.Licensed, parts[0], parts[1]);
    }
}
