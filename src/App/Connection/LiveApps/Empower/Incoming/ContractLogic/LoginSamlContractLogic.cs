using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// SAML or OIDC: the identity provider's link goes to this UI as sendSamlLink; the browser's redirect
/// to the program's listener completes the sign-in.
/// </summary>
public class LoginSamlContractLogic(LoginSamlContract contract) : IncomingContractLogic<LoginSamlContract>(contract)
{
    public override Task<object?> ExecuteAsync(StatusProvider statusProvider)
    {
        LoginAction(statusProvider).LoginExternal(Contract.LiveAppInstance, Contract.SwitchUser);
        return Task.FromResult<object?>(null);
    }
}
