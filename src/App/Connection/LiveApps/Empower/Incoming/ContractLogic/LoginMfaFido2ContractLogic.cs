using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Asks the security key; one with a PIN shows the PIN request first.
/// </summary>
public class LoginMfaFido2ContractLogic(EmptyContract contract) : IncomingContractLogic<EmptyContract>(contract)
{
    public override Task<object?> ExecuteAsync(StatusProvider statusProvider)
    {
        LoginAction(statusProvider, loginAction => loginAction.Mfa == MfaKind.Fido2).LoginMfa(MfaKind.Fido2);
        return Task.FromResult<object?>(null);
    }
}
