/*
 * Chooses the localized authentication-failure text by login method: the base class returns the
 * credentials message, and each subclass overrides it with the certificate, SAML or OIDC message.
 */
using Shared.Debug;
using Shared.Utility.Json;

namespace Shared.Client.Resources;

/// <summary>
/// The property is virtual, so a caller holding the base type still gets the subclass text.
/// </summary>
public class AuthenticationDisplayMessages
{
    public virtual string AuthenticationFailed => DisplayMessages.CredentialsFailed;
}

public class CertificateAuthenticationDisplayMessages : AuthenticationDisplayMessages
{
    public override string AuthenticationFailed => DisplayMessages.CertificateFailed;
}

public class SamlAuthenticationDisplayMessages : AuthenticationDisplayMessages
{
    public override string AuthenticationFailed => DisplayMessages.SamlFailed;
}

public class OidcAuthenticationDisplayMessages : AuthenticationDisplayMessages
{
    public override string AuthenticationFailed => DisplayMessages.OidcFailed;
}
