using Shared.Base.Types;
using Shared.Client.Logic.Components.Sites.Types;

namespace Shared.Client.Logic.Components.Gateway.Interfaces;

/// <summary>
/// The control channel to the gateway of one site, moved on a step by each Process call.
/// </summary>
public interface IGatewayLogic : IDisposable
{
    string GatewayName { get; }

    /// <summary>
    /// Not connected, or with tokens or unreachable sites still to send.
    /// </summary>
    bool NeedsUpdate { get; }

    void Process(Time currentTime);

    /// <summary>
    /// Has the next pass log in again.
    /// </summary>
    void ForceReconnect();

    void NotifySitesUnreachableUpdated(IEnumerable<SiteIdentifier> unreachableSites);
}
