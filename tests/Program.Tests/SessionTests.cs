using System.Net;
using System.Net.Sockets;
using Collective;
using Shared.Client.App;
using Shared.Client.App.Connection;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Client.Logic.Components.ClientApps.Types;
using Shared.Client.Logic.Components.Ui.Extensions;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Factory;
using Shared.Client.Resources;
using Xunit;

namespace Program.Tests;

/// <summary>
/// The program as its start builds it, its business loop running, against collectives of the
/// stand-in; the tests call it as the UI's calls do.
/// </summary>
[Collection("VPN device")]
public class SessionTests
{
    private const string ProfileId = "127.0.0.1-local";

    internal sealed record StandIn(ControllerServer Server, string Url) : IAsyncDisposable
    {
        public static async Task<StandIn> StartAsync(int inactivityTimeoutMinutes = 0, CollectiveCa? ca = null, bool gateways = true)
        {
            var data = CollectiveData.Load(Path.Combine(AppContext.BaseDirectory, "collective.json"));
            // The null-forgiving operator assumes every site has a gateway list; each host is
            // rewritten so the client reaches the gateways locally.
            data.Sites.ForEach(site => site.Gateways!.ForEach(gateway => gateway.Host = "127.0.0.1"));
            // Only the first user of the data gets the inactivity timeout.
            data.Users[0].InactivityTimeoutMinutes = inactivityTimeoutMinutes;
            var server = new ControllerServer(data, ca);
            if (gateways)
            {
                GatewayControl.StartGateways(server);
            }

            return new StandIn(server, await server.StartAsync());
        }

        public IEnumerable<string> GatewayCalls => Server.Gateways.Single().Calls;

        /// <summary>
        /// extra is appended unchanged, so it must begin with "&amp;" to add query parameters, e.g.
        /// "&amp;profileName=primary&amp;groupId=g&amp;groupWeight=2".
        /// </summary>
        public string ProfileUrl(string extra = "", string identityProvider = "local") =>
            CollectiveProgram.ProfileUrl(Url, Server.Ca.Fingerprint, identityProvider) + extra;

        public ValueTask DisposeAsync() => Server.DisposeAsync();
    }

    internal sealed class Client : IAsyncDisposable
    {
        /// <summary>
        /// Starts completed so DisposeAsync can await it even if StartAsync never reached Task.Run.
        /// </summary>
        private Task _loop = Task.CompletedTask;

        public ClientComposition Program { get; private set; } = null!;

        /// <summary>
        /// Read through the userSecondsIdle callback; the inactivity test raises it to make the
        /// user look idle.
        /// </summary>
        public int SecondsIdle { get; set; }

        public ConnectionStatus Status => Program.StatusProvider.ConnectionStatus;

        /// <summary>
        /// Null while no login action is pending, which is the case once the session is connected.
        /// </summary>
        public AuthenticationLoginAction? LoginAction => Program.StatusProvider.GetPendingConsumerActions().FindFirstLoginAction();

        public static async Task<Client> StartAsync(string? dataFolder = null, StandIn? profileOf = null)
        {
            var client = new Client();
            // A fresh temp folder per client unless one is passed to survive a restart; the lambda
            // captures client, so later changes to SecondsIdle reach the program.
            client.Program = await ClientComposition.CreateAsync(dataFolder ?? Directory.CreateTempSubdirectory().FullName,
                userSecondsIdle: () => client.SecondsIdle, processLoopWait: 20);
            // The loop is started only after the business logic reports ready, and readiness with
            // AutoLogin follows it, so remembered credentials can sign in on their own after a
            // restart.
            await client.Program.BusinessLogic.WaitForReady();
            client._loop = Task.Run(client.Program.BusinessLogic.StartAsync);
            await client.Program.StatusProvider.ReadyAsync(new ReadyParams { AutoLogin = true });
            if (profileOf != null)
            {
                await client.Program.SetupLogic.CreateNewProfileAsync(profileOf.ProfileUrl());
            }

            return client;
        }

        /// <summary>
        /// As the UI's loginCredentials does, once the session shows its login action.
        /// </summary>
        public async Task<AuthenticationLoginAction> SignInAsync(string? password, bool rememberMe = false, bool useStoredCredentials = false,
            string username = "alice")
        {
            // Waits for a login action that is not processing; the assertion fails the test when
            // none appears within the poll window.
            Assert.True(await UntilAsync(() => LoginAction is { Processing: false }));
            var loginAction = LoginAction!;
            // A null password also sends a null username, the form used with useStoredCredentials.
            loginAction.LoginCredentials(password == null ? null : username, password, rememberMe, useStoredCredentials);
            return loginAction;
        }

        public Task<bool> ConnectedAsync() => UntilAsync(() => Status == ConnectionStatus.Connected);

        public Task<bool> SignedOutWithErrorAsync() => UntilAsync(() => LoginAction?.ErrorMessage != null);

        public async Task<bool> HasStoredCredentialsAsync() => await Program.SecureStorage.FetchCredentialsAsync(ProfileId) != null;

        /// <summary>
        /// Shutdown first so the loop task can end; it is awaited before the business logic is
        /// disposed beneath it.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            Program.StatusProvider.Shutdown();
            await _loop;
            await Program.BusinessLogic.DisposeAsync();
        }
    }

    /// <summary>
    /// Polls until the condition holds or the time is up, and returns the condition.
    /// </summary>
    internal static async Task<bool> UntilAsync(Func<bool> condition, double seconds = 20)
    {
        // Checks every 20 ms until the deadline and evaluates the condition once more at the end,
        // so the result is the final state: with seconds 1 a condition that never holds gives
        // false after about 50 checks.
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition() && DateTime.UtcNow < end)
        {
            await Task.Delay(20);
        }

        return condition();
    }

    [Fact]
    public async Task AWrongPasswordShowsItsErrorThenTheSessionSignsInComesUpWithItsSiteAndSuspendsAndResumes()
    {
        await using var collective = await StandIn.StartAsync();
        await using var client = await Client.StartAsync(profileOf: collective);

        // The wrong password leaves the session idle with the login action carrying the localized
        // authentication failure.
        var loginAction = await client.SignInAsync("wrong");
        Assert.True(await client.SignedOutWithErrorAsync());
        Assert.Equal(new AuthenticationDisplayMessages().AuthenticationFailed, loginAction.ErrorMessage!.Message);
        Assert.Equal(ConnectionStatus.Idle, client.Status);

        await client.SignInAsync("alice-password");
        Assert.True(await client.ConnectedAsync());
        var details = client.Program.StatusProvider.SessionDetailsHandler;
        // Both the session and one of its sites must report connected before the name, username
        // and address are compared.
        Assert.True(await UntilAsync(() => details.SessionDetails.Connected && details.Sites.Any(site => site.Connected)));
        Assert.Equal(("alice", "100.64.1.1", "Site A"), (details.SessionDetails.Username, details.SessionDetails.Ip4, details.Sites.Single().Name));
        Assert.True(await UntilAsync(() => collective.GatewayCalls.Contains("login ok")));
        Assert.Null(client.LoginAction);
        // Without rememberMe nothing is stored for the profile.
        Assert.False(await client.HasStoredCredentialsAsync());

        // Suspending marks the provider and the session details suspended and drops the
        // connection; resuming logs in at the gateway again, hence two "login ok" calls.
        await client.Program.StatusProvider.SuspendAsync();
        Assert.True(client.Program.StatusProvider.Suspended && details.SessionDetails.Suspended);
        Assert.True(await UntilAsync(() => !details.SessionDetails.Connected));
        client.Program.StatusProvider.Resume();
        Assert.True(await UntilAsync(() => details.SessionDetails.Connected && collective.GatewayCalls.Count(call => call == "login ok") == 2));
        Assert.Equal(ConnectionStatus.Connected, client.Status);
        Assert.False(details.SessionDetails.Suspended);
    }

    [Fact]
    public async Task LogoutReturnsToSigningInKeepingRememberedCredentialsForAutoLoginAfterARestartUnlessAskedToClearThem()
    {
        await using var collective = await StandIn.StartAsync();
        var dataFolder = Directory.CreateTempSubdirectory().FullName;
        AppShortcutStore shortcuts;
        await using (var client = await Client.StartAsync(dataFolder, collective))
        {
            await client.SignInAsync("alice-password", rememberMe: true);
            Assert.True(await client.ConnectedAsync());
            Assert.True(await client.HasStoredCredentialsAsync());

            // Logout(false) returns to the sign-in form with auto-login off but keeps the
            // remembered credentials.
            client.Program.StatusProvider.Logout(false);
            Assert.True(await UntilAsync(() => client.LoginAction != null));
            Assert.Equal(ConnectionStatus.Idle, client.Status);
            Assert.False(client.LoginAction!.AutoLoginOngoing);
            Assert.True(await client.HasStoredCredentialsAsync());

            await client.SignInAsync(null, useStoredCredentials: true);
            Assert.True(await client.ConnectedAsync());

            // The apps of a session that ends signed in are dropped with it.
            Assert.True(await UntilAsync(() => collective.GatewayCalls.Count(call => call == "login ok") == 2));
            await GatewayTests.PushAsync(collective, "app-update", new { apps = new Dictionary<string, object> { ["wiki"] = new { name = "Wiki" } } });
            // Captured inside the block so the same store can be inspected after the client is
            // disposed.
            shortcuts = client.Program.StatusProvider.AppShortcutStore;
            Assert.True(await UntilAsync(() => shortcuts.Shortcuts.Count > 0));
        }

        Assert.Empty(shortcuts.Shortcuts);

        // Same data folder and no profile argument: the stored profile and remembered credentials
        // sign in by auto-login alone.
        await using var restarted = await Client.StartAsync(dataFolder);
        Assert.True(await restarted.ConnectedAsync());
        // Logout(true) is the variant that also removes the stored credentials.
        restarted.Program.StatusProvider.Logout(true);
        Assert.True(await UntilAsync(() => restarted.LoginAction != null));
        Assert.False(await restarted.HasStoredCredentialsAsync());
    }

    [Fact]
    public async Task PastTheControllersInactivityTimeoutTheSessionSignsOutAndForgetsCredentialsNotRemembered()
    {
        // A one-minute timeout is 60 seconds of idle time.
        await using var collective = await StandIn.StartAsync(inactivityTimeoutMinutes: 1);
        await using var client = await Client.StartAsync(profileOf: collective);
        await client.SignInAsync("alice-password", rememberMe: true);
        Assert.True(await client.ConnectedAsync());

        client.SecondsIdle = 60;
        // At exactly 60 idle seconds the session must stay connected for the whole one-second
        // window, so UntilAsync returns false.
        Assert.False(await UntilAsync(() => client.Status != ConnectionStatus.Connected, 1));
        // 61 seconds passes the limit: the session signs out with the idle warning but keeps
        // credentials stored with rememberMe.
        client.SecondsIdle = 61;
        Assert.True(await client.SignedOutWithErrorAsync());
        Assert.Equal(I18NHelper.Localize("Warning.SignOutAfterIdle"), client.LoginAction!.ErrorMessage!.Message);
        Assert.True(await client.HasStoredCredentialsAsync());

        // Reset first so the new session does not start past the timeout; this sign-in is without
        // rememberMe, and after the idle sign-out nothing is stored.
        client.SecondsIdle = 0;
        await client.SignInAsync("alice-password");
        Assert.True(await client.ConnectedAsync());
        client.SecondsIdle = 61;
        Assert.True(await client.SignedOutWithErrorAsync());
        Assert.False(await client.HasStoredCredentialsAsync());
    }

    [Fact]
    public async Task AGroupTakesItsBestWeightedReachableMemberAndFailsOverToItsFallbackWhenThatCollectiveIsGone()
    {
        await using var collective = await StandIn.StartAsync();
        var primary = await StandIn.StartAsync(ca: collective.Server.Ca, gateways: false);
        await using var client = await Client.StartAsync();
        var navigations = new List<UiNavigationType>();
        client.Program.StatusProvider.OnSendUiNavigation += navigations.Add;
        // Both profiles share group g; the primary has weight 2 and the fallback weight 0, and the
        // primary is the one selected.
        await client.Program.SetupLogic.CreateNewProfileAsync(primary.ProfileUrl("&profileName=primary&groupId=g&groupWeight=2"));
        await client.Program.SetupLogic.CreateNewProfileAsync(collective.ProfileUrl("&profileName=fallback&groupId=g&groupWeight=0"));
        Assert.True(await UntilAsync(() => client.Program.StatusProvider.AppSettings.LastProfileSwitch?.SwitchingStatus == ProfileSwitching.Done));
        Assert.Equal(2, client.Program.SessionCollection.SessionLogics.Count);
        Assert.Equal("primary", client.Program.SessionCollection.CurrentSessionLogic?.Profile?.ExtractedId);

        // With the primary gone, the pending sign-in fails over to the fallback, raising exactly
        // one ConnectionLost navigation, and the first login action ends without an error.
        await primary.DisposeAsync();
        var primaryLogin = await client.SignInAsync("alice-password");
        Assert.True(await UntilAsync(() => client.Program.SessionCollection.CurrentSessionLogic?.Profile?.ExtractedId == "fallback"));
        Assert.Equal([UiNavigationType.ConnectionLost], navigations);
        Assert.True(await UntilAsync(() => !primaryLogin.Processing));
        Assert.Null(primaryLogin.ErrorMessage);

        await client.SignInAsync("alice-password");
        Assert.True(await client.ConnectedAsync());
        Assert.Equal("fallback", client.Program.SettingsManager.Profile);

        // After a logout the group is chosen again; asking a controller that never answers is aborted.
        using var silent = new TcpListener(IPAddress.Loopback, new Uri(primary.Url).Port);
        silent.Start();
        client.Program.StatusProvider.Logout(false);
        Assert.True(await UntilAsync(() => client.Program.StatusProvider.ProfileSelectionOngoing));
        // Gives the profile selection time to reach the silent listener before it is aborted.
        await Task.Delay(500);
        client.Program.StatusProvider.AbortProfileSelection();
        // Within three seconds of the abort the switch must be done and the fallback still
        // current.
        Assert.True(await UntilAsync(() => client.Program.StatusProvider.AppSettings.LastProfileSwitch?.SwitchingStatus == ProfileSwitching.Done, 3));
        Assert.Equal("fallback", client.Program.SessionCollection.CurrentSessionLogic?.Profile?.ExtractedId);
    }
}
