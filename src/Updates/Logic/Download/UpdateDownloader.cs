using Shared.Client.Updates.Extensions;

namespace Shared.Client.Updates.Logic.Download;

/// <summary>
/// Downloads the client's installer from the update URL into a folder.
/// </summary>
public class UpdateDownloader(HttpClient httpClient, string folder)
{
    /// <summary>
    /// Returns the installer's path. HttpRequestException when the update server refuses it.
    /// </summary>
    public async Task<string> DownloadAsync(Uri updateUrl)
    {
        using var response = await httpClient.GetAsync(updateUrl, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        var path = Path.Combine(folder, updateUrl.GetInstallerFileName());
        await using var file = File.Create(path);
        await response.Content.CopyToAsync(file).ConfigureAwait(false);
        return path;
    }
}
