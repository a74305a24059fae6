/*
 * Answers the OtpAction named by the contract's Id with a push response; the contract carries only
 * that Id, so nothing else is passed.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class RespondMfaPushContractLogic(UserActionContract contract) : IncomingContractLogic<UserActionContract>(contract)
{
    public override async Task<object?> ExecuteAsync(StatusProvider statusProvider)
    {
        await UserAction<OtpAction>(statusProvider, Contract.Id).RespondPushAsync().ConfigureAwait(false);
        // Null: the UI gets no result.
        return null;
    }
}
