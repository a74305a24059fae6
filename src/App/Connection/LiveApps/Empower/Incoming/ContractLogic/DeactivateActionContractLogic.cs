/*
 * Looks up the pending user action by the UI's id and deactivates it. An id with no pending action
 * ends in a JSON-RPC invocation error rather than being ignored.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// The UI closed the action unanswered; it stays pending.
/// </summary>
public class DeactivateActionContractLogic(UserActionContract contract) : IncomingContractLogic<UserActionContract>(contract)
{
    public override Task<object?> ExecuteAsync(StatusProvider statusProvider)
    {
        UserAction<UserActionBase>(statusProvider, Contract.Id).Deactivate();
        return Task.FromResult<object?>(null);
    }
}
