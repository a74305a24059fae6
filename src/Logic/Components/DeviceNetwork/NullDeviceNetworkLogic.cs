/*
 * A do-nothing monitor: its events are never raised and it relies on the interface's no-op default
 * methods.
 */
using System;
using System.Threading.Tasks;
using Shared.Base.Types;

namespace Shared.Client.Logic.Components.DeviceNetwork;

public class NullDeviceNetworkLogic : IDeviceNetworkLogic
{
    public event Func<Task>? OnSuspendAsync;
    public event Resume? OnResume;
    public event IpAddressChange? OnIpAddressChange;

    public void Dispose()
    {
    }

    public NullDeviceNetworkLogic()
    {
    }
}
