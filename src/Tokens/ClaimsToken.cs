using System.Text.Json.Serialization;

namespace Shared.Client.Tokens;

/// <summary>
/// The controller-issued user claims token: parsed here, verified by the controller and gateways.
/// </summary>
public class ClaimsToken(string token, ClaimsInfo info)
{
    public string Token { get; } = token;

    public ClaimsInfo Info { get; } = info;
}

public record ClaimsInfo
{
    [JsonPropertyName("jti")]
    public string? TokenId { get; init; }

    [JsonPropertyName("exp")]
    public long Expiration { get; init; }

    public string? Username { get; init; }

    public string? DistinguishedName { get; init; }
}
