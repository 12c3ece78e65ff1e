using Oblatix.ManicTime.Infrastructure.Paths;
using Oblatix.ManicTime.Shared.Database;

namespace Oblatix.ManicTime.Server.LeaveOfAbsence;

/// <summary>
/// A leave of a user from From to To, both days included. Timestamp is renewed on every save.
/// </summary>
public record Leave(int Id, int UserId, DateOnly From, DateOnly To, int TypeId, int? ApproverId, int? DeleteRequestApproverId, string Timestamp);

public class LeaveService(DataFolder dataFolder)
{
    private readonly JsonStore<Leave> _store = new(dataFolder, "leaves.json");

    public Task<Leave[]> GetAllAsync(CancellationToken cancellationToken) => Task.FromResult(_store.GetAll());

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
