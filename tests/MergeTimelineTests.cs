/*
 * Tests merging a tag timeline into the server tag timeline through the UI endpoint, and tests the
 * per-key timeline lock. StartAsync adds the administrator, writes two timelines to the data
 * folder and signs in. After a merge only the server timeline remains: its own entry comes first,
 * then the merged entries. Wrong keys, unknown keys and users without the right are refused and
 * change nothing.
 */
using System.Net;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Timelines.Locking;

namespace Server.Tests;

public class MergeTimelineTests : IDisposable
{
    private readonly ServerFactory _server = new();

    public void Dispose() => _server.Dispose();

    /// <summary>
    /// Each entry runs from 09:00 to 17:00 on the given day of March 2026 and carries a task tag
    /// for that day.
    /// </summary>
    private static TagEntry Entry(int day) => new(new DateTime(2026, 3, day, 9, 0, 0), new DateTime(2026, 3, day, 17, 0, 0), ["Project", "Task " + day]);

    private async Task<HttpClient> StartAsync()
    {
        await _server.AddAdministratorAsync();
        // The tags timeline has entries on days 1, 2 and 3, and the server timeline already has
        // one on day 2.
        _server.WriteData("timelines.json", new[]
        {
            new Timeline("tags", 2, "Tags", "Tags", [Entry(1), Entry(2), Entry(3)]),
            new Timeline("server", 2, "ServerTags", "Server tags", [Entry(2)])
        });
        return await _server.SignInAsync();
    }

    [Fact]
    public async Task TimelineIsMergedIntoTheServerTagTimeline()
    {
        var client = await StartAsync();

        var response = await client.PostAsync("/ui-api/myTimelines/merge?timelineKey=tags", null);

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        var timeline = (await _server.Resolve<ITimelineService>().GetTimelinesAsync(CancellationToken.None)).Single();
        Assert.Equal("server", timeline.TimelineKey);
        // The server's day-2 entry stays first, followed by days 1 and 3 from the source. The
        // source's day-2 entry is not added a second time.
        Assert.Equal([2, 1, 3], timeline.Entries.Select(a => a.Start.Day));
    }

    [Fact]
    public async Task MergeRefusesWrongTimelinesAndUsers()
    {
        var client = await StartAsync();
        await _server.AddUserAsync("user@example.com");
        var user = await _server.SignInAsync("user@example.com");

        // Merging the server timeline into itself is a bad request, an unknown key is not found,
        // and a plain user is forbidden.
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsync("/ui-api/myTimelines/merge?timelineKey=server", null)).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await client.PostAsync("/ui-api/myTimelines/merge?timelineKey=none", null)).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await user.PostAsync("/ui-api/myTimelines/merge?timelineKey=tags", null)).StatusCode);
        // Both timelines are still there, so no refused merge removed the source.
        Assert.Equal(2, (await _server.Resolve<ITimelineService>().GetTimelinesAsync(CancellationToken.None)).Length);
    }

    [Fact]
    public async Task TimelineLockHasOneHolder()
    {
        var locks = new TimelineLockService();
        using (await locks.LockTimelineForUpdateAsync("tags", TimeSpan.FromSeconds(1), CancellationToken.None))
        {
            // A second lock on the same key waits its 50 ms and throws TimeoutException, while a
            // different key locks at once.
            await Assert.ThrowsAsync<TimeoutException>(() => locks.LockTimelineForUpdateAsync("tags", TimeSpan.FromMilliseconds(50), CancellationToken.None));
            using (await locks.LockTimelineForUpdateAsync("other", TimeSpan.FromMilliseconds(50), CancellationToken.None)) { }
        }

        // After the first lock is disposed, the same key can be locked again.
        using (await locks.LockTimelineForUpdateAsync("tags", TimeSpan.FromMilliseconds(50), CancellationToken.None)) { }
    }
}
