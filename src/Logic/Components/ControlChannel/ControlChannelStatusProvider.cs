/*
 * Forces the gateway logic to reconnect when the site status provider reports a vpnd disconnect
 * for this site. The handler is subscribed in the constructor and removed in Dispose, so this
 * object keeps reacting to disconnects until it is disposed.
 */
using System;
using Shared.Client.Logic.Components.Gateway.Interfaces;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Extensions;

namespace Shared.Client.Logic.Components.ControlChannel;
using Debug = Shared.Debug.Log;

public class ControlChannelStatusProvider : IDisposable
{
    private readonly IGatewayLogic _gatewayLogic;
    private readonly string _siteId;
    private readonly string _debugName;
    private readonly ISiteStatusProvider _siteStatusProvider;

    public ControlChannelStatusProvider(
        string siteId,
        string debugName,
        IGatewayLogic gatewayLogic,
        ISiteStatusProvider siteStatusProvider
        )
    {
        _siteId = siteId;
        _debugName = debugName;
        _gatewayLogic = gatewayLogic;
        _siteStatusProvider = siteStatusProvider;

        siteStatusProvider.OnVpndDisconnected += HandleSiteDisconnected;
    }

    public void Dispose()
    {
        _siteStatusProvider.OnVpndDisconnected -= HandleSiteDisconnected;
    }

    private void HandleSiteDisconnected(string siteId)
    {
        // Disconnect events carry a site id, and those for other sites are ignored.
        if (_siteId != siteId)
        {
            return;
        }

        Debug.Info(_debugName.CreateCallerLog("Site connection lost"));
        _gatewayLogic.ForceReconnect();
    }
}
