using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.ControlChannel.Contracts;

/// <summary>
/// The params of the gateway's gateway-config-relay notification.
/// </summary>
public class GatewayConfigRelayContract
{
    [JsonPropertyName("gateways")]
    public List<RelayEntry> Gateways { get; set; } = [];
}

public class RelayEntry
{
    [JsonPropertyName("hostname")]
    public string? Hostname { get; set; }

    [JsonPropertyName("name")]
    public string? Name { get; set; }

    [JsonPropertyName("weight")]
    public int Weight { get; set; }
}

public class OtelConfigContract
{
    [JsonPropertyName("collectorIpv4")]
    public string? CollectorIpv4 { get; set; }

    [JsonPropertyName("collectorIpv6")]
    public string? CollectorIpv6 { get; set; }

    [JsonPropertyName("collectorPort")]
    public int CollectorPort { get; set; }
}

/// <summary>
/// Alternative remedies: each action's type is display-message, otp-authentication,
/// password-authentication or reason.
/// </summary>
public class OneOfContract
{
    [JsonPropertyName("groupId")]
    public string? GroupId { get; set; }

    [JsonPropertyName("displayName")]
    public string? DisplayName { get; set; }

    [JsonPropertyName("actions")]
    public List<OneOfAction>? Actions { get; set; }
}

public class OneOfAction
{
    [JsonPropertyName("type")]
    public string? Type { get; set; }

    [JsonPropertyName("message")]
    public string? Message { get; set; }

    [JsonPropertyName("actionIdentifier")]
    public string? ActionIdentifier { get; set; }

    [JsonPropertyName("claimSuffix")]
    public string? ClaimSuffix { get; set; }

    [JsonPropertyName("providerId")]
    public Guid ProviderId { get; set; }
}

public class DisplayMessageContract
{
    [JsonPropertyName("message")]
    public string? Message { get; set; }

    [JsonPropertyName("actionIdentifier")]
    public string? ActionIdentifier { get; set; }
}

/// <summary>
/// The params of otp-authentication, password-authentication and reason.
/// </summary>
public class RemedyContract
{
    [JsonPropertyName("message")]
    public string? Message { get; set; }

    [JsonPropertyName("claimSuffix")]
    public string? ClaimSuffix { get; set; }

    [JsonPropertyName("providerId")]
    public Guid ProviderId { get; set; }

    [JsonPropertyName("name")]
    public string? Name { get; set; }

    [JsonPropertyName("displayName")]
    public string? DisplayName { get; set; }

    [JsonPropertyName("actionIdentifier")]
    public string? ActionIdentifier { get; set; }
}

/// <summary>
/// A token to renew within TimeLeft seconds.
/// </summary>
public class TokenRenewalNotificationContract
{
    [JsonPropertyName("id")]
    public string? Id { get; set; }

    [JsonPropertyName("timeLeft")]
    public int TimeLeft { get; set; }
}

public class TokenRevocationContract
{
    [JsonPropertyName("id")]
    public string? Id { get; set; }

    [JsonPropertyName("reason")]
    public string? Reason { get; set; }

    [JsonPropertyName("timeLeft")]
    public int TimeLeft { get; set; }
}

public class SessionRemovedContract
{
    [JsonPropertyName("reason")]
    public string? Reason { get; set; }
}

/// <summary>
/// One application a gateway offers, by its id in the app-update map.
/// </summary>
public class AppContract
{
    [JsonPropertyName("name")]
    public string? Name { get; set; }

    /// <summary>
    /// "web" opens Uri as a weblink, "remote-session" hands it to the UI as a remote session.
    /// </summary>
    [JsonPropertyName("type")]
    public string? Type { get; set; }

    [JsonPropertyName("uri")]
    public string? Uri { get; set; }
}

public class AppsContract
{
    public Dictionary<string, AppContract> Apps { get; set; } = new();
}

public class SendLogsContract
{
    [JsonPropertyName("id")]
    public string? Id { get; set; }

    [JsonPropertyName("hostname")]
    public string? Hostname { get; set; }
}
