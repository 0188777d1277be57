// The proxy device's events have the signatures of the VPN driver's delegates, so its delegate names stand for
// those (one delegate per signature).
global using OnProxySiteStatusChangedDelegate = Shared.Client.Logic.Components.VpnDriver.Interfaces.SiteStatusChangedDelegate;
global using OnProxyControlChannelMessageReceivedDelegate = Shared.Client.Logic.Components.VpnDriver.Interfaces.ControlChannelMessageReceivedDelegate;
global using OnProxyControlChannelErrorReceivedDelegate = Shared.Client.Logic.Components.VpnDriver.Interfaces.ControlChannelErrorReceivedDelegate;
