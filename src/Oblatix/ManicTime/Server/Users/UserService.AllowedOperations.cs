/*
 * Partial UserService members that build ManicTime user sources, deactivate and save users,
 * compare the active-user count with the licence limit, and report which operations a current user
 * may perform on other users. The single-user permission check wraps the user in a one-element
 * collection, runs the batch lookup and reads the set stored under that user's id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Mail;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Autofac;
using Autofac.Extensions.DependencyInjection;
using Microsoft.Extensions.Primitives;

namespace Oblatix.ManicTime.Server.Users
{
    public partial class UserService : IUserService
    {
        /// <summary>
        /// Each argument goes straight to the ManicTimeUser constructor in the same order, and
        /// optional values that are left out reach it as null.
        /// </summary>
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
            // The user returned by Deactivate is the one that gets saved, and the caller gets
            // UpdateUserAsync's result rather than the instance passed in.
            return await UpdateUserAsync(serverUser.Deactivate(), cancellationToken);
        }

        public async Task<bool> IsUserCountBelowLicenseLimitAsync(CancellationToken cancellationToken = default)
        {
            // Strictly less than, so with MaxUsers at 10 and 10 active users the result is false
            // and no further user fits. Without a licence no user fits.
            return (await _userDatabase.GetAsync(UserDatabaseQuery.All with { IncludeArchived = false }, cancellationToken)).Length < _licenseReader.ResolveLicense()?.Status.MaxUsers;
        }

        public async Task<Dictionary<int, IReadOnlySet<ServerUserOperation>>> GetAllowedOperationsAsync(
            IEnumerable<ServerUser> users,
            int currentUserId,
            CancellationToken cancellationToken = default
        )
        {
            // The batch lookup takes the acting user's id first, and its results are keyed by each
            // target's UserId.
            return await GetUsersOperationsAsync(currentUserId, users, cancellationToken);
        }

        public async Task<bool> CheckAllowedOperationsAsync(
            ServerUser user,
            int currentUserId,
            ServerUserOperation serverUserOperation,
            CancellationToken cancellationToken = default
        )
        {
            // The dictionary indexer throws KeyNotFoundException if the lookup returns no entry
            // for user.UserId.
            return (await GetAllowedOperationsAsync([user], currentUserId, cancellationToken))[user.UserId].Contains(serverUserOperation);
        }
    }
}
