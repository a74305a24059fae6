/*
 * Activates the pending user action with the UI's id, whatever its type. An unknown id ends the
 * call in a JSON-RPC invocation error; success answers null.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class ActivateActionContractLogic(UserActionContract contract) : IncomingContractLogic<UserActionContract>(contract)
{
    public override Task<object?> ExecuteAsync(StatusProvider statusProvider)
    {
        UserAction<UserActionBase>(statusProvider, Contract.Id).Activate();
        return Task.FromResult<object?>(null);
    }
}
