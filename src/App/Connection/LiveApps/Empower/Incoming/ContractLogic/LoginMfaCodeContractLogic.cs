/*
 * Passes the on-boarding code from the UI to the current sign-in form, but only while that form
 * asks for a code.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// The on-boarding code; a wrong one shows as the sign-in error.
/// </summary>
public class LoginMfaCodeContractLogic(LoginMfaCodeContract contract) : IncomingContractLogic<LoginMfaCodeContract>(contract)
{
    public override Task<object?> ExecuteAsync(StatusProvider statusProvider)
    {
        // If no sign-in form is pending, or it waits for another MFA kind, LoginAction throws the
        // invalid-login-state JsonRpcException, so the UI gets that error.
        LoginAction(statusProvider, loginAction => loginAction.Mfa == MfaKind.Code).LoginMfa(MfaKind.Code, Contract.Pin);
        return Task.FromResult<object?>(null);
    }
}
