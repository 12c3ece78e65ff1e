/*
 * Keeps tag combination lists as untyped JSON objects in tag-combination-lists.json in the data
 * folder; the only operation empties the store.
 */
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Infrastructure.Paths;
using Oblatix.ManicTime.Shared.Database;

namespace Oblatix.ManicTime.Server.Plugins.TagCombinationsStore;

public class TagCombinationListDatabase(DataFolder dataFolder)
{
    private readonly JsonStore<JObject> _store = new(dataFolder, "tag-combination-lists.json");

    /// <summary>This server has one tenant, so all lists go.</summary>
    public Task DeleteAllForTenantAsync(CancellationToken cancellationToken)
    {
        // Clearing every row stands in for a tenant filter because all rows belong to the single
        // tenant.
        _store.Change(rows => rows.Clear());
        return Task.CompletedTask;
    }
}
