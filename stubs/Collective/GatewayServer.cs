// Stand-in for the gateways of the collective: a TLS listener on 127.0.0.1 that requires a client
// certificate from the collective's CA and speaks the control packets of the VPN device
// (src/Shared/Proxy/VpnProxySite.cs). The JSON-RPC calls themselves are plugged onto MessageReceived.
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;

namespace Collective;

public sealed class GatewayServer : IDisposable
{
    private readonly CollectiveCa _ca;
    private readonly X509Certificate2 _certificate;
    private readonly TcpListener _listener;
    private readonly List<GatewayTunnel> _tunnels = [];

    /// <summary>
    /// Starts listening on 127.0.0.1 (port 0: a free one) with a server certificate for 127.0.0.1
    /// issued by the CA.
    /// </summary>
    public GatewayServer(CollectiveCa ca, int port = 0)
    {
        _ca = ca;
        _certificate = ca.IssueServerCertificate("CN=Collective Stand-in Gateway");
        _listener = new TcpListener(IPAddress.Loopback, port);
        _listener.Start();
        _ = AcceptAsync();
    }

    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    /// <summary>Raised after READY went out on a new tunnel.</summary>
    public event Action<GatewayTunnel>? TunnelOpened;

    /// <summary>Raised with the JSON text of each JSON-RPC message a client sent.</summary>
    public event Action<GatewayTunnel, string>? MessageReceived;

    public GatewayTunnel[] Tunnels
    {
        get { lock (_tunnels) return [.. _tunnels]; }
    }

    private async Task AcceptAsync()
    {
        while (true)
        {
            TcpClient client;
            try
            {
                client = await _listener.AcceptTcpClientAsync().ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is SocketException or ObjectDisposedException)
            {
                return;
            }
            _ = ServeAsync(client);
        }
    }

    private async Task ServeAsync(TcpClient client)
    {
        var stream = new SslStream(client.GetStream());
        var tunnel = new GatewayTunnel(client, stream, (from, json) => MessageReceived?.Invoke(from, json));
        try
        {
            await stream.AuthenticateAsServerAsync(new SslServerAuthenticationOptions
            {
                ServerCertificate = _certificate,
                ClientCertificateRequired = true,
                RemoteCertificateValidationCallback = (_, certificate, _, _) => certificate is X509Certificate2 issued && _ca.Issued(issued),
            }).ConfigureAwait(false);
            tunnel.SendPacket(GatewayTunnel.Ready, []);
        }
        catch (Exception ex) when (ex is AuthenticationException or IOException)
        {
            tunnel.Close();
            return;
        }
        lock (_tunnels) _tunnels.Add(tunnel);
        TunnelOpened?.Invoke(tunnel);
        await tunnel.ReadAsync().ConfigureAwait(false);
        lock (_tunnels) _tunnels.Remove(tunnel);
        tunnel.Close();
    }

    public void Dispose()
    {
        _listener.Stop();
        foreach (var tunnel in Tunnels)
        {
            tunnel.Close();
        }
    }
}
