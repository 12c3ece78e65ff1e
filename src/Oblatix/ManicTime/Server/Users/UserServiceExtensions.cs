/*
 * Gets one user's allowed operations by calling the batch overload with a single-element list and
 * taking the value of the only entry.
 */
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users
{
	public static class UserServiceExtensions
	{
		public static async Task<IReadOnlySet<ServerUserOperation>> GetAllowedOperationsAsync(this IUserService userService,
			ServerUser user,
			int currentUserId,
			CancellationToken cancellationToken = default)
		{
			var allowedOperations = await userService
					.GetAllowedOperationsAsync([user], currentUserId, cancellationToken)
					.ConfigureAwait(false);

			// Single throws unless the batch result has exactly one entry.
			return allowedOperations.Single()
				.Value;
		}
	}
}
