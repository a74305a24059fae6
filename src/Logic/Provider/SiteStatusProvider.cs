using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Spa;
using Shared.Client.Tokens;
using Shared.Proxy;
using Shared.Utility.Json;
using Shared.Vpn;

namespace Shared.Client.Logic.Provider;

/// <summary>
/// The sites of a session both ways: the deployment the VPN driver is to apply, rebuilt from the
/// entitlement tokens and certificates, and the statuses the VPN device reports back.
/// </summary>
public class SiteStatusProvider : ISiteStatusProvider, IDisposable
{
    /// <summary>
    /// The port of a gateway whose host names none.
    /// </summary>
    private const int DefaultGatewayPort = 443;

    private readonly ITokenProvider _tokenProvider;
    private readonly CertificateProvider _certificateProvider;
    private readonly string? _spaMode;
    private readonly object _lock = new();
    private (string Deployment, string? P12, string? Ca)? _siteConfig;
    private Sites _sites = new();
    private bool _sitesChanged;

    public SiteStatusProvider(ITokenProvider tokenProvider, CertificateProvider certificateProvider, string? spaMode)
    {
        _tokenProvider = tokenProvider;
        _certificateProvider = certificateProvider;
        _spaMode = spaMode;
        _tokenProvider.OnEntitlementTokensUpdated += HandleEntitlementTokensUpdatedAsync;
        _tokenProvider.OnGatewaysUpdated += UpdateSiteConfig;
        _certificateProvider.OnVpnCertificateUpdated += UpdateSiteConfig;
        _certificateProvider.OnCaCertificateUpdated += UpdateSiteConfig;
    }

    public event Action<string>? OnVpndDisconnected;

    /// <summary>
    /// While set, the VPN driver keeps the sites undeployed.
    /// </summary>
    public bool Suspended { get; set; }

    /// <summary>
    /// The deployment JSON with the VPN certificate and the CA; null when there is no site.
    /// </summary>
    public (string Deployment, string? P12, string? Ca)? SiteConfig
    {
        get { lock (_lock) return _siteConfig; }
    }

    public void UpdateSiteConfig()
    {
        var tokens = _tokenProvider.AuthorizationData?.Tokens ?? [];
        var deployment = new VpnDeployment
        {
            Sites = tokens.Select(token => ToVpnSite(SiteParser.CreateSite(token, CreateSpa(token)))).ToList(),
            DnsServers = _tokenProvider.AuthenticationData?.DnsServers,
            SearchDomains = _tokenProvider.AuthenticationData?.DnsSearchDomains,
            ProxyAutoConfigUrl = _tokenProvider.AuthorizationData?.ProxyAutoConfigUrl,
            ProxyAutoConfigUrlPersist = _tokenProvider.AuthorizationData?.ProxyAutoConfigPersist ?? false,
        };
        lock (_lock)
        {
            _siteConfig = tokens.Count == 0 ? null : (deployment.ToJson(), _certificateProvider.VpnCertificate, _certificateProvider.CaCertificate);
        }
    }

    /// <summary>
    /// Takes a copy of the device's statuses, and raises OnVpndDisconnected for each site that
    /// went down.
    /// </summary>
    public void UpdateSites(Sites sites)
    {
        var copy = new Sites();
        List<string> down = [];
        lock (_lock)
        {
            foreach (var (name, status) in sites.Statuses)
            {
                copy.Statuses[name] = status.Copy();
                if (status.Status == SiteConfigToDeploy.Disconnected && _sites.Statuses.GetValueOrDefault(name)?.Status is SiteConfigToDeploy.Connected or SiteConfigToDeploy.Up)
                {
                    down.Add(name);
                }
            }

            _sites = copy;
            _sitesChanged = true;
        }

        down.ForEach(name => OnVpndDisconnected?.Invoke(name));
    }

    /// <summary>
    /// The statuses, only when they changed since the last call.
    /// </summary>
    public bool GetSitesOnChange(out Sites? sites)
    {
        lock (_lock)
        {
            sites = _sitesChanged ? _sites : null;
            var changed = _sitesChanged;
            _sitesChanged = false;
            return changed;
        }
    }

    public void Dispose()
    {
        _tokenProvider.OnEntitlementTokensUpdated -= HandleEntitlementTokensUpdatedAsync;
        _tokenProvider.OnGatewaysUpdated -= UpdateSiteConfig;
        _certificateProvider.OnVpnCertificateUpdated -= UpdateSiteConfig;
        _certificateProvider.OnCaCertificateUpdated -= UpdateSiteConfig;
    }

    private Task HandleEntitlementTokensUpdatedAsync(AuthorizationData? authorizationData)
    {
        UpdateSiteConfig();
        return Task.CompletedTask;
    }

    private SpaConfigWithMode CreateSpa(EntitlementToken token)
    {
        var spa = _certificateProvider.GetSpa(token);
        return new SpaConfigWithMode { Name = spa.Name, Key = spa.Key, Mode = _spaMode };
    }

    /// <summary>
    /// A gateway's address is its host, with ":port" unless it listens on 443.
    /// </summary>
    private static VpnSite ToVpnSite(SiteDefinition site)
    {
        return new VpnSite
        {
            Name = site.Name,
            Ip4 = site.Ipv4,
            Ip6 = site.Ipv6,
            Routes = site.Routes,
            ExcludedRoutes = site.ExcludedRoutes,
            Gateways = site.Gateways?.Select(gateway =>
            {
                var address = new Uri("tls://" + gateway.Address);
                return new VpnGateway { Id = gateway.Id, Hostname = address.IdnHost, Port = address.Port < 0 ? DefaultGatewayPort : address.Port, Protocol = gateway.Protocol, Weight = gateway.Weight };
            }).ToList(),
            SpaConfigWithMode = site.SpaConfigWithMode,
            EntitlementBasedRouting = site.EntitlementBasedRouting,
            ConnectionBrokers = site.ConnectionBrokers.ToJson(),
        };
    }
}
