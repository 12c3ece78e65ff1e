/*
 * Keeps tag timelines in one JSON file, addressed by timeline key, reading or rewriting the whole
 * file through the store on every call.
 */
using Oblatix.ManicTime.Infrastructure.Paths;
using Oblatix.ManicTime.Shared.Database;
using Oblatix.ManicTime.Shared.Logging;

namespace Oblatix.ManicTime.Shared.Timelines;

public record TagEntry(DateTime Start, DateTime End, string[] Tags)
{
    /// <summary>
    /// Tag order counts, so ["a","b"] and ["b","a"] differ.
    /// </summary>
    public bool SameAs(TagEntry other) => Start == other.Start && End == other.End && Tags.SequenceEqual(other.Tags);
}

/// <summary>
/// Entries are held inline, so each save writes every entry of every timeline.
/// </summary>
public record Timeline(string TimelineKey, int OwnerId, string SchemaName, string DisplayName, TagEntry[] Entries);

/// <summary>
/// Timeline storage as used by the tag import and server tag services.
/// </summary>
public interface ITimelineService
{
    Task<Timeline?> GetTimelineAsync(string timelineKey, CancellationToken cancellationToken);
    Task<Timeline[]> GetTimelinesAsync(CancellationToken cancellationToken);
    Task SaveTimelineAsync(Timeline timeline, CancellationToken cancellationToken);
    Task DeleteTimelineAsync(string timelineKey, string reason, int? deletedByUserId, CancellationToken cancellationToken);
}

public class TimelineService(DataFolder dataFolder) : ITimelineService
{
    private readonly JsonStore<Timeline> _store = new(dataFolder, "timelines.json");

    /// <summary>
    /// An unknown key gives null.
    /// </summary>
    public Task<Timeline?> GetTimelineAsync(string timelineKey, CancellationToken cancellationToken) =>
        Task.FromResult(_store.GetAll().FirstOrDefault(a => a.TimelineKey == timelineKey));

    public Task<Timeline[]> GetTimelinesAsync(CancellationToken cancellationToken) => Task.FromResult(_store.GetAll());

    public Task SaveTimelineAsync(Timeline timeline, CancellationToken cancellationToken)
    {
        _store.Change(rows =>
        {
            // Replaces any timeline with the same key, so saving inserts or updates; the saved one
            // moves to the end of the file.
            rows.RemoveAll(a => a.TimelineKey == timeline.TimelineKey);
            rows.Add(timeline);
        });
        return Task.CompletedTask;
    }

    public Task DeleteTimelineAsync(string timelineKey, string reason, int? deletedByUserId, CancellationToken cancellationToken)
    {
        _store.Change(rows => rows.RemoveAll(a => a.TimelineKey == timelineKey));
        // An absent key removes nothing, yet the deletion is still logged with its reason.
        ApplicationLog.WriteInfo($"Timeline {timelineKey} deleted: {reason}");
        return Task.CompletedTask;
    }
}
