using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

/// <summary>
/// The current session's site entitlements; none without a session.
/// </summary>
public class GetEntitlementsContractLogic(EmptyContract contract) : IncomingContractLogic<EmptyContract>(contract)
{
    public override Task<object?> ExecuteAsync(StatusProvider statusProvider)
    {
        return Task.FromResult<object?>(statusProvider.SessionDetailsHandler.SiteEntitlements);
    }
}
