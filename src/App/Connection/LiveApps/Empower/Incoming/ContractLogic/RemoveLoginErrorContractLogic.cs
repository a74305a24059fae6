/*
 * Clears the error on the first sign-in form, if one exists, and then pushes the current state so
 * the UIs drop the message.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Extensions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Clears the sign-in form's error.
/// </summary>
public class RemoveLoginErrorContractLogic(RespondGenericContract contract) : IncomingContractLogic<RespondGenericContract>(contract)
{
    public override Task<object?> ExecuteAsync(StatusProvider statusProvider)
    {
        statusProvider.GetPendingConsumerActions().FindFirstLoginAction()?.RemoveErrorMessage();
        // Pushed even without a form, so the caller always gets a fresh state after asking.
        statusProvider.SendCurrentState();
        return Task.FromResult<object?>(null);
    }
}
