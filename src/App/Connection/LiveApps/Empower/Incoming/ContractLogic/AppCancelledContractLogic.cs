using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// The UI did not go on with the launch of that shortcut, or without an id with the last one.
/// </summary>
public class AppCancelledContractLogic(AppCancelledContract contract) : IncomingContractLogic<AppCancelledContract>(contract)
{
    public override Task<object?> ExecuteAsync(StatusProvider statusProvider)
    {
        statusProvider.ActionCenter.CancelAppShortcut(Contract.Id);
        return Task.FromResult<object?>(null);
    }
}
