using Shared.Vpn;

namespace Shared.Client.Logic.Components.Sites.Types;

/// <summary>
/// One site's tunnel: the gateway in use and the state, as SiteConfigToDeploy writes it.
/// </summary>
public class SiteStatus
{
    public string? GatewayId { get; set; }

    public string? Host { get; set; }

    public string? Ip { get; set; }

    public string? NatMode { get; set; }

    /// <summary>"disconnected", "connected" or "up".</summary>
    public string Status { get; set; } = "disconnected";

    public VpnErrorCode VpnErrorCode { get; set; }

    public SiteStatus Copy() => (SiteStatus)MemberwiseClone();
}
