/*
 * Finds a user's server tag timeline: the first stored timeline with that owner and the
 * "ServerTags" schema, or null when none exists.
 */
using Oblatix.ManicTime.Shared.Timelines;

namespace Oblatix.ManicTime.Server.ServerTagging;

public class ServerTagTimelineService(ITimelineService timelineService)
{
    public const string SchemaName = "ServerTags";

    public async Task<Timeline?> GetServerTagTimelineAsync(int ownerId, CancellationToken cancellationToken) =>
        (await timelineService.GetTimelinesAsync(cancellationToken)).FirstOrDefault(a => a.OwnerId == ownerId && a.SchemaName == SchemaName);
}
