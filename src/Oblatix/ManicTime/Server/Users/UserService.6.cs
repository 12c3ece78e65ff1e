using System.Runtime.CompilerServices;
using System.Security.Claims;
using Oblatix.ManicTime.Server.UiHandlers.App.PrivateContent.Components.Administration.Configuration.Users;
using Oblatix.ManicTime.Shared.Errors;
using Oblatix.ManicTime.Shared.ExcelExport.Users;
using Oblatix.ManicTime.Shared.GroupReportQuery;
using Oblatix.ManicTime.Shared.ManicTimeClient;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;
using Mjml.Net;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService
{
	#region GetOrCreateUsersAsync

	public async Task<ServerUser[]> GetOrCreateUsersAsync(IEnumerable<IUserSource> userSources, CancellationToken cancellationToken)
	{
		using var _ = Profiler.Task("UserService.GetOrCreateUsersAsync");

		List<ServerUser> users = new();
		foreach (var userSource in userSources)
		{
			var result = await GetOrCreateUserAsync(userSource, cancellationToken).ConfigureAwait(false);
			users.Add(result.ServerUser);
		}

		return users.ToArray();
	}

	#endregion


	#region IsAnyAdminMissingAsync

	public async Task<bool> IsAnyAdminMissingAsync(CancellationToken cancellationToken)
	{
		var license = _licenseReader.GetLicense();
		var users = await _userDatabase.GetAsync(UserDatabaseQuery.All with { IncludeArchived = false }, cancellationToken).ConfigureAwait(false);
		return users.Length < (license?.Limits.UserCount).GetValueOrDefault(1);
	}

	#endregion


	#region LockUserAsync

	public async Task<ServerUser> LockUserAsync(IUserSource user, CancellationToken cancellationToken)
	{
		using var _ = Profiler.Task("UserService.LockUserAsync");

		var manicTimeUser = (ManicTimeUser) user;
		if (String.IsNullOrEmpty(manicTimeUser.LockSecret))
			throw new ArgumentException("LockUser arguments are missing.");

		var users = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(manicTimeUser.UserType, manicTimeUser.UserKey), cancellationToken).ConfigureAwait(false);
		var dbUser = users.SingleOrDefault();
		if (dbUser == null)
			return null;
		else
		{
			var lockedUser = dbUser.Lock(TripleDesCipher.Encrypt(manicTimeUser.LockSecret));
			return await _userDatabase.SaveAsync(lockedUser, cancellationToken).ConfigureAwait(false);
		}
	}

	#endregion


	#region RemoveAllDeletedUserReferences

	public async Task RemoveAllDeletedUserReferences(CancellationToken cancellationToken)
	{
		using var _ = Profiler.Task("UserService.RemoveAllDeletedUserReferences");

		var users = await _userDatabase.GetAsync(UserDatabaseQuery.All with { IncludeMarkedAsDeleted = true }, cancellationToken).ConfigureAwait(false);
		foreach (var deletedUser in users.Where(x => x.Deleted))
			await RemoveAllUserReferencesAsync(deletedUser, cancellationToken).ConfigureAwait(false);
	}

	#endregion
}
