namespace Shared.Client.Logic.Components.UserAction.Types.Otp;

/// <summary>
/// The user's answer to an enter-password remedy: a password, a SAML response, an OIDC token or
/// signed data (base64).
/// </summary>
public class EnterPasswordInfo
{
    public RemedyProperties? RemedyProperties { get; init; }

    public string? SamlToken { get; init; }

    public string? IdToken { get; init; }

    public string? SignedData { get; init; }

    public string? Password { get; init; }
}
