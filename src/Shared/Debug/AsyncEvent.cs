namespace Shared.Debug;

/// <summary>
/// Awaits every subscriber of an async event in order; a subscriber's exception reaches the caller.
/// </summary>
public static class AsyncEvent
{
    public static async Task InvokeAsync(Func<Task>? handler)
    {
        foreach (var subscriber in handler?.GetInvocationList() ?? [])
        {
            await ((Func<Task>)subscriber)().ConfigureAwait(false);
        }
    }

    public static async Task InvokeAsync<T>(Func<T, Task>? handler, T arg)
    {
        foreach (var subscriber in handler?.GetInvocationList() ?? [])
        {
            await ((Func<T, Task>)subscriber)(arg).ConfigureAwait(false);
        }
    }
}
