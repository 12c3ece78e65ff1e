/*
 * Reads per-user, per-day office and remote work summaries from one JSON file in the data folder.
 */
using Oblatix.ManicTime.Infrastructure.Paths;
using Oblatix.ManicTime.Shared.Database;
using Oblatix.ManicTime.Shared.Intervals;
using Oblatix.ManicTime.Shared.Time;

namespace Oblatix.ManicTime.Server.Workplaces;

/// <summary>
/// ProductiveTime and UnproductiveTime are nullable, unlike ActiveTime.
/// </summary>
public record DayWorkplacePart(TimeSpanSeconds ActiveTime, Interval<TimeOnly> Interval, TimeSpanSeconds? ProductiveTime, TimeSpanSeconds? UnproductiveTime);

public record DayWorkplaceSummary(int UserId, DateOnly Date, DayWorkplacePart? Office, DayWorkplacePart? Remote);

/// <summary>
/// Day summaries per user and place, as the tracker clients upload them.
/// </summary>
public class DayWorkplaceSummaryReader(DataFolder dataFolder)
{
    private readonly JsonStore<DayWorkplaceSummary> _store = new(dataFolder, "workplace-days.json");

    /// <summary>
    /// Both dates are inclusive, so equal dates yield that one day and from after to yields
    /// nothing; the whole file is loaded on each call.
    /// </summary>
    public IAsyncEnumerable<DayWorkplaceSummary> GetAsync(int userId, DateOnly from, DateOnly to, CancellationToken cancellationToken) =>
        _store.GetAll().Where(a => a.UserId == userId && a.Date >= from && a.Date <= to).ToAsyncEnumerable();
}
