/*
 * One location's part of a day: active seconds, interval start and end as time-of-day minutes, and
 * an optional productivity percentage.
 */
using Oblatix.ManicTime.Shared.Time;

namespace Oblatix.ManicTime.Server.UiHandlers.App.PrivateContent.Components.Reports.Workplace;

public record WorkplaceReportDayLocationModel(
    TimeSpanSeconds ActiveTime,
    TimeOnlyMinutes Start,
    TimeOnlyMinutes End,
    decimal? ProductivePercentage
);
