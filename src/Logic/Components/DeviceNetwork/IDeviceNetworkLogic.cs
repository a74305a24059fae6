/*
 * Contract for network monitoring. The method bodies are default implementations that do nothing,
 * so an implementer overrides only what it needs.
 */
using System;
using System.Threading.Tasks;
using Shared.Base.Types;

namespace Shared.Client.Logic.Components.DeviceNetwork;

public interface IDeviceNetworkLogic : IDisposable
{
    event Func<Task>? OnSuspendAsync;
    event Resume? OnResume;
    event IpAddressChange? OnIpAddressChange;

    public Task InitializeAsync()
    { //NOP
        return Task.CompletedTask;
    }

    public Task ProcessAsync(Time currentTime)
    { //NOP
        return Task.CompletedTask;
    }

    public void ResetTimeout(int? addSeconds = null)
    { //NOP
    }
}
