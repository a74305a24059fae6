namespace Shared.Client.Logic.IdentityProviders.Interfaces;

/// <summary>
/// A sign-in whose credentials the user asked to keep.
/// </summary>
public interface IRememberMe
{
    bool RememberMe { get; }
}
