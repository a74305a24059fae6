using System;

namespace Shared.Client.Logic.Components.DeviceNetwork;

/// <summary>
/// A subscription to the OS network-address changes; disposing ends it.
/// </summary>
public interface INetworkChangeSubscription : IDisposable
{
}

/// <summary>
/// The trusted network has gone, so the session resumes.
/// </summary>
public delegate void Resume();

/// <summary>
/// The adapters' address set changed.
/// </summary>
public delegate void IpAddressChange();
