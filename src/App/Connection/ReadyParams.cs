using System.Text.Json.Serialization;

namespace Shared.Client.App.Connection;

/// <summary>
/// The UI's ready handshake. On web the blob holds the secure storage that the UI keeps.
/// </summary>
public class ReadyParams
{
    public bool AutoLogin { get; init; }

    [JsonIgnore]
    public string? StoredSettingsBlob { get; init; }
}
