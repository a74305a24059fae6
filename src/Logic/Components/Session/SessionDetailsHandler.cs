/*
 * Keeps the session state reported to other components, namely SessionDetails, Sites,
 * SiteEntitlements and WebStatus, and raises update events after VPN status, claims token,
 * entitlement token and site list changes. Entitlement updates fall back to or merge with the
 * identity-provider DNS values stored by OnNewClaimsToken, so these only take effect after a
 * claims token has been handled. Site and entitlement changes both feed the unreachable-sites
 * notification sent to fallback sites.
 */
using Shared.Base.Extensions;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Tokens;
using Shared.Client.Vpn;
using Shared.Debug;
using Shared.Extensions;

using static Shared.Extensions.EnumerableExtensions;

using Log = Shared.Debug.Log;

namespace Shared.Client.Logic.Components.Session;

public class SessionDetailsHandler
{
    public delegate void SessionDetailsUpdated();
    public delegate void SitesUnreachableUpdated(List<string> fallbackSites, List<string> unreachableSites);

    public event SessionDetailsUpdated? OnSessionDetailsUpdated;
    public event SitesUnreachableUpdated? OnSitesUnreachableUpdated;
    public event Action? OnWebStatusUpdated;

    /// <summary>
    /// Mutated in place by the handlers and replaced with fresh instances only by CleanUp.
    /// </summary>
    public SessionDetailsContract SessionDetails { get; private set; } = new();
    public List<Site> Sites { get; private set; } = [];
    public List<SiteEntitlements> SiteEntitlements { get; private set; } = [];
    public WebStatusContract WebStatus { get; private set; } = new();

    public void OnNewVpnStatus(bool connected, string? ipv4, string? ipv6)
    {
        SessionDetails.Connected = connected;
        SessionDetails.Ip4 = ipv4;
        SessionDetails.Ip6 = ipv6;
        OnSessionDetailsUpdated?.Invoke();
    }

    public void OnNewClaimsToken(AuthenticationData? authenticationData)
    {
        // Null authentication data clears the username and IdP DNS values, marks the user logged
        // out and turns BlockLocalDnsRequests off.
        SessionDetails.Username = authenticationData?.ClaimsToken?.Info.Username;
        OnSessionDetailsUpdated?.Invoke();
        WebStatus.DistinguishedName = authenticationData?.ClaimsToken?.Info.DistinguishedName;
        WebStatus.LoggedIn = authenticationData != null;
        WebStatus.IdpDnsServers = authenticationData?.DnsServers;
        WebStatus.IdpDnsSearchDomains = authenticationData?.DnsSearchDomains;
        WebStatus.BlockLocalDnsRequests = authenticationData?.BlockLocalDnsRequests ?? false;
        OnWebStatusUpdated?.Invoke();
    }

    public void OnClaimsTokenExpired()
    {
        WebStatus.LoggedIn = false;
        OnWebStatusUpdated?.Invoke();
    }

    public Task OnNewEntitlementTokensAsync(AuthorizationData? authorizationData)
    {
        // Null data changes nothing and raises no events.
        if (authorizationData == null)
            return Task.CompletedTask;

        SessionDetails.RingfenceEnabled = authorizationData.RingfenceRules.Count > 0;
        SessionDetails.DeviceProxyEnabled = !string.IsNullOrEmpty(authorizationData.ProxyAutoConfigUrl);

        SiteEntitlements = authorizationData.SiteEntitlements;

        OnSessionDetailsUpdated?.Invoke();
        // Recomputed here because the set of fallback sites depends on the entitlements just
        // stored.
        TriggerOnUnreachableSitesUpdated();

        var (dnsServers, dnsSearchDomains, passAllDns) = authorizationData.DnsSettings.ToDomainsExt();
        // DNS servers from entitlements take priority; if there are none, the IdP servers are
        // copied, which may be null.
        WebStatus.DnsServers = dnsServers.Count > 0
            ? dnsServers.ToList()
            : WebStatus.IdpDnsServers?.ToList();

        // With passAllDns the IdP search domains are dropped. Otherwise entitlement domains come
        // first and duplicates are removed case-insensitively, keeping the first spelling; for
        // example, ["a.local"] merged with IdP ["A.LOCAL","b.local"] gives ["a.local","b.local"].
        if (passAllDns)
        {
            WebStatus.DnsSearchDomains = dnsSearchDomains.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }
        else if (dnsSearchDomains.Count > 0)
        {
            WebStatus.DnsSearchDomains = dnsSearchDomains
                .Concat(WebStatus.IdpDnsSearchDomains ?? [])
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
        else
        {
            WebStatus.DnsSearchDomains = WebStatus.IdpDnsSearchDomains?.ToList();
        }

        // Combined with OR, so once the claims token or an entitlement sets this, it stays on
        // until a new claims token or CleanUp resets it.
        WebStatus.BlockLocalDnsRequests = WebStatus.BlockLocalDnsRequests ||
                                          authorizationData.BlockLocalDnsRequests;

        OnWebStatusUpdated?.Invoke();

        return Task.CompletedTask;
    }

    public void Suspend(bool byPolicy)
    {
        SessionDetails.Suspended = true;
        SessionDetails.SuspendedByPolicy = byPolicy;
        OnSessionDetailsUpdated?.Invoke();
    }

    public void Resume()
    {
        SessionDetails.Suspended = false;
        SessionDetails.SuspendedByPolicy = false;
        OnSessionDetailsUpdated?.Invoke();
    }

    public void OnPortalBannerShown()
    {
        // No event is raised, so subscribers see this flag with the next update.
        SessionDetails.PortalBannerShown = true;
    }

    public void UpdateSites(List<Site> sites)
    {
        // Identical lists raise nothing; reachability is compared before Sites is replaced,
        // because the comparison needs the old list.
        if (Site.AreSitesEqual(sites, Sites))
        {
            return;
        }

        var hasChanged = Site.HasReachabilityChanged(Sites, sites);

        Sites = sites;

        OnSessionDetailsUpdated?.Invoke();

        if (hasChanged)
        {
            TriggerOnUnreachableSitesUpdated();
        }
    }

    /// <summary>
    /// Fallback sites are entitled sites where any entitlement or brokered entitlement names a
    /// primary site, limited to currently connected sites. For example, if site X has such an
    /// entitlement but only Y is connected, the list is empty and no event is sent.
    /// </summary>
    protected void TriggerOnUnreachableSitesUpdated()
    {
        var unreachable = Sites.Where(x => x.Unreachable)
                               .Select(x => x.Name)
                               .ToList();

        var connected = Sites.Where(x => x.Connected)
                             .Select(x => x.Name)
                             .ToList();

        var fallbackSites = SiteEntitlements
                             .Where(x => x.Entitlements.Any(y => !string.IsNullOrEmpty(y.PrimarySite)) ||
                                         x.BrokeredEntitlements.Any(y => !string.IsNullOrEmpty(y.PrimarySite)))
                             .Select(siteEntitlement => siteEntitlement.Name)
                             .Where(connected.Contains)
                             .ToList();

        if (!fallbackSites.Any())
        {
            Log.Debug("No fallback sites available. Not notifying any gateway about unreachable sites change.");
            return;
        }

        Log.Info($"Notifying fallback sites: {fallbackSites.ToQuotedArrayString()} " +
                 $"about unreachable sites: {unreachable.ToQuotedArrayString()}");

        OnSitesUnreachableUpdated?.Invoke(fallbackSites, unreachable);
    }

    public void CleanUp()
    {
        // Replaces every state object with a fresh instance, but only OnSessionDetailsUpdated is
        // raised.
        SessionDetails = new();
        Sites = [];
        SiteEntitlements = [];
        WebStatus = new();
        OnSessionDetailsUpdated?.Invoke();
    }
}
