namespace Shared.Base.Types;

/// <summary>
/// Exponential back-off: each Start after the first doubles the interval, up to the maximum,
/// until ResetToDefault.
/// </summary>
public class RetryTimerIncreasing(TimePassed initialInterval, TimePassed maxInterval, RetryTimer.TimerState initialState)
    : RetryTimer(initialInterval, initialState)
{
    private bool _started;

    public override void Start(Time now)
    {
        lock (Lock)
        {
            if (_started)
            {
                Interval = Math.Min(Interval * 2, maxInterval.Seconds);
            }

            _started = true;
            base.Start(now);
        }
    }

    public override void ResetToDefault()
    {
        lock (Lock)
        {
            _started = false;
            base.ResetToDefault();
        }
    }
}
