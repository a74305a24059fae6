/*
 * Removes the stored profile whose extracted id equals the UI's profile value. The profile list is
 * read fresh on each call.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Incoming.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Resources;
using StreamJsonRpc.Protocol;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.ContractLogic;

public class RemoveProfileContractLogic(SetProfileContract contract) : IncomingContractLogic<SetProfileContract>(contract)
{
    public override async Task<object?> ExecuteAsync(StatusProvider statusProvider)
    {
        // An id with no match fails with the request-failed invocation error, so nothing is
        // removed.
        var profile = (await statusProvider.SetupLogic.ListProfilesAsync().ConfigureAwait(false)).FirstOrDefault(profile => profile.ExtractedId == Contract.Profile)
                      ?? throw new JsonRpcException(DisplayMessages.JsonRpcErrorRequestFailed, (int)JsonRpcErrorCode.InvocationError);
        statusProvider.SetupLogic.RemoveProfileAsync(profile);
        // The UI gets null as the result whether or not the removal itself succeeds.
        return null;
    }
}
