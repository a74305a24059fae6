using System.Text.Json.Serialization;
using Shared.Client.Logic.Components.Sites.Types;

namespace Shared.Client.Logic.Components.ControlChannel.Contracts;

/// <summary>
/// The wire names of the client's calls to its gateway. Login and update-tokens take a
/// TokensContract and answer true; unreachable-sites is a notification with an
/// UnreachableSitesContract.
/// </summary>
public static class ControlChannelCalls
{
    public const string Login = "login";
    public const string UpdateTokens = "update-tokens";
    public const string UnreachableSites = "unreachable-sites";
}

/// <summary>
/// The JSON-RPC error codes a gateway answers login and update-tokens with.
/// </summary>
public enum ControlChannelErrorCode
{
    ClaimsTokenInvalid = 1001,
    NewClaimsTokenRequired = 1002,
    NewEntitlementTokenRequired = 1003,
    SessionNotFound = 1004,
    ApiVersionIncompatible = 1005,
    InvalidDeviceClaims = 1006,
}

/// <summary>
/// The tokens of login (all of them) and update-tokens (those that changed), as JWTs.
/// </summary>
public class TokensContract
{
    [JsonPropertyName("claimsToken")]
    public string? ClaimsToken { get; set; }

    [JsonPropertyName("untrustedClaimsToken")]
    public string? UntrustedClaimsToken { get; set; }

    [JsonPropertyName("entitlementToken")]
    public string? EntitlementToken { get; set; }

    [JsonPropertyName("apiVersion")]
    public int? ApiVersion { get; set; }
}

public class UnreachableSitesContract
{
    [JsonPropertyName("sites")]
    public List<SiteIdentifier> Sites { get; set; } = [];
}
