/*
 * Looks up Windows accounts by account name or by security id and resolves their display names
 * through the directory services API. Both finders go through FindByIdentityReference. It
 * translates the id to an account name and attaches GetDisplayNameAsync as the display-name
 * callback of the resulting WindowsUser. GetDisplayNameAsync runs the synchronous principal
 * lookups on a thread-pool task.
 */
using System.DirectoryServices.AccountManagement;
using System.Runtime.Versioning;
using System.Security.Principal;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Windows;

namespace Oblatix.ManicTime.Server.Users
{
	public class WindowsUserFinder : IWindowsUserFinder
	{
		[SupportedOSPlatform("windows")]
		public WindowsUser? Find(string username)
		{
			// Names without a backslash or @ are prefixed with the machine's NetBIOS domain, so
			// bob becomes DOMAIN\bob, while DOMAIN\bob and user@domain pass through unchanged.
			var fullName = username.Contains('\\') || username.Contains('@')
				? username
				: SharedWindowsHelper.GetMachineNetBiosDomain() + "\\" + username;

			var ntAccount = new NTAccount(fullName);
			try
			{
				var securityId = (SecurityIdentifier) ntAccount.Translate(typeof(SecurityIdentifier));
				return FindByIdentityReference(securityId);
			}
			catch (SystemException)
			{
				return null;
			}
		}

		[SupportedOSPlatform("windows")]
		public WindowsUser? FindBySecurityId(string securityIdentifier)
		{
			// A string that is not a valid security id throws from the SecurityIdentifier
			// constructor, since nothing here catches it.
			var securityId = new SecurityIdentifier(securityIdentifier);
			return FindByIdentityReference(securityId);
		}

		[SupportedOSPlatform("windows")]
		public Task<string?> GetDisplayNameAsync(string securityIdentifier, CancellationToken cancellationToken)
		{
			return Task.Run(() =>
				{
					try
					{
						// The local machine store is tried before the domain and the first
						// non-null display name wins; any failure is logged and gives null.
						var contextTypes = new[] { ContextType.Machine, ContextType.Domain };
						foreach (var contextType in contextTypes)
						{
							cancellationToken.ThrowIfCancellationRequested();
							var displayName = GetDisplayName(securityIdentifier, contextType);
							cancellationToken.ThrowIfCancellationRequested();
							if (displayName != null)
							{
								return displayName;
							}
						}
					}
					catch (Exception ex)
					{
						ApplicationLog.WriteError(ex);
					}
					return null;
				},
				cancellationToken);
		}

		[SupportedOSPlatform("windows")]
		private string? GetDisplayName(string securityIdentifier, ContextType contextType)
		{
			// Errors are logged and turned into null for each context, so a failing machine lookup
			// still lets the domain be tried.
			try
			{
				using (var principalContext = new PrincipalContext(contextType))
				{
					// Both the context and the found principal are disposed after the display name
					// is read.
					using var user = UserPrincipal.FindByIdentity(principalContext, securityIdentifier);
					if (user != null)
					{
						return user.DisplayName;
					}
				}
			}
			catch (Exception ex)
			{
				ApplicationLog.WriteError(ex);
			}
			return null;
		}

		[SupportedOSPlatform("windows")]
		private WindowsUser? FindByIdentityReference(IdentityReference reference)
		{
			try
			{
				// A security id with no account mapping yields null instead of a user.
				var ntAccount = reference.Translate(typeof(NTAccount));
				return new WindowsUser(reference.ToString(), ntAccount.Value, GetDisplayNameAsync);
			}
			catch (IdentityNotMappedException)
			{
				return null;
			}
		}
	}
}
