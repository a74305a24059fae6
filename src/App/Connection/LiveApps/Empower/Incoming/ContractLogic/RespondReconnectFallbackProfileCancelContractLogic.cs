/*
 * Clears the status provider's flag that a collective failover just completed, then pushes the
 * whole current state to the UI.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Stays on the fallback profile.
/// </summary>
public class RespondReconnectFallbackProfileCancelContractLogic(RespondGenericContract contract) : IncomingContractLogic<RespondGenericContract>(contract)
{
    public override Task<object?> ExecuteAsync(StatusProvider statusProvider)
    {
        statusProvider.ClearCollectiveFailoverJustCompleted();
        // Sent after the clear, so the state it reports already has
        // CollectiveFailoverJustCompleted false.
        statusProvider.SendCurrentState();
        return Task.FromResult<object?>(null);
    }
}
