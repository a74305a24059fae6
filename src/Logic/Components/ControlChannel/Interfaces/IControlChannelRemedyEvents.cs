/*
 * Gives each kind of gateway notification its own handler. The void handlers take configuration,
 * token, session, app and log requests. The four remedy handlers that involve the user return
 * tasks, so a caller can await the user's answer.
 */
using Shared.Client.Logic.Components.ControlChannel.Contracts;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Logic.Components.UserAction.Types;

namespace Shared.Client.Logic.Components.ControlChannel.Interfaces;

/// <summary>
/// What a gateway's notifications ask of the client.
/// </summary>
public interface IControlChannelRemedyEvents
{
    void HandleGatewayConfigRelay(GatewayConfigRelay gatewayConfigRelay);

    /// <summary>
    /// An implementation can use IsValid and IsUpdated on the endpoint to skip an invalid or
    /// unchanged collector.
    /// </summary>
    void HandleOtelConfig(OtelCollectorEndpoint endpoint);

    Task HandleDisplayMessageAsync(RemedyDisplayMessage displayMessage);

    Task HandleOtpAsync(RemedyOtp otp);

    Task HandleEnterPasswordAsync(RemedyEnterPassword enterPassword);

    Task HandleReasonAsync(RemedyReason reason);

    void HandleTokenRenewal(TokenRenewal tokenRenewal);

    void HandleTokenRevocation(TokenRevocation tokenRevocation);

    void HandleSessionRemoved(SessionRemoved sessionRemoved);

    void HandleAppUpdate(AppsContract appsContract);

    /// <summary>
    /// The id and hostname match the parameters of the controller's log upload call.
    /// </summary>
    void HandleSendLogs(string id, string hostname);
}
