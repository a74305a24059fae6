using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Signs in with the listed certificate of this thumbprint; a smart card's shows the PIN request first.
/// </summary>
public class LoginCertificateContractLogic(LoginCertificateContract contract) : IncomingContractLogic<LoginCertificateContract>(contract)
{
    public override Task<object?> ExecuteAsync(StatusProvider statusProvider)
    {
        LoginAction(statusProvider, loginAction => loginAction.Certificates != null).LoginCertificate(Contract.Thumbprint!);
        return Task.FromResult<object?>(null);
    }
}
