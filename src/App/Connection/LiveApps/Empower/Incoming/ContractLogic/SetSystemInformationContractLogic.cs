using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// The web UI's locale, OS, device and browser; the contract carries no version.
/// </summary>
public class SetSystemInformationContractLogic(SetSystemInformationContract contract) : IncomingContractLogic<SetSystemInformationContract>(contract)
{
    public override Task<object?> ExecuteAsync(StatusProvider statusProvider)
    {
        statusProvider.SetSystemInformation(Contract.Locale!, Contract.Os!, null!, Contract.DeviceId!, Contract.Browser!, Contract.Host!);
        return Task.FromResult<object?>(null);
    }
}
