/*
 * Handles three user-maintenance tasks on the server. It reports whether no non-archived user
 * holds a server-wide administrator membership. It locks one user identified by type and key,
 * storing only a hash of the supplied lock secret. It clears references for every user marked as
 * deleted.
 */
using System.Runtime.CompilerServices;
using System.Security.Claims;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService
{
	#region IsAnyAdminMissingAsync

	public async Task<bool> IsAnyAdminMissingAsync(CancellationToken cancellationToken)
	{
		var administrators = _serverRoleDatabase.GetAll().Where(a => a.Id == Program.AdministratorsRoleId).SelectMany(a => a.Members);
		var users = await _userDatabase.GetAsync(UserDatabaseQuery.All with { IncludeArchived = false }, cancellationToken).ConfigureAwait(false);
		// True when no user is a member of the administrators role with a null TeamId, so
		// team-scoped memberships do not count.
		return !users.Any(a => administrators.Any(m => m.UserId == a.UserId && m.TeamId == null));
	}

	#endregion


	#region LockUserAsync

	public async Task<ServerUser> LockUserAsync(IUserSource user, CancellationToken cancellationToken)
	{
		using var _ = Profiler.Task("UserService.LockUserAsync");

		// The cast throws if the source is not a ManicTimeUser.
		var manicTimeUser = (ManicTimeUser) user;
		if (String.IsNullOrEmpty(manicTimeUser.LockSecret))
			throw new ArgumentException("LockUser arguments are missing.");

		var users = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(manicTimeUser.UserType, manicTimeUser.UserKey), cancellationToken).ConfigureAwait(false);
		// Throws if more than one user matches; no match returns null.
		var dbUser = users.SingleOrDefault();
		if (dbUser == null)
			return null;
		else
		{
			var lockedUser = dbUser.Lock(_passwordHasher.HashPassword(manicTimeUser.LockSecret));
			return await _userDatabase.SaveAsync(lockedUser, cancellationToken).ConfigureAwait(false);
		}
	}

	#endregion


	#region RemoveAllDeletedUserReferences

	public async Task RemoveAllDeletedUserReferences(CancellationToken cancellationToken)
	{
		using var _ = Profiler.Task("UserService.RemoveAllDeletedUserReferences");

		// Deleted users are excluded unless requested, so the flag is needed to find them.
		var users = await _userDatabase.GetAsync(UserDatabaseQuery.All with { IncludeMarkedAsDeleted = true }, cancellationToken).ConfigureAwait(false);
		foreach (var deletedUser in users.Where(x => x.Deleted))
			await RemoveAllUserReferencesAsync(deletedUser, cancellationToken).ConfigureAwait(false);
	}

	#endregion
}
