/*
 * Turns one site's status report from the VPN device into a status dictionary with a single entry,
 * keyed by the site name.
 */
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Vpn;

namespace Shared.Proxy;

public class SiteConfigToDeploy
{
    /// <summary>
    /// These are the strings stored in SiteStatus.Status.
    /// </summary>
    public const string Disconnected = "disconnected";
    public const string Connected = "connected";
    public const string Up = "up";

    /// <summary>
    /// One device status report as the status entry of that site.
    /// </summary>
    public static Dictionary<string, SiteStatus> ConvertToSiteStatus(string site, string? gatewayId, string? gatewayHost, string? gatewayIp, VpnSiteStatus status, VpnErrorCode vpnErrorCode, string? natMode)
    {
        // Up and Connected map to their own strings; Down and any other value report
        // "disconnected".
        return new Dictionary<string, SiteStatus>
        {
            [site] = new SiteStatus
            {
                GatewayId = gatewayId,
                Host = gatewayHost,
                Ip = gatewayIp,
                NatMode = natMode,
                VpnErrorCode = vpnErrorCode,
                Status = status switch { VpnSiteStatus.Up => Up, VpnSiteStatus.Connected => Connected, _ => Disconnected },
            },
        };
    }
}
