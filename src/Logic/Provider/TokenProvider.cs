/*
 * Holds one session's claims token, authentication data and authorization data, with chained
 * setters. Setting AuthenticationData sets ClaimsToken, which marks the claims token valid, or
 * clears the authentication data on null, and then raises OnClaimsTokenUpdated. Setting
 * AuthorizationData marks the entitlement tokens valid and raises OnEntitlementTokensUpdated
 * without awaiting it. UpdateTokenId turns a token id and its time left into Expiring or Expired,
 * and a change into Expired raises OnClaimsTokenExpired.
 */
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Tokens;
using Shared.Debug;

namespace Shared.Client.Logic.Provider;

/// <summary>
/// The tokens of one session. Setting the authentication data sets its claims token too; setting
/// the authorization data marks the entitlement tokens valid.
/// </summary>
public class TokenProvider : ITokenProvider
{
    private ClaimsToken? _claimsToken;
    private AuthenticationData? _authenticationData;
    private AuthorizationData? _authorizationData;
    private TokenValidity _claimsTokenValidity;

    public event Action<AuthenticationData?>? OnClaimsTokenUpdated;

    public event Action? OnClaimsTokenExpired;

    public event Func<AuthorizationData?, Task>? OnEntitlementTokensUpdated;

    public event Action? OnGatewaysUpdated;

    public (string DebugName, string Id, string Hostname, string Path)? SendLogs { get; set; }

    public ClaimsToken? ClaimsToken
    {
        get => _claimsToken;
        set
        {
            _claimsToken = value;
            if (value == null)
            {
                // A null token therefore always leaves the authentication data null, and the
                // handlers below receive null.
                _authenticationData = null;
            }
            else
            {
                ClaimsTokenValidity = TokenValidity.Valid;
            }

            // Raised on every set; setting a token directly passes whatever authentication data is
            // held, which may be older than the token.
            OnClaimsTokenUpdated?.Invoke(_authenticationData);
        }
    }

    public AuthenticationData? AuthenticationData
    {
        get => _authenticationData;
        set
        {
            _authenticationData = value;
            // The field is set first so that the ClaimsToken setter hands this new data to
            // OnClaimsTokenUpdated.
            ClaimsToken = value?.ClaimsToken;
        }
    }

    public AuthorizationData? AuthorizationData
    {
        get => _authorizationData;
        set
        {
            _authorizationData = value;
            if (value != null)
            {
                EntitlementTokensValidity = TokenValidity.Valid;
            }

            // The handlers read this property, so it is set first; the setter cannot await them.
            var handlers = OnEntitlementTokensUpdated;
            if (handlers != null)
            {
                _ = RaiseEntitlementTokensUpdatedAsync(handlers, value);
            }
        }
    }

    public TokenValidity ClaimsTokenValidity
    {
        get => _claimsTokenValidity;
        set
        {
            // Only a change into Expired raises the event; setting Expired twice raises it once.
            var wasExpired = _claimsTokenValidity == TokenValidity.Expired;
            _claimsTokenValidity = value;
            if (value == TokenValidity.Expired && !wasExpired)
            {
                OnClaimsTokenExpired?.Invoke();
            }
        }
    }

    public TokenValidity EntitlementTokensValidity { get; set; }

    public EntitlementToken? GetEntitlementToken(string siteName)
    {
        return _authorizationData?.Tokens.Find(token => token.SiteInfo.Name == siteName);
    }

    /// <summary>
    /// Marks the claims or entitlement token of that id for renewal: expired with no time left,
    /// else expiring, which has the controller logic renew it now. False for an id not current.
    /// </summary>
    public bool UpdateTokenId(string? tokenId, int timeLeft)
    {
        // For example, timeLeft 30 gives Expiring, while 0 or -5 gives Expired.
        var validity = timeLeft > 0 ? TokenValidity.Expiring : TokenValidity.Expired;
        if (tokenId != null && tokenId == _claimsToken?.Info.TokenId)
        {
            ClaimsTokenValidity = validity;
            return true;
        }

        // A single entitlement token with the id sets the one validity shared by all of them.
        if (tokenId == null || _authorizationData?.Tokens.Exists(token => token.TokenInfo.TokenId == tokenId) != true)
        {
            return false;
        }

        EntitlementTokensValidity = validity;
        return true;
    }

    public bool RefreshClaimsToken(string tokenId)
    {
        // Passes timeLeft 1 so that the claims token is marked Expiring, which asks for renewal.
        return tokenId == _claimsToken?.Info.TokenId && UpdateTokenId(tokenId, 1);
    }

    public void GatewaysUpdated()
    {
        OnGatewaysUpdated?.Invoke();
    }

    public void CleanUp()
    {
        // Clearing authentication also clears the claims token and raises OnClaimsTokenUpdated
        // with null.
        AuthorizationData = null;
        AuthenticationData = null;
    }

    private static async Task RaiseEntitlementTokensUpdatedAsync(Func<AuthorizationData?, Task> handlers, AuthorizationData? value)
    {
        try
        {
            // Handlers start only after this yields, so none of them runs inside the setter's
            // call.
            await Task.Yield();
            await AsyncEvent.InvokeAsync(handlers, value).ConfigureAwait(false);
        }
        catch (Exception e)
        {
            Log.Error($"Handling new entitlement tokens failed: {e.Message}");
        }
    }
}
