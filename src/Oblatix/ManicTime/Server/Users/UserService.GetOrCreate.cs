/*
 * Finds, creates or refreshes server users by user type and key, and works out which operations
 * each user may perform. GetOrCreateUserAsync takes a lock per serialized type and key, queries
 * the user database, and then either saves a new user or saves a changed username. When the
 * licensed user count is reached, a new user is still saved but archived.
 */
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Authentication;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService
{
    public async Task<Dictionary<int, IReadOnlySet<ServerUserOperation>>> GetUsersOperationsAsync(int currentUserId, IEnumerable<ServerUser> users, CancellationToken cancellationToken)
    {
        // Both values are read once per call and shared by the builder for every user.
        var authenticationType = _globalAppSettings.GetSnapshot().AuthenticationType();
        var isUserCountBelowLicenseLimit = await IsUserCountBelowLicenseLimitAsync(cancellationToken).ConfigureAwait(false);
        
        var usersOperationBuilder = new UsersAllowedOperationsBuilder(new UserAllowedOperationsBuilder(authenticationType, currentUserId, isUserCountBelowLicenseLimit));
        // ToDictionary throws if two users share a UserId.
        return users.ToDictionary(a => a.UserId, usersOperationBuilder.Build);
    }

    public async Task<ServerUser?> GetAsync(IUserSource userSource, CancellationToken cancellationToken)
    {
        using var profiler = Profiler.Task("UserService.GetAsync");
        var userDatabaseQuery = UserDatabaseQuery.All.WithUserTypeAndKey(userSource.UserType, userSource.UserKey);
        
        var users = await _userDatabase.GetAsync(userDatabaseQuery, cancellationToken).ConfigureAwait(false);

        // Returns null when nothing matches; SingleOrDefault throws if several users share the
        // type and key.
        return users.SingleOrDefault();
    }

    public async Task<GetOrCreateUserResult> GetOrCreateUserAsync(IUserSource userSource, CancellationToken cancellationToken)
    {
        using var profiler = Profiler.Task("UserService.GetOrCreateUserAsync");

        var userTypeAndKeySerialized = UserTypeAndKey.Format(userSource.UserType, userSource.UserKey);
        // Concurrent calls for the same type and key wait here, so two callers can't both find no
        // user and each insert one. The lock is held through the save.
        using var @lock = await _getOrCreateUserLock.LockAsync(userTypeAndKeySerialized, cancellationToken).ConfigureAwait(false);

        var userDatabaseQuery = UserDatabaseQuery.All.WithUserTypeAndKey(userSource.UserType, userSource.UserKey);
        var users = await _userDatabase.GetAsync(userDatabaseQuery, cancellationToken).ConfigureAwait(false);

        var user = users.SingleOrDefault();
 
        if (user == null)
        {
            // This is an exact type check, so subclasses of ManicTimeUser can still be created.
            if (userSource.GetType() == typeof(ManicTimeUser))
            {
                throw new UserNotFoundException();
            }

            using (Profiler.Task("CreateUser"))
            {
                var userDetails = await userSource.GetUserDetailsAsync(TimeSpan.FromSeconds(10), cancellationToken);
                // A missing username or missing details become empty strings.
                user = ServerUser.CreateNew(userSource.UserType, userSource.UserKey, userSource.Username ?? "", userDetails?.Name ?? "");
                    
                var isUserCountBelowLicenseLimit = await IsUserCountBelowLicenseLimitAsync(cancellationToken).ConfigureAwait(false);
                if (!isUserCountBelowLicenseLimit)        
                {
                    user = user.Archive();
                }    
                user = await _userDatabase.SaveAsync(user, cancellationToken).ConfigureAwait(false);
            }

            // The second value is true when the user was just created and false when an existing
            // one was found.
            return new GetOrCreateUserResult(user, true);
        }

        // Only the username is compared and updated. The stored display name and key are kept.
        if (user.Username != (userSource.Username ?? ""))
        {
            user = await _userDatabase.SaveAsync(user.Update(userSource.Username ?? "", user.DisplayName, user.UserKey), cancellationToken).ConfigureAwait(false);
        }

        return new GetOrCreateUserResult(user, false);
    }
}
