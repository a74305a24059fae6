using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Answers with the session's certificate, a smart card's with its cached PIN.
/// </summary>
public class RespondEnterPasswordCertificateContractLogic(RespondGenericContract contract) : IncomingContractLogic<RespondGenericContract>(contract)
{
    public override async Task<object?> ExecuteAsync(StatusProvider statusProvider)
    {
        await UserAction<EnterPasswordAction>(statusProvider, Contract.Id).RespondCertificateAsync(null).ConfigureAwait(false);
        return null;
    }
}
