/*
 * Turns every saved team into a request for a primary team update one second later, handled on the
 * task pool. Start subscribes once and ignores repeat calls. Stop disposes the subscription and
 * clears it, which lets a later Start subscribe again.
 */
using System;
using System.Reactive.Linq;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Teams;

namespace Oblatix.ManicTime.Server.PrimaryTeams;

public class PrimaryTeamSavedObserver
{
    private readonly IObservable<TeamSaved> _teamSavedObservable;
    private readonly PrimaryTeamUpdaterScheduler _primaryTeamUpdaterScheduler;

    private IDisposable _subscription;

    public PrimaryTeamSavedObserver(IObservable<TeamSaved> teamSavedObservable, 
        PrimaryTeamUpdaterScheduler primaryTeamUpdaterScheduler)
    {
        _teamSavedObservable = teamSavedObservable;
        _primaryTeamUpdaterScheduler = primaryTeamUpdaterScheduler;
    }

    public void Start()
    {
        if (_subscription != null)
            return;

        _subscription = _teamSavedObservable
            .ObserveOn(Schedulers.TaskPool)
            .Subscribe(a => _primaryTeamUpdaterScheduler.Schedule(TimeSpan.FromSeconds(1)));
    }

    public void Stop()
    {
        _subscription?.Dispose();
        _subscription = null;
    }
}
