namespace Shared.Base.Types;

/// <summary>
/// Due: due at once. Running: due once the interval (plus extensions) has passed since Start.
/// Paused: never due until Start. Locks, as network callbacks reset it beside the loop.
/// </summary>
public class RetryTimer
{
    public enum TimerState
    {
        Due,
        Running,
        Paused
    }

    protected readonly object Lock = new();
    private readonly TimePassed _defaultInterval;
    private readonly TimerState _initialState;
    private TimerState _state;
    private double _dueAt;

    public RetryTimer(TimePassed interval, TimerState initialState)
    {
        _defaultInterval = interval;
        _initialState = initialState;
        Interval = interval.Seconds;
        _state = initialState;
    }

    protected double Interval { get; set; }

    public TimerState State
    {
        get { lock (Lock) return _state; }
        set { lock (Lock) _state = value; }
    }

    public bool IsDue(Time now)
    {
        lock (Lock)
        {
            return _state switch
            {
                TimerState.Due => true,
                TimerState.Running => now.Seconds >= _dueAt,
                _ => false
            };
        }
    }

    public virtual void Start(Time now)
    {
        lock (Lock)
        {
            _state = TimerState.Running;
            _dueAt = now.Seconds + Interval;
        }
    }

    public virtual void ResetToDefault()
    {
        lock (Lock)
        {
            Interval = _defaultInterval.Seconds;
            _state = _initialState;
        }
    }

    /// <summary>
    /// Moves the due point later; a Due timer becomes due <paramref name="extra"/> from now.
    /// </summary>
    public void ExtendInterval(TimePassed extra)
    {
        lock (Lock)
        {
            if (_state == TimerState.Due)
            {
                _state = TimerState.Running;
                _dueAt = Time.GetTimeInSecondsSinceStart().Seconds;
            }

            _dueAt += extra.Seconds;
        }
    }
}
