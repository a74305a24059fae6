// Part of the collective stand-in: the control channel of one gateway. It answers the client's
// login, update-tokens and unreachable-sites calls after checking the collective's tokens, keeps
// a session per tunnel, and pushes gateway-to-client notifications.
using System.Buffers.Text;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Shared.Client.Logic.Components.ControlChannel.Contracts;
using Shared.Client.Tokens;

namespace Collective;

public sealed class GatewayControl
{
    /// <summary>
    /// The control-channel API version the gateway speaks; a login must name it.
    /// </summary>
    private const int ApiVersion = 1;

    private readonly ConcurrentDictionary<GatewayTunnel, bool> _sessions = new();

    public GatewayControl(GatewayServer server, SiteInfo site, string publicKeyPem)
    {
        Server = server;
        Site = site;
        PublicKeyPem = publicKeyPem;
        server.MessageReceived += Receive;
    }

    public GatewayServer Server { get; }

    public SiteInfo Site { get; }

    /// <summary>
    /// The key the tokens must be signed with: the collective CA's.
    /// </summary>
    public string PublicKeyPem { get; set; }

    /// <summary>
    /// Each call answered, as "method outcome": ok (after update-tokens followed by the claims that
    /// remedies granted) or the error code, or the sites reported.
    /// </summary>
    public ConcurrentQueue<string> Calls { get; } = new();

    /// <summary>
    /// Starts each gateway of the collective's sites on the port its host names; without one (or
    /// with 0) on a free port, written back into the host.
    /// </summary>
    public static void StartGateways(ControllerServer controller)
    {
        foreach (var site in controller.Data.Sites)
        {
            foreach (var gateway in site.Gateways ?? [])
            {
                var server = new GatewayServer(controller.Ca, Math.Max(new Uri("tls://" + gateway.Host).Port, 0));
                gateway.Host = $"127.0.0.1:{server.Port}";
                controller.Gateways.Add(new GatewayControl(server, site, controller.Ca.PublicKeyPem));
            }
        }
    }

    /// <summary>
    /// Sends the notification to each connected client and returns how many got it. A
    /// session-removed also ends the sessions.
    /// </summary>
    public int Push(string method, JsonNode? parameters)
    {
        if (method == "session-removed")
        {
            _sessions.Clear();
        }

        var tunnels = Server.Tunnels;
        foreach (var tunnel in tunnels)
        {
            tunnel.SendMessage(new JsonObject { ["jsonrpc"] = "2.0", ["method"] = method, ["params"] = parameters?.DeepClone() }.ToJsonString());
        }

        return tunnels.Length;
    }

    private void Receive(GatewayTunnel tunnel, string json)
    {
        var request = JsonNode.Parse(json)!;
        var method = (string?)request["method"];
        var parameters = request["params"];
        var tokens = parameters?.Deserialize<TokensContract>() ?? new TokensContract();
        ControlChannelErrorCode? error = null;
        string outcome;
        switch (method)
        {
            case ControlChannelCalls.Login:
                error = tokens.ApiVersion != ApiVersion ? ControlChannelErrorCode.ApiVersionIncompatible : Check(tokens, true);
                _sessions[tunnel] = error == null;
                outcome = error?.ToString() ?? "ok";
                break;
            case ControlChannelCalls.UpdateTokens:
                error = _sessions.GetValueOrDefault(tunnel) ? Check(tokens, false) : ControlChannelErrorCode.SessionNotFound;
                // With the claims that remedies granted.
                outcome = error?.ToString() ?? string.Join(" ", ["ok", .. Verify<ControllerServer.ClaimsTokenClaims>(tokens.ClaimsToken)?.Claims ?? []]);
                break;
            case ControlChannelCalls.UnreachableSites:
                outcome = string.Join(", ", parameters?.Deserialize<UnreachableSitesContract>()?.Sites.Select(site => site.Name) ?? []);
                break;
            default:
                return;
        }

        Calls.Enqueue($"{method} {outcome}");
        Console.WriteLine($"Gateway of {Site.Name}: {method} {outcome}");
        if (request["id"] is { } id)
        {
            var reply = new JsonObject { ["jsonrpc"] = "2.0", ["id"] = id.DeepClone() };
            reply[error == null ? "result" : "error"] = error == null ? true : new JsonObject { ["code"] = (int)error, ["message"] = error.ToString() };
            tunnel.SendMessage(reply.ToJsonString());
        }
    }

    /// <summary>
    /// The tokens sent, all of them for a login: signed with the collective's key and not expired,
    /// the entitlement for this site, the device claims naming a device.
    /// </summary>
    private ControlChannelErrorCode? Check(TokensContract tokens, bool login)
    {
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        if (login || tokens.ClaimsToken != null)
        {
            if (Verify<ControllerServer.ClaimsTokenClaims>(tokens.ClaimsToken) is not { } claims)
            {
                return ControlChannelErrorCode.ClaimsTokenInvalid;
            }

            if (claims.Exp < now)
            {
                return ControlChannelErrorCode.NewClaimsTokenRequired;
            }
        }

        if (login || tokens.EntitlementToken != null)
        {
            if (Verify<EntitlementClaims>(tokens.EntitlementToken) is not { } entitlement || entitlement.Exp < now || entitlement.Site.Name != Site.Name)
            {
                return ControlChannelErrorCode.NewEntitlementTokenRequired;
            }
        }

        return (login || tokens.UntrustedClaimsToken != null) && !NamesDevice(tokens.UntrustedClaimsToken) ? ControlChannelErrorCode.InvalidDeviceClaims : null;
    }

    private T? Verify<T>(string? jwt) where T : class
    {
        try
        {
            return TokenParser.ParseJwt<T>(jwt ?? "", PublicKeyPem);
        }
        catch (Exception e) when (e is FormatException or CryptographicException)
        {
            return null;
        }
    }

    /// <summary>
    /// The device claims are an unsigned token.
    /// </summary>
    private static bool NamesDevice(string? token)
    {
        try
        {
            return JsonNode.Parse(Base64Url.DecodeFromChars((token ?? "").Split('.')[1]))?["deviceId"] != null;
        }
        catch (Exception e) when (e is FormatException or JsonException or IndexOutOfRangeException)
        {
            return false;
        }
    }

    private record EntitlementClaims(long Exp, SiteInfo Site);
}
