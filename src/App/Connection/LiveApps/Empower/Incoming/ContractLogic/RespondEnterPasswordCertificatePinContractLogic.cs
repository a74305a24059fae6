/*
 * Answers the pending enter-password action of that id with the session's certificate and the PIN
 * the UI sends, not a cached one. A missing id or another action type fails with the invocation
 * error.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class RespondEnterPasswordCertificatePinContractLogic(RespondCertificatePinContract contract) : IncomingContractLogic<RespondCertificatePinContract>(contract)
{
    public override async Task<object?> ExecuteAsync(StatusProvider statusProvider)
    {
        await UserAction<EnterPasswordAction>(statusProvider, Contract.Id).RespondCertificateAsync(Contract.Pin).ConfigureAwait(false);
        return null;
    }
}
