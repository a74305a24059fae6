using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.IdentityProviders;
using Shared.Debug;
using Shared.Utility.Json;

namespace Shared.Client.Logic.Components.Setup;

/// <summary>
/// The profile store behind SetupLogic: the profiles and the pending admin profile configurations
/// as JSON files in the data folder, the CA certificates in secure storage. It feeds the session
/// collection, which holds the profile list and the selection.
/// </summary>
public class Setup(string dataFolder, ISecureStorage secureStorage, SessionCollection sessionCollection)
{
    private readonly string _profilesPath = Path.Combine(dataFolder, "profiles.json");
    private readonly string _profileConfigurationsPath = Path.Combine(dataFolder, "profile-configurations.json");

    /// <summary>
    /// False while no profile can be selected, so the business loop stays in setup.
    /// </summary>
    public bool Created => sessionCollection.Profiles.Any();

    public bool Loading { get; set; }

    public string? ErrorMessage { get; set; }

    public IEnumerable<Profile?> Profiles => sessionCollection.Profiles;

    public Profile? SelectedProfile => sessionCollection.SelectedProfile;

    public async Task PreloadAsync()
    {
        Loading = true;
        sessionCollection.SetProfiles(await FetchAllProfilesAsync().ConfigureAwait(false));
    }

    /// <summary>
    /// Selects the stored profile; it is queued again even when it is already selected.
    /// </summary>
    public async Task SetProfileAsync(string profileId)
    {
        var profile = (await FetchAllProfilesAsync().ConfigureAwait(false)).FirstOrDefault(profile => profile.ExtractedId == profileId);
        if (profile == null)
        {
            Log.Warn($"Profile '{profileId}' is not stored.");
            return;
        }

        SetProfile(profile);
    }

    public void SetProfile(Profile profile)
    {
        sessionCollection.QueueSessionSelection(profile);
    }

    /// <summary>
    /// Brings one stored profile into the session collection, as PreloadAsync does for all.
    /// </summary>
    public void SynchronizeProfile(Profile profile)
    {
        sessionCollection.SetProfiles([.. sessionCollection.Profiles.Where(stored => stored.ExtractedId != profile.ExtractedId), profile]);
    }

    public void AcceptUserApproval()
    {
        Log.Info("The user approved the setup.");
    }

    /// <summary>
    /// The profiles' sign-ins no longer keep their credentials.
    /// </summary>
    public Task ClearRememberMeAsync()
    {
        foreach (var provider in sessionCollection.Profiles.Select(profile => profile.IdentityProvider).OfType<CredentialProvider>())
        {
            provider.RememberMe = false;
        }

        return Task.CompletedTask;
    }

    public async Task<Profile?> FindProfileAsync(Uri controllerUrl, string? identityProviderName)
    {
        return (await FetchAllProfilesAsync().ConfigureAwait(false)).FirstOrDefault(profile => profile.ControllerUrl?.Url == controllerUrl &&
            string.Equals(profile.IdentityProvider?.Name, identityProviderName, StringComparison.OrdinalIgnoreCase));
    }

    public async Task<IList<Profile>> FetchAllProfilesAsync()
    {
        return await ReadAsync<List<Profile>>(_profilesPath).ConfigureAwait(false) ?? [];
    }

    /// <summary>
    /// Replaces the stored profile of the same id. The CA certificate, when given, is kept under
    /// the controller host, where later initialisations of that controller look for it.
    /// </summary>
    public async Task StoreProfileAsync(Profile profile, string? caCertificate = null)
    {
        if (caCertificate != null)
        {
            await secureStorage.StoreCaCertificateAsync(profile.ControllerUrl!.Url!.Host, caCertificate).ConfigureAwait(false);
        }

        var profiles = await FetchAllProfilesAsync().ConfigureAwait(false);
        await WriteAsync(_profilesPath, profiles.Where(stored => stored.ExtractedId != profile.ExtractedId).Append(profile).ToList()).ConfigureAwait(false);
    }

    public async Task RemoveProfileAsync(Profile profile)
    {
        var profiles = (await FetchAllProfilesAsync().ConfigureAwait(false)).Where(stored => stored.ExtractedId != profile.ExtractedId).ToList();
        await WriteAsync(_profilesPath, profiles).ConfigureAwait(false);
        sessionCollection.SetProfiles(profiles);
        sessionCollection.QueueSessionRemoval(profile);
    }

    public async Task<Dictionary<ConfiguringCollectiveIdentifier, List<string>>> GetAndDeleteProfileConfigurationsAsync()
    {
        var configurations = await ReadProfileConfigurationsAsync().ConfigureAwait(false);
        await DeleteProfileConfigurationsAsync().ConfigureAwait(false);
        return configurations;
    }

    /// <summary>
    /// Kept until applied; a later configuration of the same collective replaces it.
    /// </summary>
    public async Task StoreProfileConfigurationAsync(ConfiguringCollectiveIdentifier configuringCollective, List<string> profiles)
    {
        var configurations = await ReadProfileConfigurationsAsync().ConfigureAwait(false);
        configurations[configuringCollective] = profiles;
        await WriteAsync(_profileConfigurationsPath, configurations.ToList()).ConfigureAwait(false);
    }

    public Task DeleteProfileConfigurationsAsync()
    {
        File.Delete(_profileConfigurationsPath);
        return Task.CompletedTask;
    }

    /// <summary>
    /// The collective's profiles become the user's own.
    /// </summary>
    public Task RemoveConfiguringCollectiveForCaFingerprintAsync(string caFingerprint)
    {
        return UpdateProfilesAsync(profile =>
        {
            if (profile.ConfiguringCollective == caFingerprint) profile.ConfiguringCollective = null;
        });
    }

    public Task MigrateProfilesCaFingerprintsAsync(string currentFingerprint, string nextFingerprint)
    {
        return UpdateProfilesAsync(profile =>
        {
            if (string.Equals(profile.CaFingerprint, currentFingerprint, StringComparison.OrdinalIgnoreCase)) profile.CaFingerprint = nextFingerprint;
            if (profile.ConfiguringCollective == currentFingerprint) profile.ConfiguringCollective = nextFingerprint;
        });
    }

    /// <summary>
    /// The sessions of the selected profile's group.
    /// </summary>
    public IEnumerable<ISessionLogic> GetSessionsForCurrentProfile()
    {
        return SelectedProfile != null && sessionCollection.TryGetSessionLogics(SelectedProfile, out var sessions) ? sessions : [];
    }

    public void ResetAllUnavailableAtForCurrentProfileGroup()
    {
        foreach (var session in GetSessionsForCurrentProfile())
        {
            session.UnavailableAt = default;
        }
    }

    /// <summary>
    /// Drops the profiles and their sessions from memory; the next load reads them again.
    /// </summary>
    public Task ReloadProfilesForWebAsync()
    {
        foreach (var profile in sessionCollection.Profiles)
        {
            sessionCollection.QueueSessionRemoval(profile);
        }

        sessionCollection.SetProfiles([]);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Changes the stored profiles and the loaded ones, which the sessions share, alike.
    /// </summary>
    private async Task UpdateProfilesAsync(Action<Profile> update)
    {
        var profiles = await FetchAllProfilesAsync().ConfigureAwait(false);
        foreach (var profile in profiles.Concat(sessionCollection.Profiles))
        {
            update(profile);
        }

        await WriteAsync(_profilesPath, profiles).ConfigureAwait(false);
    }

    private async Task<Dictionary<ConfiguringCollectiveIdentifier, List<string>>> ReadProfileConfigurationsAsync()
    {
        var entries = await ReadAsync<List<KeyValuePair<ConfiguringCollectiveIdentifier, List<string>>>>(_profileConfigurationsPath).ConfigureAwait(false);
        return new Dictionary<ConfiguringCollectiveIdentifier, List<string>>(entries ?? []);
    }

    private static async Task<T?> ReadAsync<T>(string path)
    {
        return File.Exists(path) ? Serializer.ToObject<T>(await File.ReadAllTextAsync(path).ConfigureAwait(false)) : default;
    }

    private static Task WriteAsync(string path, object value)
    {
        return File.WriteAllTextAsync(path, value.ToJson(Serializer.IndentedJson));
    }
}
