using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Url;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// Checks a profile URL as adding it would, and changes nothing.
/// </summary>
public class ValidateUrlContractLogic(UrlContract contract) : IncomingContractLogic<UrlContract>(contract)
{
    public override Task<object?> ExecuteAsync(StatusProvider statusProvider)
    {
        UrlFormatter.ValidateControllerUrl(Contract.Url!, statusProvider.ProfilesControlledByAdminCollectives, out _);
        return Task.FromResult<object?>(null);
    }
}
