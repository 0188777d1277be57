/*
 * Holds an optional override source IP and raises OnOverrideSrcUpdated only when an assignment
 * actually changes the value.
 */
using System;

namespace Shared.Client.Logic.Provider;

public class OverrideSrcIpProvider
{
    private string? _overrideSrcIp;

    public event Action? OnOverrideSrcUpdated;

    public string? OverrideSrcIp
    {
        get => _overrideSrcIp;
        set
        {
            string? lastSrcIp = _overrideSrcIp;
            _overrideSrcIp = value;
            if (_overrideSrcIp != lastSrcIp)
            {
                OnOverrideSrcUpdated?.Invoke();
            }
        }
    }
}
