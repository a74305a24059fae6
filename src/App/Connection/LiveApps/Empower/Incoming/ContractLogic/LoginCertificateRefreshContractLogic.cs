using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Reads the certificates of the user's store and the smart card again.
/// </summary>
public class LoginCertificateRefreshContractLogic(LoginCertificateContract contract) : IncomingContractLogic<LoginCertificateContract>(contract)
{
    public override Task<object?> ExecuteAsync(StatusProvider statusProvider)
    {
        LoginAction(statusProvider, loginAction => loginAction.Certificates != null).RefreshCertificates();
        return Task.FromResult<object?>(null);
    }
}
