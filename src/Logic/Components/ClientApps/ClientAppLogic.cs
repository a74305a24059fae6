using Shared.Client.Logic.Components.ClientApps.Types;
using Shared.Client.Logic.Components.Sites;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.Components.ClientApps;

/// <summary>
/// The apps offered to the user: those the gateways of the sites that are up announced, kept as
/// the session's app shortcuts; the UI is told when they change.
/// </summary>
public class ClientAppLogic(SitesLogic sitesLogic, AppShortcutStore appShortcutStore, Action onShortcutsChanged) : IDisposable
{
    public List<ClientApp> ClientApps => appShortcutStore.Shortcuts;

    /// <summary>
    /// The entitlements name no apps; the gateways of the sites announce them.
    /// </summary>
    public void ParseEntitlementToken(List<SiteEntitlements> siteEntitlements)
    {
    }

    public void Dispose()
    {
        appShortcutStore.Shortcuts = [];
    }

    /// <summary>
    /// Runs after the sites were synchronized, so the apps of a site that went down are gone.
    /// </summary>
    public Task ProcessAsync()
    {
        var clientApps = sitesLogic.ClientAppSources.SelectMany(source => source.ClientApps).ToList();
        if (!clientApps.SequenceEqual(ClientApps))
        {
            appShortcutStore.Shortcuts = clientApps;
            onShortcutsChanged();
        }

        return Task.CompletedTask;
    }
}
