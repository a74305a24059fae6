namespace Shared.Client.Tokens;

/// <summary>
/// The read side of the device claims, for gateways.
/// </summary>
public interface IDeviceClaimsTokenConsumer
{
    DeviceClaimsToken? DeviceClaimsToken { get; }

    event Action<DeviceClaimsToken?> DeviceClaimsUpdated;
}
