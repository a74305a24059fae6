using Shared.Client.Logic.Components.AutoUpdate.Types;
using Shared.Client.Logic.Components.Ui.Types;

namespace Shared.Client.Logic.Components.AutoUpdate;

/// <summary>
/// The client update the controller offers.
/// </summary>
public interface IVersionUpdateLogic
{
    event Func<UpdateClientResult, Task> UpdateStateChangedAsync;

    bool HasPendingVersionUpdate();

    /// <summary>
    /// Takes the update URL of the entitlements; false when it cannot be used.
    /// </summary>
    Task<bool> TriggerVersionUpdateAsync(string clientUpdateUrl, bool forceUpdate);

    Task<(bool Success, ErrorMessage? ErrorMessage)> StartUpdatingAsync();
}
