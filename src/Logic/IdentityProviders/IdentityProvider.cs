using System.Text.Json.Serialization;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;

namespace Shared.Client.Logic.IdentityProviders;

/// <summary>
/// A sign-in method of a profile: it builds the /authentication/ body.
/// Stored with its profile, its kind named as in ProviderNameObject.Type.
/// </summary>
[JsonDerivedType(typeof(CredentialProvider), "Credentials")]
[JsonDerivedType(typeof(SamlProvider), "Saml")]
[JsonDerivedType(typeof(OidcProvider), "Oidc")]
[JsonDerivedType(typeof(CertificateIdentityProvider), "Certificate")]
public abstract class IdentityProvider(string? name)
{
    public string? Name { get; } = name;

    public static IdentityProvider CreateDefaultProviderFromContract(ProviderNameObject contract)
    {
        return contract.Type switch
        {
            "Saml" => new SamlProvider(contract.Name),
            "Oidc" => new OidcProvider(contract.Name),
            "Certificate" => new CertificateIdentityProvider(contract.Name),
            _ => new CredentialProvider(contract.Name),
        };
    }

    public virtual LoginContract CreateAuthenticationContract(DeviceInfo deviceInfo)
    {
        return new LoginContract { ProviderName = Name, DeviceInfo = deviceInfo };
    }

    /// <summary>
    /// Drops a one-time token (SAML response, OIDC token) after it was used.
    /// </summary>
    public virtual void DiscardToken(bool authenticationFailed)
    {
    }

    public override string ToString()
    {
        return $"{GetType().Name} '{Name}'";
    }
}
