/*
 * Pairs each day's office and remote productivity percentages with range totals of productive and
 * unproductive minutes per location.
 */
using Oblatix.ManicTime.Shared.Time;

namespace Oblatix.ManicTime.Server.UiHandlers.App.PrivateContent.Components.Reports.Workplace;

public record WorkplaceProductivity(
    WorkplaceProductivityDay[] Days,
    TimeSpanMinutes OfficeRangeProductive,
    TimeSpanMinutes OfficeRangeUnproductive,
    TimeSpanMinutes RemoteRangeProductive,
    TimeSpanMinutes RemoteRangeUnproductive);
