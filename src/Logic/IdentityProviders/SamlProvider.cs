namespace Shared.Client.Logic.IdentityProviders;

/// <summary>
/// Sign-in through a SAML identity provider.
/// </summary>
public class SamlProvider(string? name) : IdentityProvider(name);
