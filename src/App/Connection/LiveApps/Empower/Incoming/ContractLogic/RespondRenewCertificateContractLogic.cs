using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Signs in again with the session's certificate, a smart card's with its cached PIN.
/// </summary>
public class RespondRenewCertificateContractLogic(RespondGenericContract contract) : IncomingContractLogic<RespondGenericContract>(contract)
{
    public override async Task<object?> ExecuteAsync(StatusProvider statusProvider)
    {
        await UserAction<RenewAction>(statusProvider, Contract.Id).RespondAsync().ConfigureAwait(false);
        return null;
    }
}
