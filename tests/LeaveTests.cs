/*
 * Tests the leave endpoints end to end through an in-process server with a signed-in
 * administrator. The tests cover creating, editing, listing and deleting leaves, deletion
 * requests, and the yearly overviews. Each test first calls StartAsync, which adds the
 * administrator and sets _client. An edit sends the timestamp read from the list, and a stale
 * timestamp is answered with ChangedMeanwhile. Day counts come from Leave.CountDays, which counts
 * only the weekdays that fall inside the requested year.
 */
using System.Net;
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;

namespace Server.Tests;

public class LeaveTests : IDisposable
{
    private readonly ServerFactory _server = new();
    /// <summary>
    /// StartAsync sets this field, and it stays null until then, so every test must call StartAsync
    /// first.
    /// </summary>
    private HttpClient _client = null!;

    public void Dispose() => _server.Dispose();

    /// <summary>
    /// Posts with no body because all parameters travel in the query string. The reply is parsed as
    /// a JSON object or as a bare string.
    /// </summary>
    private async Task<JToken> PostAsync(string url) =>
        JToken.Parse(await (await _client.PostAsync("/ui-api/leave/" + url, null)).Content.ReadAsStringAsync());

    /// <summary>
    /// Lists the signed-in user's leaves for a year. A leave that runs into the next year is also
    /// listed under that next year.
    /// </summary>
    private async Task<JArray> YearAsync(int year) => JArray.Parse(await _client.GetStringAsync("/ui-api/leave/currentUserAll?year=" + year));

    private async Task StartAsync()
    {
        await _server.AddAdministratorAsync();
        _client = await _server.SignInAsync();
    }

    [Fact]
    public async Task LeaveIsMadeEditedListedAndDeleted()
    {
        await StartAsync();

        // The second leave below, from 2026-12-28 to 2027-01-05, is the only leave listed for
        // 2027, and the test deletes it later.
        Assert.Equal("Saved", (await PostAsync("edit?from=2026-03-02&to=2026-03-04&typeId=1"))["editLeaveResult"]!.ToString());
        await PostAsync("edit?from=2026-12-28&to=2027-01-05&typeId=2&approverId=1");
        var leave = (await YearAsync(2026))[0];
        // Moving the end date from the 4th to the 6th with the current timestamp is accepted.
        var edited = await PostAsync($"edit?id={leave["id"]}&from=2026-03-02&to=2026-03-06&typeId=1&timestamp={leave["timestamp"]}");
        await _client.PostAsync($"/ui-api/leave/delete?id={(await YearAsync(2027)).Single()["id"]}", null);

        Assert.Equal("Saved", edited["editLeaveResult"]!.ToString());
        var stored = JObject.Parse(await _client.GetStringAsync("/ui-api/leave?id=" + leave["id"]));
        Assert.Equal(new DateTime(2026, 3, 6), stored["to"]!.Value<DateTime>());
        Assert.Equal("admin@example.com", stored["user"]!["displayName"]!.ToString());
        Assert.Single(await YearAsync(2026));
        // The test expects id 2 to be the year-spanning leave deleted above, so that id is no
        // longer found.
        Assert.Equal(HttpStatusCode.NotFound, (await _client.GetAsync("/ui-api/leave?id=2")).StatusCode);
    }

    [Fact]
    public async Task RefusedEditsSaveNothing()
    {
        await StartAsync();
        await PostAsync("edit?from=2026-03-02&to=2026-03-04&typeId=1");
        var leave = (await YearAsync(2026))[0];
        // This accepted edit changes the stored timestamp, which makes the original timestamp used
        // in the next edit stale.
        await PostAsync($"edit?id={leave["id"]}&from=2026-03-02&to=2026-03-05&typeId=1&timestamp={leave["timestamp"]}");

        Assert.Equal("ChangedMeanwhile", (await PostAsync($"edit?id={leave["id"]}&from=2026-03-02&to=2026-03-09&typeId=1&timestamp={leave["timestamp"]}"))["editLeaveResult"]!.ToString());
        // A start after the end is Invalid, an unknown type id 9 is also Invalid, and an unknown
        // leave id is NotFound.
        Assert.Equal("Invalid", (await PostAsync("edit?from=2026-03-05&to=2026-03-04&typeId=1"))["editLeaveResult"]!.ToString());
        Assert.Equal("Invalid", (await PostAsync("edit?from=2026-03-05&to=2026-03-06&typeId=9"))["editLeaveResult"]!.ToString());
        Assert.Equal("NotFound", (await PostAsync("edit?id=9&from=2026-03-05&to=2026-03-06&typeId=1&timestamp=x"))["editLeaveResult"]!.ToString());
        // Only the accepted edit to the 5th is stored; none of the refused edits changed anything.
        Assert.Equal(new DateTime(2026, 3, 5), (await YearAsync(2026)).Single()["to"]!.Value<DateTime>());
    }

    [Fact]
    public async Task DeletionRequestIsMarkedAndCleared()
    {
        await StartAsync();
        await PostAsync("edit?from=2026-03-02&to=2026-03-04&typeId=1");
        var leave = (await YearAsync(2026))[0];

        // These endpoints answer with a bare JSON string, so the whole token is compared with its
        // quotes.
        Assert.Equal("\"Saved\"", (await PostAsync($"requestDelete?id={leave["id"]}&approverId=1&timestamp={leave["timestamp"]}")).ToString(Newtonsoft.Json.Formatting.None));
        var requested = (await YearAsync(2026))[0];
        Assert.Equal(1, requested["deleteRequestApproverId"]!.Value<int>());
        // The deletion request changed the timestamp, so cancelling with the original timestamp is
        // refused. The next call uses the updated timestamp.
        Assert.Equal("\"ChangedMeanwhile\"", (await PostAsync($"cancelDeleteLeaveRequest?id={leave["id"]}&timestamp={leave["timestamp"]}")).ToString(Newtonsoft.Json.Formatting.None));
        await PostAsync($"cancelDeleteLeaveRequest?id={leave["id"]}&timestamp={requested["timestamp"]}");
        Assert.Equal(JTokenType.Null, (await YearAsync(2026))[0]["deleteRequestApproverId"]!.Type);
    }

    [Fact]
    public async Task OverviewsCountTheDaysOfTheYear()
    {
        await StartAsync();
        await _server.AddUserAsync("user@example.com");
        // Gives an allowance of 20 days for 2026, which newAnnualLeaveSummary reports as
        // allowance.
        _server.WriteData("annual-leaves.json", new[] { new AnnualLeave(1, 1, 2026, 20) });
        await PostAsync("edit?from=2026-12-28&to=2027-01-05&typeId=1");
        await PostAsync("edit?from=2026-03-06&to=2026-03-10&typeId=1");
        await PostAsync("edit?from=2026-05-04&to=2026-05-04&typeId=2");
        var march = (await YearAsync(2026)).First(a => a["from"]!.Value<DateTime>().Month == 3)["id"];

        var legend = JObject.Parse(await _client.GetStringAsync("/ui-api/leave/leaveLegendForUsers?year=2026"));
        var summary = JArray.Parse(await _client.GetStringAsync("/ui-api/leave/leaveSummaryForYear?year=2026"));
        var newLeave = JObject.Parse(await _client.GetStringAsync("/ui-api/leave/newAnnualLeaveSummary?newLeaveFrom=2026-08-03&newLeaveTo=2026-08-07"));
        var ignoring = JObject.Parse(await _client.GetStringAsync($"/ui-api/leave/newAnnualLeaveSummary?newLeaveFrom=2026-08-03&newLeaveTo=2026-08-07&userId=1&ignoreLeaveId={march}"));
        var approvers = JArray.Parse(await _client.GetStringAsync("/ui-api/leave/approverList"));

        // Annual leave: 2026-12-28 to 12-31 gives 4 weekdays, and 2026-03-06 to 03-10 gives 3
        // (Fri, Mon, Tue), 7 in all. The sick day, 2026-05-04, is a Monday.
        Assert.Equal("Annual leave:7,Sick leave:1", string.Join(",", legend["items"]!.Select(a => $"{a["name"]}:{a["days"]}")));
        Assert.Equal("1/1:7,1/2:1", string.Join(",", summary.Select(a => $"{a["userId"]}/{a["leaveTypeId"]}:{a["days"]}")));
        // The proposed leave from 2026-08-03 to 08-07 covers 5 weekdays, so remaining is 20 − 7 −
        // 5 = 8.
        Assert.Equal("20,7,5,8", string.Join(",", new[] { "allowance", "taken", "new", "remaining" }.Select(a => newLeave[a])));
        // Leaving out the March leave drops its 3 days, so 4 days are taken.
        Assert.Equal(4, ignoring["taken"]!.Value<int>());
        // Only the administrator is listed as an approver, not the plain user.
        Assert.Equal("admin@example.com", approvers.Single()["displayName"]!.ToString());
    }

    [Fact]
    public void LeaveDaysAreWeekdaysInsideTheYear()
    {
        Assert.Equal(0, Leave.CountDays(new(2026, 3, 7), new(2026, 3, 8), 2026)); // Saturday and Sunday
        // The same leave counts 4 days in 2026 (Dec 28–31) and 3 days in 2027 (Jan 1, 4 and 5,
        // skipping the weekend).
        Assert.Equal(4, Leave.CountDays(new(2026, 12, 28), new(2027, 1, 5), 2026));
        Assert.Equal(3, Leave.CountDays(new(2026, 12, 28), new(2027, 1, 5), 2027));
        // A leave that lies wholly outside the year counts 0 days.
        Assert.Equal(0, Leave.CountDays(new(2025, 3, 2), new(2025, 3, 6), 2026));
    }
}
