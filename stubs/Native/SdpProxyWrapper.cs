// Stand-in for the native local proxy library behind the sdp_proxy_* calls (HTTP proxy, PAC
// server, DNS rewriter). It keeps the gateways, routes and DNS settings it is given, reads each
// registered tunnel and hands its control packets to the ctrl callback, and reports a closed
// tunnel to the close callback. It binds no port, serves no PAC and forwards no traffic.
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Runtime.InteropServices;
using Shared.Ssl;

namespace Shared.Proxy;

public static class SdpProxyWrapper
{
    public delegate void VpnCtrlCallback(long id, IntPtr buf, int len, IntPtr param);

    public delegate void VpnCloseCallback(long id, IntPtr param);

    public delegate void ProxyLogCallback(string message, int level);

    public delegate void ProxyErrorCallback(string message, IntPtr param);

    public delegate void ProxyPacCallback(string pacurl);

    internal sealed class Proxy
    {
        public readonly ManualResetEventSlim Stopped = new();
        public ImmutableList<string> DnsServers = [];
        public ImmutableList<string> DnsSearchDomains = [];
        public string? DnsRewriter;
    }

    internal sealed class Gateway(Proxy proxy, string name, string ip4, string ip6, uint tunnel)
    {
        public readonly Proxy Proxy = proxy;
        public readonly string Name = name;
        public readonly string Ip4 = ip4;
        public readonly string Ip6 = ip6;
        public readonly uint Tunnel = tunnel;
        public ImmutableHashSet<string> Routes = [];
        public ImmutableHashSet<string> ExcludedRoutes = [];
    }

    private static readonly ConcurrentDictionary<IntPtr, Proxy> _proxies = new();
    private static long _lastId;

    /// <summary>The registered gateways of every proxy, by id; ids are never reused.</summary>
    internal static ImmutableDictionary<long, Gateway> Gateways = ImmutableDictionary<long, Gateway>.Empty;

    public static IntPtr sdp_proxy_new()
    {
        var p = (IntPtr)Interlocked.Increment(ref _lastId);
        _proxies[p] = new Proxy();
        return p;
    }

    public static void sdp_proxy_set_listen_host(IntPtr p, string host) { }

    public static void sdp_proxy_set_pac_listen_host(IntPtr p, string host) { }

    public static void sdp_proxy_set_listen_port_range(IntPtr p, ushort port, sbyte count) { }

    public static void sdp_proxy_set_pac_listen_port_range(IntPtr p, ushort port, sbyte count) { }

    public static void sdp_proxy_set_logcallback(IntPtr p, ProxyLogCallback callback, int level) { }

    public static void sdp_proxy_set_errorcallback(IntPtr p, ProxyErrorCallback callback, IntPtr param) { }

    public static void sdp_proxy_set_paccallback(IntPtr p, ProxyPacCallback callback) { }

    public static void sdp_proxy_set_current_pac_script(IntPtr p, string script) { }

    public static void sdp_proxy_update_current_pac_script(IntPtr p, string script) { }

    public static void sdp_proxy_set_default_proxy(IntPtr p, string hostPort) { }

    public static void sdp_proxy_add_noproxy_regexp(IntPtr p, string pattern) { }

    /// <summary>
    /// Blocks until sdp_proxy_stop; the tunnels are read on a thread of their own each.
    /// </summary>
    public static int sdp_proxy_run(IntPtr p)
    {
        _proxies[p].Stopped.Wait();
        return 0;
    }

    public static void sdp_proxy_stop(IntPtr p) => _proxies[p].Stopped.Set();

    public static void sdp_proxy_free(IntPtr p) => _proxies.TryRemove(p, out _);

    /// <summary>
    /// Drops the proxy's gateways with their routes, and its DNS settings, without close callbacks.
    /// </summary>
    public static void sdp_proxy_reset(IntPtr p)
    {
        var proxy = _proxies[p];
        ImmutableInterlocked.Update(ref Gateways, gateways => gateways.RemoveRange(gateways.Where(g => g.Value.Proxy == proxy).Select(g => g.Key)));
        proxy.DnsServers = [];
        proxy.DnsSearchDomains = [];
        proxy.DnsRewriter = null;
    }

    public static long sdp_proxy_add_gateway(IntPtr p, string name, string ip4, string ip6, uint tunnel, VpnCtrlCallback ctrl, IntPtr ctrlParam, VpnCloseCallback close, IntPtr closeParam)
    {
        var id = Interlocked.Increment(ref _lastId);
        ImmutableInterlocked.TryAdd(ref Gateways, id, new Gateway(_proxies[p], name, ip4, ip6, tunnel));
        new Thread(() => ReadTunnel(id, tunnel, ctrl, ctrlParam, close, closeParam)) { IsBackground = true }.Start();
        return id;
    }

    /// <summary>
    /// Hands each control packet of the tunnel to ctrl while the gateway is registered, and calls
    /// close once if the tunnel ends while it still is.
    /// </summary>
    private static void ReadTunnel(long id, uint tunnel, VpnCtrlCallback ctrl, IntPtr ctrlParam, VpnCloseCallback close, IntPtr closeParam)
    {
        while (SslWrapper.ReadPacket(tunnel) is { } packet)
        {
            if (!Gateways.ContainsKey(id))
            {
                return;
            }
            if (packet[0] != 250)
            {
                continue;
            }
            var pinned = GCHandle.Alloc(packet, GCHandleType.Pinned);
            try
            {
                ctrl(id, pinned.AddrOfPinnedObject(), packet.Length, ctrlParam);
            }
            finally
            {
                pinned.Free();
            }
        }
        if (Gateways.ContainsKey(id))
        {
            close(id, closeParam);
        }
    }

    /// <summary>
    /// Unregisters the gateway with no close callback; closing its tunnel is the caller's part.
    /// </summary>
    public static void sdp_proxy_del_gateway(IntPtr p, long id) => ImmutableInterlocked.TryRemove(ref Gateways, id, out _);

    public static void sdp_proxy_add_route(IntPtr p, string address, string prefix, long id) => UpdateGateway(id, g => ImmutableInterlocked.Update(ref g.Routes, r => r.Add(address + "/" + prefix)));

    public static void sdp_proxy_del_route(IntPtr p, string address, string prefix, long id) => UpdateGateway(id, g => ImmutableInterlocked.Update(ref g.Routes, r => r.Remove(address + "/" + prefix)));

    public static void sdp_proxy_add_excluded_route(IntPtr p, string address, string prefix, long id) => UpdateGateway(id, g => ImmutableInterlocked.Update(ref g.ExcludedRoutes, r => r.Add(address + "/" + prefix)));

    public static void sdp_proxy_del_excluded_route(IntPtr p, string address, string prefix, long id) => UpdateGateway(id, g => ImmutableInterlocked.Update(ref g.ExcludedRoutes, r => r.Remove(address + "/" + prefix)));

    private static void UpdateGateway(long id, Action<Gateway> update)
    {
        if (Gateways.TryGetValue(id, out var gateway))
        {
            update(gateway);
        }
    }

    public static void sdp_proxy_add_dns_server(IntPtr p, string ip) => ImmutableInterlocked.Update(ref _proxies[p].DnsServers, s => s.Add(ip));

    public static void sdp_proxy_add_dns_search_domain(IntPtr p, string domain) => ImmutableInterlocked.Update(ref _proxies[p].DnsSearchDomains, s => s.Add(domain));

    /// <summary>
    /// Keeps the rewriter's default servers and its "dns.server.&lt;ip&gt;.&lt;domain&gt;" entries as given.
    /// </summary>
    public static void sdp_proxy_setup_dns_rewriter(IntPtr p, string defaultServersCsv, string customDomainsCsv) => _proxies[p].DnsRewriter = defaultServersCsv + ";" + customDomainsCsv;
}
