/*
 * Carries out the control-channel events for one site, identified by siteId, as the
 * IControlChannelRemedyEvents the RPC service calls. Gateway, telemetry and app events look up the
 * site's entitlement token through the token provider and stop with a warning when there is none.
 * Remedy events go to the remedy consumer together with one ConsumableProperties instance that
 * lives as long as the receiver, so all remedies share it. Token events feed the provider's
 * UpdateTokenId. Log requests run in the background and report back by setting the provider's
 * SendLogs tuple.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Shared.Client.Logic.Components.ClientApps;
using Shared.Client.Logic.Components.ControlChannel.Contracts;
using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Tokens;
using Shared.Extensions;

namespace Shared.Client.Logic.Components.ControlChannel;
using Debug = Shared.Debug.Log;

public class ControlChannelReceiver(
    string siteId,
    string debugName,
    IRemedyConsumer remedyConsumer,
    ITokenProvider tokenProvider,
    ClientAppSource clientAppSource,
    LogPackageHandler logPackageHandler
    ) : IControlChannelRemedyEvents
{
    /// <summary>
    /// Created once and passed to every ConsumeAsync call, so whatever the consumer stores in it
    /// carries over from one remedy action to the next.
    /// </summary>
    private readonly ConsumableProperties _remedyProps = new();

    public void HandleGatewayConfigRelay(GatewayConfigRelay gatewayConfigRelay)
    {
        Debug.Info($"Gateway config relay is received by '{debugName}'. {gatewayConfigRelay}");
        var entitlement = tokenProvider.GetEntitlementToken(siteId);
        if (entitlement == null)
        {
            Debug.Warn(debugName.CreateCallerLog($"Could not find entitlement for site with id '{siteId}'"));
            return;
        }

        // The entitlement's own list is edited in place, so every holder of this list sees the new
        // gateways.
        var gateways = entitlement.SiteInfo.Gateways;
        // A null or empty list is rejected because the VPN protocol of its first entry is needed
        // below.
        if (gateways is not {Count: > 0})
        {
            Debug.Warn(debugName.CreateCallerLog($"No gateways found for site with id '{siteId}'. Cannot process gateway config relay."));
            return;
        }

        // The relay carries no protocol, so every new gateway inherits the protocol of the current
        // first gateway, read before the list is cleared.
        var vpnProtocol = gateways.First().VpnProtocol;
        var newGateways = gatewayConfigRelay.Gateways;
        gateways.Clear();
        gateways.AddRange(newGateways.Select(gateway => new GatewayInfo
        {
            Host = gateway.Hostname,
            Name = gateway.Name,
            VpnProtocol = vpnProtocol,
            Weight = gateway.Weight
        }));
        // The provider is notified only after the whole list has been replaced.
        tokenProvider.GatewaysUpdated();
    }

    public void HandleOtelConfig(OtelCollectorEndpoint endpoint)
    {
        Debug.Info($"Otel config relay is received by '{debugName}'.");
        Debug.Debug($"Endpoint IP: {endpoint}");

        // Invalid endpoints are dropped before any entitlement lookup.
        if (!endpoint.IsValid)
        {
            Debug.Warn(debugName.CreateCallerLog($"Received an invalid otel collector endpoint: {endpoint}"));
            return;
        }

        var entitlement = tokenProvider.GetEntitlementToken(siteId);
        if (entitlement == null)
        {
            Debug.Warn(debugName.CreateCallerLog($"Could not find entitlement for site with id '{siteId}'"));
            return;
        }

        //check with current endpoint
        if (!entitlement.SiteInfo.OtelCollector.IsUpdated(endpoint))
        {
            Debug.Debug($"Otel collector endpoint for site with id '{siteId}' is unchanged. Nothing more to do.");
            return;
        }

        Debug.Info($"Otel collector endpoint for site with id '{siteId}' is updated.");
        Debug.Debug($"Endpoint IP: {endpoint}");
    }

    public async Task HandleDisplayMessageAsync(RemedyDisplayMessage displayMessage)
    {
        Debug.Info($"Display Message remedy action is received by '{debugName}'. {displayMessage}");
        // Every remedy handler passes the same shared _remedyProps instance.
        await remedyConsumer.ConsumeAsync(displayMessage, _remedyProps);
    }

    public async Task HandleOtpAsync(RemedyOtp otp)
    {
        Debug.Info($"OTP remedy action is received by '{debugName}'. {otp}");
        await remedyConsumer.ConsumeAsync(otp, _remedyProps);
    }

    public async Task HandleReasonAsync(RemedyReason reason)
    {
        Debug.Info($"Reason remedy action is received by '{debugName}'. {reason}");
        await remedyConsumer.ConsumeAsync(reason, _remedyProps);
    }

    public async Task HandleEnterPasswordAsync(RemedyEnterPassword enterPassword)
    {
        Debug.Info($"Password remedy action is received by '{debugName}'. {enterPassword}");
        await remedyConsumer.ConsumeAsync(enterPassword, _remedyProps);
    }

    public void HandleTokenRevocation(TokenRevocation tokenRevocation)
    {
        Debug.Info($"Token revocation for [{tokenRevocation.TokenId ?? "null"}] is received by '{debugName}'. Will update the token.");
        // Revocation and renewal both hand the token id and the remaining time to the provider.
        tokenProvider.UpdateTokenId(tokenRevocation.TokenId, tokenRevocation.TimeLeft);
    }

    public void HandleTokenRenewal(TokenRenewal tokenRenewal)
    {
        Debug.Info($"Token renewal for [{tokenRenewal.TokenId ?? "null"}] is received by '{debugName}'. Will update the token.");
        tokenProvider.UpdateTokenId(tokenRenewal.TokenId, tokenRenewal.TimeLeft);
    }

    public void HandleSessionRemoved(SessionRemoved sessionRemoved)
    {
        // The id comes from the current claims token; with no claims token it is null.
        var tokenId = tokenProvider.ClaimsToken?.Info.TokenId;
        Debug.Info($"Session removed for [{tokenId}] is received by '{debugName}'. Will update the token if not logging out.");
        // A time left of 0 is passed for the current token id.
        tokenProvider.UpdateTokenId(tokenId, 0);
    }

    public void HandleAppUpdate(AppsContract appsContract)
    {
        var entitlement = tokenProvider.GetEntitlementToken(siteId);
        if (entitlement == null)
        {
            Debug.Warn(debugName.CreateCallerLog($"Could not find entitlement for site with id '{siteId}'"));
            return;
        }

        // Replaces the site's whole app list with one parsed from the update under the
        // entitlement's site name.
        clientAppSource.ClientApps = ClientAppParser.ParseSiteApps(entitlement.SiteInfo.Name, appsContract);
    }

    public void HandleSendLogs(string id, string hostname)
    {
        Debug.Info($"Sends logs received by '{debugName}'.");
        // Collection runs on the thread pool and is not awaited, so the RPC call returns at once.
        // Failures here are only logged and never reach the RPC service.
        _ = Task.Run(async () =>
        {
            try
            {
                var path = await logPackageHandler.SaveLogsAsync().ConfigureAwait(false);
                // The outcome is handed back by assigning a tuple of receiver name, request id,
                // hostname and saved package path to the token provider.
                tokenProvider.SendLogs = (debugName, id, hostname, path);
            }
            catch (Exception ex)
            {
                Debug.Error("Failed to collect logs. " + ex);
            }
        });
    }
}
