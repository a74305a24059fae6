using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Sends the push; the sign-in waits for its approval or cancelLogin.
/// </summary>
public class LoginMfaPushContractLogic(EmptyContract contract) : IncomingContractLogic<EmptyContract>(contract)
{
    public override Task<object?> ExecuteAsync(StatusProvider statusProvider)
    {
        LoginAction(statusProvider, loginAction => loginAction.Mfa == MfaKind.Push).LoginMfa(MfaKind.Push);
        return Task.FromResult<object?>(null);
    }
}
