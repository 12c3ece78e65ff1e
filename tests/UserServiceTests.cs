/*
 * Drives UserService directly through the server's container and checks each effect either in the
 * stored user record or through the token endpoint. The tests cover invitations, locking,
 * forgotten and hard password resets, email changes, mail errors, updates, sign-in sources,
 * deletion and the cleanup of everything a user owns, duplicate-name renaming, operation rules and
 * the missing-administrator check. Most tests read records back with StoredAsync, so they see what
 * was saved and not the object a call returned. Test data is written as data files or saved
 * straight to the user database, and all of it lives in the per-test server.
 */
using System.Net;
using Oblatix.ManicTime.Server;
using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;
using Oblatix.ManicTime.Server.Notifications;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Server.Users;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.ProductivityAndCategories.Settings;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Users;

namespace Server.Tests;

public class UserServiceTests : IDisposable
{
    /// <summary>
    /// A short alias keeps the many service calls below on one line.
    /// </summary>
    private static readonly CancellationToken None = CancellationToken.None;
    private readonly ServerFactory _server = new();
    /// <summary>
    /// Resolved from the test server's container at each use rather than held in a field.
    /// </summary>
    private UserService Users => _server.Resolve<UserService>();

    public void Dispose() => _server.Dispose();

    /// <summary>
    /// Fetches the saved record by id, and Single fails the test if the query returns no match or
    /// more than one.
    /// </summary>
    private async Task<ServerUser> StoredAsync(int userId) =>
        (await _server.Resolve<IUserDatabase>().GetAsync(UserDatabaseQuery.All.WithUserId(userId), None)).Single();

    /// <summary>
    /// Sign-in is judged only by the token endpoint's status code: 200 for success and 400 for a
    /// refused grant.
    /// </summary>
    private async Task<HttpStatusCode> TokenStatusAsync(string username, string password) =>
        (await _server.RequestTokenAsync(username, password)).StatusCode;

    [Fact]
    public async Task InvitedUserIsActivatedWithItsLockSecret()
    {
        // Passing a lock secret to CreateUserAsync creates an invited user that cannot sign in
        // until it is unlocked.
        var invited = await Users.CreateUserAsync(Users.CreateUserSource("new@example.com", lockSecret: "invite"), None);

        Assert.True(invited!.Archived); // no licence: no user fits the limit
        // The lock secret is kept as a hash and is checked with the same hasher the service uses.
        Assert.True(new PasswordHasher().VerifyHashedPassword(invited.LockSecret, "invite"));
        // A wrong lock secret makes UnlockUserAsync return null, and the user stays invited.
        Assert.Null(await Users.UnlockUserAsync(Users.CreateUserSource("new@example.com", null, "Pass-1", "t", "c", "wrong"), None));
        // The matching secret activates the user with the password given in the source.
        var activated = await Users.UnlockUserAsync(Users.CreateUserSource("new@example.com", null, "Pass-1", "t", "c", "invite"), None);

        // After activation the lock secret is cleared and a cookie secret is issued.
        Assert.Null(activated!.LockSecret);
        Assert.NotNull(activated.CookieSecret);
        Assert.Equal(HttpStatusCode.OK, await TokenStatusAsync("new@example.com", "Pass-1"));
    }

    [Fact]
    public async Task InvitationNeedsAnEmailAndALockSecret()
    {
        // A username without an at sign is refused even though a lock secret is given.
        await Assert.ThrowsAsync<ArgumentException>(() => Users.CreateUserAsync(Users.CreateUserSource("no-email", lockSecret: "invite"), None));
        // An email address without a lock secret is refused as well, so an invitation needs both.
        await Assert.ThrowsAsync<ArgumentException>(() => Users.CreateUserAsync(Users.CreateUserSource("new@example.com"), None));
    }

    [Fact]
    public async Task LockedUserGetsNoToken()
    {
        await _server.AddUserAsync("user@example.com");

        // Locking stores a hashed lock secret, and the earlier password stops yielding a token.
        var locked = await Users.LockUserAsync(Users.CreateUserSource("user@example.com", lockSecret: "lock"), None);

        Assert.True(new PasswordHasher().VerifyHashedPassword(locked.LockSecret, "lock"));
        Assert.Equal(HttpStatusCode.BadRequest, await TokenStatusAsync("user@example.com", "Secret-1"));
    }

    [Fact]
    public async Task ForgottenPasswordIsResetWithItsSecret()
    {
        await _server.AddUserAsync("user@example.com");
        // The source is cast to its concrete type so that its reset date can be set before
        // ForgetPasswordAsync stores the request.
        var forgotten = (ManicTimeUser)Users.CreateUserSource("user@example.com", passwordResetSecret: "reset");
        forgotten.PasswordResetDate = DateTime.Now;
        await Users.ForgetPasswordAsync(forgotten, None);
        IUserService userService = Users;

        // A reset with the wrong secret returns null and leaves the old password in place.
        Assert.Null(await userService.ResetPasswordAsync(new ManicTimeUser("user@example.com", null, "New-1", "t", "c", null, "wrong"), None));
        Assert.NotNull(await userService.ResetPasswordAsync(new ManicTimeUser("user@example.com", null, "New-1", "t", "c", null, "reset"), None));

        Assert.Equal(HttpStatusCode.OK, await TokenStatusAsync("user@example.com", "New-1"));
        // A forget-password request without a reset secret throws ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() => Users.ForgetPasswordAsync(new ManicTimeUser("user@example.com"), None));
    }

    [Fact]
    public async Task ExpiredPasswordResetsAreCleared()
    {
        var database = _server.Resolve<IUserDatabase>();
        // The old request is two days old and the other is one hour old, so these checks place the
        // expiry window between those two ages.
        var old = await database.SaveAsync(ServerUser.CreateNew("ManicTime", "old@example.com", "old@example.com", null).ForgetPassword("s", DateTime.Now.AddDays(-2)), None);
        var recent = await database.SaveAsync(ServerUser.CreateNew("ManicTime", "new@example.com", "new@example.com", null).ForgetPassword("s", DateTime.Now.AddHours(-1)), None);

        await Users.RemoveAllExpiredPasswordResetsAsync(None);

        Assert.Null((await StoredAsync(old.UserId)).PasswordResetSecret);
        Assert.Equal("s", (await StoredAsync(recent.UserId)).PasswordResetSecret);
    }

    [Fact]
    public async Task AdministratorResetsAPassword()
    {
        await _server.AddUserAsync("user@example.com");

        // A hard reset needs no secret and replaces the password outright.
        await Users.ResetPasswordHardAsync(new ManicTimeUser("user@example.com", null, "Hard-1", "t2", "c2"), None);

        Assert.Equal(HttpStatusCode.OK, await TokenStatusAsync("user@example.com", "Hard-1"));
        // The previous password is refused once the hard reset is done.
        Assert.Equal(HttpStatusCode.BadRequest, await TokenStatusAsync("user@example.com", "Secret-1"));
    }

    [Fact]
    public async Task ChangedEmailBecomesUsernameAndKeyWithNewSecrets()
    {
        var user = await _server.AddUserAsync("user@example.com");

        // The new email becomes both the username and the user key.
        await Users.ChangeUserEmailAsync(user.UserId, "other@example.com", None);

        var changed = await StoredAsync(user.UserId);
        Assert.Equal(("other@example.com", "other@example.com"), (changed.Username, changed.UserKey));
        // The tokens are compared after decryption, so the token itself must change and not only
        // its encrypted form.
        Assert.NotEqual(TripleDesCipher.Decrypt(user.Token), TripleDesCipher.Decrypt(changed.Token));
        Assert.NotEqual(user.CookieSecret, changed.CookieSecret);
        // The password survives the change and now signs in under the new address.
        Assert.Equal(HttpStatusCode.OK, await TokenStatusAsync("other@example.com", "Secret-1"));
    }

    [Fact]
    public async Task ChangeEmailAndMailErrorRefuseWrongUsers()
    {
        var active = await _server.AddUserAsync("user@example.com");
        // The Windows source creates a user keyed by its SID, which has no email to change.
        var windowsUser = (await Users.GetOrCreateUserAsync(new WindowsUser("S-1-5-21-1", "DOMAIN\\win"), None)).User;
        var invited = await Users.CreateUserAsync(Users.CreateUserSource("invited@example.com", lockSecret: "invite"), None);

        // A Windows user raises UserNotFoundException, while an id that does not exist raises
        // NotFoundException.
        await Assert.ThrowsAsync<UserNotFoundException>(() => Users.ChangeUserEmailAsync(windowsUser.UserId, "w@example.com", None));
        await Assert.ThrowsAsync<NotFoundException>(() => Users.ChangeUserEmailAsync(999, "w@example.com", None));
        // A mail error can be set only on an invited user. Setting one on an active user throws
        // InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => Users.SetMailErrorAsync(active.UserId, "bounced", None));
        await Users.SetMailErrorAsync(invited!.UserId, "bounced", None);
        Assert.Equal("bounced", (await StoredAsync(invited.UserId)).MailError);
    }

    [Fact]
    public async Task UpdatePrimaryTeamAndDeactivationAreStored()
    {
        var user = await _server.AddUserAsync("user@example.com");

        // The with expression gives a copy of the record with only the display name changed.
        await Users.UpdateUserAsync(user with { DisplayName = "Renamed" }, None);
        await Users.SetPrimaryTeamAsync(user.UserId, 7, None);
        // The user is read back first, so the record handed to DeactivateAsync already carries the
        // rename and the new team.
        await Users.DeactivateAsync(await StoredAsync(user.UserId), None);

        Assert.Equal(7, (await StoredAsync(user.UserId)).PrimaryTeamId);
        Assert.Equal("Renamed", (await StoredAsync(user.UserId)).DisplayName);
        Assert.True((await StoredAsync(user.UserId)).Archived);
        // An unknown user id makes SetPrimaryTeamAsync return null instead of throwing.
        Assert.Null(await Users.SetPrimaryTeamAsync(999, 7, None));
    }

    [Fact]
    public async Task SignInSourcesAreFoundOrCreated()
    {
        // A password-based source for an unknown name is never created on sign-in, whereas a
        // Windows source is.
        await Assert.ThrowsAsync<UserNotFoundException>(() => Users.GetOrCreateUserAsync(new ManicTimeUser("nobody@example.com"), None));

        var created = await Users.GetOrCreateUserAsync(new WindowsUser("S-1-5-21-1", "DOMAIN\\win"), None);
        // The same SID with a new account name finds the existing user, so Created is false and
        // the stored username is updated.
        var renamed = await Users.GetOrCreateUserAsync(new WindowsUser("S-1-5-21-1", "DOMAIN\\renamed"), None);
        // The batch call mixes an existing SID with a new one, and the results come back in
        // request order.
        var both = await Users.GetOrCreateUsersAsync([new WindowsUser("S-1-5-21-1", "DOMAIN\\renamed"), new WindowsUser("S-1-5-21-2", "DOMAIN\\two")], None);

        Assert.True(created.Created);
        Assert.False(renamed.Created);
        // Lookup goes by SID alone, since the name given here matches neither stored name.
        Assert.Equal("DOMAIN\\renamed", (await Users.GetAsync(new WindowsUser("S-1-5-21-1", "x"), None))!.Username);
        Assert.Equal(["DOMAIN\\renamed", "DOMAIN\\two"], both.Select(a => a.Username));
    }

    [Fact]
    public async Task DeletedUserLosesEveryReference()
    {
        var user = await _server.AddUserAsync("user@example.com");
        var other = await _server.AddUserAsync("other@example.com");
        int[] both = [user.UserId, other.UserId];
        // Every data file holds one entry for each of the two users, so the asserts can show that
        // only the deleted user's entries go.
        _server.WriteData("timelines.json", both.Select(a => new Timeline("t" + a, a, "Tags", "Tags", [])));
        _server.WriteData("leaves.json", both.Select(a => new Leave(a, a, new DateOnly(2026, 1, 5), new DateOnly(2026, 1, 5), 1, null, null, "x")));
        _server.WriteData("annual-leaves.json", both.Select(a => new AnnualLeave(a, a, 2026, 20)));
        _server.WriteData("notifications.json", both.Select(a => new Notification(a, a)));
        _server.WriteData("assignments.json", both.Select(a => new Assignment { LastChangedByUserId = a }));
        // One team holds both users, so deleting one must shrink the member list rather than
        // remove the team.
        _server.WriteData("teams.json", new[] { new Team(1, "Team", both.Select(a => new TeamMember(a)).ToArray()) });
        _server.WriteData("settings.User." + user.UserId + ".json", new { language = "en" });
        var settings = _server.Resolve<GlobalAppSettings>();
        // Custom work times live in the global settings scope and are committed through an
        // updater, which is disposed when the block ends.
        using (var updater = await settings.GetUpdaterForGlobalScopeAsync())
        {
            updater.SetWorkTimeCustomWorkTime(both.Select(a => new CustomWorkTime { UserId = a }).ToList());
            await updater.CommitAsync();
        }
        await _server.Resolve<ServerRoleDatabase>().AddMemberAsync(1, new ServerRoleMember(user.UserId), None);
        // An empty screenshots folder for the user is enough to check that deletion removes the
        // folder.
        Directory.CreateDirectory(Path.Combine(_server.DataFolder, "screenshots", user.UserId.ToString()));

        await Users.DeleteAsync(user.UserId, None);

        // The query includes users marked as deleted, so the user must be gone from the database
        // entirely, not just marked.
        Assert.Equal([other.UserId], (await _server.Resolve<IUserDatabase>().GetAsync(UserDatabaseQuery.All with { IncludeMarkedAsDeleted = true }, None)).Select(a => a.UserId));
        Assert.Equal([other.UserId], (await _server.Resolve<ITimelineService>().GetTimelinesAsync(None)).Select(a => a.OwnerId));
        Assert.Equal([other.UserId], (await _server.Resolve<LeaveService>().GetAllAsync(None)).Select(a => a.UserId));
        Assert.Equal([other.UserId], (await _server.Resolve<AnnualLeaveDatabase>().GetAllAsync(None)).Select(a => a.UserId));
        Assert.Equal([other.UserId], (await _server.Resolve<TeamDatabase>().GetAllAsync(None)).Single().Members.Select(a => a.UserId));
        // Notifications and assignments are checked as raw file text, since they are not read back
        // through a service here.
        Assert.DoesNotContain("\"UserId\": " + user.UserId, File.ReadAllText(Path.Combine(_server.DataFolder, "notifications.json")));
        Assert.DoesNotContain("\"LastChangedByUserId\": " + user.UserId, File.ReadAllText(Path.Combine(_server.DataFolder, "assignments.json")));
        Assert.Equal([other.UserId], settings.GetSnapshot().Get<CustomWorkTime[]>("workTime.customWorkTime")!.Select(a => a.UserId));
        Assert.DoesNotContain(_server.Resolve<ServerRoleDatabase>().GetAll().SelectMany(a => a.Members), a => a.UserId == user.UserId);
        Assert.False(Directory.Exists(Path.Combine(_server.DataFolder, "screenshots", user.UserId.ToString())));
        // The user's own settings scope no longer holds the language that was written for it.
        Assert.Null((await settings.GetUpdaterAsync([new("User", user.UserId.ToString())])).Get<string>("language"));
    }

    [Fact]
    public async Task UsersMarkedDeletedLoseTheirReferencesLater()
    {
        var user = await _server.AddUserAsync("user@example.com");
        _server.WriteData("timelines.json", new[] { new Timeline("t", user.UserId, "Tags", "Tags", []) });
        // Delete only marks the record, and the timeline stays until the cleanup below runs.
        await _server.Resolve<IUserDatabase>().SaveAsync(user.Delete(), None);

        // The cleanup removes both the marked record and the timelines it owned.
        await Users.RemoveAllDeletedUserReferences(None);

        Assert.Empty(await _server.Resolve<IUserDatabase>().GetAsync(UserDatabaseQuery.All with { IncludeMarkedAsDeleted = true }, None));
        Assert.Empty(await _server.Resolve<ITimelineService>().GetTimelinesAsync(None));
    }

    [Fact]
    public async Task DuplicateUsernamesAreRenamedButOne()
    {
        var database = _server.Resolve<IUserDatabase>();
        // Three names differ only in case, and Bob has no duplicate.
        foreach (var (key, name) in new[] { ("1", "Ann"), ("2", "ANN"), ("3", "ann"), ("4", "Bob") })
            await database.SaveAsync(ServerUser.CreateNew("Windows", key, name, name), None);

        await ((IUserService)Users).RenameDuplicateUsernamesAsync(None);

        // Sorting by user key makes the order fixed. The first Ann by key keeps its name, the
        // second gets _old and the third _old1, while Bob is left unchanged.
        Assert.Equal(["Ann", "ANN_old", "ann_old1", "Bob"], (await database.GetAllUsersAsync(None)).OrderBy(a => a.UserKey).Select(a => a.Username));
    }

    [Fact]
    public async Task AllowedOperationsFollowTheRules()
    {
        var me = await _server.AddUserAsync("me@example.com");
        var other = await _server.AddUserAsync("other@example.com");
        var windowsUser = (await Users.GetOrCreateUserAsync(new WindowsUser("S-1-5-21-1", "DOMAIN\\win"), None)).User;
        IUserService userService = Users;

        // The last entry is a deleted copy of another user given id 99, so that its operations
        // appear under a key of their own.
        var operations = await Users.GetUsersOperationsAsync(me.UserId, [me, other, windowsUser, other.Delete() with { UserId = 99 }], None);

        // Sorting with Order makes the check independent of the order the service returns. Acting
        // on themselves, the user may only reset their password and change their email.
        Assert.Equal([ServerUserOperation.ResetPassword, ServerUserOperation.ChangeEmail], operations[me.UserId].Order());
        Assert.Equal([ServerUserOperation.Delete, ServerUserOperation.Lock, ServerUserOperation.ResetPassword, ServerUserOperation.ChangeEmail, ServerUserOperation.Deactivate],
            operations[other.UserId].Order());
        // A Windows user gets no password or email operations, and the deleted copy gets none at
        // all.
        Assert.Equal([ServerUserOperation.Delete, ServerUserOperation.Lock, ServerUserOperation.Deactivate], operations[windowsUser.UserId].Order());
        Assert.Empty(operations[99]);
        Assert.Equal(operations[other.UserId], await userService.GetAllowedOperationsAsync(other, me.UserId));
        Assert.True(await Users.CheckAllowedOperationsAsync(other, me.UserId, ServerUserOperation.Lock));
        // Lock is not allowed when the acting user is the user being locked.
        Assert.False(await Users.HasUserAllowedOperationTypesAsync(me, ServerUserOperation.Lock, me.UserId, None));
        // With no licence the user count is never below the limit.
        Assert.False(await Users.IsUserCountBelowLicenseLimitAsync());
        // Only ordinary users exist in this test, so an administrator is reported missing.
        Assert.True(await Users.IsAnyAdminMissingAsync(None));
    }

    [Fact]
    public async Task AdminIsMissingUntilAnActiveUserIsAnAdministrator()
    {
        // The user is saved straight to the database, which keeps it out of every role.
        var user = await _server.Resolve<IUserDatabase>().SaveAsync(ServerUser.CreateNew("ManicTime", "user@example.com", "user@example.com", null), None);
        Assert.True(await Users.IsAnyAdminMissingAsync(None));

        // Adding the user to the administrators role is what makes the missing-administrator check
        // pass.
        await _server.Resolve<ServerRoleDatabase>().AddMemberAsync(Program.AdministratorsRoleId, new ServerRoleMember(user.UserId), None);
        Assert.False(await Users.IsAnyAdminMissingAsync(None));
    }

    [Fact]
    public async Task DirectoryNamesAreLeftAloneOffWindowsAuthentication()
    {
        var user = await _server.AddUserAsync("user@example.com");

        // The authentication type is left at its default, so UpdateNamesFromActiveDirectoryAsync
        // changes nothing.
        await Users.UpdateNamesFromActiveDirectoryAsync([user]);

        // Record equality compares every stored field against the user as it was first added.
        Assert.Equal(user, await StoredAsync(user.UserId));
    }
}
