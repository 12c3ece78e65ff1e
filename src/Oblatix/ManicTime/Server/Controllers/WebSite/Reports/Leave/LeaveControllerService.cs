using Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Leave.Models;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Intervals;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Leave;

public enum EditLeaveResult
{
    Saved,
    ChangedMeanwhile,
    Invalid,
    NotFound
}

public class LeaveControllerService
{
    public Task<LeaveWithUserAndDateTimeModel> GetWithUserAsync(int id, CancellationToken cancellationToken) => throw new NotImplementedException();

    public Task<EditLeaveResult> SaveAsync(int? id, int userId, DateOnly from, DateOnly to, int typeId, int? approverId, RandomSequence timestamp, CancellationToken cancellationToken) => throw new NotImplementedException();

    public Task<LeaveWithUserAndDateTimeModel[]> GetLeavesForYearForCurrentUserAsync(int year, int userId, CancellationToken cancellationToken) => throw new NotImplementedException();

    public Task<EditLeaveResult> RequestDelete(int id, int approverId, RandomSequence timestamp, CancellationToken cancellationToken) => throw new NotImplementedException();

    public Task<EditLeaveResult> CancelDeleteRequest(int? id, RandomSequence timestamp, CancellationToken cancellationToken) => throw new NotImplementedException();

    public Task<AttendanceLegend> CreatePersonalLeaveLegendDataAsync(int year, int userId) => throw new NotImplementedException();

    public Task<LeaveDaysByUserByLeaveTypeForYearModel[]> GetLeaveSummaryDataAsync(int year, CancellationToken cancellationToken) => throw new NotImplementedException();

    public Task<NewAnnualLeaveSummaryModel> GetNewAnnualLeaveSummaryAsync(int userId, Interval<DateOnly> interval, int? ignoreLeaveId, CancellationToken cancellationToken) => throw new NotImplementedException();
}
