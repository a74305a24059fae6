using Collective;
using Shared.Base.Types;
using Shared.Client.App;
using Shared.Client.DeviceClaims;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.Components.Setup;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.Factory;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Resources;
using Shared.Utility.Json;
using Xunit;

namespace Program.Tests;

/// <summary>
/// IClassFixture gives every test of this class the same CollectiveFixture instance.
/// </summary>
public class SetupTests(CollectiveFixture collective) : IClassFixture<CollectiveFixture>
{
    /// <summary>
    /// Settings, secure storage, Setup and SetupLogic over one data folder, joined as the program joins them.
    /// </summary>
    private sealed class SetupWorld
    {
        public SetupWorld(string dataFolder)
        {
            Settings = FileSettingsManager.Load(dataFolder);
            Storage = new FileSecureStorage(dataFolder);
            // Sessions has a property initializer, which runs before this constructor body, so it
            // is already set when handed to Setup.
            Setup = new Setup(dataFolder, Storage, Sessions);
            // The login API is built through a factory each time SetupLogic asks for one, over the
            // same storage and Setup.
            Logic = new SetupLogic(Setup, Settings, () => ControllerLoginApiFactory.Create(Storage, new SystemInformationProvider(), Setup, 10));
        }

        public FileSettingsManager Settings { get; }
        public FileSecureStorage Storage { get; }
        public SessionCollection Sessions { get; } = new();
        public Setup Setup { get; }
        public SetupLogic Logic { get; }

        /// <summary>
        /// One pass of the business loop in its setup state.
        /// </summary>
        public Task<bool> ProcessAsync() => Logic.ProcessAsync(Time.GetTimeInSecondsSinceStart());

        /// <summary>
        /// The step must already be started by the caller; the pass lets it complete before it is
        /// awaited.
        /// </summary>
        public async Task<T> RunAsync<T>(Task<T> step)
        {
            await ProcessAsync();
            return await step;
        }
    }

    private static string NewDataFolder() => Directory.CreateTempSubdirectory().FullName;

    private string ProfileUrl(string extra = "") =>
        CollectiveProgram.ProfileUrl(collective.Url.Url!.GetLeftPart(UriPartial.Authority), collective.Server.Ca.Fingerprint, "local") + extra;

    /// <summary>
    /// Returns the message of the ErrorMessageException that creating a profile from url must
    /// raise; the test fails if none is thrown.
    /// </summary>
    private static async Task<string> ErrorAsync(SetupWorld world, string url) =>
        (await Assert.ThrowsAsync<ErrorMessageException>(() => world.RunAsync(world.Logic.CreateNewProfileAsync(url)))).Message;

    [Fact]
    public async Task AProfileFromTheStandInsUrlIsStoredSelectedAndFoundAfterARestartAndAMalformedOneIsRefused()
    {
        var dataFolder = NewDataFolder();
        var world = new SetupWorld(dataFolder);
        // A new folder has no profile, so the pass returns false.
        Assert.False(await world.ProcessAsync());

        var profile = await world.RunAsync(world.Logic.CreateNewProfileAsync(ProfileUrl()));
        Assert.Equal("127.0.0.1-local", profile.ExtractedId);
        Assert.Same(profile, world.Setup.SelectedProfile);
        // Creating a profile queues both its addition and its selection on the session collection.
        Assert.True(world.Sessions.TryDequeueSessionAddition(out var added) && added == profile);
        Assert.True(world.Sessions.TryDequeueSessionSelection(out var selected) && selected == profile);
        Assert.Equal(collective.Server.Ca.Pem, await world.Storage.FetchCaCertificateAsync("127.0.0.1", false));
        Assert.True(await world.ProcessAsync());

        // A plain string, an http URL and a controller URL with only an identity provider are each
        // refused, leaving the single profile.
        Assert.Equal(DisplayMessages.InvalidControllerUrl, await ErrorAsync(world, "not a url"));
        Assert.Equal(DisplayMessages.UnsupportedUrl, await ErrorAsync(world, ProfileUrl().Replace("https:", "http:")));
        Assert.Equal(DisplayMessages.InvalidControllerUrl, await ErrorAsync(world, collective.Url.Url + "?identityProvider=local"));
        Assert.Single(world.Setup.Profiles);

        // The restart reads the selected profile, the settings' profile id and its identity
        // provider back from the folder.
        var restarted = new SetupWorld(dataFolder);
        Assert.True(await restarted.ProcessAsync());
        var reloaded = restarted.Setup.SelectedProfile!;
        Assert.Equal("127.0.0.1-local", reloaded.ExtractedId);
        Assert.Equal("127.0.0.1-local", restarted.Settings.Profile);
        Assert.Equal(profile.ControllerUrl!.Url, reloaded.ControllerUrl!.Url);
        Assert.Equal("local", Assert.IsType<CredentialProvider>(reloaded.IdentityProvider).Name);
    }

    [Fact]
    public async Task RemovedProfilesLeaveTheStoreAndWithTheLastOneSetupIsNoLongerCreated()
    {
        var world = new SetupWorld(NewDataFolder());
        // Both creations are queued before the single pass that completes them.
        var first = world.Logic.CreateNewProfileAsync(ProfileUrl("&profileName=first"));
        var second = world.Logic.CreateNewProfileAsync(ProfileUrl("&profileName=second"));
        await world.ProcessAsync();

        // Removal is not awaited; it takes effect in the next pass, which still returns true while
        // "first" remains.
        world.Logic.RemoveProfileAsync(await second);
        Assert.True(await world.ProcessAsync());
        Assert.Equal(["first"], (await world.Logic.ListProfilesAsync()).Select(profile => profile.ExtractedId));

        world.Logic.RemoveProfileAsync(await first);
        // With the last profile removed the pass returns false.
        Assert.False(await world.ProcessAsync());
        Assert.Empty(await world.Logic.ListProfilesAsync());
        Assert.Empty(world.Setup.Profiles);

        // A web reload drops a queued creation, whose task then ends.
        var dropped = world.Logic.CreateNewProfileAsync(ProfileUrl("&profileName=dropped"));
        world.Logic.ReloadProfilesForWebAsync();
        await world.ProcessAsync();
        // TaskCanceledException also satisfies ThrowsAnyAsync; a TimeoutException from the
        // five-second wait would fail it.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => dropped.WaitAsync(TimeSpan.FromSeconds(5)));
        Assert.Empty(await world.Logic.ListProfilesAsync());
    }

    [Fact]
    public async Task DefaultProfilesAndTheControllerUrlOfTheSettingsAreSetUpAtFirstStart()
    {
        var dataFolder = NewDataFolder();
        // Written before loading so the first start finds one valid default profile, one invalid
        // entry and a controller URL.
        File.WriteAllText(Path.Combine(dataFolder, "settings.json"),
            new { DefaultProfiles = new[] { ProfileUrl("&profileName=first"), "not a url" }, ControllerUrl = ProfileUrl() }.ToJson());
        var world = new SetupWorld(dataFolder);

        // The invalid default only sets the error message; the valid default is added before the
        // controller URL's profile, which becomes selected.
        Assert.True(await world.ProcessAsync());
        Assert.True(world.Logic.WillMigrate);
        Assert.Equal(["first", "127.0.0.1-local"], world.Setup.Profiles.Select(profile => profile!.ExtractedId));
        Assert.Equal("127.0.0.1-local", world.Setup.SelectedProfile?.ExtractedId);
        Assert.Equal(DisplayMessages.InvalidControllerUrl, world.Setup.ErrorMessage);
    }

    [Fact]
    public async Task AnAdminProfileConfigurationAddsAdoptsUpdatesAndRemovesProfiles()
    {
        var world = new SetupWorld(NewDataFolder());
        var fingerprint = collective.Server.Ca.Fingerprint;
        // Identifies the configuring collective by its CA fingerprint and host.
        var configuringCollective = new ConfiguringCollectiveIdentifier(fingerprint, "127.0.0.1");
        // Added by the user: one with the configured identity provider, one under a configured name with another.
        await world.RunAsync(world.Logic.CreateNewProfileAsync(ProfileUrl()));
        // Stored directly under the name "shared" with a different identity provider, "other".
        await world.Setup.StoreProfileAsync(new Profile("shared", collective.Url, fingerprint, new CredentialProvider("other")));

        // Kept on disk when not applied at once.
        var configuration = new ProfileSettingsContract
        {
            ControlledByAdmin = true,
            Profiles = [ProfileUrl(), ProfileUrl("&profileName=shared"), ProfileUrl("&profileName=new"), "not a url"]
        };
        // With false the configuration is kept on disk, which returns true, and applying from disk
        // then runs in the next pass.
        Assert.True(await world.Logic.HandleProfileConfigurationAsync(configuration, configuringCollective, false));
        var applying = world.Logic.ApplyProfileConfigurationsFromDiskAsync();
        await world.ProcessAsync();
        await applying;
        var profiles = await world.Logic.ListProfilesAsync();
        // The user's profile is adopted, "shared" is updated, "new" is added and the invalid entry
        // is skipped; all now carry the fingerprint and the "local" provider.
        Assert.Equal(["127.0.0.1-local", "new", "shared"], profiles.Select(profile => profile.ExtractedId).Order());
        Assert.All(profiles, profile => Assert.Equal((fingerprint, "local"), (profile.ConfiguringCollective, profile.IdentityProvider?.Name)));
        Assert.Equal(DisplayMessages.ProfilesControlledByAdmin, await ErrorAsync(world, ProfileUrl("&profileName=mine")));

        // Applied at once, a list holding only "new" removes the others, returns false, and stores
        // the SPA key from the URL.
        configuration.Profiles = [ProfileUrl("&profileName=new&spaName=knock&spaKey=key")];
        var handling = world.Logic.HandleProfileConfigurationAsync(configuration, configuringCollective, true);
        await world.ProcessAsync();
        Assert.False(await handling);
        Assert.Equal("key", Assert.Single(await world.Logic.ListProfilesAsync()).ControllerUrl?.Spa?.Key);

        // The collective hands control back: its profiles become the user's.
        Assert.False(await world.Logic.HandleProfileConfigurationAsync(new ProfileSettingsContract(), configuringCollective, true));
        Assert.Null(Assert.Single(await world.Logic.ListProfilesAsync()).ConfiguringCollective);
        Assert.Empty(world.Settings.ProfilesControlledByAdminCollectives);
    }
}
