/*
 * Works out which server-wide operations a user may do from the roles in ServerRoleDatabase.
 * UserAccessor finds the current user, first from an AsyncLocal context scope and otherwise from
 * the HTTP item the bearer handler stored. It builds that user's token from the roles where the
 * user is a member without a team. AuthorizationReader filters a list of users by role grants for
 * a server or team resource.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Security;

[JsonConverter(typeof(StringEnumConverter))]
public enum Operation
{
    EditSettings,
    EditTimelines,
    ViewUsers,
    EditLeave,
    CreateSetup
}

/// <summary>
/// The operations a user may do server-wide.
/// </summary>
public record AuthorizationToken(IReadOnlySet<Operation> Operations)
{
    /// <summary>
    /// An empty set, so every check fails; used when no user is known.
    /// </summary>
    public static readonly AuthorizationToken NotSet = new(new HashSet<Operation>());

    public bool IsAuthorized(Operation operation) => Operations.Contains(operation);

    /// <summary>
    /// Throws UnauthorizedAccessException, which the error middleware answers as 403.
    /// </summary>
    public void AssertAuthorized(Operation operation)
    {
        if (!IsAuthorized(operation))
            throw new UnauthorizedAccessException($"Operation {operation} is not allowed.");
    }
}

public interface IAuthorizationTokenAccessor
{
    AuthorizationToken Token { get; }
}

public record UserContext(ServerUser User, AuthorizationToken Token, SettingsScope[] SettingsScopes);

/// <summary>
/// Server is the whole server; a TeamId names the members of that team.
/// </summary>
public record ResourceKey(int? TeamId)
{
    public static readonly ResourceKey Server = new(TeamId: null);
}

public class AuthorizationReader(ServerRoleDatabase serverRoleDatabase)
{
    public Task<ServerUser[]> GetAuthorizedUsersAsync(ResourceKey resourceKey, Operation operation, IEnumerable<ServerUser> users, CancellationToken cancellationToken)
    {
        var roles = serverRoleDatabase.GetAll();
        return Task.FromResult(users.Where(a => roles.Any(r => r.Grants(a.UserId, operation, resourceKey.TeamId))).ToArray());
    }
}

/// <summary>
/// The current user is the one of the innermost user context scope, else the one the bearer handler signed in.
/// </summary>
public class UserAccessor(IHttpContextAccessor httpContextAccessor, ServerRoleDatabase serverRoleDatabase)
    : IUserAccessor, IUserContextScopeFactory, IAuthorizationTokenAccessor
{
    /// <summary>
    /// AsyncLocal keeps the context per async flow, so concurrent requests do not see each other's
    /// scopes.
    /// </summary>
    private static readonly AsyncLocal<UserContext?> CurrentContext = new();

    public ServerUser User => CurrentContext.Value?.User ?? (ServerUser)httpContextAccessor.HttpContext?.Items[typeof(ServerUser)]!;

    /// <summary>
    /// Only memberships with no TeamId count; a team-scoped membership grants nothing server-wide.
    /// </summary>
    public AuthorizationToken Token => User == null
        ? AuthorizationToken.NotSet
        : new AuthorizationToken(serverRoleDatabase.GetAll()
            .Where(a => a.Members.Any(m => m.UserId == User.UserId && m.TeamId == null))
            .SelectMany(a => a.Operations)
            .ToHashSet());

    /// <summary>
    /// Scopes nest: disposing restores the context that was current before, so scopes must be
    /// disposed in reverse order of creation.
    /// </summary>
    public IDisposable Create(UserContext userContext)
    {
        var previous = CurrentContext.Value;
        CurrentContext.Value = userContext;
        return System.Reactive.Disposables.Disposable.Create(() => CurrentContext.Value = previous);
    }
}
