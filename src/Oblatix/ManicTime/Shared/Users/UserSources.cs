using System.Net.Mail;
using Oblatix.ManicTime.Server.Security;

namespace Oblatix.ManicTime.Shared.Users;

/// <summary>
/// Where a user comes from: its type and key identify the stored user.
/// </summary>
public interface IUserSource
{
    string UserType { get; }
    string UserKey { get; }
    string? Username { get; }
    Task<UserDetails?> GetUserDetailsAsync(TimeSpan timeout, CancellationToken cancellationToken);
}

public class UserDetails
{
    public string? Name { get; set; }
}

/// <summary>
/// A user who signs in with an email address and a password of this server. Secrets are plain text here.
/// </summary>
public class ManicTimeUser(string username, string? displayName = null, string? password = null, string? token = null,
    string? cookieSecret = null, string? lockSecret = null, string? passwordResetSecret = null) : IUserSource
{
    public string UserType => ServerUser.TypeManicTime;
    public string UserKey => Username.ToLower();
    public string Username { get; } = username;
    public string? DisplayName { get; } = displayName;
    public string? Password { get; } = password;
    public string? Token { get; } = token;
    public string? CookieSecret { get; } = cookieSecret;
    public string? LockSecret { get; } = lockSecret;
    public string? PasswordResetSecret { get; } = passwordResetSecret;
    public DateTime? PasswordResetDate { get; set; }

    public bool ValidateEmail() => MailAddress.TryCreate(Username, out var address) && address.Address == Username;

    public Task<UserDetails?> GetUserDetailsAsync(TimeSpan timeout, CancellationToken cancellationToken) =>
        Task.FromResult<UserDetails?>(new UserDetails { Name = DisplayName });
}

public interface IUserAccessor
{
    /// <summary>The user of the innermost user context scope, else the signed-in user.</summary>
    ServerUser User { get; }
}

public interface IUserContextScopeFactory
{
    IDisposable Create(UserContext userContext);
}
