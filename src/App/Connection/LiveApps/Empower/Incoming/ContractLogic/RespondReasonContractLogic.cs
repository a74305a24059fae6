/*
 * Answers the ReasonAction named by the contract's Id with the reason text the user entered.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class RespondReasonContractLogic(RespondReasonContract contract) : IncomingContractLogic<RespondReasonContract>(contract)
{
    public override async Task<object?> ExecuteAsync(StatusProvider statusProvider)
    {
        // The ! only silences the nullable warning, so nothing here checks that Reason was sent.
        await UserAction<ReasonAction>(statusProvider, Contract.Id).RespondAsync(Contract.Reason!).ConfigureAwait(false);
        return null;
    }
}
