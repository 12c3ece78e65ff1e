using System.Reactive.Disposables;

namespace Oblatix.ManicTime.Shared.AsyncHelpers;

/// <summary>
/// One holder per key at a time; other callers of the same key wait.
/// </summary>
public class AsyncLockWithKey(bool ignoreCase)
{
    private readonly Dictionary<string, SemaphoreSlim> _semaphores = new(ignoreCase ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);

    public Task<IDisposable> LockAsync(string key, CancellationToken cancellationToken) =>
        LockAsync(key, Timeout.InfiniteTimeSpan, cancellationToken);

    /// <summary>
    /// Throws TimeoutException when the key is not free within the timeout.
    /// </summary>
    public async Task<IDisposable> LockAsync(string key, TimeSpan timeout, CancellationToken cancellationToken)
    {
        SemaphoreSlim semaphore;
        lock (_semaphores)
        {
            if (!_semaphores.TryGetValue(key, out semaphore!))
                _semaphores[key] = semaphore = new SemaphoreSlim(1, 1);
        }

        if (!await semaphore.WaitAsync(timeout, cancellationToken).ConfigureAwait(false))
            throw new TimeoutException($"Lock for {key} was not acquired in {timeout}.");
        return Disposable.Create(() => semaphore.Release());
    }
}
