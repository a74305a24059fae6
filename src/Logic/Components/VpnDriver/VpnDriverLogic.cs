using System.Collections.Concurrent;
using System.Text.Json.Nodes;
using Shared.Base.Stream.Interfaces;
using Shared.Base.Types;
using Shared.Client.Logic.Provider;
using Shared.Debug;
using Shared.Proxy;
using Shared.Vpn;

namespace Shared.Client.Logic.Components.VpnDriver;

/// <summary>
/// Owns the VPN device: deploys the sites the site status provider builds, undeploys them while
/// suspended, hands the device's statuses on, and carries each site's control channel.
/// </summary>
public class VpnDriverLogic : ITextMessageCommunicationFactory, IAsyncDisposable
{
    private readonly IVpnDevice _device;
    private readonly SiteStatusProvider _siteStatusProvider;
    private readonly Action<bool, string?, string?> _onNewVpnStatus;
    private readonly ConcurrentDictionary<string, VpnControlChannel> _channels = new();
    private HashSet<string> _upSites = [];
    private (string Deployment, string? P12, string? Ca)? _deployed;
    private Task? _deploying;

    /// <summary>
    /// Seconds without traffic through the device; the proxy device does not report them.
    /// </summary>
    public event Action<uint>? OnNetworkIdleStatus;

    public LogicStatus Status => _deploying is { IsCompleted: false } ? LogicStatus.Working : LogicStatus.Idle;

    /// <param name="onNewVpnStatus">Told whether any site is up, with the device's addresses.</param>
    public VpnDriverLogic(IVpnDevice device, SiteStatusProvider siteStatusProvider, Action<bool, string?, string?> onNewVpnStatus)
    {
        _device = device;
        _siteStatusProvider = siteStatusProvider;
        _onNewVpnStatus = onNewVpnStatus;
        _device.OnSiteStatusChanged += HandleSiteStatusChanged;
        _device.OnControlChannelMessageReceived += HandleControlChannelMessage;
        _device.OnControlChannelErrorReceived += HandleControlChannelError;
    }

    /// <summary>
    /// A deployment runs in the background, as the device returns only once a site connected; a
    /// suspension does not wait for it, as the session processes the driver once when it suspends.
    /// </summary>
    public Task ProcessAsync(Time currentTime)
    {
        var config = _siteStatusProvider.Suspended ? null : _siteStatusProvider.SiteConfig;
        if (_deploying is { IsCompleted: false } && config != null)
        {
            return Task.CompletedTask;
        }

        if (config == _deployed)
        {
            return Task.CompletedTask;
        }

        _deployed = config;
        if (config is (var deployment, var p12, var ca))
        {
            Log.Info("Deploying the sites.");
            _deploying = Task.Run(() => _device.DeployAsync(deployment, p12!, ca!));
        }
        else
        {
            Log.Info("Undeploying the sites.");
            _device.Logout();
        }

        return Task.CompletedTask;
    }

    public ITextMessageCommunication Create(string siteId)
    {
        var channel = new VpnControlChannel(siteId, _device, closed => _channels.TryRemove(KeyValuePair.Create(closed.SiteId, closed)));
        _channels[siteId] = channel;
        if (_upSites.Contains(siteId))
        {
            channel.Open();
        }

        return channel;
    }

    public Task LogExtraInfoAsync()
    {
        Log.Info($"VPN device: {(_deployed == null ? "nothing deployed" : "sites deployed")}, sites up: {string.Join(", ", _upSites)}.");
        return Task.CompletedTask;
    }

    public ValueTask DisposeAsync()
    {
        _device.Logout();
        _device.OnSiteStatusChanged -= HandleSiteStatusChanged;
        _device.OnControlChannelMessageReceived -= HandleControlChannelMessage;
        _device.OnControlChannelErrorReceived -= HandleControlChannelError;
        return ValueTask.CompletedTask;
    }

    private void HandleSiteStatusChanged(Sites.Types.Sites sites, string? ip4, string? ip6)
    {
        _upSites = sites.Statuses.Where(site => site.Value.Status == SiteConfigToDeploy.Up).Select(site => site.Key).ToHashSet();
        foreach (var channel in _channels.Values)
        {
            if (_upSites.Contains(channel.SiteId))
            {
                channel.Open();
            }
            else if (channel.Connected)
            {
                channel.Close();
            }
        }

        _siteStatusProvider.UpdateSites(sites);
        _onNewVpnStatus(_upSites.Count > 0, ip4, ip6);
    }

    private void HandleControlChannelMessage(string siteId, JsonNode? message)
    {
        if (message != null && _channels.TryGetValue(siteId, out var channel))
        {
            channel.Receive(message.ToJsonString());
        }
    }

    private void HandleControlChannelError(string? siteId)
    {
        if (siteId != null && _channels.TryGetValue(siteId, out var channel))
        {
            channel.Close();
        }
    }
}
