/*
 * Stores assignments in one JSON file and edits them through an updater working on a copy loaded
 * at creation; CommitAsync replaces the file's rows with that copy.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Infrastructure.Paths;
using Oblatix.ManicTime.Shared.Database;

namespace Oblatix.ManicTime.Shared.ProductivityAndCategories.Settings;

public class Assignment
{
    public int LastChangedByUserId { get; set; }

    /// <summary>
    /// JSON fields without a property are carried through load and save unchanged.
    /// </summary>
    [JsonExtensionData]
    public IDictionary<string, JToken> Rest { get; set; } = new Dictionary<string, JToken>();
}

public class AssignmentUpdaterFactory(DataFolder dataFolder)
{
    private readonly JsonStore<Assignment> _store = new(dataFolder, "assignments.json");

    /// <summary>
    /// The list is a new copy, so edits stay private until commit.
    /// </summary>
    public Task<AssignmentUpdater> CreateAsync(CancellationToken cancellationToken) =>
        Task.FromResult(new AssignmentUpdater(_store, _store.GetAll().ToList()));
}

/// <summary>
/// Changes a copy of the assignments; CommitAsync stores it.
/// </summary>
public class AssignmentUpdater(JsonStore<Assignment> store, List<Assignment> assignments) : IDisposable
{
    public void DeleteAll() => assignments.Clear();

    public void DeleteRange(Func<Assignment, bool> predicate) => assignments.RemoveAll(a => predicate(a));

    public Task CommitAsync(CancellationToken cancellationToken)
    {
        store.Change(rows =>
        {
            // Rows saved by others after the updater was created are overwritten by this copy.
            rows.Clear();
            rows.AddRange(assignments);
        });
        return Task.CompletedTask;
    }

    public void Dispose()
    {
    }
}
