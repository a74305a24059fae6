using Shared.Client.Logic.Components.Gateway.Types;
using Shared.Client.Spa;

namespace Shared.Client.Logic.Components.Sites.Types;

/// <summary>
/// What the VPN device needs for one entitled site. Gateways is null when the token lists none.
/// </summary>
public record SiteDefinition(
    string Name,
    string Ipv4,
    string Ipv6,
    List<Gateway.Types.Gateway>? Gateways,
    List<ConnectionBroker> ConnectionBrokers,
    bool EntitlementBasedRouting,
    List<string> Routes,
    List<string>? ExcludedRoutes,
    SpaConfigWithMode SpaConfigWithMode);
