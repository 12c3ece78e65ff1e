using System.Reactive.Concurrency;

namespace Oblatix.ManicTime.Shared;

public static class ManicTimeLicenseEdition
{
    public const string Standalone = "Standalone";
}

public static class Schedulers
{
    public static IScheduler TaskPool => TaskPoolScheduler.Default;
}

/// <summary>
/// A random text that a row gets anew on every save, so a writer can tell whether the row changed meanwhile.
/// </summary>
public record RandomSequence(string Value)
{
    public static RandomSequence New() => new(Guid.NewGuid().ToString("N"));

    public static RandomSequence Parse(string? text) => new(text ?? "");

    public override string ToString() => Value;
}
