/*
 * Merges tag entries from one timeline into another and saves the target.
 */
using Oblatix.ManicTime.Shared.Timelines;

namespace Oblatix.ManicTime.Shared.Tagging;

public enum TagMode
{
    Merge
}

public class TagImportService(ITimelineService timelineService)
{
    /// <summary>
    /// Merge: the target gains each source entry it lacks.
    /// </summary>
    public Task ImportFromTimelineAsync(Timeline target, Timeline source, TagMode tagMode, CancellationToken cancellationToken)
    {
        // Presence uses SameAs: equal start, end and tags in the same order.
        var missing = source.Entries.Where(a => !target.Entries.Any(a.SameAs));
        // Target entries stay first, followed by the missing ones in source order.
        return timelineService.SaveTimelineAsync(target with { Entries = [.. target.Entries, .. missing] }, cancellationToken);
    }
}
