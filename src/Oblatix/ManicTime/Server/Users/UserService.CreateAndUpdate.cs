/*
 * Creates users, updates them, changes their email and checks which operations are allowed, all
 * through the shared user database and license count check. CreateUserAsync validates the input
 * and hashes the lock secret before saving. If the license count check fails, the new user is
 * saved in archived state. UpdateUserAsync and ChangeUserEmailAsync load the stored user first,
 * then save a modified copy.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.Extensions.Logging;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService
{
    public async Task<ServerUser?> CreateUserAsync(IUserSource manicTimeUser, CancellationToken cancellationToken)
    {
        const string TaskName = "UserService.CreateUserAsync";
        using var _ = Profiler.Task(TaskName);

        // The cast throws InvalidCastException for any other IUserSource, before validation runs.
        var user = (ManicTimeUser)manicTimeUser;

        if (string.IsNullOrEmpty(user.LockSecret) ||
            string.IsNullOrEmpty(user.Username) ||
            !user.ValidateEmail()
        )
        {
            throw new ArgumentException("CreateUser arguments are invalid or missing.");
        }

        var passwordHash = _passwordHasher.HashPassword(user.LockSecret);

        var serverUser = ServerUser.CreateNew(
            "ManicTime",
            user.UserKey,
            user.Username,
            user.DisplayName,
            null,
            null,
            null,
            passwordHash,
            1);

        var isValid = await IsUserCountBelowLicenseLimitAsync(cancellationToken)
            .ConfigureAwait(false);
        
        // A false result does not refuse creation; the user is still saved, only archived.
        if (isValid == false)
        {
            serverUser = serverUser.Archive();
        }
        
        var savedUser = await _userDatabase.SaveAsync(serverUser, cancellationToken)
            .ConfigureAwait(false);

        return savedUser;
    }

    public async Task<ServerUser?> UpdateUserAsync(
        ServerUser serverUser,
        CancellationToken cancellationToken)
    {
        var existingUser = await _userDatabase.GetAsync(
                UserDatabaseQuery
                    .All
                    .WithUserTypeAndKey(serverUser.UserType, serverUser.UserKey),
                cancellationToken)
            .ConfigureAwait(false);

        // SingleOrDefault throws if type and key match more than one stored user; no match yields
        // null.
        var user = existingUser.SingleOrDefault();
        if (user == null)
        {
            return null;
        }

        // Copying the stored UserId makes the save target the existing row rather than the id the
        // caller sent.
        var updatedUser = serverUser with { UserId = user.UserId };
        var savedUser = await _userDatabase.SaveAsync(updatedUser, cancellationToken)
            .ConfigureAwait(false);

        return savedUser;
    }

    public async Task ChangeUserEmailAsync(int userId, string email, CancellationToken cancellationToken)
    {
        const string TaskName = "UserService.ChangeUserEmailAsync";
        using var _ = Profiler.Task(TaskName);

        var existingUser = await _userDatabase.GetAsync(
                UserDatabaseQuery
                    .All
                    .WithUserIds(userId),
                cancellationToken)
            .ConfigureAwait(false);

        var user = existingUser.SingleOrDefault();
        if (user == null)
        {
            throw new NotFoundException($"User with id {userId} could not be found.");
        }

        // Users of any other type are reported as not found even though the record exists.
        if (user.UserType != "ManicTime")
        {
            throw new UserNotFoundException();
        }

        // The new email is passed as both the first and third arguments, keeping the current
        // display name.
        user = user.Update(email, user.DisplayName, email);

        // Only users with a password hash reach this; the hash is kept and two freshly generated,
        // encrypted tokens are attached.
        if (user.Password != null)
        {
            user = user.ResetPasswordHard(
                user.Password,
                TripleDesCipher.Encrypt(_tokenGenerator.Generate()),
                TripleDesCipher.Encrypt(_tokenGenerator.Generate()));
        }

        // With CancellationToken.None, the caller's cancellation cannot interrupt the write once
        // the lookups are done.
        await _userDatabase.SaveAsync(user, CancellationToken.None).ConfigureAwait(false);
        
        _logger.LogInformation("User updated: {UserId},{UserKey},{Username}", user.UserId, user.UserKey, user.Username);
    }

    public async Task<bool> HasUserAllowedOperationTypesAsync(
        ServerUser user,
        ServerUserOperation serverUserOperation,
        int currentUserId,
        CancellationToken cancellationToken)
    {
        var authenticationType = _globalAppSettings.GetSnapshot()
            .AuthenticationType();
        var isUserLimitReached = await IsUserCountBelowLicenseLimitAsync(cancellationToken).ConfigureAwait(false);

        // The operations allowed for the target user are built, and the result is whether the
        // requested one is among them.
        return new UsersAllowedOperationsBuilder(new UserAllowedOperationsBuilder(
                authenticationType,
                currentUserId,
                isUserLimitReached))
            .GetAllowedOperations(user)
            .Contains(serverUserOperation);
    }
}
