/*
 * Acknowledges the pending message action of that id.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Acknowledges a message: a gateway's display-message or the password warning.
/// </summary>
public class RespondMessageContractLogic(RespondGenericContract contract) : IncomingContractLogic<RespondGenericContract>(contract)
{
    public override async Task<object?> ExecuteAsync(StatusProvider statusProvider)
    {
        // The as-cast in UserAction turns an id of another action type into the same invocation
        // error as an unknown id. Null is answered only after RespondAsync completes.
        await UserAction<MessageAction>(statusProvider, Contract.Id).RespondAsync().ConfigureAwait(false);
        return null;
    }
}
