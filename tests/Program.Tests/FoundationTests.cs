/*
 * Checks small shared pieces that need no server: message localization, the RetryTimer and
 * RetryTimerIncreasing state rules, and the single-result ControlChannelRequestHandler. Times are
 * passed in as explicit Time values in seconds, so most checks need no waiting. Only the
 * ExtendInterval test reads the process clock.
 */
using Shared.Base.Types;
using Shared.Client.Logic.Components.ControlChannel;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Resources;
using Xunit;
using static Shared.Base.Types.RetryTimer;

namespace Program.Tests;

public class FoundationTests
{
    [Fact]
    public void LocalizedMessagesFollowTheLanguageAndFallBackToEnglish()
    {
        // The language setting is static and process-wide. "en-GB" maps to "en", an unknown locale
        // also ends up "en", and an unknown key localizes to an empty string.
        I18NHelper.SetLanguageFromLocale("en-GB");
        Assert.Equal("en", I18NHelper.CurrentLanguage);
        Assert.Equal("The URL is not valid.", DisplayMessages.InvalidControllerUrl);

        I18NHelper.SetLanguageFromLocale("xx-YY");
        Assert.Equal("en", I18NHelper.CurrentLanguage);
        Assert.Equal("", I18NHelper.Localize("No.Such.Key"));
    }

    [Fact]
    public void RetryTimerStatesDecideWhenItIsDue()
    {
        // A Due timer is due at any time before Start. After Start(10) with a 5-second interval it
        // becomes due at exactly 15, so the boundary counts as due.
        var due = new RetryTimer(TimePassed.FromSeconds(5), TimerState.Due);
        Assert.True(due.IsDue(new Time(0)));
        due.Start(new Time(10));
        Assert.False(due.IsDue(new Time(14.9)));
        Assert.True(due.IsDue(new Time(15)));

        // A Paused timer is never due until started. ResetToDefault returns it to Paused, its
        // state at construction.
        var paused = new RetryTimer(TimePassed.FromSeconds(5), TimerState.Paused);
        Assert.False(paused.IsDue(new Time(1000)));
        paused.Start(new Time(0));
        Assert.True(paused.IsDue(new Time(5)));
        paused.ResetToDefault();
        Assert.Equal(TimerState.Paused, paused.State);
    }

    [Fact]
    public void ExtendIntervalDelaysADueOrRunningTimer()
    {
        var timer = new RetryTimer(TimePassed.FromSeconds(5), TimerState.Due);
        // On a Due timer, ExtendInterval switches it to Running, due about 3 seconds from the
        // current clock. The clock is read after the call, so 3.1 leaves a margin.
        timer.ExtendInterval((TimePassed)3d);
        var now = Time.GetTimeInSecondsSinceStart().Seconds;
        Assert.Equal(TimerState.Running, timer.State);
        Assert.False(timer.IsDue(new Time(now)));
        Assert.True(timer.IsDue(new Time(now + 3.1)));

        timer.Start(new Time(0));
        // On a timer started at 0 with interval 5, an extension of 2 moves the due time to 7.
        timer.ExtendInterval((TimePassed)2d);
        Assert.False(timer.IsDue(new Time(6.9)));
        Assert.True(timer.IsDue(new Time(7)));
    }

    [Fact]
    public void IncreasingTimerDoublesUpToItsMaximumUntilReset()
    {
        // Each Start uses the current interval and then doubles it, capped at 3: 1, 2, 4 capped to
        // 3, then 3. ResetToDefault restores the interval 1 and the state Due.
        var timer = new RetryTimerIncreasing((TimePassed)1d, (TimePassed)3d, TimerState.Due);
        var expected = new[] { 1d, 2, 3, 3 };
        foreach (var interval in expected)
        {
            timer.Start(new Time(100));
            Assert.False(timer.IsDue(new Time(100 + interval - 0.01)));
            Assert.True(timer.IsDue(new Time(100 + interval)));
        }

        timer.ResetToDefault();
        Assert.Equal(TimerState.Due, timer.State);
        timer.Start(new Time(0));
        Assert.True(timer.IsDue(new Time(1)));
    }

    [Fact]
    public void RequestHandlerKeepsOneResultThatIsReadOnce()
    {
        var handler = new ControlChannelRequestHandler("test");
        // Before any request, GetResult returns false.
        Assert.False(handler.GetResult());

        // The returned delegate is the callback that collects results. After a false and then a
        // true result, one true result is held until GetResult reads it, and reading clears it.
        var collect = handler.CreateRequest();
        collect(new AsyncRequestResult<bool>(false, null!), "first");
        collect(new AsyncRequestResult<bool>(true, null!), "second");
        Assert.True(handler.ResultCollected());
        Assert.True(handler.GetResult());
        Assert.False(handler.ResultCollected());
        Assert.False(handler.GetResult());

        var error = new InvalidOperationException("gateway said no");
        // A result carrying an exception makes GetResult rethrow that same instance, and the throw
        // also clears it.
        collect(new AsyncRequestResult<bool>(false, error), "third");
        Assert.Same(error, Assert.Throws<InvalidOperationException>(() => handler.GetResult()));
        Assert.False(handler.GetResult());
    }
}
