/*
 * Turns a site's app map into one ClientApp per entry, with the map key as id and the given site
 * name.
 */
using Shared.Client.Logic.Components.ClientApps.Types;
using Shared.Client.Logic.Components.ControlChannel.Contracts;

namespace Shared.Client.Logic.Components.ClientApps;

public static class ClientAppParser
{
    public static List<ClientApp> ParseSiteApps(string siteName, AppsContract appsContract)
    {
        return appsContract.Apps.Select(app => new ClientApp(app.Key, siteName, app.Value)).ToList();
    }
}
