/*
 * Runs the client program in-process through ClientHost.StartAsync with Settings, which gives each
 * run free loopback ports, a new temporary data folder and the fixed UI token. It then drives the
 * program through Ui, a JSON-RPC client over a ClientWebSocket that records every UiNotifications
 * notification it receives. Tests call program methods by name with CallAsync or FailsAsync, and
 * use StateAsync to poll the latest SendCurrentState notification until a condition holds.
 * StartCollectiveAsync starts a ControllerServer with gateways on loopback, and its profile URL is
 * fed to the program. SignInForm, Selected, Settings and Ui are also used by UserActionTests.
 */
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text.Json;
using Collective;
using Shared.Client;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Client.DeviceClaims;
using StreamJsonRpc;
using Xunit;

namespace Program.Tests;

/// <summary>
/// The program started as Main starts it, on free loopback ports, driven over its websocket as the
/// UI drives it; the collective stand-in beside it where a job needs a controller.
/// </summary>
[Collection("VPN device")]
public class UiServiceTests
{
    /// <summary>
    /// Settings puts this into UiAuthToken and ConnectAsync sends it by default, so the two always
    /// match unless a test passes another token.
    /// </summary>
    private const string Token = "ui-token";

    /// <summary>
    /// Created only through ConnectAsync, which assigns _rpc before returning, so the other members
    /// can rely on it being set.
    /// </summary>
    internal sealed class Ui : IAsyncDisposable
    {
        private readonly ClientWebSocket _socket = new();
        /// <summary>
        /// Filled in arrival order by the JsonRpc listener and read by test code, so both sides
        /// lock on the list itself.
        /// </summary>
        private readonly List<(string Method, JsonElement[] Arguments)> _received = [];
        private JsonRpc _rpc = null!;

        /// <summary>
        /// Null until the first SendCurrentState arrives; otherwise the first argument of the
        /// newest one, so polling always sees the latest state.
        /// </summary>
        public JsonElement? State => Received(UiNotifications.SendCurrentState).LastOrDefault()?[0];

        public static async Task<Ui> ConnectAsync(StartSettings settings, string token = Token)
        {
            var ui = new Ui();
            // The token travels in the query string; when the program refuses it the handshake
            // throws WebSocketException, as the first test expects.
            await ui._socket.ConnectAsync(new Uri($"ws://127.0.0.1:{settings.UiPort}/?token={token}"), default);
            ui._rpc = new JsonRpc(new WebSocketMessageHandler(ui._socket, new SystemTextJsonFormatter()));
            // Every field of UiNotifications is read as a static string method name and registered
            // as a handler, so any notification the program sends is recorded under its name.
            foreach (var method in typeof(UiNotifications).GetFields().Select(field => (string)field.GetValue(null)!))
            {
                // SendToastNotification carries two arguments (a success flag and a type, recorded
                // as false "ProfileSwitchFailed" in the first test); every other notification
                // carries one.
                ui._rpc.AddLocalRpcMethod(method, method == UiNotifications.SendToastNotification
                    ? (JsonElement success, JsonElement type) => ui.Receive(method, success, type)
                    : (JsonElement argument) => ui.Receive(method, argument));
            }

            // Every handler is added before StartListening, as StreamJsonRpc requires.
            ui._rpc.StartListening();
            return ui;
        }

        /// <summary>
        /// Returns a copy taken under the lock, so callers can count or index it while new
        /// notifications arrive; a count saved before a call can be compared with a later one.
        /// </summary>
        public List<JsonElement[]> Received(string method)
        {
            lock (_received)
            {
                return _received.Where(notification => notification.Method == method).Select(notification => notification.Arguments).ToList();
            }
        }

        /// <summary>
        /// Every result comes back as a JsonElement; a call whose result is null yields an element
        /// of kind Null.
        /// </summary>
        public Task<JsonElement> CallAsync(string method, params object?[] arguments) => _rpc.InvokeAsync<JsonElement>(method, arguments);

        /// <summary>
        /// Asserts that the program answers with an error and returns it, so tests can check its
        /// Message and ErrorCode.
        /// </summary>
        public async Task<RemoteInvocationException> FailsAsync(string method, params object?[] arguments) =>
            await Assert.ThrowsAsync<RemoteInvocationException>(() => CallAsync(method, arguments));

        /// <summary>
        /// Returns the bool from SessionTests.UntilAsync instead of throwing, so each test wraps
        /// the result in Assert.True.
        /// </summary>
        public Task<bool> StateAsync(Func<JsonElement, bool> condition) => SessionTests.UntilAsync(() => State is { } state && condition(state));

        public ValueTask DisposeAsync()
        {
            _rpc.Dispose();
            return ValueTask.CompletedTask;
        }

        private void Receive(string method, params JsonElement[] arguments)
        {
            lock (_received)
            {
                // Each argument is cloned so it can still be read after the handler returns, when
                // the message document it came from may no longer be valid.
                _received.Add((method, [.. arguments.Select(argument => argument.Clone())]));
            }
        }
    }

    /// <summary>
    /// The stand-in's example data, its gateways on free ports; the profile URL it prints. The program
    /// keeps one CA per controller host, so collectives on 127.0.0.1 share theirs.
    /// </summary>
    internal static async Task<(ControllerServer Server, string ProfileUrl)> StartCollectiveAsync(CollectiveCa? ca = null)
    {
        // collective.json is read from the test output folder.
        var data = CollectiveData.Load(Path.Combine(AppContext.BaseDirectory, "collective.json"));
        data.Sites.ForEach(site => site.Gateways!.ForEach(gateway => gateway.Host = "127.0.0.1"));
        // When ca is given, the new server shares it, which the second test needs for two
        // collectives on the same host.
        var server = new ControllerServer(data, ca);
        GatewayControl.StartGateways(server);
        var url = await server.StartAsync();
        // The URL carries the server address, the CA fingerprint and the identity provider
        // "local"; tests append "&profileName=..." to it.
        return (server, CollectiveProgram.ProfileUrl(url, server.Ca.Fingerprint, "local"));
    }

    /// <summary>
    /// Each call gets three new ports and its own temporary data folder, so files such as
    /// settings.json never leak between tests. Web is used only by the test of desktop-only calls.
    /// </summary>
    internal static StartSettings Settings(ClientType clientType = ClientType.Desktop) => new()
    {
        UiPort = FreePort(), OidcPort = FreePort(), SamlPort = FreePort(), UiAuthToken = Token,
        DataFolder = Directory.CreateTempSubdirectory().FullName, ClientType = clientType
    };

    /// <summary>
    /// Binding port 0 lets the OS choose a free port; the listener is stopped so the program can
    /// bind that port itself.
    /// </summary>
    internal static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>
    /// The Action of the first pending action whose Type is AuthenticationLoginAction, or null when
    /// the program is not asking for a sign-in.
    /// </summary>
    internal static JsonElement? SignInForm(JsonElement state) =>
        state.GetProperty("PendingActions").EnumerateArray().Where(action => action.GetProperty("Type").GetString() == "AuthenticationLoginAction")
            .Select(action => (JsonElement?)action.GetProperty("Action")).FirstOrDefault();

    /// <summary>
    /// The ExtractedId of the selected profile, or null when SelectedProfile is not an object, for
    /// example before any profile has been added.
    /// </summary>
    internal static string? Selected(JsonElement state) =>
        state.GetProperty("AppSettings").GetProperty("Setup").GetProperty("SelectedProfile") is { ValueKind: JsonValueKind.Object } profile
            ? profile.GetProperty("ExtractedId").GetString() : null;

    [Fact]
    public async Task AUiWithTheTokenGetsTheStateOnReadyAndTheStatusProvidersNotificationsAndEndsTheProgramWithQuit()
    {
        var settings = Settings();
        await using var program = await ClientHost.StartAsync(settings);
        // A wrong token is refused at the handshake, before any RPC call can be made.
        await Assert.ThrowsAsync<WebSocketException>(() => Ui.ConnectAsync(settings, "wrong"));
        await using var ui = await Ui.ConnectAsync(settings);

        await ui.CallAsync("ready", true);
        // The first state after ready reports Idle, because no profile has been chosen.
        Assert.True(await ui.StateAsync(state => state.GetProperty("ConnectionStatus").GetString() == "Idle"));
        // The current count is saved so that the next wait only succeeds on a state sent after
        // readyAsync.
        var states = ui.Received(UiNotifications.SendCurrentState).Count;
        // The JSON string passed to readyAsync is stored by the program, and the check that
        // follows finds it in secure-storage.json.
        await ui.CallAsync("readyAsync", false, """{"kept":"by the UI"}""");
        Assert.True(await SessionTests.UntilAsync(() => ui.Received(UiNotifications.SendCurrentState).Count > states));
        Assert.Contains("by the UI", await File.ReadAllTextAsync(Path.Combine(settings.DataFolder, "secure-storage.json")));

        // The StatusProvider is called in-process, so each notification reaches the UI without any
        // user action.
        var statusProvider = program.Composition.StatusProvider;
        statusProvider.SendStoredSettings("blob");
        statusProvider.SendToastNotification(false, ToastNotificationType.ProfileSwitchFailed);
        statusProvider.SendUiNavigation(UiNavigationType.ConnectionLost);
        statusProvider.SendOsNotification(OsNotificationType.ConnectionLost);
        // SendOsNotification is sent last, so the wait for it means the three earlier
        // notifications have arrived, given that they are delivered in order.
        Assert.True(await SessionTests.UntilAsync(() => ui.Received(UiNotifications.SendOsNotification).Count == 1));
        // The raw arguments of each notification are joined with spaces; the toast yields two
        // values and the others yield one.
        Assert.Equal(["\"blob\"", "false \"ProfileSwitchFailed\"", "\"ConnectionLost\""],
            new[] { UiNotifications.SendStoredSettings, UiNotifications.SendToastNotification, UiNotifications.SendUiNavigation }
                .Select(method => string.Join(" ", ui.Received(method).Single().Select(argument => argument.GetRawText()))));

        await ui.CallAsync("quit");
        // quit completes the program's Quit task; WaitAsync throws a TimeoutException if that
        // takes longer than ten seconds.
        await program.Quit.WaitAsync(TimeSpan.FromSeconds(10));
    }

    [Fact]
    public async Task TheUiAddsChecksSelectsAndRemovesProfilesAndSetsItsSettings()
    {
        var (first, firstUrl) = await StartCollectiveAsync();
        // The second collective reuses the first CA, because the program keeps one CA per
        // controller host and both servers run on 127.0.0.1.
        var (second, secondUrl) = await StartCollectiveAsync(first.Ca);
        await using var _ = first;
        await using var __ = second;
        var settings = Settings();
        await using var program = await ClientHost.StartAsync(settings);
        await using var ui = await Ui.ConnectAsync(settings);
        await ui.CallAsync("ready", true);

        var invalid = await ui.FailsAsync("validateUrl", "not a profile URL");
        // An unparsable URL fails with error code -32000 and this message.
        Assert.Equal(("The URL is not valid.", -32000), (invalid.Message, invalid.ErrorCode));
        await ui.CallAsync("validateUrl", firstUrl);
        // The profileName parameter becomes the profile's ExtractedId, and adding the profile
        // selects it.
        await ui.CallAsync("setProvidedUrl", firstUrl + "&profileName=first");
        Assert.True(await ui.StateAsync(state => Selected(state) == "first"));
        await ui.CallAsync("setMimeUrl", secondUrl + "&profileName=second", true);
        Assert.True(await ui.StateAsync(state => Selected(state) == "second"));
        await ui.CallAsync("setProfile", "first");
        // Switching back to first selects it and brings up a sign-in form for it.
        Assert.True(await ui.StateAsync(state => Selected(state) == "first" && SignInForm(state) != null));
        // Removing an id that does not exist fails with this message rather than being ignored.
        Assert.Equal("The request failed.", (await ui.FailsAsync("removeProfile", "unknown")).Message);
        await ui.CallAsync("removeProfile", "second");
        Assert.True(await ui.StateAsync(state => state.GetProperty("AppSettings").GetProperty("Setup").GetProperty("Profiles").GetArrayLength() == 1));
        // WaitAsync limits the call to ten seconds, so a call that never returns fails the test
        // instead of blocking it.
        await ui.CallAsync("verifyUserApproval").WaitAsync(TimeSpan.FromSeconds(10));
        await ui.CallAsync("abortProfileSelection");
        await ui.CallAsync("reloadWebProfiles");

        foreach (var setting in new[] { "setAutoStart", "setAutoSaml", "setPinCaching" })
        {
            await ui.CallAsync(setting, true);
        }

        await ui.CallAsync("setNoIntroMessage");
        await ui.CallAsync("portalBannerShown");
        // The arguments are a locale, an OS, a device id, a browser object and a browser host;
        // only the host is checked below, as AppSettings.BrowserHost.
        await ui.CallAsync("systemInformation", "da-DK", "Linux", "device-1", new { Name = "Firefox", Version = "140" }, "client.example");
        await ui.CallAsync("setLocale", "da-DK");
        Assert.True(await ui.StateAsync(state => state.GetProperty("AppSettings") is var app && app.GetProperty("BrowserHost").GetString() == "client.example" &&
            new[] { "AutoStart", "AutoSaml", "PinCaching", "NoIntroMessage" }.All(flag => app.GetProperty(flag).GetBoolean())));
        // The flags are also written to settings.json in the data folder, not just kept in the
        // state.
        var stored = JsonDocument.Parse(await File.ReadAllTextAsync(Path.Combine(settings.DataFolder, "settings.json"))).RootElement;
        Assert.True(stored.GetProperty("AutoStart").GetBoolean() && stored.GetProperty("PinCaching").GetBoolean());
    }

    [Fact]
    public async Task AUiSignsInAfterAWrongPasswordSeesTheConnectedSiteSuspendsResumesAndLogsOut()
    {
        var (collective, profileUrl) = await StartCollectiveAsync();
        await using var _ = collective;
        var settings = Settings();
        await using var program = await ClientHost.StartAsync(settings);
        // The first UI is disposed at the end of this block, so the second UI connects after a
        // session has already been chosen.
        await using (var first = await Ui.ConnectAsync(settings))
        {
            await first.CallAsync("ready", true);
            await first.CallAsync("setProvidedUrl", profileUrl);
            Assert.True(await first.StateAsync(state => SignInForm(state) is { } form && !form.GetProperty("Processing").GetBoolean()));
        }

        // A UI that connects after the session was chosen gets its web status too.
        await using var ui = await Ui.ConnectAsync(settings);
        await ui.CallAsync("ready", true);
        await ui.CallAsync("loginCredentials", "alice", "wrong");
        // A wrong password keeps the form shown, with an ErrorMessage object holding this text.
        Assert.True(await ui.StateAsync(state => SignInForm(state)?.GetProperty("ErrorMessage") is { ValueKind: JsonValueKind.Object } error &&
                                                 error.GetProperty("Message").GetString() == "Sign-in failed. Check your username and password."));
        await ui.CallAsync("removeLoginError");
        // removeLoginError sets ErrorMessage back to JSON null.
        Assert.True(await ui.StateAsync(state => SignInForm(state)?.GetProperty("ErrorMessage").ValueKind == JsonValueKind.Null));
        await ui.CallAsync("cancelLogin");
        await ui.CallAsync("cancelAutoLogin");

        await ui.CallAsync("loginCredentials", "alice", "alice-password");
        // Connected alone is not enough here; at least one site must also report Connected.
        Assert.True(await ui.StateAsync(state => state.GetProperty("ConnectionStatus").GetString() == "Connected" &&
                                                 state.GetProperty("Sites").EnumerateArray().Any(site => site.GetProperty("Connected").GetBoolean())));
        Assert.Equal("alice", ui.State!.Value.GetProperty("SessionDetails").GetProperty("Username").GetString());
        Assert.True(await SessionTests.UntilAsync(() => ui.Received(UiNotifications.SendWebStatus).Any(status => status[0].GetProperty("LoggedIn").GetBoolean())));
        // getEntitlements returns an array whose first entry is named "Site A", from
        // collective.json.
        Assert.Equal("Site A", (await ui.CallAsync("getEntitlements"))[0].GetProperty("Name").GetString());
        // saveLogs returns the path of a file it wrote.
        Assert.True(File.Exists((await ui.CallAsync("saveLogs")).GetString()));
        // Once the session is connected, cancelLogin fails with this message because no sign-in is
        // in progress.
        Assert.Equal("Sign-in is not possible in the current state.", (await ui.FailsAsync("cancelLogin")).Message);

        await ui.CallAsync("suspend");
        Assert.True(await ui.StateAsync(state => state.GetProperty("Suspended").GetBoolean()));
        await ui.CallAsync("resume");
        // After resume the session must be connected again, not just no longer suspended.
        Assert.True(await ui.StateAsync(state => !state.GetProperty("Suspended").GetBoolean() && state.GetProperty("SessionDetails").GetProperty("Connected").GetBoolean()));

        await ui.CallAsync("logout");
        // Logging out returns the program to Idle with a new sign-in form.
        Assert.True(await ui.StateAsync(state => state.GetProperty("ConnectionStatus").GetString() == "Idle" && SignInForm(state) != null));
    }

    [Fact]
    public async Task AWebUiGetsNotAllowedFromTheDesktopOnlyCalls()
    {
        var settings = Settings(ClientType.Web);
        await using var program = await ClientHost.StartAsync(settings);
        await using var ui = await Ui.ConnectAsync(settings);
        await ui.CallAsync("ready", true);

        // Each of these desktop-only calls fails with error code -10 for a Web client.
        foreach (var (method, arguments) in new (string, object[])[] { ("setAutoStart", [true]), ("validateUrl", ["https://x/"]), ("quit", []) })
        {
            var error = await ui.FailsAsync(method, arguments);
            Assert.Equal(("Not allowed", -10), (error.Message, error.ErrorCode));
        }

        // setAutoSaml is still allowed for a Web client, and Quit staying incomplete shows that
        // the refused quit had no effect.
        await ui.CallAsync("setAutoSaml", true);
        Assert.False(program.Quit.IsCompleted);
    }
}
