/*
 * Checks which users VisibleUsersChecker lets the current user see, both for the full list and for
 * a requested list of ids. The constructor writes the user, team and role data files directly, and
 * each query runs inside a user context scope opened for one of those users. Results are reduced
 * to sorted, comma-joined ids so that the asserts compare plain strings.
 */
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Server.Users.Filtering;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Users;

namespace Server.Tests;

/// <summary>
/// Users 1 (administrator), 2 (lead of team 1), 3 and 4 (team 1), 5 (team 2, with the lead).
/// </summary>
public class VisibleUsersTests : IDisposable
{
    private readonly ServerFactory _server = new();

    /// <summary>
    /// The data files are written before anything is resolved from the server, so the users, teams
    /// and roles are in place for every query.
    /// </summary>
    public VisibleUsersTests()
    {
        _server.WriteData("users.json", Enumerable.Range(1, 5).Select(a => ServerUser.CreateNew("ManicTime", "u" + a, "u" + a, null) with { UserId = a }));
        _server.WriteData("teams.json", new[] { new Team(1, "One", [new(2), new(3), new(4)]), new Team(2, "Two", [new(2), new(5)]) });
        _server.WriteData("roles.json", new[]
        {
            new ServerRole(1, "Administrators", [Operation.ViewUsers], [new(1)]),
            new ServerRole(2, "Leads", [Operation.ViewUsers], [new(2, 1)]),
            new ServerRole(3, "Leave", [Operation.EditLeave], [new(2, 2)])
        });
    }

    public void Dispose() => _server.Dispose();

    private async Task<string> VisibleAsync(int userId, int[]? userIds)
    {
        var user = (await _server.Resolve<IUserDatabase>().GetUsersAsync(CancellationToken.None, userId)).Single();
        // The checker takes its current user from this scope, so it must be resolved and used
        // before the scope is disposed.
        using (_server.Resolve<IUserContextScopeFactory>().Create(new UserContext(user, AuthorizationToken.NotSet, [])))
        {
            var checker = _server.Resolve<VisibleUsersChecker>();
            var users = userIds == null
                ? await checker.GetAllUsersVisibleToCurrentUserAsync()
                : await checker.GetUsersVisibleToCurrentUserAsync(userIds);
            // Sorting the ids makes the string independent of the order the checker returns.
            return string.Join(",", users.Select(a => a.UserId).Order());
        }
    }

    [Fact]
    public async Task EachUserSeesWhomTheirRolesAllow()
    {
        Assert.Equal("1,2,3,4,5", await VisibleAsync(1, null));
        // The lead's ViewUsers membership is limited to team 1, so user 5 stays hidden. Membership
        // in the leave role over team 2 grants EditLeave, not ViewUsers, and adds nobody.
        Assert.Equal("2,3,4", await VisibleAsync(2, null));
        // A user without a ViewUsers role sees only themselves.
        Assert.Equal("3", await VisibleAsync(3, null));
    }

    [Fact]
    public async Task RequestedUsersAreFilteredTheSameWay()
    {
        // An empty request gives an empty result, even for the administrator.
        Assert.Equal("", await VisibleAsync(1, []));
        Assert.Equal("4", await VisibleAsync(4, [4]));
        // Id 9 does not exist and is dropped, and the kept ids come out sorted whatever the
        // request order.
        Assert.Equal("2,5", await VisibleAsync(1, [2, 5, 9]));
        Assert.Equal("2,3", await VisibleAsync(2, [3, 5, 2, 9]));
        Assert.Equal("4", await VisibleAsync(4, [1, 2, 4]));
    }

    [Fact]
    public async Task WithMultitenancyUsersSeeOnlyThemselves()
    {
        // With multitenancy enabled, even the administrator's ViewUsers role shows only
        // themselves.
        await _server.SetSettingAsync("multitenancy.enabled", true);

        Assert.Equal("1", await VisibleAsync(1, null));
        Assert.Equal("", await VisibleAsync(1, [2]));
    }
}
