/*
 * Calls Back on the user action named by the contract's Id; it is taken only as UserActionBase, so
 * the call works for any kind of action.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class RespondUserActionBackContractLogic(RespondGenericContract contract) : IncomingContractLogic<RespondGenericContract>(contract)
{
    public override Task<object?> ExecuteAsync(StatusProvider statusProvider)
    {
        UserAction<UserActionBase>(statusProvider, Contract.Id).Back();
        // Back is synchronous, so a completed task with a null result is returned.
        return Task.FromResult<object?>(null);
    }
}
