/*
 * Stores teams in one JSON file and publishes each saved team to subscribers after the file is
 * written.
 */
using System.Reactive.Subjects;
using Oblatix.ManicTime.Infrastructure.Paths;
using Oblatix.ManicTime.Shared.Database;

namespace Oblatix.ManicTime.Shared.Teams;

public record TeamMember(int UserId, string? EnvironmentId = null);

public record Team(int Id, string Name, TeamMember[] Members)
{
    /// <summary>
    /// Returns a changed copy; it is stored only when passed to SaveAsync.
    /// </summary>
    public Team RemoveMember(int userId) => this with { Members = Members.Where(a => a.UserId != userId).ToArray() };
}

public record TeamSaved(Team Team);

/// <summary>
/// Every save is published to the subscribers.
/// </summary>
public class TeamDatabase(DataFolder dataFolder) : IObservable<TeamSaved>
{
    private readonly JsonStore<Team> _store = new(dataFolder, "teams.json");
    private readonly Subject<TeamSaved> _teamSaved = new();

    public Task<Team[]> GetAllAsync(CancellationToken cancellationToken) => Task.FromResult(_store.GetAll());

    public Task<Team> SaveAsync(Team team, CancellationToken cancellationToken)
    {
        // Id 0 adds the team under the highest id plus one, e.g. ids 1 and 4 give 5 and an empty
        // file gives 1; any other id replaces that team.
        var saved = _store.Change(rows => JsonStore<Team>.Save(rows, team, a => a.Id, (a, id) => a with { Id = id }));
        _teamSaved.OnNext(new TeamSaved(saved));
        return Task.FromResult(saved);
    }

    public IDisposable Subscribe(IObserver<TeamSaved> observer) => _teamSaved.Subscribe(observer);
}
