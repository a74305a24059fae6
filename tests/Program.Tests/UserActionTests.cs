/*
 * Tests the requests a signed-in session puts to the user. Session.StartAsync starts a
 * SessionTests.StandIn collective with three OTP providers (code, push and FIDO2), writes
 * settings.json, starts the program, connects a Ui, adds the profile, signs alice in and waits
 * until the gateway has logged "login ok". Each test then pushes gateway calls with PushAsync or
 * changes the collective's data, waits for the matching entry in PendingActions with ActionAsync,
 * and answers it by passing its Id to a respond method. CompletesAsync checks that the answer
 * removed the action, and ShowsErrorAsync checks that it stayed with an error. The gateway's
 * progress is read from GatewayCalls strings such as "update-tokens ok" followed by the claim
 * suffixes granted so far.
 */
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Collective;
using Shared.Client;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Ui.Extensions;
using Shared.Client.Resources;
using Xunit;
using static Program.Tests.SessionTests;
using static Program.Tests.UiServiceTests;
using StandIn = Program.Tests.SessionTests.StandIn;

namespace Program.Tests;

/// <summary>
/// What a signed-in session asks of the user, as the UI sees it in the state and answers it over the
/// websocket, the program started as Main starts it; the collective stand-in beside it sends what its
/// gateway sends (its push call) and answers the remedies as controller.
/// </summary>
[Collection("VPN device")]
public class UserActionTests
{
    /// <summary>
    /// New ids are made for each run; a push names one as providerId, and the OTP action then takes
    /// that provider's Kind ("code", "push" or "fido2").
    /// </summary>
    private static readonly Guid CodeProvider = Guid.NewGuid(), PushProvider = Guid.NewGuid(), Fido2Provider = Guid.NewGuid();

    private static readonly HttpClient Browser = new(new HttpClientHandler { ServerCertificateCustomValidationCallback = (_, _, _, _) => true });

    /// <summary>
    /// Each pending action's Action carries a string Id, which every respond method takes as its
    /// first argument.
    /// </summary>
    private static string Id(JsonElement action) => action.GetProperty("Id").GetString()!;

    /// <summary>
    /// Builds a predicate for the OTP action of one kind, for example Kind("code") for the code
    /// provider.
    /// </summary>
    private static Func<JsonElement, bool> Kind(string kind) => action => action.GetProperty("Kind").GetString() == kind;

    /// <summary>
    /// True while a sign-in form is shown and not processing, which means it is ready to take
    /// credentials.
    /// </summary>
    private static bool SignInReady(JsonElement state) => SignInForm(state) is { } form && !form.GetProperty("Processing").GetBoolean();

    /// <summary>
    /// Alice signed in with her site up, on a collective with a code, a push and a FIDO2 provider: by
    /// credentials, or as signIn calls the UI's sign-in (the other sign-in kinds are not this file's).
    /// </summary>
    private sealed record Session(StandIn Collective, ClientHost Program, Ui Ui, string DataFolder) : IAsyncDisposable
    {
        public static async Task<Session> StartAsync(Action<StandIn>? configure = null, object? programSettings = null, string identityProvider = "local",
            Func<Session, Task>? signIn = null)
        {
            var collective = await StandIn.StartAsync();
            // "123456" is the only code accepted for the code provider; the push provider checks
            // the password it is sent, and the FIDO2 provider checks a key registered on the user.
            collective.Server.Data.OtpProviders =
                [new() { Id = CodeProvider, Code = "123456" }, new() { Id = PushProvider, Type = "Push", SendPassword = true }, new() { Id = Fido2Provider, Type = "Fido2" }];
            // configure runs after the providers are set, so a test can change users or data
            // before the program first contacts the collective.
            configure?.Invoke(collective);
            var settings = Settings();
            // settings.json is written before the program starts; a null programSettings writes
            // "{}".
            File.WriteAllText(Path.Combine(settings.DataFolder, "settings.json"), JsonSerializer.Serialize(programSettings ?? new { }));
            var program = await ClientHost.StartAsync(settings);
            var session = new Session(collective, program, await Ui.ConnectAsync(settings), settings.DataFolder);
            await session.Ui.CallAsync("ready", true);
            // identityProvider picks the sign-in kind in the profile URL: "local" by default, or
            // "certificate" or "saml".
            await session.Ui.CallAsync("setProvidedUrl", collective.ProfileUrl(identityProvider: identityProvider));
            Assert.True(await session.Ui.StateAsync(SignInReady));
            // When signIn is null, the ?? falls back to a credentials sign-in as alice; either way
            // the gateway must then log "login ok".
            await (signIn?.Invoke(session) ?? session.Ui.CallAsync("loginCredentials", "alice", "alice-password"));
            Assert.True(await session.GatewayGotAsync("login ok"));
            return session;
        }

        /// <summary>
        /// The Action objects of PendingActions, filtered by Type when one is given; empty before
        /// any state has arrived.
        /// </summary>
        public IEnumerable<JsonElement> Actions(string? type = null) => Ui.State?.GetProperty("PendingActions").EnumerateArray()
            .Where(action => type == null || action.GetProperty("Type").GetString() == type).Select(action => action.GetProperty("Action")) ?? [];

        /// <summary>
        /// Asserts that a match appears, then reads the current state again and returns its first
        /// match.
        /// </summary>
        public async Task<JsonElement> ActionAsync(string type, Func<JsonElement, bool>? match = null)
        {
            Assert.True(await UntilAsync(() => Actions(type).Any(match ?? (_ => true))));
            return Actions(type).First(match ?? (_ => true));
        }

        /// <summary>
        /// The id is prepended to the arguments. The result is true only once no pending action has
        /// that id, so an answer that leaves the action shown with an error returns false.
        /// </summary>
        public async Task<bool> CompletesAsync(string method, string id, params object?[] arguments)
        {
            await Ui.CallAsync(method, [id, .. arguments]);
            return await UntilAsync(() => Actions().All(action => Id(action) != id));
        }

        /// <summary>
        /// Sends the answer and then waits for the error on the same action.
        /// </summary>
        public async Task<bool> ShowsErrorAsync(string error, string method, string id, params object?[] arguments)
        {
            await Ui.CallAsync(method, [id, .. arguments]);
            return await ShowsErrorAsync(id, error);
        }

        /// <summary>
        /// Waits without sending anything, for answers given through the browser; StartsWith lets
        /// the shown message carry text after the expected one.
        /// </summary>
        public Task<bool> ShowsErrorAsync(string id, string error) => UntilAsync(() => Actions().Any(action => Id(action) == id &&
            action.GetProperty("ErrorMessage") is { ValueKind: JsonValueKind.Object } shown && shown.GetProperty("Message").GetString()!.StartsWith(error)));

        /// <summary>
        /// The call must match a GatewayCalls entry exactly, including its full list of claim
        /// suffixes.
        /// </summary>
        public Task<bool> GatewayGotAsync(string call) => UntilAsync(() => Collective.GatewayCalls.Contains(call));

        public Task PushAsync(string method, object parameters) => GatewayTests.PushAsync(Collective, method, parameters);

        /// <summary>
        /// The browser opens the identity provider's nth link as the user and posts its form to the program's listener.
        /// </summary>
        public async Task<HttpStatusCode> SignInAtProviderAsync(int links, string username)
        {
            Assert.True(await UntilAsync(() => Ui.Received(UiNotifications.SendSamlLink).Count == links));
            return await SignInKindsTests.PostSamlResponseAsync(Ui.Received(UiNotifications.SendSamlLink)[^1][0].GetString() + "&username=" + username);
        }

        public async ValueTask DisposeAsync()
        {
            // Disposes in reverse order of creation: the UI, then the program, then the
            // collective.
            await Ui.DisposeAsync();
            await Program.DisposeAsync();
            await Collective.DisposeAsync();
        }
    }

    [Fact]
    public async Task AGatewaysMessagePasswordAndReasonRemediesAndTheRenewalPromptAreAnsweredByTheUiAndTheGatewayTakesTheNewClaims()
    {
        // Eight minutes makes alice's claims token short enough for the program to raise a
        // RenewAction later in this test.
        await using var session = await Session.StartAsync(collective => collective.Server.Data.Users[0].ClaimsTokenMinutes = 8);
        await session.PushAsync("display-message", new { message = "Maintenance tonight" });
        var message = await session.ActionAsync("MessageAction", action => action.GetProperty("Message").GetString() == "Maintenance tonight");
        var unknown = await session.Ui.FailsAsync("respondMessage", "unknown");
        // An answer to an id that does not exist fails with JsonRpcUaRequestNotFound and error
        // code -32000.
        Assert.Equal((DisplayMessages.JsonRpcUaRequestNotFound, -32000), (unknown.Message, unknown.ErrorCode));
        Assert.True(await session.CompletesAsync("respondMessage", Id(message)));

        await session.PushAsync("password-authentication", new { message = "Your password again", claimSuffix = "password", providerId = Guid.NewGuid() });
        var enterPassword = Id(await session.ActionAsync("EnterPasswordAction"));
        // A wrong password keeps the action with the InvalidPassword error; the correct one
        // removes it and the gateway then grants the claim suffix "password".
        Assert.True(await session.ShowsErrorAsync(DisplayMessages.InvalidPassword, "respondEnterPassword", enterPassword, "wrong"));
        Assert.True(await session.CompletesAsync("respondEnterPassword", enterPassword, "alice-password"));
        Assert.True(await session.GatewayGotAsync("update-tokens ok password"));

        await session.PushAsync("reason", new { message = "Why?", claimSuffix = "reason" });
        var reason = Id(await session.ActionAsync("ReasonAction"));
        // A blank reason is refused, with the same InvalidPassword message that passwords use.
        Assert.True(await session.ShowsErrorAsync(DisplayMessages.InvalidPassword, "respondReason", reason, " "));
        Assert.True(await session.CompletesAsync("respondReason", reason, "Release night"));
        // Suffixes add up over the session, so this entry lists both password and reason.
        Assert.True(await session.GatewayGotAsync("update-tokens ok password reason"));

        // The claims token ends within 10 minutes until the renewal brings one of an hour.
        var renew = Id(await session.ActionAsync("RenewAction"));
        // The failed renewal leaves the token at eight minutes; the lifetime is raised only before
        // the correct answer.
        Assert.True(await session.ShowsErrorAsync(DisplayMessages.CredentialsFailed, "respondRenewCredentials", renew, "wrong"));
        session.Collective.Server.Data.Users[0].ClaimsTokenMinutes = 60;
        Assert.True(await session.CompletesAsync("respondRenewCredentials", renew, "alice-password"));
    }

    [Fact]
    public async Task AnOtpRemedyIsAnsweredAsItsKindSaysAWrongCodeKeepsItWithTheOtpErrorAndAnAlternativeOfAGroupIsChosenByActivatingIt()
    {
        // The P-256 private key and the PIN 4321 go into the file named by the SecurityKey
        // setting, and the public key is registered on alice so the controller can check the FIDO2
        // answer.
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var keyFile = Path.GetTempFileName();
        File.WriteAllText(keyFile, JsonSerializer.Serialize(new { PrivateKey = key.ExportPkcs8PrivateKeyPem(), Pin = "4321" }));
        await using var session = await Session.StartAsync(collective => collective.Server.Data.Users[0].Fido2PublicKey = key.ExportSubjectPublicKeyInfoPem(),
            new { SecurityKey = keyFile });
        await session.PushAsync("otp-authentication", new { message = "Your code", claimSuffix = "otp", providerId = CodeProvider });
        var code = Id(await session.ActionAsync("OtpAction", Kind("code")));
        // A wrong code keeps the action with InvalidOtp; "123456" completes it.
        Assert.True(await session.ShowsErrorAsync(DisplayMessages.InvalidOtp, "respondMfaCode", code, "000000"));
        Assert.True(await session.CompletesAsync("respondMfaCode", code, "123456"));
        Assert.True(await session.GatewayGotAsync("update-tokens ok otp"));

        // The push sends the password, which the controller checks.
        await session.PushAsync("otp-authentication", new { claimSuffix = "push", providerId = PushProvider });
        // A push needs no input from the user, so only the id is sent.
        Assert.True(await session.CompletesAsync("respondMfaPush", Id(await session.ActionAsync("OtpAction", Kind("push")))));

        await session.PushAsync("otp-authentication", new { claimSuffix = "fido2", providerId = Fido2Provider });
        var fido2 = await session.ActionAsync("OtpAction", Kind("fido2"));
        Assert.True(fido2.GetProperty("Fido2PinRequested").GetBoolean());
        // The key file holds a PIN, so the program asks for it; answering without one fails with
        // FIDO2InvalidPinError, and the PIN 4321 completes the action.
        Assert.True(await session.ShowsErrorAsync(DisplayMessages.FIDO2InvalidPinError, "respondMfaFido2", Id(fido2)));
        Assert.True(await session.CompletesAsync("respondMfaFido2Pin", Id(fido2), "4321"));
        Assert.True(await session.GatewayGotAsync("update-tokens ok otp push fido2"));

        // Alternatives: the one chosen is activated, goes back to the choice, and an answer completes the group.
        await session.PushAsync("remedy-actions-one-of", new
        {
            groupId = "access", displayName = "Access to Site A",
            actions = new object[] { new { type = "otp-authentication", claimSuffix = "otp", providerId = CodeProvider }, new { type = "reason", claimSuffix = "reason" } }
        });
        // Both alternatives are shown with GroupId "access"; ActionAsync finds each one by that id
        // and its Type.
        var otp = Id(await session.ActionAsync("OtpAction", action => action.GetProperty("GroupId").GetString() == "access"));
        var reason = Id(await session.ActionAsync("ReasonAction", action => action.GetProperty("GroupId").GetString() == "access"));
        // Lists "Active/Kind" for each pending action; ReasonAction shows no kind. For example,
        // "True/code False/" means the OTP alternative is active and the reason is not.
        string Shown() => string.Join(" ", session.Actions().Select(action => $"{action.GetProperty("Active")}/{(action.TryGetProperty("Kind", out var kind) ? kind : "")}"));
        // With a limit of 1 the wait must fail, which shows that neither alternative becomes
        // active, or shows its kind, unless the UI activates it.
        Assert.False(await UntilAsync(() => Shown() != "False/ False/", 1));

        await session.Ui.CallAsync("activateUserAction", otp);
        Assert.True(await UntilAsync(() => Shown() == "True/code False/"));
        await session.Ui.CallAsync("activateUserAction", reason);
        // Activating the reason deactivates the OTP, so only one alternative in the group is
        // active at a time; the OTP keeps its shown kind.
        Assert.True(await UntilAsync(() => Shown() == "False/code True/"));
        await session.Ui.CallAsync("deactivateUserAction", reason);
        Assert.True(await UntilAsync(() => Shown() == "False/code False/"));

        await session.Ui.CallAsync("activateUserAction", otp);
        Assert.True(await session.ShowsErrorAsync(DisplayMessages.InvalidOtp, "respondMfaCode", otp, "000000"));
        // Going back ends the choice: both alternatives are inactive, the kind is blank again and
        // the InvalidOtp error is cleared.
        await session.Ui.CallAsync("triggerUserActionBack", otp);
        Assert.True(await UntilAsync(() => Shown() == "False/ False/" && session.Actions().All(action => action.GetProperty("ErrorMessage").ValueKind == JsonValueKind.Null)));

        // Answering one alternative completes the whole group, so no action is left.
        Assert.True(await session.CompletesAsync("respondReason", reason, "Release night"));
        Assert.Empty(session.Actions());
        // The OTP alternative was never answered correctly, yet reason is appended after the
        // earlier suffixes.
        Assert.True(await session.GatewayGotAsync("update-tokens ok otp push fido2 reason"));
    }

    [Fact]
    public async Task ACertificateSessionRenewsAndAnswersAPasswordRemedyWithItsSmartCardBehindThePinTheUiGives()
    {
        using var rsa = RSA.Create(2048);
        var cardFile = Path.GetTempFileName();
        await using var session = await Session.StartAsync(collective =>
        {
            collective.Server.Data.Users[0].ClaimsTokenMinutes = 8;
            // The collective's CA issues alice a certificate joined to the RSA key; it is exported
            // as PKCS#12 with the PIN 1234 into the file named by the SmartCard setting, and the
            // copy is disposed after export.
            using var card = collective.Server.Ca.IssueCertificate("CN=alice", rsa, false).CopyWithPrivateKey(rsa);
            File.WriteAllText(cardFile, JsonSerializer.Serialize(new { Pin = "1234", Pkcs12 = Convert.ToBase64String(card.Export(X509ContentType.Pkcs12)) }));
        }, new { SmartCard = cardFile }, "certificate", async session =>
        {
            var form = SignInForm(session.Ui.State!.Value)!.Value;
            // The form lists certificates; the one marked OnSmartCard is chosen by thumbprint, and
            // the program then asks for its PIN.
            await session.Ui.CallAsync("loginCertificate", form.GetProperty("Certificates").EnumerateArray()
                .Single(certificate => certificate.GetProperty("OnSmartCard").GetBoolean()).GetProperty("Thumbprint").GetString());
            Assert.True(await session.Ui.StateAsync(state => SignInForm(state)?.GetProperty("CertificatePinRequested").GetBoolean() == true));
            await session.Ui.CallAsync("loginCertificatePin", "1234");
        });

        var renew = Id(await session.ActionAsync("RenewAction"));
        // Renewing without a PIN fails with InvalidCertificatePinError; the PIN completes the
        // renewal once the lifetime is an hour.
        Assert.True(await session.ShowsErrorAsync(DisplayMessages.InvalidCertificatePinError, "respondRenewCertificate", renew));
        session.Collective.Server.Data.Users[0].ClaimsTokenMinutes = 60;
        Assert.True(await session.CompletesAsync("respondRenewCertificatePin", renew, "1234"));

        await session.PushAsync("password-authentication", new { claimSuffix = "password", providerId = Guid.NewGuid() });
        var enterPassword = Id(await session.ActionAsync("EnterPasswordAction"));
        // A password remedy in a certificate session is answered the same way, with the card's PIN
        // instead of a password.
        Assert.True(await session.ShowsErrorAsync(DisplayMessages.InvalidCertificatePinError, "respondEnterPasswordCertificate", enterPassword));
        Assert.True(await session.CompletesAsync("respondEnterPasswordCertificate", enterPassword, "1234"));
        Assert.True(await session.GatewayGotAsync("update-tokens ok password"));
    }

    [Fact]
    public async Task AnExternalSessionRenewsAndAnswersAPasswordRemedyThroughTheIdentityProviderInTheUisBrowser()
    {
        // The "saml" identity provider makes the program send a link that the browser helper
        // follows; the first sign-in uses link 1.
        await using var session = await Session.StartAsync(collective => collective.Server.Data.Users[0].ClaimsTokenMinutes = 8, identityProvider: "saml",
            signIn: async session =>
            {
                await session.Ui.CallAsync("loginSaml");
                Assert.Equal(HttpStatusCode.OK, await session.SignInAtProviderAsync(1, "alice"));
            });

        var renew = Id(await session.ActionAsync("RenewAction"));
        session.Collective.Server.Data.Users[0].ClaimsTokenMinutes = 60;
        // The renewal sends link 2, and it is done once no RenewAction remains.
        await session.Ui.CallAsync("respondRenewExternal", renew);
        Assert.Equal(HttpStatusCode.OK, await session.SignInAtProviderAsync(2, "alice"));
        Assert.True(await UntilAsync(() => !session.Actions("RenewAction").Any()));

        // Bob signs in at the identity provider instead of alice.
        await session.PushAsync("password-authentication", new { claimSuffix = "password", providerId = Guid.NewGuid() });
        var enterPassword = Id(await session.ActionAsync("EnterPasswordAction"));
        await session.Ui.CallAsync("respondEnterPasswordExternal", enterPassword);
        // The status of bob's post is not checked; what matters is that the remedy stays with the
        // SamlFailed error and can be answered again with link 4.
        await session.SignInAtProviderAsync(3, "bob");
        Assert.True(await session.ShowsErrorAsync(enterPassword, DisplayMessages.SamlFailed));
        await session.Ui.CallAsync("respondEnterPasswordExternal", enterPassword);
        Assert.Equal(HttpStatusCode.OK, await session.SignInAtProviderAsync(4, "alice"));
        Assert.True(await session.GatewayGotAsync("update-tokens ok password"));
    }

    [Fact]
    public async Task TheMessageOfTheDayIsShownUntilConfirmedAndThePasswordWarningAtEachSignIn()
    {
        await using var session = await Session.StartAsync(collective =>
        {
            collective.Server.Data.MessageOfTheDay = "Welcome";
            // Expires is the year 2030, which ActionAsync uses to find this warning.
            collective.Server.Data.Users[0].PasswordWarning = new PasswordWarningContract { Message = "Your password expires soon", Expires = new DateTime(2030, 1, 1) };
        });
        var motd = await session.ActionAsync("MotdAction");
        var warning = Id(await session.ActionAsync("PasswordWarningAction", action => action.GetProperty("Expires").GetDateTime().Year == 2030));
        // The message of the day is shown full screen.
        Assert.Equal(("Welcome", true), (motd.GetProperty("Message").GetString(), motd.GetProperty("FullScreen").GetBoolean()));
        Assert.True(await session.CompletesAsync("respondMotd", Id(motd)));
        // The password warning is answered with respondMessage, the same method used for plain
        // messages.
        Assert.True(await session.CompletesAsync("respondMessage", warning));

        await session.Ui.CallAsync("logout");
        Assert.True(await session.Ui.StateAsync(SignInReady));
        await session.Ui.CallAsync("loginCredentials", "alice", "alice-password");
        // Waiting for the warning first ensures the state is from after the new sign-in before
        // checking that the confirmed message of the day is gone.
        await session.ActionAsync("PasswordWarningAction");
        Assert.Empty(session.Actions("MotdAction"));
    }

    [Fact]
    public async Task AppsOfTheGatewayLaunchAsWeblinkOrRemoteSessionOfTheCallingUiAFailedLaunchBecomesAnUnsupportedShortcutAndTheLogsKeepTheLaunches()
    {
        await using var session = await Session.StartAsync();
        // Three apps, one of each type: web, remote-session and applet.
        await session.PushAsync("app-update", new
        {
            apps = new Dictionary<string, object>
            {
                ["wiki"] = new { name = "Wiki", type = "web", uri = "https://wiki.example/" },
                ["desk"] = new { name = "Desk", type = "remote-session", uri = "rdp://10.10.0.5" },
                ["tool"] = new { name = "Tool", type = "applet", uri = "https://tool.example/" }
            }
        });
        Assert.True(await session.Ui.StateAsync(state => state.GetProperty("AppShortcuts").GetProperty("Shortcuts").GetArrayLength() == 3));
        await session.Ui.CallAsync("appTriggered", "wiki");
        await session.Ui.CallAsync("appTriggered", "desk");
        // appCancelled applies to the last launch, desk, which the logs later record as succeeded
        // and cancelled.
        await session.Ui.CallAsync("appCancelled");
        Assert.True(await UntilAsync(() => session.Ui.Received(UiNotifications.SendRemoteSession).Count == 1));
        // A web app is sent to the UI as its URI only, while a remote session carries AppId, Name
        // and Uri.
        Assert.Equal("\"https://wiki.example/\"", session.Ui.Received(UiNotifications.SendWeblink).Single()[0].GetRawText());
        Assert.Equal("""{"AppId":"desk","Name":"Desk","Uri":"rdp://10.10.0.5"}""", session.Ui.Received(UiNotifications.SendRemoteSession).Single()[0].GetRawText());

        await session.Ui.CallAsync("appTriggered", "tool");
        // The applet cannot launch, so it becomes an UnsupportedShortcutAction whose Source is
        // "Site A".
        var unsupported = await session.ActionAsync("UnsupportedShortcutAction", action => action.GetProperty("Source").GetString() == "Site A");
        Assert.True(await session.CompletesAsync("respondUnsupportedShortcut", Id(unsupported)));
        // saveLogs returns the path of a zip with entitlements.json and app-shortcuts.json; the
        // launches are listed in order, each with Succeeded and Cancelled.
        using var zip = ZipFile.OpenRead((await session.Ui.CallAsync("saveLogs")).GetString()!);
        Assert.Contains("Developers", new StreamReader(zip.GetEntry("entitlements.json")!.Open()).ReadToEnd());
        Assert.Equal(["wiki True False", "desk True True", "tool False False"], JsonDocument.Parse(zip.GetEntry("app-shortcuts.json")!.Open()).RootElement
            .GetProperty("Launches").EnumerateArray().Select(launch => $"{launch.GetProperty("Id")} {launch.GetProperty("Succeeded")} {launch.GetProperty("Cancelled")}"));

        var id = Guid.NewGuid().ToString();
        // The gateway's send-logs call results in a zip in the temp folder named with the user and
        // the pushed id; a random id keeps runs apart.
        await session.PushAsync("send-logs", new { id, hostname = "gateway-a1" });
        Assert.True(await UntilAsync(() => File.Exists(Path.Combine(Path.GetTempPath(), $"collective-logs-alice-{id}.zip"))));
    }

    [Fact]
    public async Task TheUpdateOfTheEntitlementsIsDownloadedWhenTheUiAcceptsItARefusedDownloadShowsItsErrorAndAnAdministratorsProfileConfigurationIsAppliedOnTheAnswer()
    {
        await using var session = await Session.StartAsync(collective =>
        {
            collective.Server.Data.ClientUpdate = "client-2.0.pkg";
            // The administrator profile settings list the current profile and a second one named
            // "second".
            collective.Server.Data.ProfileSettings = new ProfileSettingsContract { ControlledByAdmin = true, Profiles = [collective.ProfileUrl(), collective.ProfileUrl("&profileName=second")] };
        });
        JsonElement AppSettings() => session.Ui.State!.Value.GetProperty("AppSettings");
        Assert.True(await session.Ui.StateAsync(state => state.GetProperty("HasPendingVersionUpdate").GetBoolean()));
        // The update link is the package name under /client-update/ on the collective.
        Assert.EndsWith("/client-update/client-2.0.pkg", AppSettings().GetProperty("UpdateClientData").GetProperty("UpdateLink").GetString());

        // Changing the offered package before the UI accepts makes the download fail: the call
        // returns ClientUpdateServiceError and the state shows it.
        session.Collective.Server.Data.ClientUpdate = "client-2.1.pkg";
        Assert.Equal(DisplayMessages.ClientUpdateServiceError, (await session.Ui.CallAsync("respondClientUpdate")).GetString());
        Assert.True(await UntilAsync(() => AppSettings().GetProperty("UpdateClientData").GetProperty("ErrorMessage").GetString() == DisplayMessages.ClientUpdateServiceError));
        session.Collective.Server.Data.ClientUpdate = "client-2.0.pkg";
        // With the offered package restored, the call returns JSON null and the package is
        // downloaded into the data folder.
        Assert.Equal(JsonValueKind.Null, (await session.Ui.CallAsync("respondClientUpdate")).ValueKind);
        Assert.True(await UntilAsync(() => AppSettings().GetProperty("UpdateClientData") is var update && !update.GetProperty("HasError").GetBoolean() &&
                                           update.GetProperty("IsClientUpdating").GetBoolean()));
        Assert.True(File.Exists(Path.Combine(session.DataFolder, "client-2.0.pkg")));

        bool HasSecond() => AppSettings().GetProperty("Setup").GetProperty("Profiles").EnumerateArray().Any(profile => profile.GetProperty("ExtractedId").GetString() == "second");
        var configuration = Id(await session.ActionAsync("ProfileConfigurationUpdateAction"));
        // The second profile is added only when the configuration update is answered.
        Assert.False(HasSecond());
        Assert.True(await session.CompletesAsync("respondProfileConfigurationUpdate", configuration));
        Assert.True(await UntilAsync(HasSecond));
    }

    [Fact]
    public async Task OnTheFallbackTheUiStaysOrReconnectsToTheGroupsNormalProfile()
    {
        await using var fallback = await StandIn.StartAsync();
        // Both collectives share one CA; the primary runs without gateways.
        var primary = await StandIn.StartAsync(ca: fallback.Server.Ca, gateways: false);
        var settings = Settings();
        await using var program = await ClientHost.StartAsync(settings);
        await using var ui = await Ui.ConnectAsync(settings);
        await ui.CallAsync("ready", true);
        await ui.CallAsync("setMimeUrl", fallback.ProfileUrl("&profileName=fallback&groupId=g&groupWeight=0"), true);
        // Both profiles are in group "g"; the one with weight 2 ends up selected, and the one with
        // weight 0 is the fallback.
        await ui.CallAsync("setMimeUrl", primary.ProfileUrl("&profileName=primary&groupId=g&groupWeight=2"), true);
        await Task.Delay(1000);
        Assert.True(await ui.StateAsync(state => Selected(state) == "primary" && SignInReady(state)));
        // The port is kept so that a controller can later return on the same address.
        var port = new Uri(primary.Url).Port;
        await primary.DisposeAsync();
        await ui.CallAsync("loginCredentials", "alice", "alice-password");
        // With the primary stopped, signing in switches to the fallback, which shows a new sign-in
        // form.
        Assert.True(await ui.StateAsync(state => state.GetProperty("IsSessionFallback").GetBoolean() && SignInReady(state)));
        await ui.CallAsync("loginCredentials", "alice", "alice-password");
        // The second sign-in connects through the fallback and sets
        // CollectiveFailoverJustCompleted.
        Assert.True(await ui.StateAsync(state => state.GetProperty("ConnectionStatus").GetString() == "Connected" && state.GetProperty("CollectiveFailoverJustCompleted").GetBoolean()));

        // Declining the reconnect clears the flag and keeps the session on the fallback.
        await ui.CallAsync("respondCancelReconnectFallbackProfile");
        Assert.True(await ui.StateAsync(state => !state.GetProperty("CollectiveFailoverJustCompleted").GetBoolean()));

        // The normal profile's collective is back.
        await using var back = new ControllerServer(CollectiveData.Load(Path.Combine(AppContext.BaseDirectory, "collective.json")), fallback.Server.Ca);
        // It runs on the old port with the shared CA, so the primary profile's URL and fingerprint
        // still match.
        await back.StartAsync(port);
        await ui.CallAsync("respondReconnectFallbackProfile");
        Assert.True(await ui.StateAsync(state => !state.GetProperty("IsSessionFallback").GetBoolean()));
        // Leaving the fallback ends IsSessionFallback and sends exactly one toast.
        Assert.True(await UntilAsync(() => ui.Received(UiNotifications.SendToastNotification).Count == 1));
    }
}
