using System.Text.Json.Serialization;
using Shared.Client.Logic.Components.ControlChannel.Contracts;
using Shared.Client.Logic.Components.ControlChannel.Types;

namespace Shared.Client.Tokens;

/// <summary>
/// One site's entitlement, decoded from a controller-signed token.
/// </summary>
public class EntitlementToken(string token, SiteInfo siteInfo, TokenInfo tokenInfo, SiteEntitlements siteEntitlements)
{
    public string Token { get; } = token;

    public SiteInfo SiteInfo { get; } = siteInfo;

    public TokenInfo TokenInfo { get; } = tokenInfo;

    public SiteEntitlements SiteEntitlements { get; } = siteEntitlements;
}

public readonly record struct TokenInfo(string AllocatedIpv4, string AllocatedIpv6, DateTime ExpirationTime, string TokenId);

public class SiteInfo
{
    public string Id { get; set; } = "";

    public string Name { get; set; } = "";

    public string? Description { get; set; }

    public List<string> Routes { get; set; } = new();

    public List<string>? ExcludedRoutes { get; set; }

    public List<GatewayInfo>? Gateways { get; set; }

    public List<ConnectionBrokerInfo> ConnectionBrokers { get; set; } = new();

    public bool EntitlementBasedRouting { get; set; }

    public string? SpaKey { get; set; }

    public string? SpaKeyName { get; set; }

    /// <summary>
    /// The control-channel API version the site's gateways speak.
    /// </summary>
    public int? ApiVersion { get; set; }

    /// <summary>
    /// The OpenTelemetry collector the site's gateway last pushed.
    /// </summary>
    [JsonIgnore]
    public OtelCollectorEndpoint OtelCollector { get; } = new(new OtelConfigContract());
}

public class GatewayInfo
{
    public string? Name { get; set; }

    public string? Host { get; set; }

    public int Weight { get; set; }

    public VpnProtocol VpnProtocol { get; set; }
}

/// <summary>
/// Lower-cased, these are the protocol names the tunnel library takes.
/// </summary>
public enum VpnProtocol
{
    Tls,
    Dtls,
    Quic
}

public class ConnectionBrokerInfo
{
    public string? Name { get; set; }

    public string? Host { get; set; }
}
