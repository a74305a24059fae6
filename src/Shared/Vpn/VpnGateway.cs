using System.Text.Json.Serialization;

namespace Shared.Vpn;

/// <summary>
/// One gateway of a site. DeadAt and the app counts are the client's run-time health record.
/// </summary>
public class VpnGateway
{
    public string? Id { get; set; }

    public string? Hostname { get; set; }

    public int Port { get; set; }

    /// <summary>"dtls" or "quic"; anything else is TLS over TCP.</summary>
    public string? Protocol { get; set; }

    public int Weight { get; set; }

    [JsonIgnore]
    public DateTime DeadAt { get; set; } = DateTime.MinValue;

    [JsonIgnore]
    public uint AppsTotal { get; set; }

    [JsonIgnore]
    public uint AppsUnhealthy { get; set; }

    [JsonIgnore]
    public DateTime AppsHealthTime { get; set; } = DateTime.MinValue;
}
