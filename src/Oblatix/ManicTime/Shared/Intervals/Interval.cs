/*
 * Generic start and end pair with a type-inferring factory.
 */
namespace Oblatix.ManicTime.Shared.Intervals;

public record Interval<T>(T Start, T End);

public static class Interval
{
    public static Interval<T> Create<T>(T start, T end) => new(start, end);
}
