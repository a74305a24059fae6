/*
 * Every incoming contract passes through ContractResponseAsync, which holds a one-slot semaphore
 * around the logic's ExecuteAsync. Each failure kind becomes a LocalRpcException: JSON-RPC errors
 * keep their code, URL and error-message exceptions become invocation errors with their
 * user-facing text, and anything else is logged and reported as an internal error. The other
 * methods forward lifecycle calls straight to the status provider without the semaphore.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Resources;
using Shared.Client.Url;
using Shared.Debug;
using StreamJsonRpc;
using StreamJsonRpc.Protocol;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming;

/// <summary>
/// Runs the UI's commands against the status provider, one at a time, and turns their failures into
/// JSON-RPC errors with a localized message.
/// </summary>
public class EmpowerIncomingContractLogic(StatusProvider statusProvider)
{
    /// <summary>
    /// One slot: a second call waits until the first releases it in finally, whether it returned or
    /// threw.
    /// </summary>
    private readonly SemaphoreSlim _oneAtATime = new(1, 1);

    public async Task<object?> ContractResponseAsync<TContract>(IncomingContractLogic<TContract> contractLogic)
    {
        await _oneAtATime.WaitAsync().ConfigureAwait(false);
        try
        {
            return await contractLogic.ExecuteAsync(statusProvider).ConfigureAwait(false);
        }
        catch (JsonRpcException e)
        {
            // Keeps the message and code of an error that is already a JSON-RPC one.
            throw new LocalRpcException(e.Message) { ErrorCode = e.Code };
        }
        catch (UrlException e)
        {
            throw new LocalRpcException(e.UserFriendlyError) { ErrorCode = (int)JsonRpcErrorCode.InvocationError };
        }
        catch (ErrorMessageException e)
        {
            throw new LocalRpcException(e.ErrorMessage.Message) { ErrorCode = (int)JsonRpcErrorCode.InvocationError };
        }
        catch (Exception e)
        {
            // Only unexpected exceptions are logged; the UI gets a generic localized message,
            // never the exception text.
            Log.Warn($"{contractLogic.GetType().Name} failed: {e}");
            throw new LocalRpcException(DisplayMessages.JsonRpcErrorInternalError) { ErrorCode = (int)JsonRpcErrorCode.InternalError };
        }
        finally
        {
            _oneAtATime.Release();
        }
    }

    /// <summary>
    /// Remembered credentials stay for the next sign-in.
    /// </summary>
    public void Logout()
    {
        statusProvider.Logout(false);
    }

    /// <summary>
    /// These lifecycle calls skip the semaphore, so they can run while a contract executes.
    /// </summary>
    public Task SuspendAsync()
    {
        return statusProvider.SuspendAsync();
    }

    public void Resume()
    {
        statusProvider.Resume();
    }

    public void Shutdown()
    {
        statusProvider.Shutdown();
    }
}
