namespace Shared.Client.DeviceClaims.Interfaces;

/// <summary>
/// The device as described in the sign-in body.
/// </summary>
public class DeviceInfo
{
    public string DeviceId { get; set; } = "";

    public string Hostname { get; set; } = "";

    public string Os { get; set; } = "";
}
