/*
 * Drives the signed-in program logic against a collective started fresh for each test, whose
 * server also hosts the site gateway. Session signs alice in, then builds site status, the VPN
 * driver, user actions, sites, client apps and controller logic from one ConnectedLogicFactory.
 * UntilAsync ticks these in a fixed order until a condition holds. Tests trigger gateway
 * notifications by posting to the server's test push route. They read what the gateway saw from
 * Gateway.Calls, whose entries are a method followed by its result. The last two tests instead use
 * SessionTests.Client and a DeviceNetworkLogic with a fake system information provider.
 */
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using Collective;
using Shared.Base.Types;
using Shared.Client.App;
using Shared.Client.DeviceClaims;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic;
using Shared.Client.Logic.Components.ClientApps;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.DeviceNetwork;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Sites;
using Shared.Client.Logic.Components.UserAction;
using Shared.Client.Logic.Components.VpnDriver;
using Shared.Client.Logic.Factory;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.Provider;
using Shared.Client.Resources;
using Shared.Client.Tokens;
using Shared.Proxy;
using Xunit;

namespace Program.Tests;

/// <summary>
/// The logged-in logic of a session against the collective stand-in, controller and gateway, each
/// test with a collective of its own.
/// </summary>
[Collection("VPN device")]
public class GatewayTests
{
    /// <summary>
    /// Alice signed in with credentials, her logged-in logic built and ticked as the session does.
    /// </summary>
    private sealed class Session : IAsyncDisposable
    {
        private ControllerLogic _controller = null!;
        private VpnDriverLogic _driver = null!;
        private SitesLogic _sites = null!;

        /// <summary>
        /// Each Session starts its own collective, so no two tests share a server or gateway list.
        /// </summary>
        public SessionTests.StandIn Collective { get; private set; } = null!;
        /// <summary>
        /// Single() throws unless the collective has exactly one gateway, as every collective
        /// started here does.
        /// </summary>
        public GatewayControl Gateway => Collective.Server.Gateways.Single();
        public TokenProvider Tokens { get; private set; } = null!;
        public DeviceClaimsHandler DeviceClaims { get; private set; } = null!;
        public SiteStatusProvider SiteStatus { get; private set; } = null!;
        public ClientAppLogic Apps { get; private set; } = null!;
        /// <summary>
        /// Set by the status callback passed to the factory: connected flag and IPv4 address.
        /// </summary>
        public (bool Connected, string? Ip4) VpnStatus { get; private set; }

        /// <param name="configure">Changes the collective before the sign-in.</param>
        public static async Task<Session> StartAsync(Action<ControllerServer>? configure = null)
        {
            // The order matters: start the collective, apply configure before sign-in so the
            // changes affect the login, then sign in and build the logic.
            var session = new Session();
            session.Collective = await SessionTests.StandIn.StartAsync();
            configure?.Invoke(session.Collective.Server);
            var url = new ControllerUrl(new Uri(session.Collective.Url), null);

            var controller = new ControllerTests.Session();
            // Tokens and DeviceClaims are the sign-in session's own instances, so changes made
            // through them are seen by the logic built below.
            session.Tokens = controller.Tokens;
            session.DeviceClaims = controller.DeviceClaims;
            var (provider, _, _) = await controller.Login.InitializeControllerAsync(url, session.Collective.Server.Ca.Fingerprint, "local", null!);
            ((CredentialProvider)provider).Credentials = new Credentials { Username = "alice", Password = "alice-password" };
            var loginData = new LoginData { ControllerUrl = url, IdentityProvider = provider };
            await controller.Login.LoginAsync(loginData, new AuthenticationDisplayMessages());

            // The callback's third argument is ignored. The VPN device is created with no proxy
            // settings object.
            var factory = new ConnectedLogicFactory(session.Tokens, controller.Certificates, controller.Api, new ActionCenter(), FileSettingsManager.Load(controller.DataFolder),
                controller.DeviceClaims, controller.SystemInformation, new LogPackageHandler(),
                (connected, ip4, _) => session.VpnStatus = (connected, ip4), await ProxyVpnDevice.CreateAsync(), null!);
            // The site status provider is created first because the driver, sites and controller
            // logic take it. userActions feeds the sites, apps and controller logic.
            session.SiteStatus = await factory.CreateSiteStatusProviderAsync(loginData);
            session._driver = factory.CreateVpnDriverLogic(session.SiteStatus);
            var userActions = factory.CreateUserActionLifeCycleLogic(loginData);
            session._sites = factory.CreateSitesLogic(session.Tokens, userActions, session.SiteStatus);
            session.Apps = factory.CreateClientAppLogic(session.Tokens, session._sites, userActions);
            session._controller = factory.CreateControllerLogic(loginData, userActions, session.SiteStatus);
            // Loads the site configuration once before the first tick.
            session.SiteStatus.UpdateSiteConfig();
            return session;
        }

        /// <summary>
        /// Ticks until the condition holds or the time is up, and returns the condition.
        /// </summary>
        public async Task<bool> UntilAsync(Func<bool> condition, double seconds = 20)
        {
            // Uses a wall-clock deadline. The condition is checked before each tick, so a
            // condition that is already true returns at once without ticking.
            var end = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition() && DateTime.UtcNow < end)
            {
                // One tick: the controller, the driver and site synchronization all get the same
                // now. GetSitesOnChange reports whether the sites changed, and then the apps are
                // processed, followed by a 50 ms pause.
                var now = Time.GetTimeInSecondsSinceStart();
                await _controller.ProcessAsync(now);
                await _driver.ProcessAsync(now);
                var changed = SiteStatus.GetSitesOnChange(out var sites);
                await _sites.SynchronizeSitesAsync(sites, changed, now);
                await Apps.ProcessAsync();
                await Task.Delay(50);
            }

            // The condition is evaluated again after the loop, so false means the time ran out.
            return condition();
        }

        public Task PushAsync(string method, object parameters) => GatewayTests.PushAsync(Collective, method, parameters);

        public async ValueTask DisposeAsync()
        {
            // The driver is disposed before the collective it connects to.
            await _driver.DisposeAsync();
            await Collective.DisposeAsync();
        }
    }

    /// <summary>
    /// One client shared by all tests. It accepts any server certificate, so posts reach the
    /// collective's HTTPS address without its CA being known.
    /// </summary>
    private static readonly HttpClient Http = new(new HttpClientHandler { ServerCertificateCustomValidationCallback = HttpClientHandler.DangerousAcceptAnyServerCertificateValidator });

    /// <summary>
    /// Has the collective's gateway of Site A send a notification to the program.
    /// </summary>
    internal static async Task PushAsync(SessionTests.StandIn collective, string method, object parameters)
    {
        (await Http.PostAsJsonAsync($"{collective.Url}/test/push/Site%20A/{method}", parameters)).EnsureSuccessStatusCode();
    }

    [Fact]
    public async Task AfterSignInTheSiteComesUpItsGatewayTakesTheLoginAndRenewedEntitlementsAndNewDeviceClaimsGoOutAsTokenUpdates()
    {
        await using var session = await Session.StartAsync();
        // "login ok" means the gateway accepted the login. The VPN status is then connected with
        // alice's allocated IPv4.
        Assert.True(await session.UntilAsync(() => session.Gateway.Calls.Contains("login ok")));
        Assert.Equal((true, "100.64.1.1"), session.VpnStatus);

        // As after an IP change: the entitlement tokens are renewed and sent to the gateway.
        var entitlement = session.Tokens.GetEntitlementToken("Site A")!.Token;
        // Marking the entitlement tokens as expiring makes the ticks renew them. The new token
        // reaches the gateway as an update-tokens call.
        session.Tokens.EntitlementTokensValidity = TokenValidity.Expiring;
        Assert.True(await session.UntilAsync(() => session.Gateway.Calls.Contains("update-tokens ok")));
        Assert.NotEqual(entitlement, session.Tokens.GetEntitlementToken("Site A")!.Token);

        // New device claims while the entitlements are valid.
        await session.DeviceClaims.StartDeviceClaimsUpdateAsync([], [], null!);
        Assert.True(await session.UntilAsync(() => session.Gateway.Calls.Count(call => call == "update-tokens ok") == 2));
    }

    [Fact]
    public async Task PushedTokenRevocationAndSessionRemovalRenewTheTokensAndTheRemovedSessionLogsInAgain()
    {
        await using var session = await Session.StartAsync();
        Assert.True(await session.UntilAsync(() => session.Gateway.Calls.Contains("login ok")));

        var entitlementId = session.Tokens.GetEntitlementToken("Site A")!.TokenInfo.TokenId;
        // Revoking the current entitlement's id with no time left makes the program fetch a new
        // entitlement and send it to the gateway.
        await session.PushAsync("token-revocation", new { id = entitlementId, reason = "policy changed", timeLeft = 0 });
        Assert.True(await session.UntilAsync(() => session.Gateway.Calls.Contains("update-tokens ok")));
        Assert.NotEqual(entitlementId, session.Tokens.GetEntitlementToken("Site A")!.TokenInfo.TokenId);

        var claimsId = session.Tokens.ClaimsToken!.Info.TokenId;
        // After session-removed, the next update-tokens call gets SessionNotFound. The program
        // then logs in again with a new claims token, which gives exactly four calls in that
        // order.
        await session.PushAsync("session-removed", new { reason = "removed by an administrator" });
        Assert.True(await session.UntilAsync(() => session.Gateway.Calls.Count == 4));
        Assert.Equal(["login ok", "update-tokens ok", "update-tokens SessionNotFound", "login ok"], session.Gateway.Calls);
        Assert.NotEqual(claimsId, session.Tokens.ClaimsToken!.Info.TokenId);
    }

    [Fact]
    public async Task PushedAppUpdateFillsTheSiteAppsAndPushedSendLogsUploadsTheLogs()
    {
        await using var session = await Session.StartAsync();
        Assert.True(await session.UntilAsync(() => session.Gateway.Calls.Contains("login ok")));

        // The apps dictionary key becomes the app id, and the site is the one whose gateway
        // pushed.
        await session.PushAsync("app-update", new { apps = new Dictionary<string, object> { ["wiki"] = new { name = "Wiki" } } });
        Assert.True(await session.UntilAsync(() => session.Apps.ClientApps.Count > 0));
        var app = Assert.Single(session.Apps.ClientApps);
        Assert.Equal(("wiki", "Site A", "Wiki"), (app.Id, app.SiteName, app.App.Name));

        // A new GUID names the upload, so a file left by an earlier run cannot satisfy the wait.
        var id = Guid.NewGuid().ToString();
        await session.PushAsync("send-logs", new { id, hostname = "gateway-a1" });
        Assert.True(await session.UntilAsync(() => File.Exists(Path.Combine(Path.GetTempPath(), $"collective-logs-alice-{id}.zip"))));
    }

    [Fact]
    public async Task GatewayErrorsThatRetryingCannotMendPauseTheGateway()
    {
        // A gateway that does not trust the collective's signature: one claims token refresh, then no more logins.
        await using (var untrusted = await Session.StartAsync(collective => collective.Gateways.Single().PublicKeyPem = new CollectiveCa().PublicKeyPem))
        {
            var claimsId = untrusted.Tokens.ClaimsToken!.Info.TokenId;
            Assert.True(await untrusted.UntilAsync(() => untrusted.Gateway.Calls.Count == 2));
            Assert.False(await untrusted.UntilAsync(() => untrusted.Gateway.Calls.Count > 2, 4));
            Assert.All(untrusted.Gateway.Calls, call => Assert.Equal("login ClaimsTokenInvalid", call));
            Assert.NotEqual(claimsId, untrusted.Tokens.ClaimsToken!.Info.TokenId);
        }

        // A site whose gateways do not speak its API version.
        await using var upgraded = await Session.StartAsync(collective => collective.Data.Sites.Single().ApiVersion = 2);
        Assert.False(await upgraded.UntilAsync(() => upgraded.Gateway.Calls.Count > 1, 6));
        Assert.Equal(["login ApiVersionIncompatible"], upgraded.Gateway.Calls);
    }

    [Fact]
    public async Task AFallbackSiteIsToldWhenItsPrimarySiteStaysUnreachable()
    {
        // Alice's Site A falls back for Site B, whose gateway nothing answers.
        await using var collective = await SessionTests.StandIn.StartAsync();
        // Site B's only gateway is given a port from UiServiceTests.FreePort, and alice is
        // entitled to Site B with the same policy as Site A.
        collective.Server.Data.Sites.Add(new SiteInfo
        {
            Id = Guid.NewGuid().ToString(), Name = "Site B", Routes = ["10.20.0.0/16"], ApiVersion = 1,
            Gateways = [new GatewayInfo { Name = "gateway-b1", Host = $"127.0.0.1:{UiServiceTests.FreePort()}", Weight = 100 }]
        });
        var alice = collective.Server.Data.Users[0];
        alice.Sites["Site B"] = ["Developers"];
        alice.PrimarySites["Site A"] = "Site B";

        // Uses the full client from SessionTests signed in as alice, not the Session class above.
        await using var client = await SessionTests.Client.StartAsync(profileOf: collective);
        await client.SignInAsync("alice-password");
        // A site counts as unreachable after a minute down.
        Assert.True(await SessionTests.UntilAsync(() => collective.GatewayCalls.Contains("unreachable-sites Site B"), 100));
    }

    [Fact]
    public async Task TheTrustedNetworkSuspendsWhileItsDnsSuffixIsPresentAndResumesWhenItIsGone()
    {
        // No collective is involved here. The token provider carries only the DNS suffix to check,
        // and the handlers count calls and set Suspended as a session would.
        var tokens = new TokenProvider { AuthorizationData = new AuthorizationData { TrustedNetworkCheckDnsSuffix = "corp.example" } };
        var siteStatus = new SiteStatusProvider(tokens, new CertificateProvider(new FileSecureStorage(Directory.CreateTempSubdirectory().FullName), tokens), null);
        var network = new DnsSuffixes();
        var logic = new DeviceNetworkLogic(tokens, siteStatus, network);
        var (suspended, resumed) = (0, 0);
        logic.OnSuspendAsync += () =>
        {
            suspended++;
            siteStatus.Suspended = true;
            return Task.CompletedTask;
        };
        logic.OnResume += () =>
        {
            resumed++;
            siteStatus.Suspended = false;
        };

        // "Corp.Example." matches "corp.example", so the comparison ignores case and a trailing
        // dot. After the ticks at 0 and 31 the session has been suspended exactly once.
        network.Suffixes = ["home.example", "Corp.Example."];
        await logic.ProcessAsync(new Time(0));
        await logic.ProcessAsync(new Time(31));
        Assert.Equal((1, 0), (suspended, resumed));

        // Checked every 30 seconds only.
        network.Suffixes = ["home.example"];
        // The suffix is gone at 40, but resume happens only at the tick at 62.
        await logic.ProcessAsync(new Time(40));
        Assert.Equal((1, 0), (suspended, resumed));
        await logic.ProcessAsync(new Time(62));
        Assert.Equal((1, 1), (suspended, resumed));

        // A session suspended otherwise is left alone.
        siteStatus.Suspended = true;
        network.Suffixes = ["corp.example"];
        await logic.ProcessAsync(new Time(100));
        Assert.Equal((1, 1), (suspended, resumed));
    }

    /// <summary>
    /// A fake system information provider where only the DNS suffixes matter. It reports no
    /// interfaces and ignores SetWebInformation.
    /// </summary>
    private sealed class DnsSuffixes : ISystemInformationProvider
    {
        public List<string> Suffixes { get; set; } = [];

        public DeviceInfo DeviceInfo { get; } = new();

        public Task<IEnumerable<NetworkInterface>> GetFilteredNetworkInterfacesAsync() => Task.FromResult(Enumerable.Empty<NetworkInterface>());

        public Task<IEnumerable<string>> GetFilteredDnsSuffixesAsync() => Task.FromResult<IEnumerable<string>>(Suffixes);

        public void SetWebInformation(string locale, string os, string deviceId, object browser)
        {
        }
    }
}
