using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Extensions;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Resources;
using StreamJsonRpc.Protocol;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// One UI command with its payload. The result goes back to the UI as the JSON-RPC result; a
/// JsonRpcException as the JSON-RPC error with its code.
/// </summary>
public abstract class IncomingContractLogic<TContract>(TContract contract)
{
    protected TContract Contract { get; } = contract;

    public abstract Task<object?> ExecuteAsync(StatusProvider statusProvider);

    /// <summary>
    /// The current session's sign-in form; without one, or not at the step the call answers,
    /// signing in is not possible now.
    /// </summary>
    protected static AuthenticationLoginAction LoginAction(StatusProvider statusProvider, Func<AuthenticationLoginAction, bool>? atStep = null)
    {
        return statusProvider.GetPendingConsumerActions().FindFirstLoginAction() is { } loginAction && atStep?.Invoke(loginAction) != false
            ? loginAction
            : throw new JsonRpcException(DisplayMessages.JsonRpcLoginStateInvalid, (int)JsonRpcErrorCode.InvocationError);
    }

    /// <summary>
    /// The current session's pending user action of that id, of the type the call answers.
    /// </summary>
    protected static T UserAction<T>(StatusProvider statusProvider, string? id) where T : class
    {
        return statusProvider.GetUserActionFromId(id!) as T
               ?? throw new JsonRpcException(DisplayMessages.JsonRpcUaRequestNotFound, (int)JsonRpcErrorCode.InvocationError);
    }
}
