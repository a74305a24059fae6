/*
 * Puts the SAML response the redirect brought into the /authentication/ body that the base
 * provider builds.
 */
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;

namespace Shared.Client.Logic.IdentityProviders;

/// <summary>
/// Sign-in through a SAML identity provider.
/// </summary>
public class SamlProvider(string? name) : ExternalIdentityProvider(name)
{
    public override LoginContract CreateAuthenticationContract(DeviceInfo deviceInfo)
    {
        var contract = base.CreateAuthenticationContract(deviceInfo);
        // Null before a redirect arrives and after DiscardToken.
        contract.SamlResponse = Token;
        return contract;
    }
}
