/*
 * Removes users and records password-reset requests against the user database, global app settings
 * and the timeline service. DeleteAsync marks a user deleted, saves that, then calls
 * RemoveAllUserReferencesAsync. Two helpers cover per-user cleanup: one strips the user's custom
 * work-time entries from app settings, the other deletes every timeline the user owns.
 * ForgetPasswordAsync encrypts a reset secret and saves it with its date on the matching user.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Multitenancy;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users
{
    public partial class UserService : IUserService
    {
        /// <summary>
        /// Deletes the user and its references.
        /// </summary>
        /// <param name="userId">Id of the user to delete.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        public async Task DeleteAsync(int userId, CancellationToken cancellationToken)
        {
            using (Profiler.Task(nameof(UserService) + ".Delete"))
            {
                // delete user database entry
                ServerUser[] users = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserIds(userId), cancellationToken).ConfigureAwait(false);
                // SingleOrDefault yields null when no user matches and throws if the query returns
                // more than one.
                ServerUser? user = users.SingleOrDefault();

                // An unknown id returns quietly, so deleting a missing user is not an error.
                if (user == null)
                    return;

                // An already deleted user skips both the save and the reference removal, so a
                // second call does no cleanup again, including after a removal that failed once
                // the flag was saved.
                if (user.Deleted == false)
                {
                    // The saved result replaces the local copy, so reference removal works on the
                    // stored deleted user.
                    user = await _userDatabase.SaveAsync(user.Delete(), cancellationToken).ConfigureAwait(false);

                    await RemoveAllUserReferencesAsync(user, cancellationToken).ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// Removes user data from manictime custom worktime.
        /// </summary>
        /// <param name="userId">Id of the user.</param>
        public async Task DeleteUserFromManicTimeCustomWorkTimeAsync(int userId, CancellationToken cancellationToken)
        {
            IGlobalAppSettingsSnapshot snapshot = _globalAppSettings.GetSnapshot();

            using IGlobalAppSettingsUpdater updater = snapshot.AuthenticationType() == "OpenIdConnect" && snapshot.MultitenancyEnabled()
                ? await _globalAppSettings.GetUpdaterAsync()
                : await _globalAppSettings.GetUpdaterForGlobalScopeAsync();

            var customWorkTimeData = updater.GetWorkTimeCustomWorkTime();

            // ToArray takes the matches before RemoveRange changes the collection they were
            // filtered from.
            var modifiedCustomWorkTimeData = customWorkTimeData.Where(i => i.UserId == userId).ToArray();
            // Settings are committed only when the user had at least one entry.
            if (modifiedCustomWorkTimeData.Any())
            {
                customWorkTimeData.RemoveRange(modifiedCustomWorkTimeData);
                updater.SetWorkTimeCustomWorkTime(customWorkTimeData);
                await updater.CommitAsync(cancellationToken).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Deletes all timelines of the user.
        /// </summary>
        /// <param name="userId">Id of the user.</param>
        public async Task DeleteUserTimelinesAsync(int userId, CancellationToken cancellationToken)
        {
            // Every timeline is fetched and filtered in memory by owner id.
            Timeline[] timelines = await _timelineService.GetTimelinesAsync(cancellationToken).ConfigureAwait(false);
            IEnumerable<Timeline> userTimelines = timelines.Where((item) => item.OwnerId == userId);

            // Timelines are deleted one after another, each awaited before the next.
            foreach (Timeline timeline in userTimelines)
                await _timelineService.DeleteTimelineAsync(timeline.TimelineKey, "DeleteUser", null, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Forgets the user password.
        /// </summary>
        /// <param name="manicTimeUser">The user.</param>
        public async Task<ServerUser?> ForgetPasswordAsync(ManicTimeUser manicTimeUser, CancellationToken cancellationToken)
        {
            using (Profiler.Task(nameof(UserService) + "." + nameof(ForgetPasswordAsync)))
            {
                // Both reset values must be present; otherwise this throws before any database
                // access.
                if (string.IsNullOrEmpty(manicTimeUser.PasswordResetSecret) || manicTimeUser.PasswordResetDate == null)
                    throw new ArgumentException("ForgetPassword arguments are missing.");

                ServerUser[] users = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(manicTimeUser.UserType, manicTimeUser.UserKey), cancellationToken)
                                                        .ConfigureAwait(false);
                ServerUser? serverUser = users.SingleOrDefault();

                if (serverUser == null)
                {
                    return null;
                }

                // A user with a lock secret returns null, just like an unknown user, so callers
                // cannot tell the two apart.
                if (!string.IsNullOrEmpty(serverUser.LockSecret))
                {
                    return null;
                }

                // Only the encrypted form of the reset secret reaches the stored user.
                string passwordResetSecret = TripleDesCipher.Encrypt(manicTimeUser.PasswordResetSecret);

                ServerUser updated = serverUser.ForgetPassword(passwordResetSecret, manicTimeUser.PasswordResetDate.Value);

                return await _userDatabase.SaveAsync(updated, cancellationToken).ConfigureAwait(false);
            }
        }
    }
}
