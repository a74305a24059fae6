using System.Text.Json.Serialization;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;

namespace Shared.Client.Logic.IdentityProviders;

/// <summary>
/// Sign-in in the browser: without a token the controller answers with the identity provider's
/// link, and the provider's redirect brings the token to the program's loopback listener.
/// </summary>
public abstract class ExternalIdentityProvider(string? name) : IdentityProvider(name)
{
    /// <summary>
    /// The one-time token the redirect brought.
    /// </summary>
    [JsonIgnore]
    public string? Token { get; set; }

    [JsonIgnore]
    public string? RedirectUrl { get; set; }

    [JsonIgnore]
    public bool ForceAuthentication { get; set; }

    public override LoginContract CreateAuthenticationContract(DeviceInfo deviceInfo)
    {
        var contract = base.CreateAuthenticationContract(deviceInfo);
        contract.RedirectUrl = RedirectUrl;
        contract.ForceAuthentication = ForceAuthentication;
        return contract;
    }

    public override void DiscardToken(bool authenticationFailed)
    {
        Token = null;
    }
}
