using System.IO.Compression;
using System.Net.Http.Json;
using Collective;
using Shared.Client.App;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Client.Logic.Components.ClientApps.Types;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Resources;
using Xunit;
using static Program.Tests.SessionTests;

namespace Program.Tests;

/// <summary>
/// What a signed-in session asks of the user, and the user's answers as the UI's calls give them,
/// against the collective stand-in: its gateway's pushes, its controller's remedies.
/// </summary>
[Collection("VPN device")]
public class UserActionTests
{
    private static readonly Guid CodeProvider = Guid.NewGuid(), PushProvider = Guid.NewGuid(), Fido2Provider = Guid.NewGuid();

    private static readonly HttpClient Http = new(new HttpClientHandler { ServerCertificateCustomValidationCallback = HttpClientHandler.DangerousAcceptAnyServerCertificateValidator });

    /// <summary>
    /// Alice signed in with her site up, on a collective with a code, a push and a FIDO2 provider.
    /// </summary>
    private sealed record Session(StandIn Collective, Client Client, string DataFolder) : IAsyncDisposable
    {
        public static async Task<Session> StartAsync(Action<StandIn>? configure = null)
        {
            var collective = await StandIn.StartAsync();
            collective.Server.Data.OtpProviders =
            [
                new() { Id = CodeProvider, Code = "123456" },
                new() { Id = PushProvider, Type = "Push", SendPassword = true },
                new() { Id = Fido2Provider, Type = "Fido2", Code = "4321" }
            ];
            configure?.Invoke(collective);
            var dataFolder = Directory.CreateTempSubdirectory().FullName;
            var session = new Session(collective, await Client.StartAsync(dataFolder, collective), dataFolder);
            await session.SignInAsync();
            return session;
        }

        public StatusProvider Status => Client.Program.StatusProvider;

        public List<T> Actions<T>() => Status.GetPendingConsumerActions().OfType<T>().ToList();

        public async Task<T> ActionAsync<T>(Func<T, bool>? match = null)
        {
            Assert.True(await UntilAsync(() => Actions<T>().Exists(action => match?.Invoke(action) ?? true)));
            return Actions<T>().First(action => match?.Invoke(action) ?? true);
        }

        public Task<bool> GatewayGotAsync(string call) => UntilAsync(() => Collective.GatewayCalls.Contains(call));

        public async Task SignInAsync()
        {
            await Client.SignInAsync("alice-password");
            Assert.True(await Client.ConnectedAsync());
            Assert.True(await GatewayGotAsync("login ok"));
        }

        public async Task PushAsync(string method, object parameters)
        {
            (await Http.PostAsJsonAsync($"{Collective.Url}/test/push/Site%20A/{method}", parameters)).EnsureSuccessStatusCode();
        }

        public async ValueTask DisposeAsync()
        {
            await Client.DisposeAsync();
            await Collective.DisposeAsync();
        }
    }

    [Fact]
    public async Task AGatewaysMessageIsAcknowledgedAndItsPasswordAndReasonRemediesGrantClaimsTheGatewayTakes()
    {
        await using var session = await Session.StartAsync();
        await session.PushAsync("display-message", new { message = "Maintenance tonight" });
        var message = await session.ActionAsync<MessageAction>();
        Assert.Equal((NotificationMessages.DisplayMessageTitle, "Maintenance tonight"), (message.Title, message.Message));
        await message.RespondAsync();
        Assert.Empty(session.Actions<MessageAction>());

        await session.PushAsync("password-authentication", new { message = "Your password again", claimSuffix = "password", providerId = Guid.NewGuid() });
        var enterPassword = await session.ActionAsync<EnterPasswordAction>();
        await enterPassword.RespondAsync(password: "wrong");
        Assert.Equal(DisplayMessages.InvalidPassword, enterPassword.ErrorMessage!.Message);
        await enterPassword.RespondAsync(password: "alice-password");
        Assert.Empty(session.Actions<EnterPasswordAction>());
        Assert.True(await session.GatewayGotAsync("update-tokens ok password"));

        await session.PushAsync("reason", new { message = "Why?", claimSuffix = "reason" });
        var reason = await session.ActionAsync<ReasonAction>();
        await reason.RespondAsync(" ");
        Assert.Equal(DisplayMessages.InvalidPassword, reason.ErrorMessage!.Message);
        await reason.RespondAsync("Release night");
        Assert.Empty(session.Actions<ReasonAction>());
        Assert.True(await session.GatewayGotAsync("update-tokens ok password reason"));
    }

    [Fact]
    public async Task AnOtpRemedyTakesACodeAPushOrAFido2PinAsItsSeedFromTheControllerSaysAndAWrongCodeKeepsIt()
    {
        await using var session = await Session.StartAsync();
        await session.PushAsync("otp-authentication", new { message = "Your code", claimSuffix = "otp", providerId = CodeProvider });
        var otp = await session.ActionAsync<OtpAction>(action => action.Seed != null);
        Assert.Equal("code", otp.Kind);
        await otp.RespondCodeAsync("000000");
        Assert.StartsWith(DisplayMessages.InvalidOtp, otp.ErrorMessage!.Message);
        Assert.Contains(otp, session.Actions<OtpAction>());
        await otp.RespondCodeAsync("123456");
        Assert.Empty(session.Actions<OtpAction>());
        Assert.True(await session.GatewayGotAsync("update-tokens ok otp"));

        // The push seed asks for the password, which the controller checks.
        await session.PushAsync("otp-authentication", new { claimSuffix = "push", providerId = PushProvider });
        var push = await session.ActionAsync<OtpAction>(action => action.Seed is PushOtp { SendPassword: true });
        await push.RespondPushAsync();
        Assert.Empty(session.Actions<OtpAction>());

        await session.PushAsync("otp-authentication", new { claimSuffix = "fido2", providerId = Fido2Provider });
        var fido2 = await session.ActionAsync<OtpAction>(action => action.Kind == "fido2");
        await fido2.RespondFido2Async();
        Assert.StartsWith(DisplayMessages.FIDO2IncorrectKeyError, fido2.ErrorMessage!.Message);
        await fido2.RespondFido2Async("4321");
        Assert.Empty(session.Actions<OtpAction>());
        Assert.True(await session.GatewayGotAsync("update-tokens ok otp push fido2"));
    }

    [Fact]
    public async Task AOneOfAlternativeStartsWhenChosenGoesBackToTheChoiceAndItsAnswerCompletesTheGroup()
    {
        await using var session = await Session.StartAsync();
        await session.PushAsync("remedy-actions-one-of", new
        {
            groupId = "access", displayName = "Access to Site A",
            actions = new object[] { new { type = "otp-authentication", claimSuffix = "otp", providerId = CodeProvider }, new { type = "reason", claimSuffix = "reason" } }
        });
        var otp = await session.ActionAsync<OtpAction>();
        var reason = await session.ActionAsync<ReasonAction>();
        Assert.Equal(("access", "access"), (otp.GroupId, reason.GroupId));
        Assert.False(await UntilAsync(() => otp.Seed != null, 1));

        otp.Activate();
        Assert.True(await UntilAsync(() => otp.Seed != null));
        reason.Activate();
        Assert.Equal((false, true), (otp.Active, reason.Active));
        reason.Deactivate();
        Assert.False(reason.Active);

        otp.Activate();
        await otp.RespondCodeAsync("000000");
        otp.Back();
        Assert.Equal((false, null, null), (otp.Active, otp.Seed, otp.ErrorMessage));

        await reason.RespondAsync("Release night");
        Assert.Empty(session.Actions<UserActionBase>());
        Assert.True(await session.GatewayGotAsync("update-tokens ok reason"));
    }

    [Fact]
    public async Task NearTheEndOfItsClaimsTokenTheSessionAsksToSignInAgainUntilANewTokenMovesTheEndAway()
    {
        await using var session = await Session.StartAsync(collective => collective.Server.Data.Users[0].ClaimsTokenMinutes = 8);
        var alice = session.Collective.Server.Data.Users[0];
        var renew = await session.ActionAsync<RenewAction>();
        Assert.Equal(NotificationMessages.ReauthenticateTitle, renew.Title);
        await renew.RespondAsync(password: "wrong");
        Assert.Equal(DisplayMessages.CredentialsFailed, renew.ErrorMessage!.Message);

        // The controller logic renews the token the gateway dropped, for an hour: the prompt goes.
        alice.ClaimsTokenMinutes = 60;
        await session.PushAsync("session-removed", new { reason = "test" });
        Assert.True(await UntilAsync(() => session.Actions<RenewAction>().Count == 0));

        alice.ClaimsTokenMinutes = 8;
        await session.PushAsync("session-removed", new { reason = "test" });
        renew = await session.ActionAsync<RenewAction>();
        alice.ClaimsTokenMinutes = 60;
        var updates = session.Collective.GatewayCalls.Count(call => call == "update-tokens ok");
        await renew.RespondAsync(password: "alice-password");
        Assert.True(await UntilAsync(() => session.Collective.GatewayCalls.Count(call => call == "update-tokens ok") > updates));
        Assert.False(await UntilAsync(() => session.Actions<RenewAction>().Count > 0, 1));
    }

    [Fact]
    public async Task TheMessageOfTheDayIsShownUntilConfirmedAndThePasswordWarningAtEachSignIn()
    {
        await using var session = await Session.StartAsync(collective =>
        {
            collective.Server.Data.MessageOfTheDay = "Welcome";
            collective.Server.Data.Users[0].PasswordWarning = new PasswordWarningContract { Message = "Your password expires soon", Expires = new DateTime(2030, 1, 1) };
        });
        var motd = await session.ActionAsync<MotdAction>();
        var warning = await session.ActionAsync<PasswordWarningAction>();
        Assert.Equal(("Welcome", true, "Your password expires soon"), (motd.Message, motd.FullScreen, warning.Message));
        await motd.RespondAsync();
        await warning.RespondAsync();
        Assert.Empty(session.Actions<MessageAction>());
        Assert.Equal("Welcome", session.Client.Program.SettingsManager.ConfirmedMessagesOfTheDay["127.0.0.1"]);

        session.Status.Logout(false);
        Assert.True(await UntilAsync(() => session.Client.LoginAction != null));
        await session.SignInAsync();
        await session.ActionAsync<PasswordWarningAction>();
        Assert.Empty(session.Actions<MotdAction>());
    }

    [Fact]
    public async Task AppsOfTheGatewayLaunchAsWeblinkOrRemoteSessionOfTheCallingLiveAppAndAFailedLaunchBecomesAnUnsupportedShortcut()
    {
        await using var session = await Session.StartAsync();
        await session.PushAsync("app-update", new
        {
            apps = new Dictionary<string, object>
            {
                ["wiki"] = new { name = "Wiki", type = "web", uri = "https://wiki.example/" },
                ["desk"] = new { name = "Desktop", type = "remote-session", uri = "rdp://10.10.0.5" },
                ["tool"] = new { name = "Tool", type = "applet", uri = "https://tool.example/app.jar" }
            }
        });
        var store = session.Status.AppShortcutStore;
        Assert.True(await UntilAsync(() => store.Shortcuts.Count == 3));
        var (weblinks, remoteSessions, liveApp) = (new List<string>(), new List<(RemoteSessionLaunchInfo, Guid?)>(), Guid.NewGuid());
        session.Status.OnSendWeblink += weblinks.Add;
        session.Status.OnSendRemoteSession += (info, instance) => remoteSessions.Add((info, instance));

        await session.Status.ActionCenter.LaunchAppShortcutAsync("wiki", liveApp);
        await session.Status.ActionCenter.LaunchAppShortcutAsync("desk", liveApp);
        session.Status.ActionCenter.CancelAppShortcut(null);
        Assert.Equal(["https://wiki.example/"], weblinks);
        Assert.Equal((new RemoteSessionLaunchInfo("desk", "Desktop", "rdp://10.10.0.5"), liveApp), Assert.Single(remoteSessions));
        Assert.Empty(session.Actions<UnsupportedShortcutAction>());

        await session.Status.ActionCenter.LaunchAppShortcutAsync("tool", liveApp);
        var unsupported = await session.ActionAsync<UnsupportedShortcutAction>();
        Assert.Equal("Site A", unsupported.Source);
        await unsupported.RespondAsync();
        Assert.Empty(session.Actions<UnsupportedShortcutAction>());
        Assert.Equal([("wiki", true, false), ("desk", true, true), ("tool", false, false)], store.Launches.Select(launch => (launch.Id, launch.Succeeded, launch.Cancelled)));
    }

    [Fact]
    public async Task SavedLogsHoldTheEntitlementsAndAppShortcutsAndAGatewaysSendLogsUploadsThemToTheController()
    {
        await using var session = await Session.StartAsync();
        Assert.Equal(["Developers"], session.Status.SessionDetailsHandler.SiteEntitlements.Single().Entitlements.Single().PolicyNames);

        var path = await session.Status.SaveLogsAsync();
        using (var zip = ZipFile.OpenRead(path))
        {
            Assert.Contains("Developers", new StreamReader(zip.GetEntry("entitlements.json")!.Open()).ReadToEnd());
            Assert.NotNull(zip.GetEntry("app-shortcuts.json"));
        }

        var id = Guid.NewGuid().ToString();
        await session.PushAsync("send-logs", new { id, hostname = "gateway-a1" });
        Assert.True(await UntilAsync(() => File.Exists(Path.Combine(Path.GetTempPath(), $"collective-logs-alice-{id}.zip"))));
    }

    [Fact]
    public async Task TheUpdateOfTheEntitlementsIsDownloadedWhenTheUserAcceptsAndARefusedDownloadShowsItsError()
    {
        await using var session = await Session.StartAsync(collective => collective.Server.Data.ClientUpdate = "client-2.0.pkg");
        var update = session.Status.AppSettings.UpdateClientData;
        Assert.True(await UntilAsync(() => session.Status.HasPendingVersionUpdate));
        Assert.EndsWith("/client-update/client-2.0.pkg", update.UpdateLink);

        session.Collective.Server.Data.ClientUpdate = "client-2.1.pkg";
        var (started, error) = await session.Status.StartUpdatingAsync();
        Assert.Equal((false, DisplayMessages.ClientUpdateServiceError, true, false), (started, error!.Message, update.HasError, update.IsClientUpdating));

        session.Collective.Server.Data.ClientUpdate = "client-2.0.pkg";
        Assert.True((await session.Status.StartUpdatingAsync()).Success);
        Assert.Equal((false, false, true), (update.HasError, update.IsDownloading, update.IsClientUpdating));
        Assert.Equal("Installer client-2.0.pkg", File.ReadAllText(Path.Combine(session.DataFolder, "client-2.0.pkg")));
    }

    [Fact]
    public async Task AnAdministratorsProfileConfigurationWaitsForTheUserAndIsAppliedOnTheAnswer()
    {
        await using var session = await Session.StartAsync(collective => collective.Server.Data.ProfileSettings = new ProfileSettingsContract
        {
            ControlledByAdmin = true, Profiles = [collective.ProfileUrl(), collective.ProfileUrl("&profileName=second")]
        });
        var update = await session.ActionAsync<ProfileConfigurationUpdateAction>();
        Assert.DoesNotContain(session.Client.Program.SessionCollection.Profiles, profile => profile.ExtractedId == "second");

        await update.RespondAsync();
        Assert.Contains(session.Client.Program.SessionCollection.Profiles, profile => profile.ExtractedId == "second");
        Assert.Empty(session.Actions<ProfileConfigurationUpdateAction>());
    }

    [Fact]
    public async Task OnTheFallbackTheUserStaysOrReconnectsToTheGroupsNormalProfile()
    {
        await using var fallback = await StandIn.StartAsync();
        var primary = await StandIn.StartAsync(ca: fallback.Server.Ca, gateways: false);
        await using var client = await Client.StartAsync();
        var status = client.Program.StatusProvider;
        var toasts = new List<(bool, ToastNotificationType)>();
        status.OnSendToastNotification += (success, type) => toasts.Add((success, type));
        await client.Program.SetupLogic.CreateNewProfileAsync(primary.ProfileUrl("&profileName=primary&groupId=g&groupWeight=2"));
        await client.Program.SetupLogic.CreateNewProfileAsync(fallback.ProfileUrl("&profileName=fallback&groupId=g&groupWeight=0"));
        await Task.Delay(1000);
        Assert.True(await UntilAsync(() => status.AppSettings.LastProfileSwitch?.SwitchingStatus == ProfileSwitching.Done));
        Assert.Equal("primary", client.Program.SessionCollection.CurrentSessionLogic?.Profile?.ExtractedId);
        var port = new Uri(primary.Url).Port;
        await primary.DisposeAsync();
        await client.SignInAsync("alice-password");
        Assert.True(await UntilAsync(() => client.Program.SessionCollection.CurrentSessionLogic?.Profile?.ExtractedId == "fallback"));
        await client.SignInAsync("alice-password");
        Assert.True(await client.ConnectedAsync());
        Assert.Equal((true, true), (status.IsSessionFallback(), status.CollectiveFailoverJustCompleted));

        // respondCancelReconnectFallbackProfile
        status.ClearCollectiveFailoverJustCompleted();
        Assert.False(status.CollectiveFailoverJustCompleted);

        // respondReconnectFallbackProfile, once the normal profile's collective is back
        await using var back = new ControllerServer(CollectiveData.Load(Path.Combine(AppContext.BaseDirectory, "collective.json")), fallback.Server.Ca);
        await back.StartAsync(port);
        status.ManuallyTriggeredFallback();
        status.ShouldAutoLogin = true;
        status.SetupLogic.ResetAllUnavailableAtForCurrentProfileGroup();
        status.SetupLogic.RefreshSelectedProfile();
        status.ClearCollectiveFailoverJustCompleted();
        Assert.True(await UntilAsync(() => client.Program.SessionCollection.CurrentSessionLogic?.Profile?.ExtractedId == "primary"));
        Assert.Equal([(true, ToastNotificationType.ProfileSwitchFailed)], toasts);
    }
}
