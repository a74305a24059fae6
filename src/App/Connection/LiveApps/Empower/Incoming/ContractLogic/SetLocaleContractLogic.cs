/*
 * Sets the locale the UI chose, then pushes the current state so the UI sees the change.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class SetLocaleContractLogic(SetLocaleContract contract) : IncomingContractLogic<SetLocaleContract>(contract)
{
    public override Task<object?> ExecuteAsync(StatusProvider statusProvider)
    {
        statusProvider.SetLocale(Contract.Locale!);
        // Runs after SetLocale, so the state sent reflects the new locale.
        statusProvider.SendCurrentState();
        return Task.FromResult<object?>(null);
    }
}
