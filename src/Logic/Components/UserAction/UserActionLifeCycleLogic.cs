using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Debug;

namespace Shared.Client.Logic.Components.UserAction;

/// <summary>
/// Turns what needs the user into user actions. So far it takes the gateways' remedies and the
/// session's consumables and keeps them pending.
/// </summary>
public class UserActionLifeCycleLogic : IRemedyConsumer, IAsyncDisposable
{
    private readonly List<(IConsumable Remedy, ConsumableProperties? Properties)> _pendingRemedies = [];

    public Task ConsumeAsync(IConsumable remedy, ConsumableProperties? properties)
    {
        Log.Info($"Remedy pending: {remedy}");
        lock (_pendingRemedies)
        {
            _pendingRemedies.Add((remedy, properties));
        }

        return Task.CompletedTask;
    }

    public Task ConsumeAsync(IConsumable consumable) => ConsumeAsync(consumable, null);

    /// <summary>
    /// Takes the consumables the session collected while signing in, and empties the list.
    /// </summary>
    public async Task ConsumeAsync(List<IConsumable> consumables)
    {
        foreach (var consumable in consumables)
        {
            await ConsumeAsync(consumable).ConfigureAwait(false);
        }

        consumables.Clear();
    }

    public Task ProcessAsync() => Task.CompletedTask;

    public Task RemoveRequestsAsync(Type actionType) => Task.CompletedTask;

    public ValueTask DisposeAsync()
    {
        lock (_pendingRemedies)
        {
            _pendingRemedies.Clear();
        }

        return ValueTask.CompletedTask;
    }
}
