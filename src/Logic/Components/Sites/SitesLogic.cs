using Shared.Base.Types;
using Shared.Client.Logic.Components.ClientApps;
using Shared.Client.Logic.Components.Gateway.Interfaces;
using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Tokens;
using Shared.Client.Vpn;
using Shared.Debug.Extensions;
using Shared.Proxy;

namespace Shared.Client.Logic.Components.Sites;

/// <summary>
/// Keeps a gateway logic, with the apps its gateway announces, for each site that is up, on the
/// gateway the site's tunnel is on, and moves them all on each pass. It also tracks how long each
/// entitled site has been down: one down for longer than a while counts as unreachable.
/// </summary>
public class SitesLogic(IGatewayLogicFactory gatewayLogicFactory) : IAsyncDisposable
{
    private const double UnreachableAfterSeconds = 60;

    private readonly Dictionary<string, (IGatewayLogic Logic, ClientAppSource Apps)> _gateways = new();
    private readonly Dictionary<string, double> _downSince = new();
    private Dictionary<string, string> _siteIds = new();
    private Types.Sites _sites = new();
    private double _now;
    private bool _allUnavailableReported;

    /// <summary>
    /// Raised once when every entitled site has become unreachable; true when a failover started.
    /// </summary>
    public event Func<Task<bool>>? OnAllSitesUnavailableAsync;

    /// <summary>
    /// The apps of the sites that are up.
    /// </summary>
    public IEnumerable<ClientAppSource> ClientAppSources => _gateways.Values.Select(gateway => gateway.Apps);

    public LogicStatus Status => _gateways.Values.Any(gateway => gateway.Logic.NeedsUpdate) ? LogicStatus.Working : LogicStatus.Idle;

    /// <summary>
    /// Sites are only given when they changed; an empty set drops every gateway.
    /// </summary>
    public async Task SynchronizeSitesAsync(Types.Sites? sites, bool haveSitesChanged, Time currentTime)
    {
        _now = currentTime.Seconds;
        if (haveSitesChanged && sites != null)
        {
            _sites = sites;
            foreach (var (name, gateway) in _gateways.ToList())
            {
                var status = sites.Statuses.GetValueOrDefault(name);
                if (status?.Status != SiteConfigToDeploy.Up || status.GatewayId != gateway.Logic.GatewayName)
                {
                    gateway.Logic.Dispose();
                    _gateways.Remove(name);
                }
            }

            foreach (var (name, status) in sites.Statuses.Where(site => site.Value.Status == SiteConfigToDeploy.Up && !_gateways.ContainsKey(site.Key)))
            {
                var apps = new ClientAppSource();
                if (gatewayLogicFactory.CreateGatewayLogic(name, status.GatewayId ?? "", $"Site '{name}' gateway '{status.GatewayId}'", apps) is { } logic)
                {
                    _gateways[name] = (logic, apps);
                }
            }
        }

        foreach (var gateway in _gateways.Values)
        {
            gateway.Logic.Process(currentTime);
        }

        // A site without a tunnel, as while suspended, is not down.
        foreach (var name in _siteIds.Keys)
        {
            if (_sites.Statuses.TryGetValue(name, out var status) && status.Status != SiteConfigToDeploy.Up)
            {
                _downSince.TryAdd(name, _now);
            }
            else
            {
                _downSince.Remove(name);
            }
        }

        var allUnavailable = _siteIds.Count > 0 && _siteIds.Keys.All(IsUnreachable);
        if (allUnavailable && !_allUnavailableReported && OnAllSitesUnavailableAsync != null)
        {
            await OnAllSitesUnavailableAsync.InvokeAsync().ConfigureAwait(false);
        }

        _allUnavailableReported = allUnavailable;
    }

    /// <summary>
    /// The entitled sites, by name.
    /// </summary>
    public List<Site> GetSites()
    {
        return _siteIds.Keys.Order().Select(name => new Site(name) { Connected = IsUp(name), Unreachable = IsUnreachable(name) }).ToList();
    }

    public SessionLogic.ConnectedSitesStatus GetConnectedSites()
    {
        var up = _siteIds.Keys.Count(IsUp);
        return up == 0 ? SessionLogic.ConnectedSitesStatus.None :
            up == _siteIds.Count ? SessionLogic.ConnectedSitesStatus.All : SessionLogic.ConnectedSitesStatus.Partially;
    }

    /// <summary>
    /// Sites down now count from now.
    /// </summary>
    public void ResetAllSitesDownTimeStamp()
    {
        _downSince.Clear();
    }

    /// <summary>
    /// Tells the gateways of the fallback sites which sites are unreachable.
    /// </summary>
    public void NotifySitesUnreachableUpdated(List<string> fallbackSites, List<string> unreachableSites)
    {
        var unreachable = unreachableSites.Where(_siteIds.ContainsKey).Select(name => new SiteIdentifier(_siteIds[name], name)).ToList();
        foreach (var site in fallbackSites)
        {
            if (_gateways.TryGetValue(site, out var gateway))
            {
                gateway.Logic.NotifySitesUnreachableUpdated(unreachable);
            }
        }
    }

    /// <summary>
    /// The entitled sites, with their ids, from the entitlement tokens.
    /// </summary>
    public void UpdateSiteUuids(List<EntitlementToken> tokens)
    {
        _siteIds = tokens.ToDictionary(token => token.SiteInfo.Name, token => token.SiteInfo.Id);
    }

    public ValueTask DisposeAsync()
    {
        foreach (var gateway in _gateways.Values)
        {
            gateway.Logic.Dispose();
        }

        _gateways.Clear();
        return ValueTask.CompletedTask;
    }

    private bool IsUp(string name) => _sites.Statuses.GetValueOrDefault(name)?.Status == SiteConfigToDeploy.Up;

    private bool IsUnreachable(string name) => _downSince.TryGetValue(name, out var since) && _now - since >= UnreachableAfterSeconds;
}
