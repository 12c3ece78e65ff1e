/*
 * Checks the workplace report request end to end. The tests cover the office and remote day
 * counts, active and productive totals, per-day productivity percentages, and the sign-in
 * requirement. They also test the newline-delimited JSON writer and the percentage helper on their
 * own. The report test writes day summaries straight to the data file, enables workplaces in
 * settings and posts the request as the signed-in administrator.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Oblatix.ManicTime.Server.Ui;
using Oblatix.ManicTime.Server.UiHandlers.App.PrivateContent.Components.Reports.Workplace;
using Oblatix.ManicTime.Server.Workplaces;
using Oblatix.ManicTime.Shared.Intervals;
using Oblatix.ManicTime.Shared.Time;

namespace Server.Tests;

public class WorkplaceReportTests : IDisposable
{
    private readonly ServerFactory _server = new();

    public void Dispose() => _server.Dispose();

    /// <summary>
    /// Every part has one hour of active time. A productive value of 0 becomes null and an
    /// unproductive value is null unless given, so the tests can model missing figures.
    /// </summary>
    private static DayWorkplacePart Part(int productiveMinutes = 0, int? unproductiveMinutes = null) =>
        new(new TimeSpanSeconds(3600), Interval.Create(new TimeOnly(9, 0), new TimeOnly(10, 30)),
            productiveMinutes == 0 ? null : new TimeSpanSeconds(productiveMinutes * 60),
            unproductiveMinutes == null ? null : new TimeSpanSeconds(unproductiveMinutes.Value * 60));

    [Fact]
    public async Task ReportCountsPlacesDaysAndProductivity()
    {
        await _server.AddAdministratorAsync();
        // Four of the entries are user 1's days in the requested month, one day of user 1 falls
        // outside it, and one entry belongs to user 2. Only the four in-range days of user 1 can
        // count.
        _server.WriteData("workplace-days.json", new[]
        {
            new DayWorkplaceSummary(1, new(2026, 3, 2), Part(), null),
            new DayWorkplaceSummary(1, new(2026, 3, 4), Part(90, 30), Part()),
            new DayWorkplaceSummary(1, new(2026, 3, 3), null, Part()),
            new DayWorkplaceSummary(1, new(2026, 3, 5), Part(90), null),
            new DayWorkplaceSummary(1, new(2026, 4, 1), Part(), null),
            new DayWorkplaceSummary(2, new(2026, 3, 2), Part(), null)
        });
        await _server.SetSettingAsync("workplace", new { enabled = true, rules = new[] { new { network = "office" } } });
        var client = await _server.SignInAsync();

        var response = await client.PostAsJsonAsync("/ui-requests/GetWorkplaceReportRequest", new { userId = 1, from = "2026-03-01", to = "2026-03-31" });
        var report = JsonNode.Parse(await response.Content.ReadAsStringAsync())!;

        // Office appears on three days, two of them alone and one alongside remote. That gives 3 ×
        // 3600 = 10800 seconds, and 0 + 90 + 90 = 180 productive minutes.
        Assert.Equal("3,2,1,10800,180", Summary(report["office"]!));
        // Remote appears on two days, one alone and one alongside office. That gives 7200 seconds
        // and no productive time.
        Assert.Equal("2,1,1,7200,0", Summary(report["remote"]!));
        // 180 productive minutes against 30 unproductive is 180 / 210, about 85.7 percent,
        // reported as 86.
        Assert.Equal(86, report["office"]!["productivePercentage"]!.GetValue<decimal>());
        // Days come newest first. A day with no office part, or with an office part that has
        // neither figure, shows an empty percentage.
        Assert.Equal("2026-03-05:100,2026-03-04:75,2026-03-03:,2026-03-02:",
            string.Join(",", report["days"]!.AsArray().Select(a => $"{a!["date"]}:{a["office"]?["productivePercentage"]}")));
        Assert.True(report["isWorkplaceEnabled"]!.GetValue<bool>());

        // Joins the three day counts, the active seconds and the productive time converted to
        // minutes into one string per place.
        string Summary(JsonNode place) => string.Join(",", new[] { "allWorkingDays", "singleLocationDays", "multipleLocationDays" }
            .Select(a => place[a]!.ToString()).Append(place["activeTime"]!["seconds"]!.ToString()).Append((place["productiveTime"]!["seconds"]!.GetValue<int>() / 60).ToString()));
    }

    [Fact]
    public async Task UiRequestNeedsASignedInUser()
    {
        // The client is not signed in, so the UI request is refused with 401 before any handler
        // runs.
        var response = await _server.CreateClient().PostAsJsonAsync("/ui-requests/GetWorkplaceReportRequest", new { userId = 1, from = "2026-03-01", to = "2026-03-31" });

        Assert.Equal(HttpStatusCode.Unauthorized, response.StatusCode);
    }

    [Fact]
    public async Task ItemsAreWrittenOneJsonDocumentALine()
    {
        using var stream = new MemoryStream();

        await new[] { new { day = 1 }, new { day = 2 } }.ToAsyncEnumerable().WriteToNdJsonStreamAsync(stream);

        // Each item is written as compact JSON followed by a newline, including after the last
        // item.
        Assert.Equal("{\"day\":1}\n{\"day\":2}\n", System.Text.Encoding.UTF8.GetString(stream.ToArray()));
    }

    [Fact]
    public void PercentageCountsAMissingFigureAsZero()
    {
        // The result is null only when both figures are missing. If one is missing it counts as
        // zero, and a 0 of 0 total gives 0 rather than failing on division.
        Assert.Null(GetWorkplaceReportRequestHandler.ComputeProductivityPercentage(null, null));
        Assert.Equal(0, GetWorkplaceReportRequestHandler.ComputeProductivityPercentage(0, 0));
        Assert.Equal(0, GetWorkplaceReportRequestHandler.ComputeProductivityPercentage(0, null));
        Assert.Equal(0, GetWorkplaceReportRequestHandler.ComputeProductivityPercentage(null, 30));
        Assert.Equal(100, GetWorkplaceReportRequestHandler.ComputeProductivityPercentage(90, null));
        Assert.Equal(75, GetWorkplaceReportRequestHandler.ComputeProductivityPercentage(90, 30));
        // Five productive of eight in total is 62.5 percent, which the test expects as 62.
        Assert.Equal(62, GetWorkplaceReportRequestHandler.ComputeProductivityPercentage(5, 3));
    }
}
