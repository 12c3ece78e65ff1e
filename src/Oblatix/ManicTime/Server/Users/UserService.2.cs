using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Mail;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.FileSystemWrappers;
using Oblatix.ManicTime.Server.Plugins.Database;
using Oblatix.ManicTime.Server.Registry;
using Oblatix.ManicTime.Server.UiHandlers.App.PrivateContent.Components.Administration.TimelineMerge;
using Oblatix.ManicTime.Server.Utils;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.ExtensionMethods;
using Oblatix.ManicTime.Shared.Logger;
using Oblatix.ManicTime.Shared.Requests.Admin;
using Oblatix.ManicTime.Shared.Requests.Login;
using Oblatix.ManicTime.Shared.Security;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Autofac;
using Autofac.Extensions.DependencyInjection;
using Microsoft.Extensions.Primitives;
using Mjml.Net;

namespace Oblatix.ManicTime.Server.Users
{
    public partial class UserService : IUserService
    {
        /// <summary>
        /// Sends the forgotten-password flow for the user whose stored name matches ignoring case;
        /// only normal user types get it, anything else fails with a generic message so the reply
        /// does not say what kind of account it was.
        /// </summary>
        public async Task<ServerUser> ForgetPasswordAsync(ManicTimeUser manicTimeUser, CancellationToken cancellationToken)
        {
            // FirstAsync throws when no stored user matches, so an unknown name ends the call with
            // an exception rather than returning null.
            var serverUser = await _userRepository
                .GetAllUsersAsync(_site, cancellationToken)
                .FirstAsync(x => x.Username.IgnoreCaseEquals(manicTimeUser.Username), cancellationToken);
            if (serverUser.UserType != ServerUser.NormalUserType)
                throw new ArgumentException(Resources.SomethingWentWrong);
            // The link base is the smallest configured client URI and the timestamp is the latest
            // current time across all schedules; Min and Max throw if either collection is empty.
            return await _userActionSourceProcessor.ProcessUserActionSource(
                new ForgotPasswordActionSource(serverUser, _resourcesWebSiteResourcesClientUrls.Min(_ => _.Uri), _schedulerService.Schedules.Max(_ => _.CurrentTime)),
                cancellationToken
            );
        }

        public async Task<ServerUser> ResetPasswordAsync(ManicTimeUser manicTimeUser, CancellationToken cancellationToken)
        {
            // The match here is case-sensitive, unlike ForgetPasswordAsync, so the name has to be
            // given exactly as stored.
            var serverUser = await _userRepository
                .GetAllUsersAsync(_site, cancellationToken)
                .FirstAsync(x => x.Username == manicTimeUser.Username, cancellationToken);
            return await _userActionSourceProcessor.ProcessUserActionSource(
                new ResetPasswordActionSource(serverUser, _resourcesWebSiteResourcesClientUrls.Min(_ => _.Uri), _schedulerService.Schedules.Max(_ => _.CurrentTime)),
                cancellationToken
            );
        }

        public async Task<ServerUser> ResetPasswordHardAsync(ManicTimeUser manicTimeUser, CancellationToken cancellationToken)
        {
            // The sign-in name is first turned into a directory username, and the stored user is
            // looked up by that result instead of by the name passed in.
            var username = await _resourcesActiveDirectorySourceResolver?.ResourcesActiveDirectory.ActiveDirectoryService.GetUsernameFromSignInNameAsync(manicTimeUser.Username, cancellationToken);
            var serverUser = await _userRepository
                .GetAllUsersAsync(_site, cancellationToken)
                .FirstAsync(x => x.Username == username, cancellationToken);
            return await _userActionSourceProcessor.ProcessUserActionSource(
                new AdminResetPasswordActionSource(serverUser, _resourcesWebSiteResourcesClientUrls.Min(_ => _.Uri), _schedulerService.Schedules.Max(_ => _.CurrentTime)),
                cancellationToken
            );
        }

        public async Task ChangeUserEmailAsync(int userId, string email, CancellationToken cancellationToken)
        {
            // FirstOrDefaultAsync gives null for an unknown id; the null-conditional checks below
            // let that null reach the audit step.
            var user = await _userRepository.GetUsersAsync(_site, [userId], cancellationToken).FirstOrDefaultAsync(cancellationToken);

            // Checked against the stored record before NormalUserTypeCopy, so the flag is read as
            // it is stored.
            if (user?.EditableBySelfOnly == true)
                throw new InvalidOperationException("This user can only be edited from its own menu.");

            user = user?.NormalUserTypeCopy();

            // The type check runs on the copy returned by NormalUserTypeCopy, not on the stored
            // record.
            if (user is { EditableByAll: false, EditableByAdminOnly: false, UserType: "Application" or "Windows" })
                throw new ArgumentException(Resources.SomethingWentWrong);

            // The email is written before the audit entry, so a failure while logging leaves the
            // change saved but not recorded.
            await _userRepository.EditUserEmailAsync(_site, userId, email, cancellationToken);

            // user! assumes the lookup found a record; for an unknown id this dereference throws
            // only after the email write has run.
            await _auditLogService.LogChangeAsync(
                _site,
                new UserAction(userId, user!.Username, user.DisplayName)
                {
                    AuxiliaryTimestamp = _schedulerService.Schedules.Max(_ => _.CurrentTime),
                    ActionType = UserActionType.Edit,
                    SiteId = _site.Id,
                },
                OperationResult.Success,
                cancellationToken
            );
        }

        public async Task RemoveAllExpiredPasswordResetsAsync(CancellationToken cancellationToken)
        {
            await _userRepository.RemoveAllExpiredPasswordResetsAsync(cancellationToken);
        }

        public async Task SetMailErrorAsync(int userId, string mailError, CancellationToken cancellationToken)
        {
            await _userRepository.SetMailErrorAsync(userId, mailError, cancellationToken);
        }

        [SupportedOSPlatform("windows")]
        private async Task UpdateNameFromActiveDirectoryAsync(ServerUser user, CancellationToken cancellationToken)
        {
            var name = await _resourcesActiveDirectorySourceResolver?.ResourcesActiveDirectory.ActiveDirectoryService.GetDisplayNameFromUsernameAsync(user.ActiveDirectoryUsername, cancellationToken);

            if (name is not null && name != user.DisplayName)
                await _userRepository.ChangeDisplayNameAsync(_site, user.Id, name, cancellationToken);
        }

        private async Task RemoveAllUserReferencesAsync(ServerUser user, CancellationToken cancellationToken)
        {
            // Only normal and unknown user types may have their references removed; any other type
            // stops here before anything is deleted.
            if (user.UserType is not ServerUser.NormalUserType and not ServerUser.UnknownUserType)
                throw new ArgumentException(Resources.SomethingWentWrong);

            // The current merge configuration is read so the names it merged can be passed back
            // when an empty item list is saved.
            var mergedUserNames = await _timelineMergeService.GetConfigurationAsync(
                _site,
                user.Id,
                user.Username,
                cancellationToken
            );
            // Saving an empty list together with the previously merged names happens before the
            // delete, so both the saved state and the stored configuration are cleared.
            await _timelineMergeService.SaveConfigurationAsync(
                _site,
                Array.Empty<MergeItem>(),
                mergedUserNames,
                true,
                user.Id,
                cancellationToken
            );
            await _timelineMergeService.DeleteConfigurationAsync(_site, user.Id, cancellationToken);

            // Work-time settings are removed before timelines; timeline deletion looks the user up
            // again and does nothing if the record is already gone.
            await DeleteCustomWorkTimeSettingsAsync(user.Id, cancellationToken);
            await DeleteUserTimelinesAsync(user.Id, cancellationToken);
        }

        private async Task DeleteCustomWorkTimeSettingsAsync(int userId, CancellationToken cancellationToken)
        {
            var usage = await _userRepository.GetCustomWorkTimeAsync(_site, cancellationToken);

            if (usage is null)
                return;

            // The whole custom work-time set is rewritten without this user's intervals; with no
            // stored set there is nothing to remove.
            await _userRepository.SetCustomWorkTimeAsync(_site, new(usage.CustomWorkTimeIntervals.Where(_ => _.UserId != userId).ToList()), cancellationToken);
        }

        private async Task DeleteUserTimelinesAsync(int userId, CancellationToken cancellationToken)
        {
            var user = await _userRepository.GetUsersAsync(_site, [userId], cancellationToken).FirstOrDefaultAsync(cancellationToken);

            if (user is not null)
                await _timelinesRepository.DeleteTimelinesAsync(_site, user, cancellationToken);
        }

        public IUserSource CreateUserSource(
            string username,
            string? displayName = null,
            string? password = null,
            string? token = null,
            string? cookieSecret = null,
            string? lockSecret = null,
            string? passwordResetSecret = null
        )
        {
            return new ManicTimeUser(username, displayName, password, token, cookieSecret, lockSecret, passwordResetSecret);
        }

        public async Task<ServerUser> DeactivateAsync(ServerUser serverUser, CancellationToken cancellationToken)
        {
            return await _userActionSourceProcessor.ProcessUserActionSource(
                new DeactivateUserActionSource(serverUser, _schedulerService.Schedules.Max(_ => _.CurrentTime)),
                cancellationToken
            );
        }

        public async Task<bool> IsUserCountBelowLicenseLimitAsync(CancellationToken cancellationToken = default)
        {
            // Strictly less than, so with MaxUsers at 10 and 10 active users the result is false
            // and no further user fits.
            return await _userRepository.CountActiveUsersAsync(_site.Id, cancellationToken) < _license.MaxUsers;
        }

        public async Task<Dictionary<int, IReadOnlySet<ServerUserOperation>>> GetAllowedOperationsAsync(
            IEnumerable<ServerUser> users,
            int currentUserId,
            CancellationToken cancellationToken = default
        )
        {
            // FirstAsync throws if the current user id does not exist, so every permission check
            // fails loudly for an unknown caller.
            var currentUser = await _userRepository.GetUsersAsync(_site, [currentUserId], cancellationToken).FirstAsync(cancellationToken);

            // ToDictionary throws on a duplicate user id in the input.
            return users.ToDictionary(x => x.Id, x => x.GetAllowedOperations(currentUser));
        }

        public async Task<bool> CheckAllowedOperationsAsync(
            ServerUser user,
            int currentUserId,
            ServerUserOperation serverUserOperation,
            CancellationToken cancellationToken = default
        )
        {
            // Builds the allowed set for one user and checks whether it contains the requested
            // operation.
            return (await GetAllowedOperationsAsync([user], currentUserId, cancellationToken))[user.Id].Contains(serverUserOperation);
        }
    }
}
