/*
 * Tests ProxyVpnDevice against GatewayServer instances listening on loopback, all issued from one
 * shared CollectiveCa. DeployAsync deploys sites with a client PKCS#12 from that CA and records
 * each status event as a string. Tests then poll with WaitUntilAsync rather than sleep. Addresses,
 * routes and DNS settings are checked through the device's registrations in the static
 * SdpProxyWrapper.Gateways. The class shares the "VPN device" collection with GatewayTests, so
 * xUnit does not run their tests in parallel.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Nodes;
using Collective;
using Shared.Client.Logic.Components.VpnDriver.Contracts;
using Shared.Proxy;
using Shared.Utility.Json;
using Shared.Vpn;
using Xunit;

namespace Program.Tests;

/// <summary>
/// The VPN device against the gateway stand-in on loopback. Site names are unique per test, as the
/// proxy stand-in's gateways are process-wide.
/// </summary>
[Collection("VPN device")]
public class ProxyVpnDeviceTests
{
    /// <summary>
    /// Static initializers run in textual order, so Ca exists before CaPem and P12 are derived from
    /// it.
    /// </summary>
    private static readonly CollectiveCa Ca = new();
    private static readonly string CaPem = Ca.Pem;
    private static readonly string P12 = CreateClientP12();

    [Fact]
    public async Task DeployedSiteComesUpWithItsAddressesAndRoutesUntilLogout()
    {
        using var gateway = new GatewayServer(Ca);
        var settings = new RecordingProxyAutoConfig();
        // Unlike the Site helper, this site also sets an IPv6 address and an excluded route.
        var (device, statuses) = await DeployAsync(settings, new VpnSite
        {
            Name = "deployed", Ip4 = "100.64.0.7", Ip6 = "fd00::7", Routes = ["10.0.0.0/8", "fd10::/64"], ExcludedRoutes = ["10.9.0.0/16"],
            Gateways = [Gateway("gw", gateway.Port)],
        });

        // Status entries read "site status gatewayId", so this waits until the site is up on
        // gateway "gw".
        await WaitUntilAsync(() => Latest(statuses, "deployed") == "deployed up gw");
        var registered = Registered("deployed");
        Assert.Equal(("100.64.0.7", "fd00::7"), (registered.Ip4, registered.Ip6));
        Assert.Equal(("100.64.0.7", "fd00::7"), (device.Ip4, device.Ip6));
        await WaitUntilAsync(() => registered.Routes.SetEquals(["10.0.0.0/8", "fd10::/64"]) && registered.ExcludedRoutes.SetEquals(["10.9.0.0/16"]));
        Assert.Equal(["10.0.0.53"], registered.Proxy.DnsServers);
        Assert.Equal(["corp.example", "lab.example"], registered.Proxy.DnsSearchDomains);

        // Logout takes effect at once: the latest status is disconnected, the registration is gone
        // and the original proxy object is applied again. The gateway's tunnels close some time
        // later.
        device.Logout();
        Assert.StartsWith("deployed disconnected", Latest(statuses, "deployed"));
        Assert.DoesNotContain(SdpProxyWrapper.Gateways.Values, g => g.Name == "deployed");
        Assert.Same(settings.Original, settings.Applied);
        await WaitUntilAsync(() => gateway.Tunnels.Length == 0);

        // A deployment with no site has none to wait for.
        await Task.Run(() => device.DeployAsync(Serializer.ToJson(new VpnDeployment { Sites = [] }), P12, CaPem)).WaitAsync(TimeSpan.FromSeconds(10));
        Assert.False(device.IsRedeploying);
    }

    [Fact]
    public async Task CompressedControlMessageGoesOutAndItsAnswerComesBack()
    {
        var (device, reply, gateway) = await StartEchoAsync("echo");
        var errors = new ConcurrentQueue<string?>();
        // Receives the site id of a message addressed to a site that is not deployed.
        device.OnControlChannelErrorReceived += errors.Enqueue;

        // 300 random bytes, base64-encoded into the single parameter. The echo returns it
        // unchanged, paired with the sending site's id.
        var message = Message(300);
        device.SendToServer(new VpnDriverControlChannelMessageContract { SiteId = "echo", Message = message });
        Assert.Equal(("echo", message.ToJsonString()), await reply.Task.WaitAsync(TimeSpan.FromSeconds(10)));

        device.SendToServer(new VpnDriverControlChannelMessageContract { SiteId = "not-deployed", Message = message });
        Assert.Equal(["not-deployed"], errors);
        device.Logout();
        gateway.Dispose();
    }

    [Fact]
    public async Task MessageOver64KiBGoesOutAndComesBackInFragments()
    {
        var (device, reply, gateway) = await StartEchoAsync("fragments");

        // 150,000 random bytes encode to 200,000 base64 characters, well over 64 KiB, so the
        // message has to be split in both directions.
        var message = Message(150_000);
        device.SendToServer(new VpnDriverControlChannelMessageContract { SiteId = "fragments", Message = message });
        Assert.Equal(("fragments", message.ToJsonString()), await reply.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        device.Logout();
        gateway.Dispose();
    }

    [Fact]
    public async Task RoutesPacketsReplaceTheDynamicRoutes()
    {
        using var gateway = new GatewayServer(Ca);
        var (device, _) = await DeployAsync(new NullProxyAutoConfig(), Site("routed", Gateway("gw", gateway.Port)));
        var registered = Registered("routed");
        var tunnel = gateway.Tunnels.Single();

        // Over 100 bytes, so packed; loopback and an IPv6 route without a site IPv6 address are skipped.
        var routes = Enumerable.Range(1, 20).Select(i => $"192.168.{i}.0/24").ToList();
        tunnel.SendRoutes([.. routes, "127.0.0.0/8", "fd00::/64"]);
        await WaitUntilAsync(() => registered.Routes.SetEquals([.. routes, "10.0.0.0/8"]));

        // A later routes packet replaces the earlier dynamic routes, while the static route stays.
        // An excluded packet sets ExcludedRoutes.
        tunnel.SendRoutes(["192.168.1.0/24"]);
        tunnel.SendRoutes(["192.168.1.128/25"], excluded: true);
        await WaitUntilAsync(() => registered.Routes.SetEquals(["192.168.1.0/24", "10.0.0.0/8"]) && registered.ExcludedRoutes.SetEquals(["192.168.1.128/25"]));
        device.Logout();
    }

    [Fact]
    public async Task GatewayPickSkipsDeadAndLessHealthyGateways()
    {
        using var fallback = new GatewayServer(Ca);
        using var a = new GatewayServer(Ca);
        using var b = new GatewayServer(Ca);
        // Starting and stopping a listener yields a loopback port with nothing listening on it.
        var closed = new TcpListener(IPAddress.Loopback, 0);
        closed.Start();
        closed.Stop();
        // "weighted" pairs the dead gateway at weight 1 with "fallback" at weight 0. "health" has
        // two gateways of equal weight.
        var (device, statuses) = await DeployAsync(new NullProxyAutoConfig(),
            Site("weighted", Gateway("dead", ((IPEndPoint)closed.LocalEndpoint).Port, 1), Gateway("fallback", fallback.Port, 0)),
            Site("health", Gateway("a", a.Port, 1), Gateway("b", b.Port, 1)));

        // The weighted pick tries the dead gateway first; once it failed, only the unweighted one is left.
        await WaitUntilAsync(() => Latest(statuses, "weighted") == "weighted up fallback");
        var weighted = device.GetProxySiteByVpnId(SdpProxyWrapper.Gateways.Single(g => g.Value.Name == "weighted").Key);
        // Index 0 is "dead", in deployment order. A DeadAt other than MinValue shows it was marked
        // as failed.
        Assert.NotEqual(DateTime.MinValue, weighted.Gateways[0].DeadAt);

        await WaitUntilAsync(() => Latest(statuses, "health").StartsWith("health up"));
        // Whichever gateway was picked sends the app health report, after which the device moves
        // to the other one.
        var (current, other) = Latest(statuses, "health") == "health up a" ? (a, "b") : (b, "a");
        current.Tunnels.Single().SendAppHealth(10, 5);
        await WaitUntilAsync(() => Latest(statuses, "health") == "health up " + other);
        device.Logout();
    }

    [Fact]
    public async Task ClosedTunnelReconnects()
    {
        using var gateway = new GatewayServer(Ca);
        var opened = 0;
        // Counts tunnel openings, so 2 means exactly one reconnect after the close.
        gateway.TunnelOpened += _ => Interlocked.Increment(ref opened);
        var (device, statuses) = await DeployAsync(new NullProxyAutoConfig(), Site("reconnecting", Gateway("gw", gateway.Port)));
        await WaitUntilAsync(() => Latest(statuses, "reconnecting") == "reconnecting up gw");

        gateway.Tunnels.Single().Close();
        // The trailing space matches a disconnected entry with an empty gateway id.
        await WaitUntilAsync(() => statuses.Contains("reconnecting disconnected "));
        await WaitUntilAsync(() => opened == 2 && Latest(statuses, "reconnecting") == "reconnecting up gw");
        device.Logout();
    }

    /// <summary>
    /// A loopback TLS gateway with weight 1 unless another weight is given.
    /// </summary>
    private static VpnGateway Gateway(string id, int port, int weight = 1) =>
        new() { Id = id, Hostname = "127.0.0.1", Port = port, Protocol = "tls", Weight = weight };

    private static VpnSite Site(string name, params VpnGateway[] gateways) =>
        new() { Name = name, Ip4 = "100.64.0.9", Routes = ["10.0.0.0/8"], EntitlementBasedRouting = true, Gateways = [.. gateways] };

    /// <summary>
    /// A JSON-RPC echo request whose single parameter is base64 of size random bytes, so its length
    /// is 4 × ceil(size / 3).
    /// </summary>
    private static JsonObject Message(int size) =>
        new() { ["jsonrpc"] = "2.0", ["method"] = "echo", ["params"] = new JsonArray(Convert.ToBase64String(RandomNumberGenerator.GetBytes(size))) };

    /// <summary>
    /// Deploys the sites and records every status event as "site status gatewayId".
    /// </summary>
    private static async Task<(ProxyVpnDevice, ConcurrentQueue<string>)> DeployAsync(IProxyAutoConfig settings, params VpnSite[] sites)
    {
        var device = await ProxyVpnDevice.CreateAsync(settings);
        var statuses = new ConcurrentQueue<string>();
        // Each event lists every site's status, not only the one that changed. Latest picks the
        // newest entry for a site.
        device.OnSiteStatusChanged += (all, _, _) =>
        {
            foreach (var status in all.Statuses)
            {
                statuses.Enqueue($"{status.Key} {status.Value.Status} {status.Value.GatewayId}");
            }
        };
        // These DNS servers and search domains apply to the whole deployment, not to any one site.
        var deployment = new VpnDeployment { Sites = [.. sites], DnsServers = ["10.0.0.53"], SearchDomains = ["corp.example", "dns.server.10.0.0.54.lab.example"] };
        await device.DeployAsync(Serializer.ToJson(deployment), P12, CaPem);
        return (device, statuses);
    }

    /// <summary>
    /// A deployed site whose gateway answers each message with the same message.
    /// </summary>
    private static async Task<(ProxyVpnDevice, TaskCompletionSource<(string, string)>, GatewayServer)> StartEchoAsync(string site)
    {
        var gateway = new GatewayServer(Ca);
        // Answers each message with the same JSON on the tunnel it came in on.
        gateway.MessageReceived += (tunnel, json) => tunnel.SendMessage(json);
        var (device, _) = await DeployAsync(new NullProxyAutoConfig(), Site(site, Gateway("gw", gateway.Port)));
        var reply = new TaskCompletionSource<(string, string)>();
        // TrySetResult keeps only the first reply. Later ones are ignored.
        device.OnControlChannelMessageReceived += (from, message) => reply.TrySetResult((from, message!.ToJsonString()));
        return (device, reply, gateway);
    }

    /// <summary>
    /// Matching the site name plus a space keeps one site from matching another whose name starts
    /// the same way. Returns "" when the site has no entry yet.
    /// </summary>
    private static string Latest(ConcurrentQueue<string> statuses, string site) => statuses.LastOrDefault(s => s.StartsWith(site + " ")) ?? "";

    /// <summary>
    /// Single throws unless exactly one gateway is registered under that site name.
    /// </summary>
    private static SdpProxyWrapper.Gateway Registered(string site) => SdpProxyWrapper.Gateways.Values.Single(g => g.Name == site);

    /// <summary>
    /// Fails the test if the condition does not hold within 10 seconds.
    /// </summary>
    private static async Task WaitUntilAsync(Func<bool> condition) => Assert.True(await SessionTests.UntilAsync(condition, 10));

    /// <summary>
    /// A client certificate from the CA, as the VPN certificate arrives: base64 PKCS#12, no password.
    /// </summary>
    private static string CreateClientP12()
    {
        using var key = RSA.Create(2048);
        using var issued = Ca.IssueCertificate("CN=Test Client", key, false);
        // The key is attached before export, so the PKCS#12 holds the private key, and no password
        // is set.
        return Convert.ToBase64String(issued.CopyWithPrivateKey(key).Export(X509ContentType.Pkcs12));
    }

    private sealed class RecordingProxyAutoConfig : IProxyAutoConfig
    {
        /// <summary>
        /// GetOsProxyConfig always returns Original and SetOsProxyConfig keeps only the last value.
        /// So Assert.Same(Original, Applied) shows the same object was applied back.
        /// </summary>
        public readonly OsProxyConfig Original = new();
        public OsProxyConfig? Applied;

        public OsProxyConfig GetOsProxyConfig() => Original;

        public void SetOsProxyConfig(OsProxyConfig config) => Applied = config;
    }
}
