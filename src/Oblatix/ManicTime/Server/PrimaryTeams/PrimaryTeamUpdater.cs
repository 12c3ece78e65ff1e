/*
 * Gives every user a primary team that can still be theirs and runs that update after a delay. The
 * scheduler replaces a pending run with each Schedule call by cancelling its delay. Each new run
 * waits on the task of the run scheduled before it. StopAsync cancels the pending delay and
 * returns the latest run's task for the caller to await.
 */
using Oblatix.ManicTime.Server.Users;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.PrimaryTeams;

public class PrimaryTeamUpdater(IUserDatabase userDatabase, TeamDatabase teamDatabase, UserService userService)
{
    /// <summary>
    /// A user keeps a primary team that can still be theirs; otherwise gets the lowest-id team that can, else none.
    /// </summary>
    public async Task UpdateAsync(CancellationToken cancellationToken)
    {
        // Sorting by Id makes the FirstOrDefault below pick the lowest-id team that qualifies.
        var teams = (await teamDatabase.GetAllAsync(cancellationToken)).OrderBy(a => a.Id).ToArray();
        var users = await userDatabase.GetAllUsersAsync(cancellationToken);
        foreach (var user in users)
        {
            if (teams.Any(a => a.Id == user.PrimaryTeamId && a.CanBePrimaryTeamForUser(user.UserId)))
                continue;

            var primaryTeamId = teams.FirstOrDefault(a => a.CanBePrimaryTeamForUser(user.UserId))?.Id;
            // A null id means no team qualifies. Only a value that differs from the stored one is
            // saved.
            if (primaryTeamId != user.PrimaryTeamId)
                await userService.SetPrimaryTeamAsync(user.UserId, primaryTeamId, cancellationToken);
        }
    }
}

/// <summary>
/// Runs the updater once after a delay. A Schedule before that run replaces the pending one; runs never overlap.
/// </summary>
public class PrimaryTeamUpdaterScheduler(PrimaryTeamUpdater primaryTeamUpdater, ILogger<PrimaryTeamUpdaterScheduler> logger)
{
    private readonly object _syncRoot = new();
    private CancellationTokenSource _pending = new();
    private Task _running = Task.CompletedTask;

    public void Schedule(TimeSpan delay)
    {
        lock (_syncRoot)
        {
            // This stops only the old delay; a run already past its delay keeps updating under
            // CancellationToken.None.
            _pending.Cancel();
            _pending = new CancellationTokenSource();
            _running = RunAsync(delay, _running, _pending.Token);
        }
    }

    public Task StopAsync()
    {
        lock (_syncRoot)
        {
            _pending.Cancel();
            return _running;
        }
    }

    private async Task RunAsync(TimeSpan delay, Task previous, CancellationToken cancellationToken)
    {
        try
        {
            await Task.Delay(delay, cancellationToken);
            await previous;
            await primaryTeamUpdater.UpdateAsync(CancellationToken.None);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception e)
        {
            // The error is logged, not rethrown, so a run chained after this one still goes ahead.
            logger.LogError(e, "Updating primary teams failed.");
        }
    }
}
