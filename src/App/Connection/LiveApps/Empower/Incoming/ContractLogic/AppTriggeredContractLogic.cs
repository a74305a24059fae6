using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Launches an app shortcut for the calling UI: a weblink or a remote session goes to it; a failed
/// launch becomes an unsupported-shortcut action.
/// </summary>
public class AppTriggeredContractLogic(AppTriggeredContract contract) : IncomingContractLogic<AppTriggeredContract>(contract)
{
    public override async Task<object?> ExecuteAsync(StatusProvider statusProvider)
    {
        await statusProvider.ActionCenter.LaunchAppShortcutAsync(Contract.Id!, Contract.LiveAppInstance).ConfigureAwait(false);
        return null;
    }
}
