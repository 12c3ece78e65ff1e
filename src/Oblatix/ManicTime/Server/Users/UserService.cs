using Autofac;
using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;
using Oblatix.ManicTime.Server.Licensing;
using Oblatix.ManicTime.Server.Notifications;
using Oblatix.ManicTime.Server.Plugins.TagCombinationsStore;
using Oblatix.ManicTime.Server.Screenshots;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Server.TeamReports.Filtering;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.AsyncHelpers;
using Oblatix.ManicTime.Shared.Multitenancy;
using Oblatix.ManicTime.Shared.Plugins.Connections;
using Oblatix.ManicTime.Shared.ProductivityAndCategories.Settings;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System.Runtime.Versioning;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService(
    IUserDatabase userDatabase,
    ServerRoleDatabase serverRoleDatabase,
    TeamDatabase teamDatabase,
    LeaveService leaveService,
    LeaveTypeDatabase leaveTypeDatabase,
    IWindowsUserFinder windowsUserFinder,
    ITimelineService timelineService,
    PasswordHasher passwordHasher,
    ScreenshotsDiagnosticsService screenshotsDiagnosticsService,
    GlobalAppSettings globalAppSettings,
    ILogger<UserService> logger,
    TokenGenerator tokenGenerator,
    IUserContextScopeFactory userContextScopeFactory,
    IMultitenancySettings multitenancySettings,
    NotificationService notificationService,
    IServiceProvider serviceProvider,
    TagCombinationListDatabase tagCombinationListDatabase,
    AnnualLeaveDatabase annualLeaveDatabase,
    AssignmentUpdaterFactory assignmentUpdaterFactory)
    : IUserService
{
    private readonly IUserDatabase _userDatabase = userDatabase;
    private readonly ServerRoleDatabase _serverRoleDatabase = serverRoleDatabase;
    private readonly TeamDatabase _teamDatabase = teamDatabase;
    private readonly LeaveService _leaveService = leaveService;
    private readonly LeaveTypeDatabase _leaveTypeDatabase = leaveTypeDatabase;
    private readonly IWindowsUserFinder _windowsUserFinder = windowsUserFinder;
    private readonly ITimelineService _timelineService = timelineService;
    private readonly PasswordHasher _passwordHasher = passwordHasher;
    private readonly ScreenshotsDiagnosticsService _screenshotsDiagnosticsService = screenshotsDiagnosticsService;
    private readonly GlobalAppSettings _globalAppSettings = globalAppSettings;
    private readonly ILogger<UserService> _logger = logger;
    private readonly TokenGenerator _tokenGenerator = tokenGenerator;
    private readonly IUserContextScopeFactory _userContextScopeFactory = userContextScopeFactory;
    private readonly IMultitenancySettings _multitenancySettings = multitenancySettings;
    private readonly NotificationService _notificationService = notificationService;
    private readonly TagCombinationListDatabase _tagCombinationListDatabase = tagCombinationListDatabase;
    private readonly AnnualLeaveDatabase _annualLeaveDatabase = annualLeaveDatabase;
    private readonly AssignmentUpdaterFactory _assignmentUpdaterFactory = assignmentUpdaterFactory;
    private readonly LicenseResolver _licenseReader = serviceProvider.GetRequiredService<LicenseResolver>();

    private readonly AsyncLockWithKey _getOrCreateUserLock = new(true);

    public bool CanEditUsers => true;

    public async Task DeleteAsync(int userId, CancellationToken cancellationToken)
    {
        // The context can be null. In that case team removal is skipped, but the user is still
        // marked deleted.
        await using var context = _userContextScopeFactory.BeginUserContext(userId);
        if (context != null)
        {
            var allTeamIds = await _teamDatabase.GetAllTeamIdsAsync(cancellationToken);

            // Removal is attempted from every team, not only the teams listed on the user, so no
            // membership is left behind by a stale TeamIds list.
            var teamsToRemoveFrom = allTeamIds;
            await RemoveUserFromTeamsAsync(teamsToRemoveFrom, userId, cancellationToken);
        }

        await _userDatabase.SetDeletedAsync(userId, cancellationToken);
    }

    public async Task RemoveAllDeletedUserReferencesAsync(CancellationToken cancellationToken)
    {
        var deletedUsers = await _userDatabase.GetDeletedUsersAsync(cancellationToken);

        // Users whose references were already removed are skipped, so repeated runs only process
        // the remaining ones.
        foreach (var deletedUser in deletedUsers.Where(deletedUser => !deletedUser.AreAllReferencesRemoved))
            await RemoveAllReferencesAsync(deletedUser.Id, cancellationToken);
    }

    /// <summary>
    /// Overwrites user's display name with name from Active Directory.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public async Task UpdateNamesFromActiveDirectoryAsync(IEnumerable<ServerUser> users, CancellationToken cancellationToken)
    {
        foreach (var user in users)
        {
            if (string.IsNullOrEmpty(user.WindowsUsername))
                continue;

            var retrievedDisplayName = await _windowsUserFinder.GetDisplayNameAsync(user.WindowsUsername);
            if (retrievedDisplayName is null)
                continue;

            // Names are trimmed before comparing, so whitespace-only directory values are ignored
            // and padding alone never triggers a rename.
            retrievedDisplayName = retrievedDisplayName.Trim();
            if (string.IsNullOrEmpty(retrievedDisplayName))
                continue;
            if (retrievedDisplayName == user.Name)
                continue;

            await SetNameAsync(user.Id, retrievedDisplayName, cancellationToken);
        }
    }

    private async Task SetNameAsync(int userId, string name, CancellationToken cancellationToken)
    {
        var serverUser = await _userDatabase.GetAsync(userId, cancellationToken);
        // The signature is regenerated together with the name so the record keeps a signature that
        // matches its current name.
        var serverUserWithUpdatedName = serverUser with { Name = name, UsernameSignature = GenerateUsernameSignature(name) };
        await _userDatabase.UpdateAsync(serverUserWithUpdatedName, cancellationToken);
    }

    [SupportedOSPlatform("windows")]
    public async Task RenameDuplicateUsernamesAsync(CancellationToken cancellationToken)
    {
        var users = await _userDatabase.GetAllAsync(cancellationToken);
        foreach (var user in users)
        {
            if (!user.Active)
                continue;

            if (string.IsNullOrEmpty(user.WindowsUsername))
                continue;

            // Only users whose display name still equals their username are touched. Names that
            // differ are left alone.
            if (user.Name != user.Username)
                continue;

            var retrievedDisplayName = (await _windowsUserFinder.GetDisplayNameAsync(user.WindowsUsername))?.Trim();

            if (string.IsNullOrEmpty(retrievedDisplayName) || retrievedDisplayName == user.Username)
                continue;

            await SetNameAsync(user.Id, retrievedDisplayName, cancellationToken);
        }
    }

    public async Task<ServerUser[]> GetOrCreateUsersAsync(IEnumerable<IUserSource> userSources, CancellationToken cancellationToken)
    {
        var result = new List<ServerUser>();
        foreach (var userSource in userSources)
        {
            try
            {
                result.Add((await GetOrCreateUserAsync(userSource, cancellationToken)).User);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to get or create user {Username}", userSource.Username);
                // The error is logged with the username and then rethrown, so one failing source
                // stops the whole batch and no partial array is returned.
                throw;
            }
        }

        return result.ToArray();
    }

    public async Task<GetOrCreateUserResult> GetOrCreateUserAsync(IUserSource userSource, CancellationToken cancellationToken)
    {
        _logger.LogTrace("Entering {Method}", nameof(GetOrCreateUserAsync));
        using var notification = _logger.BeginNotification(nameof(GetOrCreateUserAsync));
        // The lock is keyed by the source's user id, so concurrent calls for the same id run one
        // at a time and cannot both miss the lookup and create two accounts. Calls for different
        // ids are not serialized against each other.
        using var _ = await _getOrCreateUserLock.AcquireAsync(userSource.UserId);
        _logger.LogTrace("Acquired lock for {Method}", nameof(GetOrCreateUserAsync));

        // Users are matched by a signature generated from the username, not by the raw name or id.
        // The same generator is used when creating and renaming, so lookups and stored values stay
        // comparable.
        var user = await _userDatabase.TryGetByUsernameSignatureAsync(GenerateUsernameSignature(userSource.Username), cancellationToken);

        // This is captured before the fallback assignment, because afterwards user is never null
        // and whether the account was just created would be lost.
        var newUser = user == null;
        user ??= await CreateUserAsync(userSource, cancellationToken);

        // This runs for existing and new users alike, so every call brings the stored record in
        // line with the source before the primary team is resolved.
        user = await UpdateUserFromSourceAsync(user, userSource, cancellationToken);

        user = await ResolvePrimaryTeamIdAsync(user, cancellationToken);

        _logger.LogTrace("Exiting {Method}", nameof(GetOrCreateUserAsync));
        return new GetOrCreateUserResult(user, newUser);
    }

    public async Task<ServerUser> GetAsync(IUserSource userSource, CancellationToken cancellationToken)
    {
        var result = await GetOrCreateUserAsync(userSource, cancellationToken);
        return result.User;
    }

    public async Task<ServerUser> CreateUserAsync(IUserSource manicTimeUser, CancellationToken cancellationToken)
    {
        _logger.LogTrace("Entering {Method}", nameof(CreateUserAsync));
        await using var notification = _logger.BeginNotification(nameof(CreateUserAsync));

        // The built-in All team is never chosen as the default primary team. Of the remaining ids
        // the smallest wins; for teams 1 (All), 4 and 7, the user gets 4. With no other team the
        // result is the default value.
        var primaryTeamId = await GetAllTeamIdsAsync(cancellationToken)
            .Where(teamId => teamId != (int)BuiltInTeamIds.All)
            .MinimumWithOrDefaultAsync(x => x, cancellationToken);

        var allRoles = await _serverRoleDatabase.GetRolesAsync(cancellationToken);
        // Without any role there is nothing to fall back to, so creation fails instead of storing
        // a user with no valid role.
        if (!allRoles.Any())
            throw new InvalidOperationException("No roles were found");

        // This prefers the ReportOnly role when it exists in the database. Otherwise it takes the
        // lowest role id, which the check above guarantees exists.
        var defaultRoleId = (await _serverRoleDatabase.TryGetRoleAsync(IntegerBackedEnumPersister<ServerRoleId>.ToDbValue(ServerRoleId.ReportOnly), cancellationToken))?.Id
                            ?? allRoles.Min(x => x.Id)!.Value;

        // Id is passed as 0 and the stored record returned by AddAsync is what callers get back.
        // New users start active and unlicensed, have no team memberships and use their username
        // as display name.
        var user = await _userDatabase.AddAsync(
            new ServerUser(
                Id: 0,
                Username: manicTimeUser.Username,
                UsernameSignature: GenerateUsernameSignature(manicTimeUser.Username),
                Name: manicTimeUser.Username,
                Active: true,
                IsServiceUser: false,
                Deleted: false,
                LicensedUser: false,
                AllDataAccess: false,
                AllConnectorAccess: false,
                RoleId: defaultRoleId,
                DefaultWorkingHoursIndicateFullTime: false,
                PrimaryTeamId: primaryTeamId,
                TeamIds: [],
                TrackingEnabled: false,
                DisplayLanguage: null,
                LastLoginTime: null,
                WindowsUsername: manicTimeUser.Kind == UserSourceKind.Windows ? manicTimeUser.Username : null,
                ProvisioningInfo: new ProvisioningInfo(
                    IntegrationConnectionId: null,
                    IntegrationConstantValues: new[] { $"windowsUsername:{manicTimeUser.Username}" },
                    IntegrationUniqueValues: [],
                    IntegrationIdentifiableUserId: null,
                    IsManagedByIntegration: false,
                    InvitationId: null),
                JobTitleName: null,
                Email: manicTimeUser.Kind == UserSourceKind.Account ? manicTimeUser.Username : null,
                UsernameDisplayLanguage: null,
                UsernameDisplayTimeZone: null),
            cancellationToken);

        _logger.LogTrace("Exiting {Method}", nameof(CreateUserAsync));
        return user;
    }

    public async Task<ServerUser> UnlockUserAsync(IUserSource user, CancellationToken cancellationToken)
    {
        var updatedUser = await GetOrCreateUserAsync(user, cancellationToken);
        // This returns without writing when the user is already active, which avoids an update.
        // The same applies in reverse when locking.
        if (updatedUser.User.Active)
            return updatedUser.User;

        var result = await _userDatabase.UpdateAsync(updatedUser.User with { Active = true }, cancellationToken);
        return result;
    }

    public async Task<ServerUser> LockUserAsync(IUserSource user, CancellationToken cancellationToken)
    {
        var updatedUser = await GetOrCreateUserAsync(user, cancellationToken);
        if (!updatedUser.User.Active)
            return updatedUser.User;

        var result = await _userDatabase.UpdateAsync(updatedUser.User with { Active = false }, cancellationToken);
        return result;
    }

    public async Task<ServerUser?> SetPrimaryTeamAsync(int userId, int? primaryTeamId, CancellationToken cancellationToken = default)
    {
        var user = await _userDatabase.TryGetAsync(userId, cancellationToken);
        if (user == null)
            return null;

        // The old primary team is kept as a regular membership when the primary changes, so
        // switching primaries does not drop the user from the previous team.
        var teamIds = user.PrimaryTeamId is { } oldPrimary
            ? user.TeamIds.Or(oldPrimary)
            : user.TeamIds;

        if (primaryTeamId.HasValue)
            teamIds = teamIds.Concat(primaryTeamId.Value);

        // The update is written only when the primary team or the membership list actually
        // changed, so repeated calls with the same value do no write.
        if (user.PrimaryTeamId != primaryTeamId
            || !user.TeamIds.SequenceEqual(teamIds))
        {
            user = await UpdateTeamsAsync(user with { PrimaryTeamId = primaryTeamId }, teamIds, cancellationToken);
        }

        return user;
    }
}
