using Shared.Client.Logic.IdentityProviders;

namespace Shared.Client.App.Interfaces;

/// <summary>
/// Secrets of the program: CA and client certificates by controller, on-boarding cookies, the
/// credentials remembered for a profile.
/// </summary>
public interface ISecureStorage
{
    Task<string?> FetchCaCertificateAsync(string? host, bool throwIfNotStoredInSystem);

    Task StoreCaCertificateAsync(string host, string certificate);

    Task<string?> FetchNextCaCertificateAsync(string host);

    Task StoreNextCaCertificateAsync(string host, string certificate);

    /// <summary>
    /// The next CA becomes the host's CA, and keys under the previous CA's prefix move to the next one's.
    /// </summary>
    Task MigrateNextCaCertificateAsync(string host, string previousPrefix, string nextPrefix);

    Task<string?> FetchClientCertificateAsync(string? name);

    Task StoreClientCertificateAsync(string? name, string certificate);

    Task RemoveClientCertificateAsync(string name);

    Task<string?> FetchOnBoardingCookieAsync(string key);

    Task StoreOnBoardingCookieAsync(string key, string? cookie);

    /// <summary>
    /// Raised when the storage was replaced from outside, so the profiles are read again.
    /// </summary>
    event Action? OnReload;

    Task<Credentials?> FetchCredentialsAsync(string profileId);

    Task StoreCredentialsAsync(string profileId, Credentials credentials);

    Task RemoveCredentialsAsync(string profileId);

    Task RemoveOidcRefreshTokenAsync(string identityProviderName);

    /// <summary>
    /// Replaces the whole storage with a blob of the UI's, as the web client keeps it.
    /// </summary>
    Task SaveFromBlobAsync(string blob);

    Task WipeAsync();
}
