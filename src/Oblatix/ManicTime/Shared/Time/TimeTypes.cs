/*
 * Small value types for durations and times of day in whole seconds or minutes.
 */
namespace Oblatix.ManicTime.Shared.Time;

public readonly record struct TimeSpanSeconds(int Seconds)
{
    public static readonly TimeSpanSeconds Zero = new(0);

    /// <summary>
    /// Example: 90 seconds give 1.5 minutes.
    /// </summary>
    public double TotalMinutes => Seconds / 60d;

    public static TimeSpanSeconds operator +(TimeSpanSeconds a, TimeSpanSeconds b) => new(a.Seconds + b.Seconds);
}

public readonly record struct TimeSpanMinutes(int Minutes);

/// <summary>
/// A time of day in whole minutes after midnight.
/// </summary>
public readonly record struct TimeOnlyMinutes(int Minutes)
{
    /// <summary>
    /// Seconds are dropped: 13:45:59 becomes 825.
    /// </summary>
    public static explicit operator TimeOnlyMinutes(TimeOnly time) => new(time.Hour * 60 + time.Minute);
}
