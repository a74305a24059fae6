using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.RegularExpressions;
using Collective;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Resources;
using Xunit;
using static Program.Tests.SessionTests;

namespace Program.Tests;

/// <summary>
/// The sign-in kinds beside the password, through the program as its start builds it, against the
/// collective stand-in, which also plays the identity providers; a browser of the test's follows
/// their redirects to the program's loopback listeners.
/// </summary>
[Collection("VPN device")]
public class SignInKindsTests
{
    private readonly HttpClient _browser = new(new HttpClientHandler
    {
        AllowAutoRedirect = false,
        ServerCertificateCustomValidationCallback = (_, _, _, _) => true,
    });

    private static async Task<Client> StartAsync(StandIn collective, string identityProvider, string? dataFolder = null, object? settings = null)
    {
        dataFolder ??= Directory.CreateTempSubdirectory().FullName;
        if (settings != null)
        {
            File.WriteAllText(Path.Combine(dataFolder, "settings.json"), JsonSerializer.Serialize(settings));
        }

        var client = await Client.StartAsync(dataFolder);
        await client.Program.SetupLogic.CreateNewProfileAsync(collective.ProfileUrl(identityProvider: identityProvider));
        Assert.True(await UntilAsync(() => client.LoginAction != null));
        return client;
    }

    /// <summary>
    /// The browser opens the SAML link and posts the provider's form to the program's listener.
    /// </summary>
    private async Task<HttpStatusCode> PostSamlResponseAsync(string link)
    {
        var form = Regex.Match(await _browser.GetStringAsync(link), "action=\"([^\"]*)\".*value=\"([^\"]*)\"");
        var post = new FormUrlEncodedContent(new Dictionary<string, string> { ["SAMLResponse"] = form.Groups[2].Value });
        return (await _browser.PostAsync(WebUtility.HtmlDecode(form.Groups[1].Value), post)).StatusCode;
    }

    private async Task<HttpStatusCode> FollowOidcRedirectAsync(string link)
    {
        return (await _browser.GetAsync((await _browser.GetAsync(link)).Headers.Location)).StatusCode;
    }

    private static Task<bool> ConnectedSoonAsync(Client client) => UntilAsync(() => client.Status == ConnectionStatus.Connected, 2);

    /// <summary>
    /// The error shown, with the controller's detail after it where there is one.
    /// </summary>
    private static Task<bool> ErrorAsync(AuthenticationLoginAction loginAction, string message) =>
        UntilAsync(() => !loginAction.Processing && loginAction.ErrorMessage?.Message.StartsWith(message) == true);

    [Fact]
    public async Task SamlSendsItsLinkToTheCallingUiTakesTheResponsePostedToTheListenerSwitchesUserAndSignsInByItselfWithAutoSaml()
    {
        await using var collective = await StandIn.StartAsync();
        var dataFolder = Directory.CreateTempSubdirectory().FullName;
        (string Url, Guid? Instance)? link = null;
        await using (var client = await StartAsync(collective, "saml", dataFolder))
        {
            var loginAction = client.LoginAction!;
            client.Program.StatusProvider.OnSendSamlLink += (url, instance) => link = (url, instance);
            var listener = client.Program.SignInServices.SamlRedirectUrl;
            var empty = new FormUrlEncodedContent(new Dictionary<string, string> { ["SAMLResponse"] = "" });
            Assert.Equal(HttpStatusCode.BadRequest, (await _browser.PostAsync(listener, empty)).StatusCode);

            var ui = Guid.NewGuid();
            loginAction.LoginExternal(ui, switchUser: false);
            Assert.True(await UntilAsync(() => link != null));
            Assert.Equal(ui, link!.Value.Instance);
            Assert.True(loginAction.Processing);
            Assert.Equal(HttpStatusCode.OK, await PostSamlResponseAsync(link.Value.Url + "&username=alice"));
            Assert.True(await client.ConnectedAsync());

            // Switching the user makes the identity provider ask again despite its session.
            client.Program.StatusProvider.SetAutoSaml(true);
            client.Program.StatusProvider.Logout(false);
            Assert.True(await UntilAsync(() => client.LoginAction != null));
            link = null;
            client.LoginAction!.LoginExternal(ui, switchUser: true);
            Assert.True(await UntilAsync(() => link != null));
            Assert.Equal(HttpStatusCode.Unauthorized, (await _browser.GetAsync(link!.Value.Url)).StatusCode);
            Assert.Equal(HttpStatusCode.OK, await PostSamlResponseAsync(link.Value.Url + "&username=alice"));
            Assert.True(await client.ConnectedAsync());
        }

        // After a restart auto SAML sends the link by itself, to the first UI; cancelling it leaves the redirect unanswered.
        link = null;
        await using var restarted = await Client.StartAsync(dataFolder);
        restarted.Program.StatusProvider.OnSendSamlLink += (url, instance) => link = (url, instance);
        Assert.True(await UntilAsync(() => link != null));
        Assert.Null(link!.Value.Instance);
        Assert.True(restarted.LoginAction!.AutoLoginOngoing);
        restarted.LoginAction.CancelLogin();
        Assert.True(await UntilAsync(() => !restarted.LoginAction.Processing && !restarted.LoginAction.AutoLoginOngoing));
        Assert.Equal(HttpStatusCode.NotFound, await PostSamlResponseAsync(link.Value.Url));
        Assert.False(await ConnectedSoonAsync(restarted));
    }

    [Fact]
    public async Task OidcRefusesAWrongStateAndTheProvidersErrorThenTheRedirectWithCodeAndStateSignsIn()
    {
        await using var collective = await StandIn.StartAsync();
        string? link = null;
        await using var client = await StartAsync(collective, "oidc");
        var loginAction = client.LoginAction!;
        client.Program.StatusProvider.OnSendSamlLink += (url, _) => link = url;
        loginAction.LoginExternal(Guid.Empty, switchUser: false);
        Assert.True(await UntilAsync(() => link != null));

        var wrongState = $"{client.Program.SignInServices.OidcRedirectUrl}?state=wrong&code=code";
        Assert.Equal(HttpStatusCode.BadRequest, (await _browser.GetAsync(wrongState)).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, await FollowOidcRedirectAsync(link + "&username=nobody"));
        Assert.True(loginAction.Processing);
        Assert.Equal(HttpStatusCode.OK, await FollowOidcRedirectAsync(link + "&username=alice"));
        Assert.True(await client.ConnectedAsync());
    }

    [Fact]
    public async Task CertificatesSignInFromTheUsersStoreAndFromASmartCardBehindItsPinWhichCachingKeeps()
    {
        await using var collective = await StandIn.StartAsync();
        using var key = RSA.Create(2048);
        using var issued = collective.Server.Ca.IssueCertificate("CN=alice", key, false).CopyWithPrivateKey(key);
        using var stored = X509CertificateLoader.LoadPkcs12(issued.Export(X509ContentType.Pkcs12), null, X509KeyStorageFlags.Exportable);
        using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadWrite);
        store.Add(stored);
        try
        {
            var dataFolder = Directory.CreateTempSubdirectory().FullName;
            var cardFile = Path.Combine(dataFolder, "card.json");
            await using var client = await StartAsync(collective, "certificate", dataFolder, new { SmartCard = cardFile });
            var loginAction = client.LoginAction!;
            Assert.Contains(loginAction.Certificates!, certificate => certificate.Thumbprint == stored.Thumbprint && !certificate.OnSmartCard);
            Assert.DoesNotContain(loginAction.Certificates!, certificate => certificate.OnSmartCard);

            // A card is put in the reader, and the list read again.
            using var cardKey = RSA.Create(2048);
            using var card = collective.Server.Ca.IssueCertificate("CN=alice", cardKey, false).CopyWithPrivateKey(cardKey);
            File.WriteAllText(cardFile, JsonSerializer.Serialize(new { Pin = "1234", Pkcs12 = Convert.ToBase64String(card.Export(X509ContentType.Pkcs12)) }));
            loginAction.RefreshCertificates();
            Assert.True(await UntilAsync(() => loginAction.Certificates!.Any(certificate => certificate.OnSmartCard && certificate.Thumbprint == card.Thumbprint)));

            loginAction.LoginCertificate("unknown");
            Assert.True(await ErrorAsync(loginAction, DisplayMessages.CertificateNotFound));
            loginAction.LoginCertificate(card.Thumbprint);
            Assert.True(await UntilAsync(() => loginAction.CertificatePinRequested));
            loginAction.LoginCertificatePin(null);
            Assert.True(await ErrorAsync(loginAction, DisplayMessages.CertificateCancelled));
            Assert.False(loginAction.CertificatePinRequested);

            client.Program.StatusProvider.SetPinCaching(true);
            loginAction.LoginCertificate(card.Thumbprint);
            Assert.True(await UntilAsync(() => loginAction.CertificatePinRequested));
            loginAction.LoginCertificatePin("0000");
            Assert.True(await ErrorAsync(loginAction, DisplayMessages.InvalidCertificatePinError));
            loginAction.LoginCertificatePin("1234");
            Assert.True(await client.ConnectedAsync());

            // The cached PIN signs in again without a prompt until caching is turned off.
            async Task<AuthenticationLoginAction> SignInAgainAsync(string thumbprint)
            {
                client.Program.StatusProvider.Logout(false);
                Assert.True(await UntilAsync(() => client.LoginAction is { Certificates: not null }));
                client.LoginAction!.LoginCertificate(thumbprint);
                return client.LoginAction;
            }

            await SignInAgainAsync(card.Thumbprint);
            Assert.True(await client.ConnectedAsync());
            client.Program.StatusProvider.SetPinCaching(false);
            var prompted = await SignInAgainAsync(card.Thumbprint);
            Assert.True(await UntilAsync(() => prompted.CertificatePinRequested));

            prompted.CancelLogin();
            Assert.True(await UntilAsync(() => !prompted.CertificatePinRequested));
            prompted.LoginCertificate(stored.Thumbprint);
            Assert.True(await client.ConnectedAsync());
        }
        finally
        {
            store.Remove(stored);
        }
    }

    [Fact]
    public async Task OnBoardingAsksForTheCodeThePushOrTheFido2KeyWithItsPinBeforeTheFirstSignIn()
    {
        await using var collective = await StandIn.StartAsync();
        using var fido2Key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var users = collective.Server.Data.Users;
        users.Add(new CollectiveUser { Username = "erin", Password = "erin-password", Mfa = "Fido2", Fido2PublicKey = fido2Key.ExportSubjectPublicKeyInfoPem(), Sites = users[0].Sites });
        users.Add(new CollectiveUser { Username = "frank", Password = "frank-password", Mfa = "Push", Sites = users[0].Sites });
        var dataFolder = Directory.CreateTempSubdirectory().FullName;
        var keyFile = Path.Combine(dataFolder, "security-key.json");
        File.WriteAllText(keyFile, JsonSerializer.Serialize(new { PrivateKey = fido2Key.ExportPkcs8PrivateKeyPem(), Pin = "4321" }));
        await using var client = await StartAsync(collective, "local", dataFolder, new { SecurityKey = keyFile });

        async Task<AuthenticationLoginAction> OnBoardAsync(string username, MfaKind kind)
        {
            var loginAction = await client.SignInAsync(username + "-password", username: username);
            Assert.True(await UntilAsync(() => loginAction.Mfa == kind && !loginAction.Processing));
            return loginAction;
        }

        var code = await OnBoardAsync("bob", MfaKind.Code);
        Assert.Equal("Enter the one-time code of your account.", code.MfaMessage);
        code.LoginMfa(MfaKind.Code, "000000");
        Assert.True(await ErrorAsync(code, DisplayMessages.InvalidOtp));
        code.LoginMfa(MfaKind.Code, "123456");
        Assert.True(await client.ConnectedAsync());

        // A push waits for the phone; cancelled, its approval comes too late.
        async Task<AuthenticationLoginAction> PushAsync(string username)
        {
            client.Program.StatusProvider.Logout(false);
            var push = await OnBoardAsync(username, MfaKind.Push);
            push.LoginMfa(MfaKind.Push);
            Assert.True(await UntilAsync(() => push.Processing));
            return push;
        }

        var cancelled = await PushAsync("frank");
        cancelled.CancelLogin();
        Assert.True(await UntilAsync(() => cancelled.Mfa == null && !cancelled.Processing));
        Assert.True((await _browser.PostAsync(collective.Url + "/test/approve/frank", null)).IsSuccessStatusCode);
        Assert.False(await ConnectedSoonAsync(client));
        await PushAsync("dave");
        Assert.True((await _browser.PostAsync(collective.Url + "/test/approve/dave", null)).IsSuccessStatusCode);
        Assert.True(await client.ConnectedAsync());

        client.Program.StatusProvider.Logout(false);
        var fido2 = await OnBoardAsync("erin", MfaKind.Fido2);
        fido2.LoginMfa(MfaKind.Fido2);
        Assert.True(await UntilAsync(() => fido2.Fido2PinRequested));
        fido2.LoginMfa(MfaKind.Fido2, "0000");
        Assert.True(await ErrorAsync(fido2, DisplayMessages.FIDO2InvalidPinError));
        fido2.LoginMfa(MfaKind.Fido2, "4321");
        Assert.True(await client.ConnectedAsync());
    }
}
