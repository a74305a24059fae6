/*
 * Answers the pending OTP action of that id through its security key path instead of a code. The
 * payload only names the action; a missing or non-OTP action fails with the invocation error.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class RespondMfaFido2ContractLogic(RespondGenericContract contract) : IncomingContractLogic<RespondGenericContract>(contract)
{
    public override async Task<object?> ExecuteAsync(StatusProvider statusProvider)
    {
        await UserAction<OtpAction>(statusProvider, Contract.Id).RespondFido2Async().ConfigureAwait(false);
        return null;
    }
}
