namespace Shared.Client.Logic.Components.Controller.Contracts;

/// <summary>
/// A device script's name and checksum, as listed in the authentication response.
/// </summary>
public record DeviceScriptChecksumContract
{
    public string? Name { get; set; }

    public string? Checksum { get; set; }
}

public class DeviceScriptFileContract
{
    public string? Name { get; set; }

    public string? Content { get; set; }
}

/// <summary>
/// Wraps the downloaded script files in a Data list.
/// </summary>
public class DeviceScriptFilesContract
{
    public List<DeviceScriptFileContract>? Data { get; set; }
}
