using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Sends the identity provider's link to the UI; the token its redirect brings signs in again.
/// </summary>
public class RespondRenewExternalContractLogic(RespondGenericContract contract) : IncomingContractLogic<RespondGenericContract>(contract)
{
    public override async Task<object?> ExecuteAsync(StatusProvider statusProvider)
    {
        await UserAction<RenewAction>(statusProvider, Contract.Id).RespondAsync().ConfigureAwait(false);
        return null;
    }
}
