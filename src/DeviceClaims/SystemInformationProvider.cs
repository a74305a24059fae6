using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using Shared.Client.DeviceClaims.Interfaces;

namespace Shared.Client.DeviceClaims;

/// <summary>
/// Reads the machine's identity and its adapters from .NET. The device id is the OS machine id
/// where there is one, else the host name.
/// </summary>
public class SystemInformationProvider : ISystemInformationProvider
{
    private const string MachineIdPath = "/etc/machine-id";

    public DeviceInfo DeviceInfo { get; } = new()
    {
        DeviceId = File.Exists(MachineIdPath) ? File.ReadAllText(MachineIdPath).Trim() : Environment.MachineName,
        Hostname = Environment.MachineName,
        Os = RuntimeInformation.OSDescription,
    };

    public void SetWebInformation(string locale, string os, string deviceId, object browser)
    {
        DeviceInfo.Os = os;
        DeviceInfo.DeviceId = deviceId;
    }

    /// <summary>
    /// The adapters that are up, loopback left out.
    /// </summary>
    public Task<IEnumerable<NetworkInterface>> GetFilteredNetworkInterfacesAsync()
    {
        return Task.FromResult(NetworkInterface.GetAllNetworkInterfaces().Where(adapter =>
            adapter.OperationalStatus == OperationalStatus.Up && adapter.NetworkInterfaceType != NetworkInterfaceType.Loopback));
    }

    public async Task<IEnumerable<string>> GetFilteredDnsSuffixesAsync()
    {
        return (await GetFilteredNetworkInterfacesAsync().ConfigureAwait(false))
            .Select(adapter => adapter.GetIPProperties().DnsSuffix)
            .Where(suffix => !string.IsNullOrEmpty(suffix))
            .Distinct(StringComparer.OrdinalIgnoreCase);
    }
}
