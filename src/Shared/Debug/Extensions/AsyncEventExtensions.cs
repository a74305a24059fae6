namespace Shared.Debug.Extensions;

public static class AsyncEventExtensions
{
    /// <summary>
    /// Awaits each subscriber in order and returns true if any of them returned true.
    /// </summary>
    public static async Task<bool> InvokeAsync(this Func<Task<bool>> handler)
    {
        var result = false;
        foreach (var subscriber in handler.GetInvocationList().Cast<Func<Task<bool>>>())
        {
            result |= await subscriber().ConfigureAwait(false);
        }

        return result;
    }
}
