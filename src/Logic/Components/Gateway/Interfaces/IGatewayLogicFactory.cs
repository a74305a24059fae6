using Shared.Client.Logic.Components.ClientApps;

namespace Shared.Client.Logic.Components.Gateway.Interfaces;

public interface IGatewayLogicFactory
{
    /// <summary>
    /// Null when the site's entitlement token lists no gateway of that name.
    /// </summary>
    IGatewayLogic? CreateGatewayLogic(string siteId, string gatewayName, string debugName, ClientAppSource clientAppSource);
}
