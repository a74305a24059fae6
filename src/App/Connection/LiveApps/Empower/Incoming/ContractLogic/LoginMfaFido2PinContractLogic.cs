/*
 * Passes the security key PIN to the sign-in form's FIDO2 step. The call fails with the invocation
 * error unless the form's MFA kind is Fido2, and answers null once the PIN is handed over.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Asks the security key with its PIN.
/// </summary>
public class LoginMfaFido2PinContractLogic(LoginMfaCodeContract contract) : IncomingContractLogic<LoginMfaCodeContract>(contract)
{
    public override Task<object?> ExecuteAsync(StatusProvider statusProvider)
    {
        LoginAction(statusProvider, loginAction => loginAction.Mfa == MfaKind.Fido2).LoginMfa(MfaKind.Fido2, Contract.Pin);
        return Task.FromResult<object?>(null);
    }
}
