/*
 * Updates stored user records: it resets credentials, unlocks a locked account, records a mail
 * error and sets a primary team. Each method looks up the user by type and key or by id, takes the
 * single match, gets an updated record from a method on that user, and saves it. Where the method
 * returns a value, it returns what the save returns. Passwords are hashed with the password
 * hasher, and tokens and cookie secrets are encrypted with TripleDesCipher before they are stored.
 */
using System.Security.Cryptography;
using System.Text;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService
{
    public async Task<ServerUser?> ResetPasswordHardAsync(ManicTimeUser manicTimeUser, CancellationToken cancellationToken)
    {
        using var _ = Profiler.Task(nameof(UserService) + "." + nameof(ResetPasswordHardAsync));

        // All three new credential values must be non-empty; any null or empty one throws before
        // the database is queried.
        if (string.IsNullOrEmpty(manicTimeUser.Password)
            || string.IsNullOrEmpty(manicTimeUser.Token)
            || string.IsNullOrEmpty(manicTimeUser.CookieSecret))
        {
            throw new ArgumentException("ResetPasswordHard arguments are missing.");
        }

        var users = await _userDatabase
            .GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(manicTimeUser.UserType, manicTimeUser.UserKey), cancellationToken)
            .ConfigureAwait(false);

        // SingleOrDefault gives null when nothing matches and throws if more than one record
        // matches, so type and key must identify at most one user.
        var user = users.SingleOrDefault();

        if (user == null)
        {
            // An unknown user yields null rather than an exception, unlike SetMailErrorAsync.
            return null;
        }

        var hashedPassword = _passwordHasher.HashPassword(manicTimeUser.Password);

        var encryptedToken = TripleDesCipher.Encrypt(manicTimeUser.Token);
        var encryptedCookieSecret = TripleDesCipher.Encrypt(manicTimeUser.CookieSecret);

        var updatedUser = user.ResetPasswordHard(hashedPassword, encryptedToken, encryptedCookieSecret);

        return await _userDatabase.SaveAsync(updatedUser, cancellationToken).ConfigureAwait(false);
    }

    public async Task<ServerUser?> UnlockUserAsync(IUserSource user, CancellationToken cancellationToken)
    {
        using var _ = Profiler.Task(nameof(UserService) + "." + nameof(UnlockUserAsync));

        // The direct cast throws InvalidCastException when the source is not a ManicTimeUser.
        var manicTimeUser = (ManicTimeUser)user;
        if (string.IsNullOrEmpty(manicTimeUser.LockSecret)
            || string.IsNullOrEmpty(manicTimeUser.Password)
            || string.IsNullOrEmpty(manicTimeUser.Token)
            || string.IsNullOrEmpty(manicTimeUser.CookieSecret))
        {
            throw new ArgumentException("UnlockUser arguments are missing.");
        }

        var users = await _userDatabase
            .GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(manicTimeUser.UserType, manicTimeUser.UserKey), cancellationToken)
            .ConfigureAwait(false);

        var dbUser = users.SingleOrDefault();
        // Only a stored user that holds a lock secret can be unlocked; a missing user, or one
        // without a lock secret, returns null just like a wrong secret.
        if (dbUser?.LockSecret is not null)
        {
            // The supplied lock secret is verified against the stored value with the password
            // hasher, so the stored lock secret is kept in hashed form.
            if (!_passwordHasher.VerifyHashedPassword(dbUser.LockSecret, manicTimeUser.LockSecret))
            {
                return null;
            }

            // New credentials are hashed and encrypted only after the lock secret has matched.
            var hashedPassword = _passwordHasher.HashPassword(manicTimeUser.Password);
            var encryptedToken = TripleDesCipher.Encrypt(manicTimeUser.Token);
            var encryptedCookieSecret = TripleDesCipher.Encrypt(manicTimeUser.CookieSecret);

            var unlocked = dbUser.Unlock(hashedPassword, encryptedToken, encryptedCookieSecret);

            return await _userDatabase.SaveAsync(unlocked, cancellationToken).ConfigureAwait(false);
        }

        return null;
    }

    public async Task SetMailErrorAsync(int userId, string? mailError, CancellationToken cancellationToken)
    {
        using var _ = Profiler.Task(nameof(UserService) + "." + nameof(SetMailErrorAsync));

        // The single id is wrapped in a one-element collection for the multi-id filter.
        var users = await _userDatabase
            .GetAsync(UserDatabaseQuery.All.WithUserIds([userId]), cancellationToken)
            .ConfigureAwait(false);

        var user = users.SingleOrDefault();

        if (user == null)
        {
            throw new ArgumentException($"User with id {userId} could not be found.");
        }

        // Only ManicTime users with a non-empty lock secret may carry a mail error; in every other
        // case this method throws instead of saving.
        if (user.UserType != "ManicTime")
        {
            throw new InvalidOperationException("Invalid user type");
        }

        if (string.IsNullOrEmpty(user.LockSecret))
        {
            throw new InvalidOperationException("Invalid user active status.");
        }

        user = user.SetMailError(mailError);

        await _userDatabase.SaveAsync(user, cancellationToken).ConfigureAwait(false);
    }

    public async Task<ServerUser?> SetPrimaryTeamAsync(int userId, int? primaryTeamId, CancellationToken cancellationToken)
    {
        using var _ = Profiler.Task(nameof(UserService) + "." + nameof(SetPrimaryTeamAsync));

        var users = await _userDatabase
            .GetAsync(UserDatabaseQuery.All.WithUserId(userId), cancellationToken)
            .ConfigureAwait(false);

        var user = users.SingleOrDefault();

        // A missing user returns null without any save.
        if (user is null)
        {
            return null;
        }

        user = user.SetPrimaryTeamId(primaryTeamId);

        return await _userDatabase.SaveAsync(user, cancellationToken).ConfigureAwait(false);
    }
}
