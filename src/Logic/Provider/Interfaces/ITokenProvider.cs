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

    void CleanUp();
}
