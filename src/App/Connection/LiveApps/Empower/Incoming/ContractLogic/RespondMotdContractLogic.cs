using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Confirms the message of the day; a confirmed one is not shown again.
/// </summary>
public class RespondMotdContractLogic(MessageOfTheDayContract contract) : IncomingContractLogic<MessageOfTheDayContract>(contract)
{
    public override async Task<object?> ExecuteAsync(StatusProvider statusProvider)
    {
        await UserAction<MotdAction>(statusProvider, Contract.Id).RespondAsync().ConfigureAwait(false);
        return null;
    }
}
