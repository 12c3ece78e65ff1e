/*
 * Builds a user's workplace report for a date range by streaming per-day summaries from the reader
 * and handling each day's office and remote parts alike. Each present part becomes a day location
 * model, and its active, productive and unproductive time is added to running totals for that
 * location. Days that have both parts are counted separately so that each location's total can be
 * split into single-location and shared days. After the stream ends, the totals become one summary
 * per location with its own productivity percentage. The response carries the day list newest
 * first and a flag saying whether workplace tracking is switched on and has rules.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Workplaces;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Mediator;
using Oblatix.ManicTime.Shared.Time;
using Oblatix.ManicTime.Shared.Workplaces.Settings;

namespace Oblatix.ManicTime.Server.UiHandlers.App.PrivateContent.Components.Reports.Workplace;

public class GetWorkplaceReportRequestHandler : IRequestHandler<GetWorkplaceReportRequest, GetWorkplaceReportResponse>
{
    /// <summary>
    /// Yields one summary per day as an async stream, so days are aggregated one at a time without
    /// building the whole range first.
    /// </summary>
    private readonly DayWorkplaceSummaryReader _dayWorkplaceSummaryReader;
    /// <summary>
    /// Read once per request, after aggregation, only to decide the enabled flag.
    /// </summary>
    private readonly GlobalAppSettings _appSettings;

    public GetWorkplaceReportRequestHandler(
        DayWorkplaceSummaryReader dayWorkplaceSummaryReader,
        GlobalAppSettings appSettings)
    {
        _dayWorkplaceSummaryReader = dayWorkplaceSummaryReader;
        _appSettings = appSettings;
    }

    public async Task<GetWorkplaceReportResponse> Handle(GetWorkplaceReportRequest request, CancellationToken cancellationToken)
    {
        // Subtracted from each location's day count to get single-location days; for example, 5
        // office days of which 2 also had remote give 3 office-only days.
        var multipleLocationDays = 0;

        var officeAllWorkingDays = 0;
        var remoteAllWorkingDays = 0;
        // Totals for the whole range; a missing productive or unproductive value on a day adds
        // zero rather than skipping the day.
        var activeTimeRangeRemote = TimeSpanSeconds.Zero;
        var activeTimeRangeOffice = TimeSpanSeconds.Zero;
        var productiveTimeRangeRemote = TimeSpanSeconds.Zero;
        var productiveTimeRangeOffice = TimeSpanSeconds.Zero;
        var unproductiveTimeRangeRemote = TimeSpanSeconds.Zero;
        var unproductiveTimeRangeOffice = TimeSpanSeconds.Zero;

        var workplacesByDay = new List<WorkplaceReportDaySummaryModel>();
        await foreach (var dayStatistic in _dayWorkplaceSummaryReader
            .GetAsync(request.UserId, request.From, request.To, cancellationToken)
            .ConfigureAwait(false))
        {
            // Stays null when the day has no remote part, so that day's summary carries no remote
            // entry.
            WorkplaceReportDayLocationModel? dayRemote = null;
            if (dayStatistic.Remote is not null)
            {
                var duration = dayStatistic.Remote.ActiveTime;
                var start = (TimeOnlyMinutes)dayStatistic.Remote.Interval.Start;
                var end = (TimeOnlyMinutes)dayStatistic.Remote.Interval.End;

                // Nullable minutes are passed on, so a day with neither value gets a null
                // percentage, and one with only unproductive time gets 0.
                var productivePercentage = ComputeProductivityPercentage(
                    dayStatistic.Remote.ProductiveTime?.TotalMinutes,
                    dayStatistic.Remote.UnproductiveTime?.TotalMinutes);

                activeTimeRangeRemote += duration;
                productiveTimeRangeRemote += dayStatistic.Remote.ProductiveTime ?? TimeSpanSeconds.Zero;
                unproductiveTimeRangeRemote += dayStatistic.Remote.UnproductiveTime ?? TimeSpanSeconds.Zero;

                remoteAllWorkingDays++;

                dayRemote = new WorkplaceReportDayLocationModel(duration, start, end, productivePercentage);
            }

            WorkplaceReportDayLocationModel? dayOffice = null;
            if (dayStatistic.Office is not null)
            {
                var duration = dayStatistic.Office.ActiveTime;
                var start = (TimeOnlyMinutes)dayStatistic.Office.Interval.Start;
                var end = (TimeOnlyMinutes)dayStatistic.Office.Interval.End;

                var productivePercentage = ComputeProductivityPercentage(
                    dayStatistic.Office.ProductiveTime?.TotalMinutes,
                    dayStatistic.Office.UnproductiveTime?.TotalMinutes);

                activeTimeRangeOffice += duration;
                productiveTimeRangeOffice += dayStatistic.Office.ProductiveTime ?? TimeSpanSeconds.Zero;
                unproductiveTimeRangeOffice += dayStatistic.Office.UnproductiveTime ?? TimeSpanSeconds.Zero;

                officeAllWorkingDays++;

                dayOffice = new WorkplaceReportDayLocationModel(duration, start, end, productivePercentage);
            }

            // The constructor takes office before remote, the reverse of the order they are built
            // above.
            var daySummary = new WorkplaceReportDaySummaryModel(dayStatistic.Date, dayOffice, dayRemote);

            workplacesByDay.Add(daySummary);

            // Checked after both branches, so a day counts once as multi-location however its
            // parts were handled.
            if (dayStatistic.Remote != null && dayStatistic.Office != null)
            {
                multipleLocationDays++;
            }
        }

        var settings = _appSettings.GetSnapshot();

        // A workplace setting that is switched on but has no rules still reports as disabled.
        var isWorkplaceEnabled = settings.GetWorkplaceEnabled() && settings.GetWorkplaceRules().Any();

        // The totals always pass a non-null productive value, so the percentage here is never
        // null; a location with no classified time gives 0.
        var office = new WorkplaceReportLocationSummaryModel(
            officeAllWorkingDays,
            officeAllWorkingDays - multipleLocationDays,
            multipleLocationDays,
            activeTimeRangeOffice,
            productiveTimeRangeOffice,
            unproductiveTimeRangeOffice,
            ComputeProductivityPercentage(productiveTimeRangeOffice.TotalMinutes, unproductiveTimeRangeOffice.TotalMinutes)!.Value);

        var remote = new WorkplaceReportLocationSummaryModel(
            remoteAllWorkingDays,
            remoteAllWorkingDays - multipleLocationDays,
            multipleLocationDays,
            activeTimeRangeRemote,
            productiveTimeRangeRemote,
            unproductiveTimeRangeRemote,
            ComputeProductivityPercentage(productiveTimeRangeRemote.TotalMinutes, unproductiveTimeRangeRemote.TotalMinutes)!.Value);

        // Days are ordered newest first here, regardless of the order the reader returned them.
        return new GetWorkplaceReportResponse(office, remote, [.. workplacesByDay.OrderByDescending(a => a.Date)], isWorkplaceEnabled);
    }

    /// <summary>
    /// Returns null only when both inputs are null, so a non-null productiveMinutes always yields a value.
    /// Example: 90 productive and 30 unproductive minutes give 90 / 120 * 100 = 75.
    /// </summary>
    [return: NotNullIfNotNull(nameof(productiveMinutes))]
    internal static decimal? ComputeProductivityPercentage(double? productiveMinutes, double? unproductiveMinutes)
    {
        // Both zero would divide zero by zero, so a day or range with no classified time reports
        // 0% instead. A missing second value counts as zero.
        if (productiveMinutes == 0 && unproductiveMinutes.GetValueOrDefault() == 0)
        {
            return 0;
        }

        if (productiveMinutes is null && unproductiveMinutes is null)
        {
            return null;
        }

        if (productiveMinutes is null)
        {
            // Only unproductive time is known, so the share of productive time is taken as zero.
            return 0;
        }

        // A missing unproductive value counts as zero, so productive-only time gives 100; the
        // result is rounded to a whole percent, with midpoints going to the even number.
        return Math.Round((decimal)(productiveMinutes.Value / (productiveMinutes.Value + unproductiveMinutes.GetValueOrDefault()) * 100));
    }
}
