using Shared.Client.Logic.Components.AutoUpdate.Types;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Debug;

namespace Shared.Client.Logic.Components.AutoUpdate;

/// <summary>
/// Keeps the update URL the controller offers and tells the UI about it. Downloading and running
/// the installer is not done here.
/// </summary>
public class VersionUpdateLogic : IVersionUpdateLogic
{
    private string? _updateUrl;

    public event Func<UpdateClientResult, Task>? UpdateStateChangedAsync;

    public bool HasPendingVersionUpdate() => _updateUrl != null;

    public async Task<bool> TriggerVersionUpdateAsync(string clientUpdateUrl, bool forceUpdate)
    {
        _updateUrl = clientUpdateUrl;
        await AsyncEvent.InvokeAsync(UpdateStateChangedAsync, new UpdateClientResult { UpdateLink = clientUpdateUrl, State = UpdateClientState.Available })
            .ConfigureAwait(false);
        return true;
    }

    public Task<(bool Success, ErrorMessage? ErrorMessage)> StartUpdatingAsync()
    {
        Log.Warn($"The client update from '{_updateUrl}' cannot be installed by this program.");
        return Task.FromResult<(bool, ErrorMessage?)>((false, new ErrorMessage("The update cannot be installed.")));
    }
}
