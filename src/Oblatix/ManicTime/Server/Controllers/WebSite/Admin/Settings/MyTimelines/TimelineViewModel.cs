/*
 * Row data for one timeline: owner, key, schema, names, update time, change id and version, with
 * delete and merge flags. All properties must be set at creation, though Username and
 * DeviceDisplayName may be null.
 */
using Oblatix.ManicTime.Shared.Timelines;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.MyTimelines;

public class TimelineViewModel
{
    public required string? Username { get; set; }
    public required string TimelineKey { get; set; }
    public required string SchemaName { get; set; }
    public required string DisplayName { get; set; }
    public required DateTime UpdatedUtcTime { get; set; }
    public required int CurrentChangeId { get; set; }
    public required string Version { get; set; }
    public required string? DeviceDisplayName { get; set; }
    public required bool CanDelete { get; set; }
    public required bool CanMerge { get; set; }
}
