using Shared.Base.Types;
using Shared.Client.Logic.Components.ClientApps;
using Shared.Client.Logic.Components.Gateway.Interfaces;
using Shared.Proxy;

namespace Shared.Client.Logic.Components.Sites;

/// <summary>
/// Keeps a gateway logic, with the apps its gateway announces, for each site that is up, on the
/// gateway the site's tunnel is on, and moves them all on each pass.
/// </summary>
public class SitesLogic(IGatewayLogicFactory gatewayLogicFactory)
{
    private readonly Dictionary<string, (IGatewayLogic Logic, ClientAppSource Apps)> _gateways = new();

    /// <summary>
    /// The apps of the sites that are up.
    /// </summary>
    public IEnumerable<ClientAppSource> ClientAppSources => _gateways.Values.Select(gateway => gateway.Apps);

    /// <summary>
    /// Sites are only given when they changed; an empty set drops every gateway.
    /// </summary>
    public Task SynchronizeSitesAsync(Types.Sites? sites, bool haveSitesChanged, Time currentTime)
    {
        if (haveSitesChanged && sites != null)
        {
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

        return Task.CompletedTask;
    }
}
