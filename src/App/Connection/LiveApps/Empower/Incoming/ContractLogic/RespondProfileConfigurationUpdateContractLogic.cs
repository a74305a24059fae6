/*
 * Answers the ProfileConfigurationUpdateAction named by the contract's Id; RespondAsync gets no
 * arguments, so the call acknowledges the update and carries no user input.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class RespondProfileConfigurationUpdateContractLogic(RespondGenericContract contract) : IncomingContractLogic<RespondGenericContract>(contract)
{
    public override async Task<object?> ExecuteAsync(StatusProvider statusProvider)
    {
        await UserAction<ProfileConfigurationUpdateAction>(statusProvider, Contract.Id).RespondAsync().ConfigureAwait(false);
        // The UI gets no result once the response is awaited.
        return null;
    }
}
