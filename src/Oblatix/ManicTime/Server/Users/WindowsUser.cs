/*
 * Represents a Windows account by its security id string (UserKey) and account name, with an
 * optional callback that looks up a display name by security id. Create builds an instance from a
 * WindowsIdentity and rejects null or anonymous identities. GetUserDetailsAsync runs the callback
 * against a timeout and returns null when there is no callback or the timeout wins.
 */
using System.Runtime.Versioning;
using System.Security.Principal;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users
{
	[SupportedOSPlatform("windows")]
	public class WindowsUser : IUserSource
	{
		private readonly Func<string, CancellationToken, Task<string?>>? _getDisplayNameBySidAsync;
		public string UserType => "Windows";
		public string UserKey { get; }
		public string Username { get; }

		public WindowsUser(string securityId, string username, Func<string, CancellationToken, Task<string?>>? getDisplayNameBySidAsync = null)
		{
			UserKey = securityId;
			Username = username;
			_getDisplayNameBySidAsync = getDisplayNameBySidAsync;
		}

		public static WindowsUser Create(WindowsIdentity windowsIdentity, Func<string, CancellationToken, Task<string?>>? getDisplayNameBySidAsync = null)
		{
			if (windowsIdentity == null)
			{
				throw new ArgumentNullException(nameof(windowsIdentity));
			}
			if (windowsIdentity.User == null)
			{
				throw new ArgumentException("Cannot create anonymous windows user.", nameof(windowsIdentity));
			}
			return new WindowsUser(windowsIdentity.User.ToString(), windowsIdentity.Name, getDisplayNameBySidAsync);
		}

		public async Task<UserDetails?> GetUserDetailsAsync(TimeSpan timeout, CancellationToken cancellationToken)
		{
			// The lookup starts here, before the timeout is set up; a missing callback means no
			// details.
			var getDisplayNameTask = _getDisplayNameBySidAsync?.Invoke(UserKey, cancellationToken);
			if (getDisplayNameTask == null)
			{
				return null;
			}

			string? displayName;
			using (var cts = new CancellationTokenSource(timeout))
			{
				// The lookup is raced against a delay instead of being cancelled, so a lookup that
				// loses the race is not awaited.
				var timeoutTask = Task.Delay(timeout, cts.Token);
				var completedTask = await Task.WhenAny(getDisplayNameTask, timeoutTask);

				// When the delay wins, a cancelled outer token still surfaces as an exception;
				// otherwise the timeout is logged and null is returned.
				if (completedTask != getDisplayNameTask)
				{
					cancellationToken.ThrowIfCancellationRequested();
					ApplicationLog.WriteError("Getting active directory user data timed out.", nameof(WindowsUser));
					return null;
				}
				// Cancelling the source stops the pending delay once the lookup has finished
				// first.
				await cts.CancelAsync();
				displayName = await getDisplayNameTask;
				// The outer token is checked again, so a cancellation during the lookup throws
				// even if a name came back.
				cancellationToken.ThrowIfCancellationRequested();
			}
			return new UserDetails { Name = displayName };
		}
	}
}
