using System.Text.Json.Serialization;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;

namespace Shared.Client.Logic.IdentityProviders;

/// <summary>
/// Sign-in through an OpenID Connect identity provider: the token is the authorization code.
/// </summary>
public class OidcProvider(string? name) : ExternalIdentityProvider(name)
{
    [JsonIgnore]
    public string? State { get; set; }

    public override LoginContract CreateAuthenticationContract(DeviceInfo deviceInfo)
    {
        var contract = base.CreateAuthenticationContract(deviceInfo);
        contract.AuthorizationCode = Token;
        contract.State = State;
        return contract;
    }
}
