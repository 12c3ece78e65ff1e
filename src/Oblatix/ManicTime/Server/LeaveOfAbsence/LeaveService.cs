using Oblatix.ManicTime.Infrastructure.Paths;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Database;

namespace Oblatix.ManicTime.Server.LeaveOfAbsence;

/// <summary>
/// A leave of a user from From to To, both days included. Timestamp is renewed on every save.
/// </summary>
public record Leave(int Id, int UserId, DateOnly From, DateOnly To, int TypeId, int? ApproverId, int? DeleteRequestApproverId, string Timestamp)
{
    public int DaysIn(int year) => CountDays(From, To, year);

    /// <summary>
    /// The Monday-to-Friday days from from to to, both included, that lie in the year.
    /// </summary>
    public static int CountDays(DateOnly from, DateOnly to, int year)
    {
        var days = 0;
        for (var day = from > new DateOnly(year, 1, 1) ? from : new DateOnly(year, 1, 1); day <= to && day.Year == year; day = day.AddDays(1))
        {
            if (day.DayOfWeek is not (DayOfWeek.Saturday or DayOfWeek.Sunday))
                days++;
        }

        return days;
    }
}

public class LeaveService(DataFolder dataFolder)
{
    private readonly JsonStore<Leave> _store = new(dataFolder, "leaves.json");

    public Task<Leave[]> GetAllAsync(CancellationToken cancellationToken) => Task.FromResult(_store.GetAll());

    public Task<Leave?> GetAsync(int id, CancellationToken cancellationToken) => Task.FromResult(_store.GetAll().FirstOrDefault(a => a.Id == id));

    /// <summary>
    /// Adds a leave with Id 0; saves another only while its Timestamp is the stored one, else returns null.
    /// The saved leave gets a new Timestamp.
    /// </summary>
    public Task<Leave?> SaveAsync(Leave leave, CancellationToken cancellationToken) =>
        Task.FromResult(_store.Change(rows =>
        {
            var index = rows.FindIndex(a => a.Id == leave.Id);
            if (leave.Id != 0 && (index < 0 || rows[index].Timestamp != leave.Timestamp))
                return null;

            return JsonStore<Leave>.Save(rows, leave with { Timestamp = RandomSequence.New().Value }, a => a.Id, (a, id) => a with { Id = id });
        }));

    /// <summary>
    /// Throws NotFoundException for an unknown id unless ignoreMissing.
    /// </summary>
    public Task DeleteAsync(int id, bool ignoreMissing, CancellationToken cancellationToken)
    {
        if (_store.Change(rows => rows.RemoveAll(a => a.Id == id)) == 0 && !ignoreMissing)
            throw new NotFoundException($"Leave {id} not found.");
        return Task.CompletedTask;
    }

    public Task DeleteAllForUserAsync(int userId, CancellationToken cancellationToken)
    {
        _store.Change(rows => rows.RemoveAll(a => a.UserId == userId));
        return Task.CompletedTask;
    }
}

public record LeaveType(int Id, string Name, bool IsAnnualLeave);

public class LeaveTypeDatabase(DataFolder dataFolder)
{
    private readonly JsonStore<LeaveType> _store = new(dataFolder, "leave-types.json");

    public Task<LeaveType[]> GetAllAsync(CancellationToken cancellationToken) => Task.FromResult(_store.GetAll());

    /// <summary>This server has one tenant, so all leave types go.</summary>
    public Task DeleteAllForTenantAsync(CancellationToken cancellationToken)
    {
        _store.Change(rows => rows.Clear());
        return Task.CompletedTask;
    }
}
