/*
 * Holds an override source IP and raises OnOverrideSrcUpdated only when an assignment changes the
 * value.
 */
using System;

namespace Shared.Client.Logic.Provider;

public class OverrideSrcIpProvider
{
    private string _overrideSrcIp;

    public string OverrideSrcIp
    {
        get => _overrideSrcIp;

        set
        {
            var oldOverrideSrc = _overrideSrcIp;
            _overrideSrcIp = value;
            // Strings compare by value, so reassigning equal text raises nothing.
            if (_overrideSrcIp != oldOverrideSrc)
            {
                OnOverrideSrcUpdated?.Invoke();
            }
        }
    }

    public event Action? OnOverrideSrcUpdated;
}
