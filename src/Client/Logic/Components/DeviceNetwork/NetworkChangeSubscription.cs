/*
 * Wraps a subscription to the OS network address-change event so that Dispose can remove it. The
 * constructor builds one handler that calls the given action and keeps that same delegate, so
 * removal matches what was added. If subscribing throws NetworkInformationException, a warning is
 * logged, _subscribed stays false and Dispose does nothing.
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
        _handler = (sender, args) => { onChangeReset?.Invoke(); };

        try
        {
            NetworkChange.NetworkAddressChanged += _handler;
            _subscribed = true;
        }
        catch (NetworkInformationException e)
        {
            // A socket operation encountered a dead network.
            Log.Warn("Failed to add network address change listener: " + e.GetMessage());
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
        catch (NetworkInformationException e)
        {
            // A socket operation encountered a dead network.
            Log.Warn("Failed to remove network address change listener: " + e.GetMessage());
        }
    }
}
