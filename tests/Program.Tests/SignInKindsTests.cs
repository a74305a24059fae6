using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.RegularExpressions;
using Collective;
using Shared.Client;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Client.Resources;
using Xunit;
using static Program.Tests.SessionTests;
using static Program.Tests.UiServiceTests;
using StandIn = Program.Tests.SessionTests.StandIn;

namespace Program.Tests;

/// <summary>
/// The sign-in kinds beside the password, driven over the websocket as the UI drives them, the
/// program started as Main starts it, against the collective stand-in, which also plays the identity
/// providers; a browser of the test's follows their redirects to the program's loopback listeners.
/// </summary>
[Collection("VPN device")]
public class SignInKindsTests
{
    /// <summary>
    /// Shared by all tests; without automatic redirects the OIDC helper reads each Location itself.
    /// </summary>
    private static readonly HttpClient _browser = new(new HttpClientHandler { AllowAutoRedirect = false, ServerCertificateCustomValidationCallback = (_, _, _, _) => true });

    /// <summary>
    /// A ready UI; given a profile URL, it adds the profile and waits for its sign-in form.
    /// </summary>
    private static async Task<Ui> ReadyAsync(StartSettings settings, string? profileUrl = null)
    {
        // Calls ready, then adds the profile through setProvidedUrl and waits until its sign-in
        // form stops processing.
        var ui = await Ui.ConnectAsync(settings);
        await ui.CallAsync("ready", true);
        if (profileUrl != null)
        {
            await ui.CallAsync("setProvidedUrl", profileUrl);
            Assert.True(await FormAsync(ui, "Processing", false));
        }

        return ui;
    }

    private static StartSettings WithDevices(object devices)
    {
        // Written into the new data folder before the program starts, e.g. { SmartCard = path } or
        // { SecurityKey = path }.
        var settings = Settings();
        File.WriteAllText(Path.Combine(settings.DataFolder, "settings.json"), JsonSerializer.Serialize(devices));
        return settings;
    }

    private static Task<bool> FormAsync(Ui ui, Func<JsonElement, bool> condition) =>
        ui.StateAsync(state => SignInForm(state) is { } form && condition(form));

    private static Task<bool> FormAsync(Ui ui, string flag, bool value = true) => FormAsync(ui, form => Flag(form, flag) == value);

    private static bool Flag(JsonElement form, string name) => form.GetProperty(name).GetBoolean();

    /// <summary>
    /// The error shown, with the controller's detail after it where there is one.
    /// </summary>
    private static Task<bool> ErrorAsync(Ui ui, string message) => FormAsync(ui, form => !Flag(form, "Processing") &&
        form.GetProperty("ErrorMessage") is { ValueKind: JsonValueKind.Object } error && error.GetProperty("Message").GetString()!.StartsWith(message));

    /// <summary>
    /// Shorter windows are passed where a test asserts the session does not connect.
    /// </summary>
    private static Task<bool> ConnectedAsync(Ui ui, double seconds = 20) =>
        UntilAsync(() => ui.State?.GetProperty("ConnectionStatus").GetString() == "Connected", seconds);

    /// <summary>
    /// count is 1-based: waits until count SAML links have been sent to this UI and returns the
    /// count-th one's first argument.
    /// </summary>
    private static async Task<string> LinkAsync(Ui ui, int count = 1)
    {
        Assert.True(await UntilAsync(() => ui.Received(UiNotifications.SendSamlLink).Count >= count));
        return ui.Received(UiNotifications.SendSamlLink)[count - 1][0].GetString()!;
    }

    /// <summary>
    /// The browser opens the SAML link and posts the provider's form to the program's listener.
    /// </summary>
    internal static async Task<HttpStatusCode> PostSamlResponseAsync(string link)
    {
        // Takes the form action and the first value attribute from the provider's page; without
        // RegexOptions.Singleline ".*" does not cross a newline, so both must sit on one line, and
        // the action is HTML-decoded before posting.
        var form = Regex.Match(await _browser.GetStringAsync(link), "action=\"([^\"]*)\".*value=\"([^\"]*)\"");
        return (await _browser.PostAsync(WebUtility.HtmlDecode(form.Groups[1].Value), SamlResponse(form.Groups[2].Value))).StatusCode;
    }

    private static FormUrlEncodedContent SamlResponse(string value) => new(new Dictionary<string, string> { ["SAMLResponse"] = value });

    private async Task<HttpStatusCode> FollowOidcRedirectAsync(string link) =>
        (await _browser.GetAsync((await _browser.GetAsync(link)).Headers.Location)).StatusCode;

    [Fact]
    public async Task SamlSendsItsLinkToTheUiTakesThePostedResponseSwitchesUserAndSignsInByItselfAfterARestartUntilCancelled()
    {
        await using var collective = await StandIn.StartAsync();
        var settings = Settings();
        await using (var program = await ClientHost.StartAsync(settings))
        await using (var ui = await ReadyAsync(settings, collective.ProfileUrl(identityProvider: "saml")))
        {
            // An empty SAMLResponse posted to the listener is answered with 400.
            var empty = await _browser.PostAsync($"http://127.0.0.1:{settings.SamlPort}/saml", SamlResponse(""));
            Assert.Equal(HttpStatusCode.BadRequest, empty.StatusCode);
            await ui.CallAsync("loginSaml");
            var link = await LinkAsync(ui);
            Assert.True(await FormAsync(ui, "Processing"));
            Assert.Equal(HttpStatusCode.OK, await PostSamlResponseAsync(link + "&username=alice"));
            Assert.True(await ConnectedAsync(ui));

            // Switching the user makes the identity provider ask again despite its session.
            await ui.CallAsync("setAutoSaml", true);
            await ui.CallAsync("logout");
            Assert.True(await FormAsync(ui, "Processing", false));
            await ui.CallAsync("switchUserExternal");
            link = await LinkAsync(ui, 2);
            // After switchUserExternal the provider refuses the link without a username despite
            // the earlier session.
            Assert.Equal(HttpStatusCode.Unauthorized, (await _browser.GetAsync(link)).StatusCode);
            Assert.Equal(HttpStatusCode.OK, await PostSamlResponseAsync(link + "&username=alice"));
            Assert.True(await ConnectedAsync(ui));
        }

        // Auto SAML sends the link to the UIs without a click; cancelAutoLogin leaves the redirect unanswered.
        var restart = Settings() with { DataFolder = settings.DataFolder };
        await using var restarted = await ClientHost.StartAsync(restart);
        await using var first = await ReadyAsync(restart);
        // With auto SAML turned on before the restart, the link arrives without a loginSaml call
        // and the form shows auto-login ongoing.
        var auto = await LinkAsync(first);
        Assert.True(await FormAsync(first, "AutoLoginOngoing"));
        await first.CallAsync("cancelAutoLogin");
        Assert.True(await FormAsync(first, form => !Flag(form, "Processing") && !Flag(form, "AutoLoginOngoing")));
        // After cancelAutoLogin the listener answers the old link's response with 404, and no
        // connection follows within two seconds.
        Assert.Equal(HttpStatusCode.NotFound, await PostSamlResponseAsync(auto));
        Assert.False(await ConnectedAsync(first, 2));
    }

    [Fact]
    public async Task OidcRefusesAWrongStateAndTheProvidersErrorStopsWithCancelLoginAndSignsInWithTheRedirectsCodeAndState()
    {
        await using var collective = await StandIn.StartAsync();
        var settings = Settings();
        await using var program = await ClientHost.StartAsync(settings);
        await using var ui = await ReadyAsync(settings, collective.ProfileUrl(identityProvider: "oidc"));
        await ui.CallAsync("loginSaml");
        var link = await LinkAsync(ui);

        // A state the program did not issue is refused with 400 before any provider is involved.
        var wrongState = await _browser.GetAsync($"http://127.0.0.1:{settings.OidcPort}/oidc?state=wrong&code=code");
        Assert.Equal(HttpStatusCode.BadRequest, wrongState.StatusCode);
        // An unknown user makes the provider return an error, which the listener answers with 400
        // while the login keeps processing until cancelLogin.
        Assert.Equal(HttpStatusCode.BadRequest, await FollowOidcRedirectAsync(link + "&username=nobody"));
        await ui.CallAsync("cancelLogin");
        Assert.True(await FormAsync(ui, "Processing", false));
        // After cancelLogin the same redirect finds no pending login and gets 404.
        Assert.Equal(HttpStatusCode.NotFound, await FollowOidcRedirectAsync(link + "&username=alice"));

        // OIDC is started through the same loginSaml call, and its second link is used.
        await ui.CallAsync("loginSaml");
        Assert.Equal(HttpStatusCode.OK, await FollowOidcRedirectAsync(await LinkAsync(ui, 2) + "&username=alice"));
        Assert.True(await ConnectedAsync(ui));
    }

    [Fact]
    public async Task CertificatesSignInFromTheUsersStoreAndFromASmartCardBehindItsPinWhichCachingKeeps()
    {
        await using var collective = await StandIn.StartAsync();
        using var key = RSA.Create(2048);
        using var issued = collective.Server.Ca.IssueCertificate("CN=alice", key, false).CopyWithPrivateKey(key);
        // Reloaded from PKCS#12 with Exportable so the private key goes into the current user's
        // store with the certificate; the finally block removes it again.
        using var stored = X509CertificateLoader.LoadPkcs12(issued.Export(X509ContentType.Pkcs12), null, X509KeyStorageFlags.Exportable);
        using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadWrite);
        store.Add(stored);
        try
        {
            var cardFile = Path.Combine(Directory.CreateTempSubdirectory().FullName, "card.json");
            var settings = WithDevices(new { SmartCard = cardFile });
            await using var program = await ClientHost.StartAsync(settings);
            await using var ui = await ReadyAsync(settings, collective.ProfileUrl(identityProvider: "certificate"));
            bool Listed(JsonElement form, string thumbprint, bool onSmartCard) => form.GetProperty("Certificates").EnumerateArray()
                .Any(certificate => certificate.GetProperty("Thumbprint").GetString() == thumbprint && Flag(certificate, "OnSmartCard") == onSmartCard);
            Assert.True(await FormAsync(ui, form => Listed(form, stored.Thumbprint, false)));
            // A PIN call while no PIN is requested is refused as an invalid login state.
            Assert.Equal(DisplayMessages.JsonRpcLoginStateInvalid, (await ui.FailsAsync("loginCertificatePin", "1234")).Message);

            // A card is put in the reader, and the list read again.
            using var cardKey = RSA.Create(2048);
            using var card = collective.Server.Ca.IssueCertificate("CN=alice", cardKey, false).CopyWithPrivateKey(cardKey);
            // The card file holds the PIN and the certificate as base64 PKCS#12;
            // loginCertificateRefresh makes the program read the list again.
            File.WriteAllText(cardFile, JsonSerializer.Serialize(new { Pin = "1234", Pkcs12 = Convert.ToBase64String(card.Export(X509ContentType.Pkcs12)) }));
            await ui.CallAsync("loginCertificateRefresh");
            Assert.True(await FormAsync(ui, form => Listed(form, card.Thumbprint, true)));

            await ui.CallAsync("loginCertificate", "unknown");
            Assert.True(await ErrorAsync(ui, DisplayMessages.CertificateNotFound));
            await ui.CallAsync("loginCertificate", card.Thumbprint);
            Assert.True(await FormAsync(ui, "CertificatePinRequested"));
            await ui.CallAsync("loginCertificatePinCancel");
            Assert.True(await ErrorAsync(ui, DisplayMessages.CertificateCancelled));

            // With caching on, the correct PIN after a wrong one connects and is kept for the next
            // sign-in without a prompt.
            await ui.CallAsync("setPinCaching", true);
            await ui.CallAsync("loginCertificate", card.Thumbprint);
            Assert.True(await FormAsync(ui, "CertificatePinRequested"));
            await ui.CallAsync("loginCertificatePin", "0000");
            Assert.True(await ErrorAsync(ui, DisplayMessages.InvalidCertificatePinError));
            await ui.CallAsync("loginCertificatePin", "1234");
            Assert.True(await ConnectedAsync(ui));

            // The cached PIN signs in again without a prompt until caching is turned off.
            async Task SignInAgainAsync(string thumbprint)
            {
                await ui.CallAsync("logout");
                Assert.True(await FormAsync(ui, "Processing", false));
                await ui.CallAsync("loginCertificate", thumbprint);
            }

            await SignInAgainAsync(card.Thumbprint);
            Assert.True(await ConnectedAsync(ui));
            // With caching off the prompt returns; cancelLogin clears it, and the store
            // certificate then signs in without any PIN.
            await ui.CallAsync("setPinCaching", false);
            await SignInAgainAsync(card.Thumbprint);
            Assert.True(await FormAsync(ui, "CertificatePinRequested"));
            await ui.CallAsync("cancelLogin");
            Assert.True(await FormAsync(ui, "CertificatePinRequested", false));
            await ui.CallAsync("loginCertificate", stored.Thumbprint);
            Assert.True(await ConnectedAsync(ui));
        }
        finally
        {
            store.Remove(stored);
        }
    }

    [Fact]
    public async Task OnBoardingAsksForTheCodeThePushOrTheFido2KeyWithItsPinAndRememberedCredentialsSignInAfterARestart()
    {
        await using var collective = await StandIn.StartAsync();
        using var fido2Key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var users = collective.Server.Data.Users;
        // Both new users copy the first user's sites; erin's MFA checks signatures against the
        // public half of the key written below.
        users.Add(new CollectiveUser { Username = "erin", Password = "erin-password", Mfa = "Fido2", Fido2PublicKey = fido2Key.ExportSubjectPublicKeyInfoPem(), Sites = users[0].Sites });
        users.Add(new CollectiveUser { Username = "frank", Password = "frank-password", Mfa = "Push", Sites = users[0].Sites });
        var keyFile = Path.Combine(Directory.CreateTempSubdirectory().FullName, "security-key.json");
        // The security-key device file holds the private key and its PIN, 4321.
        File.WriteAllText(keyFile, JsonSerializer.Serialize(new { PrivateKey = fido2Key.ExportPkcs8PrivateKeyPem(), Pin = "4321" }));
        var settings = WithDevices(new { SecurityKey = keyFile });
        async Task OnBoardAsync(Ui ui, string username, string kind, bool rememberMe = false)
        {
            // Passwords follow the "<name>-password" pattern; the helper waits until the form asks
            // for MFA of the given kind and has stopped processing.
            await ui.CallAsync("loginCredentials", username, username + "-password", rememberMe);
            Assert.True(await FormAsync(ui, form => form.GetProperty("Mfa").GetString() == kind && !Flag(form, "Processing")));
        }

        await using (var program = await ClientHost.StartAsync(settings))
        await using (var ui = await ReadyAsync(settings, collective.ProfileUrl()))
        {
            await OnBoardAsync(ui, "bob", "Code", rememberMe: true);
            Assert.Equal("Enter the one-time code of your account.", SignInForm(ui.State!.Value)!.Value.GetProperty("MfaMessage").GetString());
            // A push call is refused while a code is requested; "000000" is rejected and "123456"
            // accepted.
            Assert.Equal(DisplayMessages.JsonRpcLoginStateInvalid, (await ui.FailsAsync("loginMfaPush")).Message);
            await ui.CallAsync("loginMfaCode", "000000");
            Assert.True(await ErrorAsync(ui, DisplayMessages.InvalidOtp));
            await ui.CallAsync("loginMfaCode", "123456");
            Assert.True(await ConnectedAsync(ui));
        }

        // The remembered credentials sign in by themselves after a restart.
        var restart = Settings() with { DataFolder = settings.DataFolder };
        await using var restarted = await ClientHost.StartAsync(restart);
        await using var next = await ReadyAsync(restart);
        // bob signed in with rememberMe, so the restarted program connects without any call.
        Assert.True(await ConnectedAsync(next));
        async Task LogoutAndOnBoardAsync(string username, string kind)
        {
            await next.CallAsync("logout");
            Assert.True(await FormAsync(next, "Processing", false));
            await OnBoardAsync(next, username, kind);
            // Builds the MFA call from the kind, e.g. "loginMfaPush" or "loginMfaFido2".
            await next.CallAsync("loginMfa" + kind);
        }

        // A push waits for the phone; cancelled, its approval comes too late.
        await LogoutAndOnBoardAsync("frank", "Push");
        Assert.True(await FormAsync(next, "Processing"));
        await next.CallAsync("cancelLogin");
        Assert.True(await FormAsync(next, form => form.GetProperty("Mfa").ValueKind == JsonValueKind.Null && !Flag(form, "Processing")));
        Assert.True((await _browser.PostAsync(collective.Url + "/test/approve/frank", null)).IsSuccessStatusCode);
        Assert.False(await ConnectedAsync(next, 2));
        await LogoutAndOnBoardAsync("dave", "Push");
        Assert.True(await FormAsync(next, "Processing"));
        Assert.True((await _browser.PostAsync(collective.Url + "/test/approve/dave", null)).IsSuccessStatusCode);
        Assert.True(await ConnectedAsync(next));

        // The security key asks for its PIN: a wrong one shows the FIDO2 PIN error, the one from
        // the key file connects.
        await LogoutAndOnBoardAsync("erin", "Fido2");
        Assert.True(await FormAsync(next, "Fido2PinRequested"));
        await next.CallAsync("loginMfaFido2Pin", "0000");
        Assert.True(await ErrorAsync(next, DisplayMessages.FIDO2InvalidPinError));
        await next.CallAsync("loginMfaFido2Pin", "4321");
        Assert.True(await ConnectedAsync(next));
    }
}
