using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Leaves the fallback profile for the group's normal one: the group's profiles count as available
/// again and the selection is made anew; the outcome comes as a toast.
/// </summary>
public class RespondReconnectFallbackProfileContractLogic(RespondGenericContract contract) : IncomingContractLogic<RespondGenericContract>(contract)
{
    public override Task<object?> ExecuteAsync(StatusProvider statusProvider)
    {
        statusProvider.ManuallyTriggeredFallback();
        statusProvider.ShouldAutoLogin = true;
        statusProvider.SetupLogic.ResetAllUnavailableAtForCurrentProfileGroup();
        statusProvider.SetupLogic.RefreshSelectedProfile();
        statusProvider.ClearCollectiveFailoverJustCompleted();
        return Task.FromResult<object?>(null);
    }
}
