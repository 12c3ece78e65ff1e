/*
 * Removes a server user's data from the server's stores and then deletes the user record itself,
 * awaiting each step in sequence. The first group of deletions runs inside a scope that sets a
 * user context for the removed user. Team membership, custom work time, screenshots, user-scoped
 * global settings and assignments are handled after that scope ends. The multitenancy setting
 * decides how assignments are removed: inside the scope every assignment is deleted, or afterwards
 * only those last changed by the user.
 */
using Oblatix.ManicTime.Server.AppSettings;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;
using JetBrains.Annotations;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService
{
	public async Task RemoveAllUserReferencesAsync(
		[NotNull] ServerUser user,
		CancellationToken cancellationToken)
	{
		using var disposableProfiler = Profiler.Task("UserService.RemoveAllUserReferences", null);
		// The context carries the user, no authorization token and settings scopes for the user's
		// id.
		using (var underUserContext = _userContextScopeFactory.Create(
			new UserContext(user, AuthorizationToken.NotSet, SettingsScopesFactory.Create(user.UserId))))
		{
			await DeleteUserTimelinesAsync(user.UserId, cancellationToken).ConfigureAwait(false);

			await _serverRoleDatabase.RemoveUserFromAllServerRolesAsync(user.UserId, cancellationToken);
			await _leaveService.DeleteAllForUserAsync(user.UserId, cancellationToken);
			await _notificationService.DeleteAllForUser(user.UserId, cancellationToken);

			// All annual leaves are loaded and filtered in memory, then deleted one at a time.
			var annualLeaves = (await _annualLeaveDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false)).Where(i => i.UserId == user.UserId).ToArray();
			foreach (var annualLeave in annualLeaves)
			{
				// Passing CancellationToken.None means a started deletion is not cancelled by the
				// caller's token.
				await _annualLeaveDatabase.DeleteAsync(annualLeave.Id, CancellationToken.None).ConfigureAwait(false);
			}

			// With multitenancy on, leave types, tag combination lists and all assignments for the
			// tenant are deleted, not just the user's.
			if (_multitenancySettings.Enabled)
			{
				await _leaveTypeDatabase.DeleteAllForTenantAsync(cancellationToken)
				    .ConfigureAwait(false);
				await _tagCombinationListDatabase.DeleteAllForTenantAsync(cancellationToken)
				    .ConfigureAwait(false);

				var assignmentUpdater = await _assignmentUpdaterFactory.CreateAsync(cancellationToken).ConfigureAwait(false);
				using (assignmentUpdater)
				{
					assignmentUpdater.DeleteAll();
					await assignmentUpdater.CommitAsync(cancellationToken).ConfigureAwait(false);
				}
			}
		}

		var allTeams = await _teamDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
		foreach (var team in allTeams)
		{
			// Only teams that list the user are saved, each with that member removed.
			if (team.Members.Any(m => m.UserId == user.UserId))
			{
				await _teamDatabase.SaveAsync(team.RemoveMember(user.UserId), cancellationToken)
				.ConfigureAwait(false);
			}
		}

		await DeleteUserFromManicTimeCustomWorkTimeAsync(user.UserId, cancellationToken).ConfigureAwait(false);

		await _screenshotsDiagnosticsService.DeleteScreenshotsForUserAsync(user.UserId.ToString(), cancellationToken)
			    .ConfigureAwait(false);

		// The updater is scoped to the pair ("User", user id), so deleting every root key clears
		// that user's global settings before one commit.
		var globalUpdater = await _globalAppSettings.GetUpdaterAsync([new("User", user.UserId.ToString())], cancellationToken: cancellationToken)
			.ConfigureAwait(false);
		using (globalUpdater)
		{
			foreach (var key in globalUpdater.GetAllRootKeys())
			{
				globalUpdater.Delete(key, DeleteOptions.Default);
			}

			await globalUpdater.CommitAsync(cancellationToken).ConfigureAwait(false);
		}

		if (!_multitenancySettings.Enabled)
		{
			var assignmentUpdater = await _assignmentUpdaterFactory.CreateAsync(cancellationToken).ConfigureAwait(false);
			using (assignmentUpdater)
			{
				assignmentUpdater.DeleteRange(a => a.LastChangedByUserId == user.UserId);
				await assignmentUpdater.CommitAsync(cancellationToken).ConfigureAwait(false);
			}
		}

		// The user record is deleted after its references have been removed.
		await _userDatabase.DeleteAsync(user.UserId, cancellationToken)
		   .ConfigureAwait(false);
	}
}
