using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Starts the offered update: null once started, else the failure's message, which the state shows too.
/// </summary>
public class RespondClientUpdateContractLogic(EmptyContract contract) : IncomingContractLogic<EmptyContract>(contract)
{
    public override async Task<object?> ExecuteAsync(StatusProvider statusProvider)
    {
        var (success, errorMessage) = await statusProvider.StartUpdatingAsync().ConfigureAwait(false);
        return success ? null : errorMessage?.Message;
    }
}
