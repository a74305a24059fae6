namespace Shared.Client.Updates.Extensions;

public static class UpdateUrlExtensions
{
    /// <summary>
    /// The last segment of the URL's path, the installer's name; "client-update" without one.
    /// </summary>
    public static string GetInstallerFileName(this Uri updateUrl)
    {
        return Path.GetFileName(updateUrl.AbsolutePath) is { Length: > 0 } name ? name : "client-update";
    }
}
