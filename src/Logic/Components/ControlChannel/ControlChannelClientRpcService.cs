/*
 * Exposes JSON-RPC methods that the remote end of the control channel can call on this client,
 * each bound to a method name by JsonRpcMethod. Most handlers take the request's parameter object
 * as a JsonNode and turn it into a typed contract with ConvertToContract. They then log it and
 * pass a domain object to the injected IControlChannelRemedyEvents receiver. A null
 * deserialization result becomes a LocalRpcException with the InvalidRequest code, so the caller
 * gets a JSON-RPC error and the receiver never sees null. app-update differs: its parameters are
 * bound directly to a dictionary argument.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Shared.Client.Logic.Components.ControlChannel.Contracts;
using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Utility.Json;
using StreamJsonRpc;
using StreamJsonRpc.Protocol;

namespace Shared.Client.Logic.Components.ControlChannel;
using Debug = Shared.Debug.Log;

/// <summary>
/// The receiver captured by the primary constructor is the one target of every handler in this
/// class.
/// </summary>
public class ControlChannelClientRpcService(IControlChannelRemedyEvents receiver)
{
    /// <summary>
    /// UseSingleObjectParameterDeserialization makes StreamJsonRpc pass the whole params object as
    /// the single JsonNode argument instead of matching its members to method parameters.
    /// </summary>
    [JsonRpcMethod("gateway-config-relay", UseSingleObjectParameterDeserialization = true)]
    public void GatewayConfigRelay(JsonNode node)
    {
        var contract = ConvertToContract<GatewayConfigRelayContract>(node);
        Debug.Debug($"Received gateway config relay with '{contract.Gateways.Count}' gateways");
        // Only the gateway list is forwarded; the receiver replaces the site's current gateway
        // entries with it.
        receiver.HandleGatewayConfigRelay(new GatewayConfigRelay(contract.Gateways));
    }

    [JsonRpcMethod("otel-config", UseSingleObjectParameterDeserialization = true)]
    public void OtelConfig(JsonNode node)
    {
        var contract = ConvertToContract<OtelConfigContract>(node);
        Debug.Debug($"Received otel config relay for collector ipv4 '{contract.CollectorIpv4}', ipv6 '{contract.CollectorIpv6}', port {contract.CollectorPort}");
        // The whole contract goes into OtelCollectorEndpoint; the receiver checks its IsValid
        // before using it.
        receiver.HandleOtelConfig(new OtelCollectorEndpoint(contract));
    }

    /// <summary>
    /// Delivers a group of remedy actions that share one GroupId and DisplayName. Each action is
    /// awaited before the next starts, so the receiver handles them one at a time in list order.
    /// </summary>
    [JsonRpcMethod("remedy-actions-one-of", UseSingleObjectParameterDeserialization = true)]
    public async Task RemedyActionsOneOfAsync(JsonNode node)
    {
        var contract = ConvertToContract<OneOfContract>(node);
        Debug.Debug($"Received one-of with groupId: '{contract.GroupId}', actionCount: {contract.Actions?.Count}");
        // A missing Actions list is treated as empty, so the call completes without reaching the
        // receiver.
        foreach (var action in contract.Actions ?? [])
        {
            // An action whose Type matches none of these cases falls through the switch and is
            // skipped with no log entry and no error.
            switch (action.Type)
            {
                case "display-message":
                    // Unlike the standalone display-message method, the group id is passed along
                    // so the message is tied to its group.
                    await receiver.HandleDisplayMessageAsync(new RemedyDisplayMessage(action.Message, action.ActionIdentifier, contract.GroupId));
                    break;
                case "otp-authentication":
                {
                    // Inside a group the remedy name is the group's DisplayName, whereas the
                    // standalone otp-authentication method picks it through ParseRemedyName.
                    await receiver.HandleOtpAsync(
                        new RemedyOtp(
                            action.Message,
                            new RemedyProperties(action.ClaimSuffix, action.ProviderId, contract.DisplayName),
                            action.ActionIdentifier,
                            contract.GroupId));
                    break;
                }
                case "password-authentication":
                {
                    await receiver.HandleEnterPasswordAsync(
                        new RemedyEnterPassword(
                            action.Message,
                            new RemedyProperties(action.ClaimSuffix, action.ProviderId, contract.DisplayName),
                            action.ActionIdentifier,
                            contract.GroupId));
                    break;
                }
                case "reason":
                {
                    // Reason actions carry no provider, so Guid.Empty is passed as the provider
                    // id.
                    await receiver.HandleReasonAsync(
                        new RemedyReason(
                            action.Message,
                            new RemedyProperties(action.ClaimSuffix, Guid.Empty, contract.DisplayName),
                            action.ActionIdentifier,
                            contract.GroupId));
                    break;
                }
            }
        }
    }

    [JsonRpcMethod("display-message", UseSingleObjectParameterDeserialization = true)]
    public async Task DisplayMessageAsync(JsonNode node)
    {
        var contract = ConvertToContract<DisplayMessageContract>(node);
        Debug.Debug($"Display Message '{contract.Message}'");
        // Standalone messages are built without a group id.
        await receiver.HandleDisplayMessageAsync(new RemedyDisplayMessage(contract.Message, contract.ActionIdentifier));
    }

    [JsonRpcMethod("otp-authentication", UseSingleObjectParameterDeserialization = true)]
    public async Task OtpAuthenticationAsync(JsonNode node)
    {
        // otp-authentication, password-authentication and reason all read RemedyContract; they
        // differ only in the remedy type built and the receiver handler called.
        var contract = ConvertToContract<RemedyContract>(node);
        Debug.Debug($"On Otp '{contract.ProviderId}'");
        await receiver.HandleOtpAsync(
            new RemedyOtp(
                contract.Message,
                new RemedyProperties(contract.ClaimSuffix, contract.ProviderId, ParseRemedyName(contract)),
                contract.ActionIdentifier));
    }

    [JsonRpcMethod("password-authentication", UseSingleObjectParameterDeserialization = true)]
    public async Task PasswordAuthenticationAsync(JsonNode node)
    {
        var contract = ConvertToContract<RemedyContract>(node);
        Debug.Debug($"On EnterPassword '{contract.Message}'");
        await receiver.HandleEnterPasswordAsync(
            new RemedyEnterPassword(
                contract.Message,
                new RemedyProperties(contract.ClaimSuffix, contract.ProviderId, ParseRemedyName(contract)),
                contract.ActionIdentifier));
    }

    [JsonRpcMethod("reason", UseSingleObjectParameterDeserialization = true)]
    public async Task ReasonAsync(JsonNode node)
    {
        var contract = ConvertToContract<RemedyContract>(node);
        Debug.Debug($"On Reason '{contract.Message}'");
        await receiver.HandleReasonAsync(
            new RemedyReason(
                contract.Message,
                new RemedyProperties(contract.ClaimSuffix, Guid.Empty, ParseRemedyName(contract)),
                contract.ActionIdentifier));
    }

    [JsonRpcMethod("token-renewal-notification", UseSingleObjectParameterDeserialization = true)]
    public void TokenRenewalNotification(JsonNode node)
    {
        var contract = ConvertToContract<TokenRenewalNotificationContract>(node);
        Debug.Debug($"On Token renewal notification '{contract.Id}'");
        // The receiver passes Id and TimeLeft straight to the token provider's UpdateTokenId.
        receiver.HandleTokenRenewal(new TokenRenewal(contract.Id, contract.TimeLeft));
    }

    [JsonRpcMethod("token-revocation", UseSingleObjectParameterDeserialization = true)]
    public void TokenRevocation(JsonNode node)
    {
        var contract = ConvertToContract<TokenRevocationContract>(node);
        Debug.Debug($"On Token revocation notification '{contract.Id}'");
        receiver.HandleTokenRevocation(new TokenRevocation(contract.Id, contract.Reason, contract.TimeLeft));
    }

    [JsonRpcMethod("session-removed", UseSingleObjectParameterDeserialization = true)]
    public void SessionRemoved(JsonNode node)
    {
        var contract = ConvertToContract<SessionRemovedContract>(node);
        Debug.Debug($"On Session removed notification '{contract.Reason}'");
        // Only the reason is forwarded; the receiver looks up the current token id itself.
        receiver.HandleSessionRemoved(new SessionRemoved(contract.Reason));
    }

    /// <summary>
    /// Without the single-object flag, StreamJsonRpc binds the params to the typed dictionary
    /// parameter through its normal parameter matching, so no ConvertToContract step is needed.
    /// </summary>
    [JsonRpcMethod("app-update")]
    public void AppUpdate(Dictionary<string, AppContract> apps)
    {
        // The check avoids serializing the whole app map when debug logging is off.
        if (Debug.IsDebugEnabled)
        {
            Debug.Debug($"On Apps Update notification '{Serializer.ToJson(apps)}'");
        }

        receiver.HandleAppUpdate(new AppsContract { Apps = apps });
    }

    [JsonRpcMethod("send-logs", UseSingleObjectParameterDeserialization = true)]
    public void SendLogs(JsonNode node)
    {
        if (Debug.IsDebugEnabled)
        {
            // The raw node is logged before conversion, so a request that fails to convert still
            // shows up in the log.
            Debug.Debug($"On Send Logs notification '{Serializer.ToJson(node)}'");
        }

        var contract = ConvertToContract<SendLogsContract>(node);
        
        // Both values are needed by the receiver. When either is missing, the call returns
        // normally, so the caller sees success even though nothing was collected.
        if (contract.Id is null || contract.Hostname is null)
        {
            Debug.Warn($"Send Logs notification missing Id or Hostname; skipping. Id: '{contract.Id ?? "null"}', Hostname: '{contract.Hostname ?? "null"}'");
            return;
        }

        // The receiver starts collection on a background task, so only exceptions thrown
        // synchronously by HandleSendLogs reach these catch blocks.
        try
        {
            receiver.HandleSendLogs(contract.Id, contract.Hostname);
        }
        catch (NotImplementedException)
        {
            // NotImplementedException marks a client without log collection and is reported with
            // code -33000, which differs from the InvocationError code used for other failures.
            throw new LocalRpcException("Log collection is not supported on this Client.") { ErrorCode = -33000 };
        }
        catch (Exception ex)
        {
            Debug.Error("Failed to collect logs. " + ex);
            // The full exception goes to the local log, but the RPC error carries only its
            // message.
            throw new LocalRpcException("Failed to collect logs. " + ex.Message) { ErrorCode = (int)JsonRpcErrorCode.InvocationError };
        }
    }

    /// <summary>
    /// Uses JsonSerializer's default options. A JSON null yields null and is turned into an
    /// InvalidRequest error; content that cannot be parsed throws from Deserialize itself and is
    /// not caught here.
    /// </summary>
    private static T ConvertToContract<T>(JsonNode node) where T : class
    {
        var contract = JsonSerializer.Deserialize<T>(node);
        if (contract != null)
        {
            return contract;
        }

        Debug.Warn($"Failed to convert control channel contract.");
        throw new LocalRpcException("Invalid request") { ErrorCode = (int)JsonRpcErrorCode.InvalidRequest };
    }
    
    /// <summary>
    /// Prefers Name and falls back to DisplayName when Name is null or empty, e.g. Name "" with
    /// DisplayName "X" gives "X".
    /// </summary>
    private static string ParseRemedyName(RemedyContract contract)
    {
        return string.IsNullOrEmpty(contract.Name) ? contract.DisplayName : contract.Name;
    }
}
