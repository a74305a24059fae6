using Shared.Utility.Json;

namespace Shared.Vpn;

/// <summary>
/// The sites, DNS settings and policy PAC URL handed to the VPN device as JSON.
/// </summary>
public class VpnDeployment
{
    public List<VpnSite> Sites { get; set; } = [];

    public List<string>? DnsServers { get; set; }

    public List<string>? SearchDomains { get; set; }

    public string? ProxyAutoConfigUrl { get; set; }

    public bool ProxyAutoConfigUrlPersist { get; set; }

    /// <summary>
    /// Equal when both serialize alike; the gateways' run-time health is not serialized.
    /// </summary>
    public override bool Equals(object? obj) => obj is VpnDeployment other && Serializer.ToJson(this) == Serializer.ToJson(other);

    public override int GetHashCode() => Serializer.ToJson(this).GetHashCode();
}
