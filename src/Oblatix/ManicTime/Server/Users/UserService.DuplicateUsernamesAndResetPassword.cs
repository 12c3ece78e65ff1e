/*
 * Renames case-insensitive duplicate usernames and resets a user's password in the user database.
 * Renaming loads every user and groups them by username. One account per group keeps its name, and
 * each other account is saved under an "_old" suffix and logged. Password reset finds the user by
 * type and key and compares the decrypted stored reset secret with the supplied one in fixed time.
 * Only on a match does it save a new password hash and the encrypted token and cookie secret.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users
{
    public partial class UserService : IUserService
    {
        async Task IUserService.RenameDuplicateUsernamesAsync(CancellationToken cancellationToken)
        {
            using (Profiler.Task(nameof(UserService) + ".RenameDuplicateUsernames"))
            {
                var users = await _userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false);
                // Grouping ignores case, so "Ann" and "ann" collide; users with a null username
                // are skipped, and only groups of two or more remain.
                var duplicates = users
                    .Where(user => user.Username is not null)
                    .GroupBy(user => user.Username!, StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(g => g.Key, g => g.ToArray())
                    .Where(pair => pair.Value.Length > 1);

                foreach (var (username, list) in duplicates)
                {
                    // Under Windows authentication, the account whose key matches the found
                    // Windows user keeps its name; otherwise, or when no key matches, the first
                    // account in the group does.
                    var windowsUser = _globalAppSettings.GetSnapshot().AuthenticationType() == "Windows"
                        ? _windowsUserFinder.Find(username)
                        : null;
                    var activeUser = windowsUser is not null
                        ? list.SingleOrDefault(i => i.UserKey == windowsUser.UserKey) ?? list[0]
                        : list[0];
                    // The counter gives suffixes in order: with three "ann" accounts, the two
                    // renamed become "ann_old" and "ann_old1".
                    var i = 0;
                    foreach (var duplicate in list.Where(item => !item.Equals(activeUser)))
                    {
                        var newUsername = duplicate.Username + "_old" + (i == 0 ? "" : i.ToString());
                        await _userDatabase.SaveAsync(duplicate.Update(newUsername, duplicate.DisplayName, duplicate.UserKey), cancellationToken).ConfigureAwait(false);
                        ApplicationLog.WriteInfo("User with id " + duplicate.UserId + " renamed from " + duplicate.Username + " to " + newUsername + ".");
                        i++;
                    }
                }
            }
        }

        async Task<ServerUser?> IUserService.ResetPasswordAsync(ManicTimeUser manicTimeUser, CancellationToken cancellationToken)
        {
            using (Profiler.Task(nameof(UserService) + "." + nameof(IUserService.ResetPasswordAsync)))
            {
                // Any missing field throws instead of returning null.
                if (string.IsNullOrEmpty(manicTimeUser.PasswordResetSecret) || string.IsNullOrEmpty(manicTimeUser.Password) || string.IsNullOrEmpty(manicTimeUser.Token) || string.IsNullOrEmpty(manicTimeUser.CookieSecret))
                    throw new ArgumentException("ResetPassword arguments are missing.");

                var users = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(manicTimeUser.UserType, manicTimeUser.UserKey), cancellationToken).ConfigureAwait(false);
                var user = users.SingleOrDefault();
                // Null covers no matching user, no stored reset secret and a wrong secret alike,
                // so callers cannot tell these apart.
                if (user == null || user.PasswordResetSecret == null || !SecretsEqual(TripleDesCipher.Decrypt(user.PasswordResetSecret), manicTimeUser.PasswordResetSecret))
                    return null;
                var hash = _passwordHasher.HashPassword(manicTimeUser.Password);
                var token = TripleDesCipher.Encrypt(manicTimeUser.Token);
                var cookieSecret = TripleDesCipher.Encrypt(manicTimeUser.CookieSecret);
                var updatedUser = user.ResetPassword(hash, token, cookieSecret);
                return await _userDatabase.SaveAsync(updatedUser, cancellationToken).ConfigureAwait(false);
            }
        }

        private static bool SecretsEqual(string? stored, string? supplied)
        {
            // Two nulls count as equal; a single null never matches.
            if (stored is null || supplied is null)
                return stored is null && supplied is null;
            // Comparison time does not depend on where the bytes first differ; different lengths
            // give false.
            return CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(stored), Encoding.UTF8.GetBytes(supplied));
        }
    }
}
