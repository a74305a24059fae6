namespace Shared.Client.Logic.Components.Controller.Contracts;

/// <summary>
/// The controller's description of an identity provider.
/// </summary>
public class ProviderNameObject
{
    public string? Name { get; set; }

    /// <summary>
    /// "Credentials" or "Saml".
    /// </summary>
    public string? Type { get; set; }
}
