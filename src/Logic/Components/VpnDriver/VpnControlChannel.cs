using System.Text.Json.Nodes;
using System.Threading.Channels;
using Shared.Base.Stream.Interfaces;
using Shared.Client.Logic.Components.VpnDriver.Contracts;
using Shared.Vpn;

namespace Shared.Client.Logic.Components.VpnDriver;

/// <summary>
/// The text channel to a site's gateway through the VPN device: connected while the site is up,
/// closed for good when it goes down or a message cannot be sent.
/// </summary>
public sealed class VpnControlChannel(string siteId, IVpnDevice device, Action<VpnControlChannel> onDispose) : ITextMessageCommunication
{
    private readonly Channel<string> _received = Channel.CreateUnbounded<string>();

    public string SiteId => siteId;

    public bool Connected { get; private set; }

    public bool Closed { get; private set; }

    public void Open()
    {
        Connected = !Closed;
    }

    public void Close()
    {
        Closed = true;
        Connected = false;
        _received.Writer.TryComplete();
    }

    public void Receive(string message)
    {
        _received.Writer.TryWrite(message);
    }

    public async ValueTask<string?> ReceiveAsync(CancellationToken cancellationToken)
    {
        return await _received.Reader.WaitToReadAsync(cancellationToken).ConfigureAwait(false) && _received.Reader.TryRead(out var message) ? message : null;
    }

    public void Send(string message)
    {
        device.SendToServer(new VpnDriverControlChannelMessageContract { SiteId = siteId, Message = JsonNode.Parse(message) });
    }

    public void Dispose()
    {
        Close();
        onDispose(this);
    }
}
