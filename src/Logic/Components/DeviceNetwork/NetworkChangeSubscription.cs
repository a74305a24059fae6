/*
 * Wraps the OS network-address-changed event so that the given callback runs on each change.
 * Failures to subscribe or unsubscribe are logged rather than thrown. The delegate is stored so
 * that Dispose removes the same instance that was added.
 */
using System;
using System.Net.NetworkInformation;
using Shared.Debug;
using Shared.Extensions;

namespace Shared.Client.Logic.Components.DeviceNetwork;

public class NetworkChangeSubscription : INetworkChangeSubscription
{
    private readonly NetworkAddressChangedEventHandler _handler;
    private readonly bool _subscribed;

    public NetworkChangeSubscription(Action onChangeReset)
    {
        _handler = (sender, args) =>
        {
            onChangeReset();
        };

        try
        {
            NetworkChange.NetworkAddressChanged += _handler;
            // Set only after the add succeeds, so Dispose never tries to remove a handler that was
            // never attached.
            _subscribed = true;
        }
        catch (NetworkInformationException ex)
        {
            Log.Warn("Failed to add network address change listener: " + ex.GetMessage());
        }
    }

    public void Dispose()
    {
        if (!_subscribed)
        {
            return;
        }

        try
        {
            NetworkChange.NetworkAddressChanged -= _handler;
        }
        catch (NetworkInformationException ex)
        {
            Log.Warn("Failed to remove network address change listener: " + ex.GetMessage());
        }
    }
}
