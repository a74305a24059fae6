using System.Diagnostics;

namespace Shared.Base.Types;

/// <summary>
/// Monotonic seconds since the process started: the clock of the polling loops.
/// </summary>
public readonly struct Time(double seconds)
{
    private static readonly Stopwatch _sinceStart = Stopwatch.StartNew();
    private static readonly DateTimeOffset _start = DateTimeOffset.UtcNow;

    public double Seconds { get; } = seconds;

    public static Time GetTimeInSecondsSinceStart() => new(_sinceStart.Elapsed.TotalSeconds);

    public DateTimeOffset ToDateTimeOffset() => _start.AddSeconds(Seconds);
}
