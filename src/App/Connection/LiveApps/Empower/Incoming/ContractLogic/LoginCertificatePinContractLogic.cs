/*
 * Passes the UI's answer to the smart card PIN request on to the sign-in form.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// The smart card's PIN, or the prompt cancelled (CertificateCancelled).
/// </summary>
public class LoginCertificatePinContractLogic(LoginCertificateContract contract) : IncomingContractLogic<LoginCertificateContract>(contract)
{
    public override Task<object?> ExecuteAsync(StatusProvider statusProvider)
    {
        // Rejected with the invocation error unless the form's PIN request is open. With CancelPin
        // set, null goes in place of any PIN sent.
        LoginAction(statusProvider, loginAction => loginAction.CertificatePinRequested).LoginCertificatePin(Contract.CancelPin ? null : Contract.Pin);
        return Task.FromResult<object?>(null);
    }
}
