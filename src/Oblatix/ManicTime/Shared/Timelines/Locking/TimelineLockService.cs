using Oblatix.ManicTime.Shared.AsyncHelpers;

namespace Oblatix.ManicTime.Shared.Timelines.Locking;

/// <summary>
/// One holder per timeline key; a wait past the timeout throws TimeoutException.
/// </summary>
public class TimelineLockService
{
    private readonly AsyncLockWithKey _locks = new(false);

    public Task<IDisposable> LockTimelineForUpdateAsync(string timelineKey, TimeSpan timeout, CancellationToken cancellationToken) =>
        _locks.LockAsync(timelineKey, timeout, cancellationToken);
}
