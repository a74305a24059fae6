namespace Shared.Client.Logic.Components.Controller.Contracts;

/// <summary>
/// The controller's description of an identity provider.
/// </summary>
public class ProviderNameObject
{
    public string? Name { get; set; }

    /// <summary>
    /// "Credentials", "Saml", "Oidc" or "Certificate".
    /// </summary>
    public string? Type { get; set; }
}
