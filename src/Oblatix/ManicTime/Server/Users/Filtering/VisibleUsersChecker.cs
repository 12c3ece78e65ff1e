/*
 * Works out which users the current user may see, either all users or a requested subset of ids.
 * GetAllUsersVisibleToCurrentUserAsync passes null to the main method. The main method first
 * handles the empty, multitenant and only-self cases without reading the database. It then loads
 * users and returns them all when the token allows ViewUsers. Otherwise it keeps only the caller
 * and the team members the caller may view.
 */
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Teams;
using Oblatix.ManicTime.Shared.Multitenancy;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users.Filtering
{
	public class VisibleUsersChecker
	{
		private readonly IUserAccessor _userAccessor;
		private readonly IUserDatabase _userDatabase;
		private readonly IMultitenancySettings _multitenancySettings;
		private readonly TeamMembersChecker _teamMembersChecker;
		private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;

		public VisibleUsersChecker(
			IAuthorizationTokenAccessor authorizationTokenAccessor,
			IUserAccessor userAccessor,
			IUserDatabase userDatabase,
			IMultitenancySettings multitenancySettings,
			TeamMembersChecker teamMembersChecker)
		{
			_authorizationTokenAccessor = authorizationTokenAccessor;
			_userAccessor = userAccessor;
			_userDatabase = userDatabase;
			_multitenancySettings = multitenancySettings;
			_teamMembersChecker = teamMembersChecker;
		}

		public async Task<ServerUser[]> GetAllUsersVisibleToCurrentUserAsync(CancellationToken cancellationToken = default)
		{
			return await GetUsersVisibleToCurrentUserAsync(null, cancellationToken).ConfigureAwait(false);
		}

		/// <param name="userIdsToCheck">null - all, empty - none</param>
		public async Task<ServerUser[]> GetUsersVisibleToCurrentUserAsync(int[]? userIdsToCheck, CancellationToken cancellationToken = default)
		{
			// An empty id array means none, so nothing is looked up.
			if (userIdsToCheck?.Length == 0)
			{
				return [];
			}
			// With multitenancy on, only the current user can be visible: null or a list
			// containing their id yields that user, and any other list yields an empty array.
			if (_multitenancySettings.Enabled)
			{
				return (userIdsToCheck == null || userIdsToCheck.Contains(_userAccessor.User.UserId)) 
					? [_userAccessor.User]
					: [];
			}
			// Asking only for oneself skips the database and team checks; for example, ids [7]
			// when the current user is 7 returns that user.
			if (userIdsToCheck?.Length == 1 && userIdsToCheck[0] == _userAccessor.User.UserId)
			{
				return [_userAccessor.User];
			}

			// Null loads every user; otherwise only the requested ids are fetched.
			var users = userIdsToCheck == null
				? await _userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false)
				: await _userDatabase.GetUsersAsync(cancellationToken, userIdsToCheck).ConfigureAwait(false);

			if (_authorizationTokenAccessor.Token.IsAuthorized(Operation.ViewUsers))
			{
				return users;
			}

			// Without the global permission, the visible set is the team members the caller may
			// view plus the caller; for example, team members 3 and 5, caller 7 and fetched users
			// 3, 4 and 7 give 3 and 7.
			var otherTeamMembers = await _teamMembersChecker.GetOtherTeamMembersCurrentUserIsAuthorizedAsync(Operation.ViewUsers, cancellationToken).ConfigureAwait(false);
			var returnUserIds = otherTeamMembers.Select(a => a.UserId)
				.Append(_userAccessor.User.UserId)
				.ToHashSet();
			return users.Where(a => returnUserIds.Contains(a.UserId))
				.ToArray();
		}
	}
}
