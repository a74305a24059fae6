using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class LoginCertificateContractLogic(LoginCertificateContract contract) : IncomingContractLogic<LoginCertificateContract>(contract)
{
    public override Task<object?> ExecuteAsync(StatusProvider statusProvider) => NotImplemented();
}
