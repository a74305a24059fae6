namespace Shared.Vpn;

/// <summary>
/// Connected: the tunnel is open. Up: its gateway sent READY.
/// </summary>
public enum VpnSiteStatus
{
    Down,
    Connected,
    Up
}
