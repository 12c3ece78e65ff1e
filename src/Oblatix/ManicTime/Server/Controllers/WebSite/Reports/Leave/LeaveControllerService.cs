/*
 * Serves the leave report pages by combining LeaveService, LeaveTypeDatabase, AnnualLeaveDatabase
 * and the user database, and shapes the results into the page models. Every edit of an existing
 * leave goes through UpdateAsync, which loads the leave, applies a change and saves it carrying
 * the caller's timestamp. LeaveService then refuses a save whose timestamp is no longer the stored
 * one, and the caller gets ChangedMeanwhile. Day counts come from Leave.DaysIn and
 * Leave.CountDays, which count only Monday-to-Friday days inside a single year.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Leave.Models;
using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Intervals;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Leave;

/// <summary>
/// Serialized by name, so callers receive Saved, ChangedMeanwhile, Invalid or NotFound as strings
/// rather than numbers.
/// </summary>
[JsonConverter(typeof(StringEnumConverter))]
public enum EditLeaveResult
{
    Saved,
    ChangedMeanwhile,
    Invalid,
    NotFound
}

public class LeaveControllerService(
    LeaveService leaveService,
    LeaveTypeDatabase leaveTypeDatabase,
    AnnualLeaveDatabase annualLeaveDatabase,
    IUserDatabase userDatabase)
{
    public async Task<LeaveWithUserAndDateTimeModel> GetWithUserAsync(int id, CancellationToken cancellationToken)
    {
        // A missing leave throws NotFoundException, which the error middleware answers as 404; the
        // one leave reuses the list conversion through a one-element array.
        var leave = await leaveService.GetAsync(id, cancellationToken) ?? throw new NotFoundException($"Leave {id} not found.");
        return (await ToModelsAsync([leave], cancellationToken)).Single();
    }

    /// <summary>
    /// Without id a new leave; with id, that leave, as long as timestamp is the stored one.
    /// </summary>
    public async Task<EditLeaveResult> SaveAsync(int? id, int userId, DateOnly from, DateOnly to, int typeId, int? approverId, RandomSequence timestamp, CancellationToken cancellationToken)
    {
        // Rejected as Invalid when the leave ends before it starts or names a leave type that does
        // not exist; a one-day leave with from equal to to passes.
        if (from > to || (await leaveTypeDatabase.GetAllAsync(cancellationToken)).All(a => a.Id != typeId))
            return EditLeaveResult.Invalid;

        // A new leave is saved with Id 0, which LeaveService treats as an add and stores with a
        // new Timestamp, so the empty timestamp given here and the caller's timestamp are not
        // used.
        if (id == null)
        {
            await leaveService.SaveAsync(
                new LeaveOfAbsence.Leave(0, userId, from, to, typeId, approverId, null, ""),
                cancellationToken
            );
            return EditLeaveResult.Saved;
        }

        // Only the edited fields are replaced, so an existing leave keeps its
        // DeleteRequestApproverId; the save succeeds only while timestamp is the stored one.
        return await UpdateAsync(
            id,
            timestamp,
            a => a with { UserId = userId, From = from, To = to, TypeId = typeId, ApproverId = approverId },
            cancellationToken
        );
    }

    public async Task<LeaveWithUserAndDateTimeModel[]> GetLeavesForYearForCurrentUserAsync(int year, int userId, CancellationToken cancellationToken)
    {
        // A leave is listed for every year it overlaps, e.g. 2023-12-28 to 2024-01-03 appears for
        // both 2023 and 2024.
        var leaves = (await leaveService.GetAllAsync(cancellationToken)).Where(a => a.UserId == userId && a.From.Year <= year && a.To.Year >= year);
        return await ToModelsAsync(leaves.OrderBy(a => a.From), cancellationToken);
    }

    /// <summary>
    /// A delete request only records the approver on the leave; the leave itself stays stored.
    /// </summary>
    public Task<EditLeaveResult> RequestDelete(int id, int approverId, RandomSequence timestamp, CancellationToken cancellationToken) =>
        UpdateAsync(id, timestamp, a => a with { DeleteRequestApproverId = approverId }, cancellationToken);

    /// <summary>
    /// A null id reaches UpdateAsync and gives NotFound.
    /// </summary>
    public Task<EditLeaveResult> CancelDeleteRequest(int? id, RandomSequence timestamp, CancellationToken cancellationToken) =>
        UpdateAsync(id, timestamp, a => a with { DeleteRequestApproverId = null }, cancellationToken);

    public async Task<AttendanceLegend> CreatePersonalLeaveLegendDataAsync(int year, int userId)
    {
        var leaveTypes = await leaveTypeDatabase.GetAllAsync(CancellationToken.None);
        // Filters the all-users summary to one user, so only leave types with days in that year
        // appear; the join drops entries whose leave type no longer exists.
        var days = (await GetLeaveSummaryDataAsync(year, CancellationToken.None)).Where(a => a.UserId == userId);
        return new AttendanceLegend(days
            .Join(leaveTypes, a => a.LeaveTypeId, a => a.Id, (a, leaveType) => new AttendanceLegendItem(leaveType.Id, leaveType.Name, a.Days))
            .ToArray());
    }

    public async Task<LeaveDaysByUserByLeaveTypeForYearModel[]> GetLeaveSummaryDataAsync(int year, CancellationToken cancellationToken)
    {
        // Sums, per user and leave type, the weekdays each leave has in the year and drops zero
        // totals, e.g. Friday 2024-12-27 to Monday 2024-12-30 counts 2 days for 2024 and nothing
        // for 2025.
        return (await leaveService.GetAllAsync(cancellationToken))
            .GroupBy(a => (a.UserId, a.TypeId))
            .Select(a => new LeaveDaysByUserByLeaveTypeForYearModel(a.Key.UserId, a.Key.TypeId, a.Sum(leave => leave.DaysIn(year))))
            .Where(a => a.Days > 0)
            .OrderBy(a => a.UserId).ThenBy(a => a.LeaveTypeId)
            .ToArray();
    }

    /// <summary>
    /// The user's annual allowance for the new leave's year, the annual-leave days taken that year
    /// (leaving out ignoreLeaveId), the days of the new leave, and what remains.
    /// </summary>
    public async Task<NewAnnualLeaveSummaryModel> GetNewAnnualLeaveSummaryAsync(int userId, Interval<DateOnly> interval, int? ignoreLeaveId, CancellationToken cancellationToken)
    {
        // The year comes from the interval's start only, so a leave running into the next year
        // counts just its days in the start year, as do the allowance and taken days.
        var year = interval.Start.Year;
        var annualTypeIds = (await leaveTypeDatabase.GetAllAsync(cancellationToken)).Where(a => a.IsAnnualLeave).Select(a => a.Id).ToHashSet();
        // Several allowance rows for one user and year add up; with none the allowance is 0, e.g.
        // allowance 20, taken 5 and new 3 leave 12, while no allowance gives -8.
        var allowance = (await annualLeaveDatabase.GetAllAsync(cancellationToken)).Where(a => a.UserId == userId && a.Year == year).Sum(a => a.Days);
        // Passing the edited leave's id as ignoreLeaveId keeps its old days out of taken, so they
        // are not counted again alongside the new ones; a null ignoreLeaveId leaves nothing out.
        var taken = (await leaveService.GetAllAsync(cancellationToken))
            .Where(a => a.UserId == userId && a.Id != ignoreLeaveId && annualTypeIds.Contains(a.TypeId))
            .Sum(a => a.DaysIn(year));
        var days = LeaveOfAbsence.Leave.CountDays(interval.Start, interval.End, year);
        return new NewAnnualLeaveSummaryModel(allowance, taken, days, allowance - taken - days);
    }

    /// <summary>
    /// Shared by edit, delete request and cancel: a null or unknown id gives NotFound; otherwise
    /// the changed leave carries the caller's timestamp, LeaveService returns null on a mismatch,
    /// and that becomes ChangedMeanwhile.
    /// </summary>
    private async Task<EditLeaveResult> UpdateAsync(int? id, RandomSequence timestamp, Func<LeaveOfAbsence.Leave, LeaveOfAbsence.Leave> change, CancellationToken cancellationToken)
    {
        var leave = id == null ? null : await leaveService.GetAsync(id.Value, cancellationToken);
        if (leave == null)
            return EditLeaveResult.NotFound;

        var saved = await leaveService.SaveAsync(change(leave) with { Timestamp = timestamp.Value }, cancellationToken);
        return saved == null ? EditLeaveResult.ChangedMeanwhile : EditLeaveResult.Saved;
    }

    private async Task<LeaveWithUserAndDateTimeModel[]> ToModelsAsync(IEnumerable<LeaveOfAbsence.Leave> leaves, CancellationToken cancellationToken)
    {
        // Includes users marked as deleted, so their leaves still map to a name; a leave whose
        // user is not returned at all makes the dictionary lookup throw KeyNotFoundException.
        var users = (await userDatabase.GetAsync(
            UserDatabaseQuery.All with { IncludeMarkedAsDeleted = true },
            cancellationToken
        )).ToDictionary(a => a.UserId);
        // Dates become DateTime at midnight; the timestamp is passed on so the page can send it
        // back with its next edit.
        return leaves.Select(a => new LeaveWithUserAndDateTimeModel(a.Id, LeaveUserModel.Create(users[a.UserId]),
                a.From.ToDateTime(TimeOnly.MinValue), a.To.ToDateTime(TimeOnly.MinValue), a.TypeId, a.ApproverId, a.DeleteRequestApproverId, a.Timestamp))
            .ToArray();
    }
}
