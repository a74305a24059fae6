/*
 * Switches to the profile whose id the UI sent; the UI gets no result.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class SetProfileContractLogic(SetProfileContract contract) : IncomingContractLogic<SetProfileContract>(contract)
{
    public override Task<object?> ExecuteAsync(StatusProvider statusProvider)
    {
        // The same call SetMimeUrlContractLogic makes with a found profile's ExtractedId.
        statusProvider.SwitchProfile(Contract.Profile!);
        return Task.FromResult<object?>(null);
    }
}
