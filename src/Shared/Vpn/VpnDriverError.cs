using System.Runtime.InteropServices;

namespace Shared.Vpn;

/// <summary>
/// The error record the tunnel library fills in on connect.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public struct VpnDriverError
{
    public VpnErrorCode VpnErrorCode;

    public string? Message;

    public readonly string ToLogString() => $"{VpnErrorCode}: {Message}";
}
