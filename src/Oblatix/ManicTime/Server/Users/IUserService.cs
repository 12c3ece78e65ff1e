/*
 * Declares user services and computes which operations the current user may apply to another user,
 * from the authentication type, license headroom and the target user's state.
 */
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

public interface IUserService
{
    Task<Dictionary<int, IReadOnlySet<ServerUserOperation>>> GetAllowedOperationsAsync(IEnumerable<ServerUser> users, int currentUserId, CancellationToken cancellationToken = default);
    Task RenameDuplicateUsernamesAsync(CancellationToken cancellationToken);
    Task<ServerUser?> ResetPasswordAsync(ManicTimeUser manicTimeUser, CancellationToken cancellationToken);
}

/// <summary>
/// What a user may do to another user.
/// </summary>
public enum ServerUserOperation
{
    Delete,
    Lock,
    Unlock,
    ResetPassword,
    ChangeEmail,
    Deactivate
}

public class UserAllowedOperationsBuilder(string? authenticationType, int currentUserId, bool isUserCountBelowLicenseLimit)
{
    public IReadOnlySet<ServerUserOperation> Build(ServerUser user)
    {
        var operations = new HashSet<ServerUserOperation>();
        // A deleted user gets no operations at all.
        if (user.Deleted)
            return operations;

        // Delete, lock and deactivate are never offered on one's own account.
        if (user.UserId != currentUserId)
            operations.UnionWith([ServerUserOperation.Delete, ServerUserOperation.Lock, ServerUserOperation.Deactivate]);
        // Example: authentication "ManicTime", a target of ServerUser.TypeManicTime, current user
        // 1, target user 2 and headroom left give all six operations.
        if (authenticationType == AppSettingsAuthenticationTypes.ManicTime && user.UserType == ServerUser.TypeManicTime)
            operations.UnionWith([ServerUserOperation.ResetPassword, ServerUserOperation.ChangeEmail]);
        // Unlock depends only on the license limit, so it is also offered for the current user.
        if (isUserCountBelowLicenseLimit)
            operations.Add(ServerUserOperation.Unlock);
        return operations;
    }
}

public class UsersAllowedOperationsBuilder(UserAllowedOperationsBuilder userAllowedOperationsBuilder)
{
    /// <summary>
    /// Both members return the wrapped builder's result unchanged.
    /// </summary>
    public IReadOnlySet<ServerUserOperation> Build(ServerUser user) => userAllowedOperationsBuilder.Build(user);

    public IReadOnlySet<ServerUserOperation> GetAllowedOperations(ServerUser user) => Build(user);
}
