/*
 * Refreshes stored user names from Windows accounts, but only when the configured authentication
 * type is Windows. The single-user method finds the account by the security id held in UserKey. It
 * asks that account for a display name with a 30-second timeout and saves only when the username
 * or display name differs. The multi-user method runs the single-user method for each user in
 * turn, awaiting each one before the next.
 */
using System.Reactive.Linq;
using System.Runtime.Versioning;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Database;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;
using Oblatix.ManicTime.Shared.Windows;

namespace Oblatix.ManicTime.Server.Users
{
	public partial class UserService : IUserService
	{
		public async Task UpdateNameFromActiveDirectoryAsync(ServerUser user, CancellationToken cancellationToken = default)
		{
			using var profilerScope = Profiler.Task("UserService.UpdateNameFromActiveDirectory");

			var windowsUser = (_globalAppSettings.GetSnapshot().AuthenticationType() == "Windows")
				? _windowsUserFinder.FindBySecurityId(user.UserKey)
				: null;
			if (windowsUser == null)
			{
				return;
			}
			
			var userDetails = await windowsUser.GetUserDetailsAsync(TimeSpan.FromSeconds(30), cancellationToken);
			var displayName = userDetails?.Name;
			// A missing display name keeps the stored one, so a save happens only if the username
			// changed or a non-null name differs from the stored one.
			if ((displayName == null || user.DisplayName == displayName) && user.Username == windowsUser.Username)
			{
				return;
			}

			// The saved user keeps its UserKey and takes the account's current username.
			await _userDatabase.SaveAsync(user.Update(
					windowsUser.Username,
					displayName ?? user.DisplayName,
					user.UserKey),
				cancellationToken)
				.ConfigureAwait(false);
		}

		public async Task UpdateNamesFromActiveDirectoryAsync(IEnumerable<ServerUser> users, CancellationToken cancellationToken = default)
		{
			using var profilerScope = Profiler.Task("UserService.UpdateNamesFromActiveDirectory");

			foreach (var user in users)
			{
				await UpdateNameFromActiveDirectoryAsync(user, cancellationToken)
					.ConfigureAwait(false);
			}
		}
	}
}
