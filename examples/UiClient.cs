/*
 * Acts as a UI against the program's JSON-RPC websocket. Each state pushed through
 * sendCurrentState is copied into an unbounded channel. Each step invokes one method, then reads
 * states in order until one shows that step's outcome, and discards the rest. Sign-in ends in
 * either the form's error or a connected site. Only success logs out and waits for idle, and both
 * paths quit.
 */
#:package StreamJsonRpc@2.26.150
#:property PublishAot=false
// An example UI for the program: connects to its websocket with the UI auth token, adds a profile
// from a profile URL, signs in with credentials, shows the connected sites, logs out and quits.
//   dotnet run examples/UiClient.cs -- <UI port> <UI token> <profile URL> <username> <password>
using System.Net.WebSockets;
using System.Text.Json;
using System.Threading.Channels;
using StreamJsonRpc;

var (port, token, profileUrl, username, password) = (args[0], args[1], args[2], args[3], args[4]);
using var socket = new ClientWebSocket();
// The token is escaped because it travels in the query string.
await socket.ConnectAsync(new Uri($"ws://127.0.0.1:{port}/?token={Uri.EscapeDataString(token)}"), default);
using var rpc = new JsonRpc(new WebSocketMessageHandler(socket, new SystemTextJsonFormatter()));
var states = Channel.CreateUnbounded<JsonElement>();
// Clone keeps the element usable after the message's JSON document is released. TryWrite does not
// fail here, since the channel is unbounded and never completed.
rpc.AddLocalRpcMethod("sendCurrentState", (JsonElement state) => states.Writer.TryWrite(state.Clone()));
// Listening starts only after the handler is added, because StreamJsonRpc rejects new local
// methods once it is listening.
rpc.StartListening();

async Task<JsonElement> UntilAsync(Func<JsonElement, bool> condition)
{
    while (true)
    {
        var state = await states.Reader.ReadAsync();
        if (condition(state)) return state;
    }
}

// The cast to JsonElement? makes FirstOrDefault return null, not a default element, when no
// sign-in action is pending.
JsonElement? SignInForm(JsonElement state) => state.GetProperty("PendingActions").EnumerateArray()
    .Where(action => action.GetProperty("Type").GetString() == "AuthenticationLoginAction")
    .Select(action => (JsonElement?)action.GetProperty("Action")).FirstOrDefault();
// Only an object-valued ErrorMessage counts as an error; a JSON null there gives null.
string? SignInError(JsonElement state) => SignInForm(state) is { } form && form.GetProperty("ErrorMessage") is { ValueKind: JsonValueKind.Object } error
    ? error.GetProperty("Message").GetString() : null;
string Status(JsonElement state) => state.GetProperty("ConnectionStatus").GetString()!;

await rpc.InvokeAsync("ready", true);
await rpc.InvokeAsync("setProvidedUrl", profileUrl);
await UntilAsync(state => SignInForm(state) is { } form && !form.GetProperty("Processing").GetBoolean());
Console.WriteLine($"Profile added; signing in as {username}.");
await rpc.InvokeAsync("loginCredentials", username, password);
var signedIn = await UntilAsync(state => SignInError(state) != null ||
    Status(state) == "Connected" && state.GetProperty("Sites").EnumerateArray().Any(site => site.GetProperty("Connected").GetBoolean()));
if (SignInError(signedIn) is { } message)
{
    Console.WriteLine($"Sign-in failed: {message}");
}
else
{
    var sites = signedIn.GetProperty("Sites").EnumerateArray().Select(site => $"{site.GetProperty("Name")} (connected: {site.GetProperty("Connected")})");
    Console.WriteLine($"{Status(signedIn)} as {signedIn.GetProperty("SessionDetails").GetProperty("Username")}, " +
                      $"address {signedIn.GetProperty("SessionDetails").GetProperty("Ip4")}; sites: {string.Join(", ", sites)}");
    await rpc.InvokeAsync("logout");
    await UntilAsync(state => Status(state) == "Idle" && SignInForm(state) != null);
    Console.WriteLine("Logged out.");
}

await rpc.InvokeAsync("quit");
Console.WriteLine("Quit.");
