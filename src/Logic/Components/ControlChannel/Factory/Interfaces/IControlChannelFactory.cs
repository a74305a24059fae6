using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Logic.Components.Gateway.Interfaces;

namespace Shared.Client.Logic.Components.ControlChannel.Factory.Interfaces;

/// <summary>
/// Makes a gateway's control channel client, a fresh one for each connection.
/// </summary>
public interface IControlChannelFactory
{
    IControlChannelClient CreateControlChannelClient(IGatewayLogic gatewayLogic);

    /// <summary>
    /// Releases what the last client needed beside itself.
    /// </summary>
    void CleanUp();
}
