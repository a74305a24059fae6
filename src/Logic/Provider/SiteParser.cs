/*
 * Builds a SiteDefinition from an entitlement token's site and token info, plus the SPA settings
 * passed in. Gateways and connection brokers that lack a name or host are logged by site name and
 * dropped, so every kept entry has both. Routes, excluded routes, allocated IPv4 and IPv6
 * addresses and the entitlement-based routing flag pass through unchanged.
 */
using System.Linq;
using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Spa;
using Shared.Client.Tokens;
using Shared.Debug;

namespace Shared.Client.Logic.Provider;

public static class SiteParser
{
    public static SiteDefinition CreateSite(EntitlementToken entitlementToken, SpaConfigWithMode spaConfigWithMode)
    {
        var name = entitlementToken.SiteInfo.Name;
        var routes = entitlementToken.SiteInfo.Routes;
        var excludedRoutes = entitlementToken.SiteInfo.ExcludedRoutes;
        var ipv4 = entitlementToken.TokenInfo.AllocatedIpv4;
        var ipv6 = entitlementToken.TokenInfo.AllocatedIpv6;
        // If the token has no gateway list, the null-conditional chain yields null rather than an
        // empty list.
        var gateways = entitlementToken.SiteInfo.Gateways
            ?.Where(gatewayInfo =>
            {
                var valid = gatewayInfo.Name != null && gatewayInfo.Host != null;
                if (!valid)
                {
                    Log.Warn($"Dropping gateway with missing name or host from site '{entitlementToken.SiteInfo.Name}'.");
                }

                return valid;
            })
            .Select(gatewayInfo => new Components.Gateway.Types.Gateway(gatewayInfo.Name, gatewayInfo.Host,
                gatewayInfo.VpnProtocol.ToString().ToLower(), gatewayInfo.Weight)).ToList();
        // Brokers use the same name and host filter as gateways.
        var connectionBrokers = entitlementToken.SiteInfo.ConnectionBrokers
            .Where(brokerInfo =>
            {
                var valid = brokerInfo.Name != null && brokerInfo.Host != null;
                if (!valid)
                {
                    Log.Warn($"Dropping connection broker with missing name or host from site '{entitlementToken.SiteInfo.Name}'.");
                }

                return valid;
            })
            .Select(broker => new ConnectionBroker(broker.Name, broker.Host)).ToList();

        return new SiteDefinition(
            name,
            ipv4,
            ipv6,
            gateways,
            connectionBrokers,
            entitlementToken.SiteInfo.EntitlementBasedRouting,
            routes,
            excludedRoutes,
            spaConfigWithMode);
    }
}
