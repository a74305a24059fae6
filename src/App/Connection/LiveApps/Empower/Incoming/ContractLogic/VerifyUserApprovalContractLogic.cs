/*
 * Accepts the user approval through the setup logic; the contract has no members, so only the
 * call's arrival matters.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class VerifyUserApprovalContractLogic(VerifyUserApprovalContract contract) : IncomingContractLogic<VerifyUserApprovalContract>(contract)
{
    public override async Task<object?> ExecuteAsync(StatusProvider statusProvider)
    {
        await statusProvider.SetupLogic.AcceptUserApprovalAsync().ConfigureAwait(false);
        // The UI gets no result once acceptance is awaited.
        return null;
    }
}
