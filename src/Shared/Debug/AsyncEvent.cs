namespace Shared.Debug;

public static class AsyncEvent
{
    /// <summary>
    /// Awaits every subscriber in order; their exceptions reach the caller unwrapped.
    /// </summary>
    public static async Task InvokeAsync<T>(Func<T, Task>? handler, T arg)
    {
        if (handler == null)
        {
            return;
        }

        foreach (var subscriber in handler.GetInvocationList().Cast<Func<T, Task>>())
        {
            await subscriber(arg).ConfigureAwait(false);
        }
    }
}
