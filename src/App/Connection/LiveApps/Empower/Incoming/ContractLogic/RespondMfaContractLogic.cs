/*
 * Answers the pending OTP action of that id with the code the UI sends in its Pin field. A missing
 * or non-OTP action fails with the invocation error, and success answers null.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class RespondMfaContractLogic(RespondMfaContract contract) : IncomingContractLogic<RespondMfaContract>(contract)
{
    public override async Task<object?> ExecuteAsync(StatusProvider statusProvider)
    {
        await UserAction<OtpAction>(statusProvider, Contract.Id).RespondCodeAsync(Contract.Pin!).ConfigureAwait(false);
        return null;
    }
}
