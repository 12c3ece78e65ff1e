namespace Oblatix.ManicTime.Server.ClientSettings.Dto;

/// <summary>
/// The tracker settings file that the setup page hands out and stores in the settings.
/// </summary>
public class DeploymentFileDto
{
    public string? _override { get; set; }
    public ClientSettingsPathsDto? Paths { get; set; }
    public ClientSettingsServerDto? Server { get; set; }

    /// <summary>
    /// Content handed to a browser is validated with removePassword, so a stored password never leaves
    /// the server; the server's own callers validate without it and read the password afterwards.
    /// </summary>
    public void Validate(bool removePassword = false)
    {
        if (removePassword && Server != null)
            Server.Password = null;
    }
}

public class ClientSettingsPathsDto
{
    public string? DataDir { get; set; }
}

public class ClientSettingsServerDto
{
    public string? Url { get; set; }
    public string? Username { get; set; }
    public string? Password { get; set; }
    public string? AccessToken { get; set; }
}

public class GlobalClientSettings
{
    public LicensingSettings? Licensing { get; set; }
}

public class LicensingSettings
{
    public string? License { get; set; }
}
