/*
 * Turns off automatic sign-in and stops one already running. Unlike cancelLogin, it does not fail
 * when no sign-in form exists.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Extensions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// No automatic sign-in from now on; one that runs is stopped.
/// </summary>
public class CancelAutoLoginContractLogic(EmptyContract contract) : IncomingContractLogic<EmptyContract>(contract)
{
    public override Task<object?> ExecuteAsync(StatusProvider statusProvider)
    {
        statusProvider.ShouldAutoLogin = false;
        // Only a form whose automatic sign-in is under way is cancelled; a manual attempt in
        // progress is left alone.
        if (statusProvider.GetPendingConsumerActions().FindFirstLoginAction() is { AutoLoginOngoing: true } loginAction)
        {
            loginAction.CancelLogin();
        }

        return Task.FromResult<object?>(null);
    }
}
