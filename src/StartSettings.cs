using System.Security.Cryptography;
using Shared.Client.DeviceClaims;
using Shared.Debug;

namespace Shared.Client;

/// <summary>
/// The start's settings, given on the command line as "--name value" pairs (see the README).
/// Without a UI auth token the start makes a random one.
/// </summary>
public record StartSettings
{
    public int UiPort { get; init; } = 9300;

    public string UiAuthToken { get; init; } = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));

    public string DataFolder { get; init; } = "data";

    public LogLevel LogLevel { get; init; } = LogLevel.Info;

    public int OidcPort { get; init; } = 9301;

    public int SamlPort { get; init; } = 9302;

    public ClientType ClientType { get; init; } = ClientType.Desktop;

    public static StartSettings Parse(string[] args)
    {
        var values = args.Chunk(2).ToDictionary(pair => pair[0], pair => pair[^1]);
        var defaults = new StartSettings();
        T Get<T>(string name, T fallback, Func<string, T> parse) => values.TryGetValue("--" + name, out var value) ? parse(value) : fallback;
        return new StartSettings
        {
            UiPort = Get("ui-port", defaults.UiPort, int.Parse),
            UiAuthToken = Get("ui-token", defaults.UiAuthToken, value => value),
            DataFolder = Get("data", defaults.DataFolder, value => value),
            LogLevel = Get("log-level", defaults.LogLevel, value => Enum.Parse<LogLevel>(value, true)),
            OidcPort = Get("oidc-port", defaults.OidcPort, int.Parse),
            SamlPort = Get("saml-port", defaults.SamlPort, int.Parse),
            ClientType = Get("client-type", defaults.ClientType, value => Enum.Parse<ClientType>(value, true))
        };
    }
}
