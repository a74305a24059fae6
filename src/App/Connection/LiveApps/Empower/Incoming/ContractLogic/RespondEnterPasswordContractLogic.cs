/*
 * Answers the pending enter-password action with the password alone, passed by name. The call
 * waits for the response to finish; an unknown id or another action type fails with the invocation
 * error.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class RespondEnterPasswordContractLogic(RespondCredentialsContract contract) : IncomingContractLogic<RespondCredentialsContract>(contract)
{
    public override async Task<object?> ExecuteAsync(StatusProvider statusProvider)
    {
        await UserAction<EnterPasswordAction>(statusProvider, Contract.Id).RespondAsync(password: Contract.Password).ConfigureAwait(false);
        return null;
    }
}
