/*
 * Builds the parts of one control channel connection from values captured in the constructor. The
 * status provider is created with each client and is the only part the factory keeps, so CleanUp
 * can dispose it later. The receiver is wrapped in an RPC service and paired with a text channel
 * for siteId, which the VPN communication factory opens anew on each call. Callers are expected to
 * call CleanUp when a connection ends.
 */
using Shared.Base.Stream.Interfaces;
using Shared.Client.Logic.Components.ClientApps;
using Shared.Client.Logic.Components.ControlChannel.Factory.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Logic.Components.Gateway.Interfaces;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Debug;
using Shared.Extensions;

namespace Shared.Client.Logic.Components.ControlChannel.Factory;

/// <summary>
/// Builds each connection of one gateway: the receiver of its notifications, the watch on its
/// site's VPN connection, and the client over the site's text channel.
/// </summary>
public class ControlChannelFactory(
    int? apiVersion,
    string siteId,
    string gatewayName,
    string debugName,
    ITextMessageCommunicationFactory vpnCommunicationFactory,
    IRemedyConsumer remedyConsumer,
    ISiteStatusProvider siteStatusProvider,
    ITokenProvider tokenProvider,
    ClientAppSource clientAppSource,
    LogPackageHandler logPackageHandler) : IControlChannelFactory
{
    /// <summary>
    /// Null until the first client is created and again after CleanUp.
    /// </summary>
    private ControlChannelStatusProvider? _statusProvider;

    public IControlChannelClient CreateControlChannelClient(IGatewayLogic gatewayLogic)
    {
        Log.Debug(debugName.CreateCallerLog($"Opening the control channel to '{gatewayName}'."));
        // Replaces the field on each call, so CleanUp only reaches the provider of the latest
        // client.
        _statusProvider = new ControlChannelStatusProvider(siteId, debugName, gatewayLogic, siteStatusProvider);
        var receiver = new ControlChannelReceiver(siteId, debugName, remedyConsumer, tokenProvider, clientAppSource, logPackageHandler);
        // The apiVersion may be null and is passed on to the client unchanged.
        return new ControlChannelClient(vpnCommunicationFactory.Create(siteId), new ControlChannelClientRpcService(receiver), apiVersion, debugName);
    }

    public void CleanUp()
    {
        _statusProvider?.Dispose();
        // Clearing the field makes a second CleanUp a no-op.
        _statusProvider = null;
    }
}
