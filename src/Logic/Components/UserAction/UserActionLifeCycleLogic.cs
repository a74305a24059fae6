using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Debug;

namespace Shared.Client.Logic.Components.UserAction;

/// <summary>
/// Turns what needs the user into user actions. So far it takes the gateways' remedies and keeps
/// them pending.
/// </summary>
public class UserActionLifeCycleLogic : IRemedyConsumer
{
    private readonly List<(IConsumable Remedy, ConsumableProperties Properties)> _pendingRemedies = [];

    public Task ConsumeAsync(IConsumable remedy, ConsumableProperties properties)
    {
        Log.Info($"Remedy pending: {remedy}");
        lock (_pendingRemedies)
        {
            _pendingRemedies.Add((remedy, properties));
        }

        return Task.CompletedTask;
    }
}
