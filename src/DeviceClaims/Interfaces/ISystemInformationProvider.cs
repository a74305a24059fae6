using System.Net.NetworkInformation;

namespace Shared.Client.DeviceClaims.Interfaces;

/// <summary>
/// Device identity, network adapters and DNS suffixes, as the OS reports them.
/// </summary>
public interface ISystemInformationProvider
{
    DeviceInfo DeviceInfo { get; }

    Task<IEnumerable<NetworkInterface>> GetFilteredNetworkInterfacesAsync();

    Task<IEnumerable<string>> GetFilteredDnsSuffixesAsync();

    /// <summary>
    /// The web client's device, as its browser describes it.
    /// </summary>
    void SetWebInformation(string locale, string os, string deviceId, object browser);
}
