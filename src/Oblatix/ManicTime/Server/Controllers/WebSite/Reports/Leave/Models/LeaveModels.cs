/*
 * Records exchanged by the leave pages: a user's id and display name, a leave with its user and
 * dates, legend items, yearly day totals per user and leave type, and the annual-leave summary.
 */
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Leave.Models;

public record LeaveUserModel(int UserId, string? DisplayName)
{
    public static LeaveUserModel Create(ServerUser user) => new(user.UserId, user.DisplayName);
}

public record LeaveWithUserAndDateTimeModel(int Id, LeaveUserModel User, DateTime From, DateTime To, int TypeId, int? ApproverId, int? DeleteRequestApproverId, string Timestamp);

public record AttendanceLegendItem(int LeaveTypeId, string Name, int Days);

public record AttendanceLegend(AttendanceLegendItem[] Items);

public record LeaveDaysByUserByLeaveTypeForYearModel(int UserId, int LeaveTypeId, int Days);

public record NewAnnualLeaveSummaryModel(int Allowance, int Taken, int New, int Remaining);
