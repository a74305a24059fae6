/*
 * Adds username and password to the sign-in contract the base provider builds.
 */
using System.Text.Json.Serialization;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.IdentityProviders.Interfaces;

namespace Shared.Client.Logic.IdentityProviders;

/// <summary>
/// Sign-in with username and password.
/// </summary>
public class CredentialProvider(string? name) : IdentityProvider(name), IRememberMe
{
    /// <summary>
    /// Kept out of JSON, so the credentials are not serialized with the provider.
    /// </summary>
    [JsonIgnore]
    public Credentials? Credentials { get; set; }

    [JsonIgnore]
    public bool RememberMe { get; set; }

    /// <summary>
    /// With no credentials set, both the username and the password stay null.
    /// </summary>
    public override LoginContract CreateAuthenticationContract(DeviceInfo deviceInfo)
    {
        var contract = base.CreateAuthenticationContract(deviceInfo);
        contract.Username = Credentials?.Username;
        contract.Password = Credentials?.Password;
        return contract;
    }
}

public class Credentials
{
    public string? Username { get; set; }

    public string? Password { get; set; }
}
