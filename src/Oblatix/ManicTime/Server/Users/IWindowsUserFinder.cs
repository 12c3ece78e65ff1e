namespace Oblatix.ManicTime.Server.Users;

public interface IWindowsUserFinder
{
    WindowsUser? Find(string username);
    WindowsUser? FindBySecurityId(string securityIdentifier);
    Task<string?> GetDisplayNameAsync(string securityIdentifier, CancellationToken cancellationToken);
}
