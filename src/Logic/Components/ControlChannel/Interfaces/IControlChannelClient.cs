using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.Components.ControlChannel.Interfaces;

/// <summary>
/// The control channel to one gateway. The Begin calls return at once; their handler holds the
/// gateway's answer once it came.
/// </summary>
public interface IControlChannelClient : IDisposable
{
    Connection Connection { get; }

    IControlChannelRequestHandler BeginLogin(ClaimsToken claimsToken, DeviceClaimsToken deviceClaimsToken, EntitlementToken entitlementToken);

    IControlChannelRequestHandler BeginUpdateTokens(ClaimsToken? claimsToken, DeviceClaimsToken? deviceClaimsToken, EntitlementToken? entitlementToken);

    void BeginSendUnreachableSites(List<SiteIdentifier> unreachableSites);
}
