using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Sends the identity provider's link to the UI; the token its redirect brings answers.
/// </summary>
public class RespondEnterPasswordExternalContractLogic(RespondGenericContract contract) : IncomingContractLogic<RespondGenericContract>(contract)
{
    public override async Task<object?> ExecuteAsync(StatusProvider statusProvider)
    {
        await UserAction<EnterPasswordAction>(statusProvider, Contract.Id).RespondExternalAsync().ConfigureAwait(false);
        return null;
    }
}
