/*
 * Starts and stops primary team maintenance with the server. Start queues a first update ten
 * seconds out, then begins reacting to team saves, and always reports success.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.StartupServices;
using static Oblatix.ManicTime.Shared.StartupServices.StartupServiceStartResult;

namespace Oblatix.ManicTime.Server.PrimaryTeams;

public class PrimaryTeamsStartupService : IStartupService
{
    private readonly PrimaryTeamUpdaterScheduler _primaryTeamUpdaterScheduler;
    private readonly PrimaryTeamSavedObserver _primaryTeamSavedObserver;

    public PrimaryTeamsStartupService(PrimaryTeamUpdaterScheduler primaryTeamUpdaterScheduler, PrimaryTeamSavedObserver primaryTeamSavedObserver)
    {
        _primaryTeamUpdaterScheduler = primaryTeamUpdaterScheduler;
        _primaryTeamSavedObserver = primaryTeamSavedObserver;
    }

    public Task<StartupServiceStartResult> StartAsync(CancellationToken cancellationToken)
    {
        _primaryTeamUpdaterScheduler.Schedule(TimeSpan.FromSeconds(10));
        _primaryTeamSavedObserver.Start();

        return Task.FromResult(Success);
    }

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        // The observer is stopped first so team saves cannot schedule new updates while the
        // scheduler is being stopped.
        _primaryTeamSavedObserver.Stop();

        await _primaryTeamUpdaterScheduler.StopAsync();
    }
}
