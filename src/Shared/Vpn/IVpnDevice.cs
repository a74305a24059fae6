using Shared.Client.Logic.Components.VpnDriver.Contracts;
using Shared.Proxy;

namespace Shared.Vpn;

/// <summary>
/// The thing that carries the site tunnels: deployed with the sites of a session, torn down at logout.
/// </summary>
public interface IVpnDevice
{
    event OnProxySiteStatusChangedDelegate OnSiteStatusChanged;
    event OnProxyControlChannelMessageReceivedDelegate OnControlChannelMessageReceived;
    event OnProxyControlChannelErrorReceivedDelegate OnControlChannelErrorReceived;

    void Connect();

    bool WritePacket(byte[] pkt, int len);

    Task DeployAsync(string deploymentJson, string p12, string ca);

    void SendToServer(VpnDriverControlChannelMessageContract contract);

    void Restart();

    void Logout(bool undeploy = true);
}
