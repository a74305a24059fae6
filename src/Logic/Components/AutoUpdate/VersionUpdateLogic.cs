using Shared.Client.Logic.Components.AutoUpdate.Types;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Resources;
using Shared.Client.Updates.Logic.Download;
using Shared.Debug;

namespace Shared.Client.Logic.Components.AutoUpdate;

/// <summary>
/// Keeps the update URL the controller offers and tells the UI about it; the user's answer
/// downloads the installer. Running the installer is left to the user.
/// </summary>
public class VersionUpdateLogic(UpdateDownloader downloader) : IVersionUpdateLogic
{
    private string? _updateUrl;

    public event Func<UpdateClientResult, Task>? UpdateStateChangedAsync;

    public bool HasPendingVersionUpdate() => _updateUrl != null;

    public async Task<bool> TriggerVersionUpdateAsync(string clientUpdateUrl, bool forceUpdate)
    {
        _updateUrl = clientUpdateUrl;
        await ChangeStateAsync(UpdateClientState.Available).ConfigureAwait(false);
        return true;
    }

    /// <summary>
    /// A refused download is the update service's error; any other failure, or no update URL, one
    /// of starting.
    /// </summary>
    public async Task<(bool Success, ErrorMessage? ErrorMessage)> StartUpdatingAsync()
    {
        if (!Uri.TryCreate(_updateUrl, UriKind.Absolute, out var updateUrl))
        {
            return (false, new ErrorMessage(DisplayMessages.ClientUpdateStartError));
        }

        await ChangeStateAsync(UpdateClientState.Downloading).ConfigureAwait(false);
        try
        {
            var installer = await downloader.DownloadAsync(updateUrl).ConfigureAwait(false);
            Log.Info($"The client update from '{updateUrl}' was downloaded to '{installer}'.");
            await ChangeStateAsync(UpdateClientState.Downloaded).ConfigureAwait(false);
            return (true, null);
        }
        catch (Exception e) when (e is HttpRequestException or IOException or TaskCanceledException)
        {
            Log.Warn($"Downloading the client update from '{updateUrl}' failed: {e.Message}");
            await ChangeStateAsync(UpdateClientState.Error).ConfigureAwait(false);
            return (false, new ErrorMessage(e is HttpRequestException { StatusCode: not null } ? DisplayMessages.ClientUpdateServiceError : DisplayMessages.ClientUpdateStartError));
        }
    }

    private Task ChangeStateAsync(UpdateClientState state)
    {
        return AsyncEvent.InvokeAsync(UpdateStateChangedAsync, new UpdateClientResult { UpdateLink = _updateUrl, State = state });
    }
}
