/*
 * Builds gateway logic for a site's gateway from the current authorization data.
 * CreateGatewayLogic finds the entitlement token whose site name matches siteId (the first match
 * if there are several). It returns null unless that token lists a gateway with the given name.
 * Otherwise it creates a control-channel factory bound to the site's API version and the shared
 * providers. It pairs that factory with two new backing-off retry timers, so each GatewayLogic
 * gets timers of its own. GetNumberOfGateways reads the same token lookup and reports 0 when
 * authorization data, the token or its gateway list is absent.
 */
using Shared.Base.Stream.Interfaces;
using Shared.Base.Types;
using Shared.Client.Logic.Components.ClientApps;
using Shared.Client.Logic.Components.ControlChannel.Factory;
using Shared.Client.Logic.Components.Gateway.Interfaces;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Provider;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Tokens;
using Shared.Client.Updates.Extensions;
using Shared.Client.Updates.Logic.Download;
using Shared.Debug;
using Shared.Extensions;

namespace Shared.Client.Logic.Components.Gateway.Factory;

public class GatewayLogicFactory : IGatewayLogicFactory
{
    private readonly ITextMessageCommunicationFactory _vpnCommunicationFactory;
    private readonly ITokenProvider _tokenProvider;
    private readonly IDeviceClaimsTokenConsumer _deviceTokenConsumer;
    private readonly ISiteStatusProvider _siteStatusProvider;
    private readonly IRemedyConsumer _remedyConsumer;
    private readonly LogPackageHandler _logPackageHandler;

    public GatewayLogicFactory(ITextMessageCommunicationFactory vpnCommunicationFactory,
                               ITokenProvider tokenProvider,
                               IDeviceClaimsTokenConsumer deviceTokenConsumer,
                               ISiteStatusProvider siteStatusProvider,
                               IRemedyConsumer remedyConsumer,
                               LogPackageHandler logPackageHandler)
    {
        _vpnCommunicationFactory = vpnCommunicationFactory;
        _tokenProvider = tokenProvider;
        _deviceTokenConsumer = deviceTokenConsumer;
        _siteStatusProvider = siteStatusProvider;
        _remedyConsumer = remedyConsumer;
        _logPackageHandler = logPackageHandler;
    }

    public IGatewayLogic? CreateGatewayLogic(string siteId, string gatewayName, string debugName, ClientAppSource clientAppSource)
    {
        // AuthorizationData may be null, in which case token is null and the next check returns
        // null.
        EntitlementToken? token = _tokenProvider.AuthorizationData?.Tokens.Find(token => token.SiteInfo.Name == siteId);
        // Covers a missing token, a missing gateway list and a gateway name not in the list.
        if (token?.SiteInfo.Gateways?.Find(gateway => gateway.Name == gatewayName) == null)
        {
            return null;
        }

        ControlChannelFactory factory = new ControlChannelFactory(token?.SiteInfo.ApiVersion, siteId, gatewayName, debugName, _vpnCommunicationFactory, _remedyConsumer, _siteStatusProvider, _tokenProvider, clientAppSource, _logPackageHandler);
        // Both timers start due. Connection-problem checks back off from 1 up to 30, and
        // unreachable-site reports from 3 up to 10.
        RetryTimerIncreasing checkConnectionProblemsRetryTimer = new RetryTimerIncreasing((TimePassed)1d, (TimePassed)30d, RetryTimer.TimerState.Due);
        RetryTimerIncreasing unreachableSiteTimer = new RetryTimerIncreasing((TimePassed)3d, (TimePassed)10d, RetryTimer.TimerState.Due);

        // Logged when the logic object is created, before any connection attempt made through it.
        Log.Info(LogExtensions.CreateCallerLog(debugName, $"Connected to '{gatewayName}'"));

        return new GatewayLogic(siteId, gatewayName, debugName, factory, _tokenProvider, _deviceTokenConsumer, checkConnectionProblemsRetryTimer, unreachableSiteTimer);
    }

    public int GetNumberOfGateways(string siteId)
    {
        EntitlementToken? token = _tokenProvider.AuthorizationData?.Tokens.Find(token => token.SiteInfo.Name == siteId);

        // Counts every listed gateway for the first matching site token.
        return token?.SiteInfo.Gateways?.Count ?? 0;
    }
}
