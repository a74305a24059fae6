/*
 * Tests the controller sign-in classes against one ControllerServer, which is loaded from
 * collective.json and started on loopback once for the whole test class. CollectiveFixture starts
 * the server and records its URL. Each test then builds its own Session over a data folder, which
 * wires one storage, token provider and certificate provider into the controller and login APIs.
 * Two sessions given the same folder share the stored CA and VPN certificate. Every sign-in must
 * first call InitializeControllerAsync, which checks the CA fingerprint and picks the identity
 * provider, and only then LoginAsync.
 */
using System.Security.Cryptography.X509Certificates;
using Collective;
using Shared.Client.App;
using Shared.Client.DeviceClaims;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.Components.Setup;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.Provider;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Resources;
using Shared.Telemetry;
using Xunit;

namespace Program.Tests;

/// <summary>
/// Starts the collective stand-in once, on a free loopback port, from its example data.
/// </summary>
public sealed class CollectiveFixture : IAsyncLifetime
{
    /// <summary>
    /// The server is built when the fixture is constructed but only listens after InitializeAsync.
    /// The data file is read from the test output folder.
    /// </summary>
    public ControllerServer Server { get; } = new(CollectiveData.Load(Path.Combine(AppContext.BaseDirectory, "collective.json")));

    /// <summary>
    /// Stays null until InitializeAsync. xUnit runs that before any test of the class receives the
    /// fixture.
    /// </summary>
    public ControllerUrl Url { get; private set; } = null!;

    /// <summary>
    /// StartAsync returns the server's base address as a string. No second ControllerUrl value is
    /// given.
    /// </summary>
    public async Task InitializeAsync() => Url = new ControllerUrl(new Uri(await Server.StartAsync()), null);

    public Task DisposeAsync() => Server.DisposeAsync().AsTask();
}

/// <summary>
/// xUnit shares one CollectiveFixture among all tests of this class, so server-side state is common
/// to them. Client-side state is kept apart by giving each test its own Session and temp folder.
/// </summary>
public class ControllerTests(CollectiveFixture collective) : IClassFixture<CollectiveFixture>
{
    /// <summary>
    /// The controller classes of one session, joined as the program joins them, over a data folder.
    /// </summary>
    internal sealed class Session : IDisposable
    {
        /// <summary>
        /// Without a folder, a new temp subdirectory makes the session start with empty storage.
        /// Passing an earlier session's DataFolder makes it read what that session stored.
        /// </summary>
        public Session(string? dataFolder = null)
        {
            DataFolder = dataFolder ?? Directory.CreateTempSubdirectory().FullName;
            Storage = new FileSecureStorage(DataFolder);
            // Tokens and SystemInformation are property initializers, so they are already set when
            // the constructor body runs here. Every component in one session gets the same
            // instances.
            Certificates = new CertificateProvider(Storage, Tokens);
            DeviceClaims = new DeviceClaimsHandler(SystemInformation);
            Api = new ControllerApi(Storage, SystemInformation, Certificates, Tokens, new Setup(DataFolder, Storage, new SessionCollection()), DeviceClaims, new OverrideSrcIpProvider(), 10);
            Login = new ControllerLoginApi(Api, Certificates, Storage, Tokens, false, new SigninTelemetryScope());
        }

        public string DataFolder { get; }
        public FileSecureStorage Storage { get; }
        public TokenProvider Tokens { get; } = new();
        public CertificateProvider Certificates { get; }
        public SystemInformationProvider SystemInformation { get; } = new();
        public DeviceClaimsHandler DeviceClaims { get; }
        public ControllerApi Api { get; }
        public ControllerLoginApi Login { get; }

        /// <summary>
        /// Only the login API is disposed. The temp folder is left on disk.
        /// </summary>
        public void Dispose() => Login.Dispose();
    }

    /// <summary>
    /// Initializes with the fixture CA's fingerprint, the provider "local" and no next fingerprint.
    /// It then puts the credentials on the returned provider; the cast throws if the provider is
    /// not a CredentialProvider. The resulting LoginData is what LoginAsync and the on-boarding
    /// calls take.
    /// </summary>
    private async Task<LoginData> InitializeAsync(Session session, string username, string password)
    {
        var (provider, _, _) = await session.Login.InitializeControllerAsync(collective.Url, collective.Server.Ca.Fingerprint, "local", null!);
        ((CredentialProvider)provider).Credentials = new Credentials { Username = username, Password = password };
        return new LoginData { ControllerUrl = collective.Url, IdentityProvider = provider };
    }

    private async Task<string> SignInAsync(Session session, string username, string password)
    {
        // Returns the VPN certificate string after sign-in, so callers can check whether a later
        // sign-in reused it or issued a new one.
        await session.Login.LoginAsync(await InitializeAsync(session, username, password), new AuthenticationDisplayMessages());
        return session.Certificates.VpnCertificate!;
    }

    [Fact]
    public async Task InitializingAControllerAcceptsItsCaOnlyByFingerprint()
    {
        using var session = new Session();
        // The fingerprint is passed in upper case and still accepted, so the comparison ignores
        // case.
        var (provider, caCertificate, fingerprint) = await session.Login.InitializeControllerAsync(collective.Url,
            collective.Server.Ca.Fingerprint.ToUpperInvariant(), "local", null!);
        Assert.IsType<CredentialProvider>(provider);
        Assert.Equal("local", provider.Name);
        Assert.Equal(collective.Server.Ca.Pem, caCertificate);
        Assert.True(session.Login.IsControllerInitialized());

        // The announced next fingerprint is accepted as well.
        using var nextSession = new Session();
        // The first fingerprint does not match, and the server's real fingerprint is passed only
        // as the next fingerprint. The third returned value is then that next fingerprint.
        var (_, _, nextFingerprint) = await nextSession.Login.InitializeControllerAsync(collective.Url, new string('0', 64), "local",
            collective.Server.Ca.Fingerprint);
        Assert.Equal(collective.Server.Ca.Fingerprint, nextFingerprint);

        // Each failing case gets a fresh Session, so state left by one failure cannot affect the
        // next. It returns the exception message for comparison with DisplayMessages.
        async Task<string> FailureAsync(ControllerUrl url, string caFingerprint, string providerName)
        {
            using var failing = new Session();
            return (await Assert.ThrowsAsync<ErrorMessageException>(() => failing.Login.InitializeControllerAsync(url, caFingerprint, providerName, null!))).Message;
        }

        Assert.Equal(DisplayMessages.InvalidCertificateError, await FailureAsync(collective.Url, new string('0', 64), "local"));
        Assert.Equal(DisplayMessages.InvalidIdentityProvider, await FailureAsync(collective.Url, collective.Server.Ca.Fingerprint, "nobody"));
        // Appending a path gives an address the server does not answer as a controller.
        var notAController = new ControllerUrl(new Uri(collective.Url.Url + "not-a-controller"), null);
        Assert.Equal(DisplayMessages.NotAController, await FailureAsync(notAController, collective.Server.Ca.Fingerprint, "local"));
    }

    [Fact]
    public async Task AControllerNotIssuedByTheStoredCaIsRejectedUnlessTheStoredNextCaIssuedIt()
    {
        var host = collective.Url.Url!.Host;
        var dataFolder = Directory.CreateTempSubdirectory().FullName;
        // Seeds the storage file directly, with a CA under "ca:" plus the host. That CA is freshly
        // generated by CollectiveCa and did not issue the server's certificate.
        File.WriteAllText(Path.Combine(dataFolder, "secure-storage.json"),
            System.Text.Json.JsonSerializer.Serialize(new Dictionary<string, string> { ["ca:" + host] = new CollectiveCa().Pem }));
        using (var session = new Session(dataFolder))
        {
            // With an empty fingerprint, initialization has only the stored CA to check against,
            // and here it fails.
            var error = await Assert.ThrowsAsync<ErrorMessageException>(() => session.Login.InitializeControllerAsync(collective.Url, "", "local", null!));
            Assert.Equal(DisplayMessages.InvalidCertificateError, error.Message);
            // Stores the server's real CA as the host's next CA before this session is disposed
            // and the folder is reopened.
            await session.Storage.StoreNextCaCertificateAsync(host, collective.Server.Ca.Pem);
        }

        using var migrating = new Session(dataFolder);
        // The controller is accepted because the stored next CA issued it. That CA then replaces
        // the old one both in memory and in storage. It also sets CertificationForceUpdate to
        // VpnCert, so the VPN certificate is issued again at the next sign-in.
        await migrating.Login.InitializeControllerAsync(collective.Url, "", "local", null!);
        Assert.Equal(collective.Server.Ca.Pem, migrating.Certificates.CaCertificate);
        Assert.Equal(collective.Server.Ca.Pem, await migrating.Storage.FetchCaCertificateAsync(host, false));
        Assert.Equal(CertificationForceUpdate.VpnCert, migrating.Certificates.CertificationForceUpdate);
    }

    [Fact]
    public async Task SigningInWithCredentialsGetsClaimsEntitlementsAndAVpnCertificateOfTheCollectiveCa()
    {
        using var session = new Session();
        await SignInAsync(session, "alice", "alice-password");

        // The expected distinguished name, site, address and policy are alice's entries in
        // collective.json.
        Assert.Equal("CN=alice", session.Tokens.ClaimsToken!.Info.DistinguishedName);
        var entitlement = Assert.Single(session.Tokens.AuthorizationData!.Tokens);
        Assert.Equal("Site A", entitlement.SiteInfo.Name);
        Assert.Equal("100.64.1.1", entitlement.TokenInfo.AllocatedIpv4);
        Assert.Equal(["Developers"], Assert.Single(entitlement.SiteEntitlements.Entitlements).PolicyNames);

        // The VPN certificate arrives as base64 PKCS#12 with no password, and it carries its
        // private key.
        using var certificate = X509CertificateLoader.LoadPkcs12(Convert.FromBase64String(session.Certificates.VpnCertificate!), null);
        Assert.True(certificate.HasPrivateKey);
        Assert.Equal("CN=alice", certificate.Subject);
        Assert.True(collective.Server.Ca.Issued(certificate));
    }

    [Fact]
    public async Task SignInIsRefusedForAWrongPasswordAndWithoutEntitlements()
    {
        using var session = new Session();
        // Both refusals use the same session. The wrong password fails at authentication, while
        // carol authenticates but has no entitlement token.
        var wrongPassword = await Assert.ThrowsAsync<ErrorMessageException>(() => SignInAsync(session, "alice", "wrong"));
        Assert.Equal(new AuthenticationDisplayMessages().AuthenticationFailed, wrongPassword.Message);

        var noEntitlement = await Assert.ThrowsAsync<ErrorMessageException>(() => SignInAsync(session, "carol", "carol-password"));
        Assert.Equal(DisplayMessages.NoEntitlementToken, noEntitlement.Message);
        // No claims token is kept after a sign-in that ended without entitlements.
        Assert.Null(session.Tokens.ClaimsToken);
    }

    [Fact]
    public async Task AUserThatNeedsOnBoardingSignsInWithTheOneTimeCodeOnceOnThisDevice()
    {
        using var session = new Session();
        var loginData = await InitializeAsync(session, "bob", "bob-password");
        // bob must on-board first. A plain LoginAsync throws OnBoardingOtpException naming him
        // rather than signing in.
        var required = await Assert.ThrowsAsync<OnBoardingOtpException>(() => session.Login.LoginAsync(loginData, new AuthenticationDisplayMessages()));
        Assert.Equal("bob", required.Username);

        // The seed must be on loginData before LoginWithOnBoardingOtpAsync is called.
        loginData.OnBoardingOtpSeed = await session.Login.InitializeOnBoardingOtpSeedAsync();
        var wrongCode = await Assert.ThrowsAsync<ErrorMessageException>(() => session.Login.LoginWithOnBoardingOtpAsync(loginData, "000000", () => false));
        // The message only starts with InvalidOtp, because more text may follow it.
        Assert.StartsWith(DisplayMessages.InvalidOtp, wrongCode.Message);

        // The server's data accepts this code for bob. After it, claims and a VPN certificate are
        // present.
        await session.Login.LoginWithOnBoardingOtpAsync(loginData, "123456", () => false);
        Assert.Equal("bob", session.Tokens.ClaimsToken!.Info.Username);
        Assert.NotNull(session.Certificates.VpnCertificate);

        // The on-boarding cookie is stored, so the next sign-in needs no code.
        await session.Login.LoginAsync(loginData, new AuthenticationDisplayMessages());
        Assert.Single(session.Tokens.AuthorizationData!.Tokens);
    }

    [Fact]
    public async Task TheVpnCertificateIsReusedFromStorageUntilAnUpdateIsForced()
    {
        using var first = new Session();
        var certificate = await SignInAsync(first, "alice", "alice-password");

        // A second session over the same folder gets the very same certificate string, so no new
        // one is issued.
        using var next = new Session(first.DataFolder);
        Assert.Equal(certificate, await SignInAsync(next, "alice", "alice-password"));

        // Forcing the update makes the next sign-in issue a different certificate and reset the
        // flag to NoUpdate. The renewed certificate is stored, because a third session over the
        // folder receives it.
        next.Certificates.CertificationForceUpdate = CertificationForceUpdate.VpnCert;
        var renewed = await SignInAsync(next, "alice", "alice-password");
        Assert.NotEqual(certificate, renewed);
        Assert.Equal(CertificationForceUpdate.NoUpdate, next.Certificates.CertificationForceUpdate);
        using var later = new Session(first.DataFolder);
        Assert.Equal(renewed, await SignInAsync(later, "alice", "alice-password"));
    }
}
