/*
 * Removes stale password-reset state by loading all users, picking those whose reset secret is
 * undated or more than a day old, and saving each one back after RemoveResetPassword.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Users;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.ProductivityAndCategories.Settings;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Authentication;
using Oblatix.ManicTime.Server.Security;
using System.Diagnostics.CodeAnalysis;
using Oblatix.ManicTime.Infrastructure.Paths;
using Microsoft.Extensions.Logging;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService
{
    public async Task RemoveAllExpiredPasswordResetsAsync(
        CancellationToken cancellationToken)
    {
        using (Profiler.Task("UserService.RemoveAllExpiredPasswordResetsAsync"))
        {
            var allUsers = await _userDatabase.GetAsync(UserDatabaseQuery.All, cancellationToken).ConfigureAwait(false);
            // Only users with a non-null secret qualify, and one with no reset date always does.
            // Age uses local DateTime.Now: 30 hours gives 1.25 days and qualifies, while exactly
            // 24 hours gives 1.0 and does not.
            var resetUsers =
                allUsers.Where(a => a.PasswordResetSecret != null && (a.PasswordResetDate == null ||
                                    (DateTime.Now.Subtract(a.PasswordResetDate.Value)).TotalDays > 1));
            foreach (ServerUser resetUser in resetUsers)
            {
                // Saves run one at a time, so a cancellation or failure stops the loop and leaves
                // earlier users already saved.
                await _userDatabase.SaveAsync(resetUser.RemoveResetPassword(), cancellationToken).ConfigureAwait(false);
            }
        }
    }
}
