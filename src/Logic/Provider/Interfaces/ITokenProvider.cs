using Shared.Client.Tokens;

namespace Shared.Client.Logic.Provider.Interfaces;

/// <summary>
/// The tokens of one session, with events for those that react to them.
/// </summary>
public interface ITokenProvider
{
    ClaimsToken? ClaimsToken { get; set; }

    AuthenticationData? AuthenticationData { get; set; }

    AuthorizationData? AuthorizationData { get; set; }

    TokenValidity ClaimsTokenValidity { get; set; }

    TokenValidity EntitlementTokensValidity { get; set; }

    event Action<AuthenticationData?> OnClaimsTokenUpdated;

    event Action OnClaimsTokenExpired;

    event Func<AuthorizationData?, Task> OnEntitlementTokensUpdated;

    event Action OnGatewaysUpdated;

    /// <summary>
    /// Logs a gateway asked for, saved and waiting to be uploaded to the controller.
    /// </summary>
    (string DebugName, string Id, string Hostname, string Path)? SendLogs { get; set; }

    EntitlementToken? GetEntitlementToken(string siteName);

    bool UpdateTokenId(string? tokenId, int timeLeft);

    bool RefreshClaimsToken(string tokenId);

    void GatewaysUpdated();

    void CleanUp();
}
