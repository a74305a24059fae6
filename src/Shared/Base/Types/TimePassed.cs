/*
 * Wraps a count of seconds as a duration; both factories and the explicit cast do the same.
 */
namespace Shared.Base.Types;

/// <summary>
/// A duration in seconds.
/// </summary>
public readonly struct TimePassed(double seconds)
{
    public double Seconds { get; } = seconds;

    public static TimePassed FromSeconds(double seconds) => new(seconds);

    public static explicit operator TimePassed(double seconds) => new(seconds);
}
