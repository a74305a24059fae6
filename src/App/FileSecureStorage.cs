/*
 * Keeps every secret as a string in one in-memory dictionary, its keys a kind prefix plus a host,
 * name, profile id or identity provider name. The file is read once at construction and rewritten
 * whole after each change. Fetches only read the dictionary; stores, removals, the CA migration,
 * blob loads and wipes change it under a lock on the dictionary and then save. Every method
 * finishes synchronously and returns a completed task.
 */
using System.Text.Json;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.IdentityProviders;
using Shared.Utility.Json;

namespace Shared.Client.App;

/// <summary>
/// ISecureStorage as one JSON file (name to value) in the data folder.
/// </summary>
public class FileSecureStorage : ISecureStorage
{
    private const string CaPrefix = "ca:";
    private const string NextCaPrefix = "next-ca:";
    private const string ClientCertificatePrefix = "client-certificate:";
    private const string OnBoardingCookiePrefix = "on-boarding-cookie:";
    private const string CredentialsPrefix = "credentials:";
    private const string OidcRefreshTokenPrefix = "oidc-refresh-token:";

    private readonly string _path;
    private readonly Dictionary<string, string> _values;

    public FileSecureStorage(string dataFolder)
    {
        Directory.CreateDirectory(dataFolder);
        _path = Path.Combine(dataFolder, "secure-storage.json");
        // After this read the dictionary is the only source; the file is only written.
        _values = File.Exists(_path) ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(_path))! : new();
    }

    /// <summary>
    /// throwIfNotStoredInSystem is not used here, and a null host gives the key "ca:" alone.
    /// </summary>
    public Task<string?> FetchCaCertificateAsync(string? host, bool throwIfNotStoredInSystem) => Fetch(CaPrefix + host);

    public Task StoreCaCertificateAsync(string host, string certificate) => Store(CaPrefix + host, certificate);

    public Task<string?> FetchNextCaCertificateAsync(string host) => Fetch(NextCaPrefix + host);

    public Task StoreNextCaCertificateAsync(string host, string certificate) => Store(NextCaPrefix + host, certificate);

    /// <summary>
    /// Promotes the next CA to the current one and renames the on-boarding cookies, all under one
    /// lock and with one save.
    /// </summary>
    public Task MigrateNextCaCertificateAsync(string host, string previousPrefix, string nextPrefix)
    {
        lock (_values)
        {
            // With no next CA stored, the current CA stays as it was.
            if (_values.Remove(NextCaPrefix + host, out var nextCa))
            {
                _values[CaPrefix + host] = nextCa;
            }

            // ToList copies the matching keys first, since the loop removes and adds entries; a
            // renamed key is also never matched again. Example: previousPrefix "old", nextPrefix
            // "new" turns "on-boarding-cookie:old1" into "on-boarding-cookie:new1".
            foreach (var key in _values.Keys.Where(key => key.StartsWith(OnBoardingCookiePrefix + previousPrefix)).ToList())
            {
                _values.Remove(key, out var cookie);
                _values[OnBoardingCookiePrefix + nextPrefix + key[(OnBoardingCookiePrefix + previousPrefix).Length..]] = cookie!;
            }

            Save();
        }

        return Task.CompletedTask;
    }

    public Task<string?> FetchClientCertificateAsync(string? name) => Fetch(ClientCertificatePrefix + name);

    public Task StoreClientCertificateAsync(string? name, string certificate) => Store(ClientCertificatePrefix + name, certificate);

    /// <summary>
    /// Removal is a Store of null.
    /// </summary>
    public Task RemoveClientCertificateAsync(string name) => Store(ClientCertificatePrefix + name, null);

    public Task<string?> FetchOnBoardingCookieAsync(string key) => Fetch(OnBoardingCookiePrefix + key);

    public Task StoreOnBoardingCookieAsync(string key, string? cookie) => Store(OnBoardingCookiePrefix + key, cookie);

    /// <summary>
    /// Raised only by SaveFromBlobAsync, after the new contents are saved; WipeAsync does not raise
    /// it.
    /// </summary>
    public event Action? OnReload;

    /// <summary>
    /// Credentials are kept as JSON text, written with ToJson and read back with
    /// Serializer.ToObject.
    /// </summary>
    public async Task<Credentials?> FetchCredentialsAsync(string profileId) => Serializer.ToObject<Credentials>(await Fetch(CredentialsPrefix + profileId));

    public Task StoreCredentialsAsync(string profileId, Credentials credentials) => Store(CredentialsPrefix + profileId, credentials.ToJson());

    public Task RemoveCredentialsAsync(string profileId) => Store(CredentialsPrefix + profileId, null);

    /// <summary>
    /// Only removal is offered for OIDC refresh tokens; nothing in this class stores one.
    /// </summary>
    public Task RemoveOidcRefreshTokenAsync(string identityProviderName) => Store(OidcRefreshTokenPrefix + identityProviderName, null);

    /// <summary>
    /// The blob must be a JSON object of strings; it replaces every entry instead of merging.
    /// </summary>
    public Task SaveFromBlobAsync(string blob)
    {
        ReplaceAll(JsonSerializer.Deserialize<Dictionary<string, string>>(blob)!);
        OnReload?.Invoke();
        return Task.CompletedTask;
    }

    public Task WipeAsync()
    {
        ReplaceAll([]);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Copies the entries into _values, which stays the same object because it is also the lock.
    /// </summary>
    private void ReplaceAll(Dictionary<string, string> values)
    {
        lock (_values)
        {
            _values.Clear();
            foreach (var (key, value) in values)
            {
                _values[key] = value;
            }

            Save();
        }
    }

    private Task<string?> Fetch(string key)
    {
        lock (_values)
        {
            return Task.FromResult(_values.GetValueOrDefault(key));
        }
    }

    /// <summary>
    /// A null value removes the entry.
    /// </summary>
    private Task Store(string key, string? value)
    {
        lock (_values)
        {
            if (value == null)
            {
                _values.Remove(key);
            }
            else
            {
                _values[key] = value;
            }

            Save();
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Called only while holding the lock on _values, so two saves never write the file at once.
    /// </summary>
    private void Save()
    {
        File.WriteAllText(_path, JsonSerializer.Serialize(_values));
    }
}
