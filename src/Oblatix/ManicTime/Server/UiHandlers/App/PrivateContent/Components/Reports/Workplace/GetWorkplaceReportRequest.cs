/*
 * Request and response shapes for a user's workplace report over a date range: office and remote
 * totals, one row per day, and whether workplaces are enabled.
 */
using Oblatix.ManicTime.Shared.Time;

namespace Oblatix.ManicTime.Server.UiHandlers.App.PrivateContent.Components.Reports.Workplace;

public record GetWorkplaceReportRequest(int UserId, DateOnly From, DateOnly To);

public record GetWorkplaceReportResponse(
    WorkplaceReportLocationSummaryModel Office,
    WorkplaceReportLocationSummaryModel Remote,
    WorkplaceReportDaySummaryModel[] Days,
    bool IsWorkplaceEnabled);

/// <summary>
/// Office and Remote are nullable, so a day may carry either place, both or neither.
/// </summary>
public record WorkplaceReportDaySummaryModel(DateOnly Date, WorkplaceReportDayLocationModel? Office, WorkplaceReportDayLocationModel? Remote);

public record WorkplaceReportLocationSummaryModel(
    int AllWorkingDays,
    int SingleLocationDays,
    int MultipleLocationDays,
    TimeSpanSeconds ActiveTime,
    TimeSpanSeconds ProductiveTime,
    TimeSpanSeconds UnproductiveTime,
    decimal ProductivePercentage);
