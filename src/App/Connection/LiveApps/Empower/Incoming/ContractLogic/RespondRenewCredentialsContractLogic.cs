/*
 * Answers the RenewAction named by the contract's Id with the password the UI sent.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class RespondRenewCredentialsContractLogic(RespondCredentialsContract contract) : IncomingContractLogic<RespondCredentialsContract>(contract)
{
    public override async Task<object?> ExecuteAsync(StatusProvider statusProvider)
    {
        // Passed by name as password, so RespondAsync's other optional arguments, such as pin,
        // keep their defaults.
        await UserAction<RenewAction>(statusProvider, Contract.Id).RespondAsync(password: Contract.Password).ConfigureAwait(false);
        return null;
    }
}
