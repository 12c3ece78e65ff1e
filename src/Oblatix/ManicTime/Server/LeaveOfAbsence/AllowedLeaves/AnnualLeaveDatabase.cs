using Oblatix.ManicTime.Infrastructure.Paths;
using Oblatix.ManicTime.Shared.Database;

namespace Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;

/// <summary>
/// The days of annual leave a user is allowed in a year.
/// </summary>
public record AnnualLeave(int Id, int UserId, int Year, int Days);

public class AnnualLeaveDatabase(DataFolder dataFolder)
{
    private readonly JsonStore<AnnualLeave> _store = new(dataFolder, "annual-leaves.json");

    public Task<AnnualLeave[]> GetAllAsync(CancellationToken cancellationToken) => Task.FromResult(_store.GetAll());

    public Task DeleteAsync(int id, CancellationToken cancellationToken)
    {
        _store.Change(rows => rows.RemoveAll(a => a.Id == id));
        return Task.CompletedTask;
    }
}
