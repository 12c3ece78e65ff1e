using System.Diagnostics;
using System.Reactive.Disposables;

namespace Oblatix.ManicTime.Shared.Profiling;

/// <summary>
/// Measures a named piece of work from the call to the disposal of its result and traces the time.
/// </summary>
public static class Profiler
{
    public static IDisposable Task(string name, object? data = null)
    {
        var stopwatch = Stopwatch.StartNew();
        return Disposable.Create(() => Trace.WriteLine($"{name}: {stopwatch.ElapsedMilliseconds} ms"));
    }
}
