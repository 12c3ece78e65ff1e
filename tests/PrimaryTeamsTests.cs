/*
 * Tests that the primary team of each user is set from team membership, both after start and after
 * a team is saved, and both by direct runs and by scheduled runs. The constructor writes the user
 * and team files before anything is resolved from the server. PrimaryTeamsAsync joins the primary
 * team ids of all users, deleted ones included, in id order. For example, "5,9,," means user 1 has
 * team 5, user 2 has team 9, and users 3 and 4 have none. PrimaryTeamsAfterAsync polls every 200
 * ms until the expected text appears or the wait runs out.
 */
using Oblatix.ManicTime.Server.PrimaryTeams;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Users;

namespace Server.Tests;

/// <summary>
/// Team 5 with users 1 and 2 (user 2 from an environment), team 9 with user 2; users 1, 2, 3 and a deleted 4.
/// </summary>
public class PrimaryTeamsTests : IDisposable
{
    private readonly ServerFactory _server = new();

    public PrimaryTeamsTests()
    {
        // Users 1 to 4 are of type ManicTime and none has a primary team; user 4 is marked
        // deleted.
        _server.WriteData("users.json", new[] { 1, 2, 3, 4 }.Select(a => ServerUser.CreateNew("ManicTime", "u" + a, "u" + a, null) with { UserId = a, Deleted = a == 4 }));
        _server.WriteData("teams.json", new[] { new Team(5, "Five", [new(1), new(2, "environment"), new(4)]), new Team(9, "Nine", [new(2)]) });
    }

    public void Dispose() => _server.Dispose();

    private async Task<string> PrimaryTeamsAsync() =>
        string.Join(",", (await _server.Resolve<IUserDatabase>().GetAsync(UserDatabaseQuery.All with { IncludeMarkedAsDeleted = true }, CancellationToken.None))
            .OrderBy(a => a.UserId).Select(a => a.PrimaryTeamId));

    private async Task<string> PrimaryTeamsAfterAsync(TimeSpan wait, string expected)
    {
        // Returns the last reading even when the wait runs out, so a failing assert shows the
        // actual value.
        for (var waited = TimeSpan.Zero; waited < wait && await PrimaryTeamsAsync() != expected; waited += TimeSpan.FromMilliseconds(200))
            await Task.Delay(200);
        return await PrimaryTeamsAsync();
    }

    [Fact]
    public async Task PrimaryTeamsAreSetAfterStartAndAfterATeamIsSaved()
    {
        Assert.Equal(",,,", await PrimaryTeamsAsync());
        // User 2 is in team 5 only through an environment, and it gets team 9. User 4, though in
        // team 5, is deleted and gets nothing.
        Assert.Equal("5,9,,", await PrimaryTeamsAfterAsync(TimeSpan.FromSeconds(15), "5,9,,"));

        // Emptying team 9 leaves user 2 without a primary team, rather than giving it team 5.
        await _server.Resolve<TeamDatabase>().SaveAsync(new Team(9, "Nine", []), CancellationToken.None);

        Assert.Equal("5,,,", await PrimaryTeamsAfterAsync(TimeSpan.FromSeconds(3), "5,,,"));
    }

    [Fact]
    public async Task UpdaterKeepsAValidPrimaryTeamAndReplacesAnInvalidOne()
    {
        var database = _server.Resolve<IUserDatabase>();
        var users = await database.GetAllUsersAsync(CancellationToken.None);
        // User 1 is pointed at team 9, which it is not a member of. User 2 is pointed at team 9,
        // which it is a member of.
        await database.SaveAsync(users[0].SetPrimaryTeamId(9), CancellationToken.None);
        await database.SaveAsync(users[1].SetPrimaryTeamId(9), CancellationToken.None);
        _server.WriteData("teams.json", new[] { new Team(9, "Nine", [new(2)]), new Team(7, "Seven", [new(1), new(2)]), new Team(5, "Five", [new(1)]) });

        await _server.Resolve<PrimaryTeamUpdater>().UpdateAsync(CancellationToken.None);

        // User 2 keeps its valid team 9 even though it is also in team 7. User 1's invalid team 9
        // is replaced by 5, not by 7.
        Assert.Equal("5,9,,", await PrimaryTeamsAsync());
    }

    [Fact]
    public async Task ScheduleReplacesThePendingRunAndStopCancelsIt()
    {
        var scheduler = _server.Resolve<PrimaryTeamUpdaterScheduler>();

        scheduler.Schedule(TimeSpan.FromHours(1));
        // The 100 ms schedule replaces the one-hour schedule, so the update happens within the
        // wait.
        scheduler.Schedule(TimeSpan.FromMilliseconds(100));
        Assert.Equal("5,9,,", await PrimaryTeamsAfterAsync(TimeSpan.FromSeconds(3), "5,9,,"));

        await _server.Resolve<TeamDatabase>().SaveAsync(new Team(9, "Nine", []), CancellationToken.None);
        scheduler.Schedule(TimeSpan.FromMilliseconds(300));
        // Stopping cancels the pending 300 ms run, so after 600 ms user 2 still has team 9 even
        // though that team is now empty.
        await scheduler.StopAsync();
        await Task.Delay(600);
        Assert.Equal("5,9,,", await PrimaryTeamsAsync());
    }
}
