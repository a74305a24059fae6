/*
 * Wraps one gateway's text channel in a StreamJsonRpc connection that sends the client's calls and
 * dispatches the gateway's notifications to the RPC service. Login and update-tokens go through
 * Begin, which packs the tokens into a TokensContract and starts the request without awaiting it.
 * The returned handler receives the outcome when the call finishes. Failures reach it as
 * IOException for a lost connection, as a typed exception for each known gateway error code, or as
 * OperationFailedException otherwise. Dispose takes down the RPC before the channel.
 */
using System.IO;
using Shared.Base.Exceptions;
using Shared.Base.Stream.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Contracts;
using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Tokens;
using StreamJsonRpc;

namespace Shared.Client.Logic.Components.ControlChannel;

/// <summary>
/// JSON-RPC to one gateway over its site's text channel, with the gateway's notifications going to
/// the RPC service. Gateway errors become the exceptions GatewayLogic handles.
/// </summary>
public sealed class ControlChannelClient : IControlChannelClient
{
    private readonly ITextMessageCommunication _channel;
    private readonly JsonRpc _rpc;
    private readonly int? _apiVersion;
    private readonly string _debugName;

    public ControlChannelClient(ITextMessageCommunication channel, ControlChannelClientRpcService rpcService, int? apiVersion, string debugName)
    {
        _channel = channel;
        _apiVersion = apiVersion;
        _debugName = debugName;
        _rpc = new JsonRpc(new TextMessageJsonRpcHandler(channel));
        // StreamJsonRpc requires local targets to be added before StartListening; from then on the
        // gateway's notifications go to rpcService.
        _rpc.AddLocalRpcTarget(rpcService);
        _rpc.StartListening();
    }

    /// <summary>
    /// Disconnected wins once the channel has closed or the RPC has completed; otherwise the
    /// channel's Connected flag tells Connected from Connecting.
    /// </summary>
    public Connection Connection => _channel.Closed || _rpc.Completion.IsCompleted ? Connection.Disconnected
        : _channel.Connected ? Connection.Connected : Connection.Connecting;

    /// <summary>
    /// Login requires all three tokens, while update-tokens accepts nulls and sends them as null
    /// fields.
    /// </summary>
    public IControlChannelRequestHandler BeginLogin(ClaimsToken claimsToken, DeviceClaimsToken deviceClaimsToken, EntitlementToken entitlementToken)
    {
        return Begin(ControlChannelCalls.Login, claimsToken, deviceClaimsToken, entitlementToken);
    }

    public IControlChannelRequestHandler BeginUpdateTokens(ClaimsToken? claimsToken, DeviceClaimsToken? deviceClaimsToken, EntitlementToken? entitlementToken)
    {
        return Begin(ControlChannelCalls.UpdateTokens, claimsToken, deviceClaimsToken, entitlementToken);
    }

    public void BeginSendUnreachableSites(List<SiteIdentifier> unreachableSites)
    {
        // A notification has no answer and its task is discarded, so the caller does not wait for
        // the send.
        _ = _rpc.NotifyWithParameterObjectAsync(ControlChannelCalls.UnreachableSites, new UnreachableSitesContract { Sites = unreachableSites });
    }

    public void Dispose()
    {
        // The RPC is disposed first so it stops using the channel before the channel itself is
        // disposed.
        _rpc.Dispose();
        _channel.Dispose();
    }

    private ControlChannelRequestHandler Begin(string method, ClaimsToken? claimsToken, DeviceClaimsToken? deviceClaimsToken, EntitlementToken? entitlementToken)
    {
        var handler = new ControlChannelRequestHandler(_debugName);
        // The device claims are sent as a JWT that TokenParser builds here, in the
        // untrusted-claims field; ApiVersion is the value given at construction and may be null.
        var tokens = new TokensContract
        {
            ClaimsToken = claimsToken?.Token,
            UntrustedClaimsToken = deviceClaimsToken == null ? null : TokenParser.CreateDeviceClaimsToken(deviceClaimsToken),
            EntitlementToken = entitlementToken?.Token,
            ApiVersion = _apiVersion,
        };
        // Not awaited: RequestAsync reports through the handler's callback, so Begin returns at
        // once. A missing token gives an empty id for the error exceptions.
        _ = RequestAsync(method, tokens, handler.CreateRequest(), claimsToken?.Info.TokenId ?? "", entitlementToken?.TokenInfo.TokenId ?? "");
        return handler;
    }

    private async Task RequestAsync(string method, TokensContract tokens, Action<AsyncRequestResult<bool>, string> collect, string claimsTokenId, string entitlementTokenId)
    {
        try
        {
            // On success the error is null! and the gateway's boolean answer is the result.
            collect(new AsyncRequestResult<bool>(await _rpc.InvokeWithParameterObjectAsync<bool>(method, tokens).ConfigureAwait(false), null!), method);
        }
        catch (Exception e)
        {
            // Every failure still reaches the handler, with false as the result and a mapped
            // exception, so no request ends without a report.
            collect(new AsyncRequestResult<bool>(false, ToGatewayError(e, claimsTokenId, entitlementTokenId)), method);
        }
    }

    private static Exception ToGatewayError(Exception e, string claimsTokenId, string entitlementTokenId)
    {
        // Anything that is not a gateway error answer: a lost or disposed connection becomes
        // IOException, and anything else becomes OperationFailedException.
        if (e is not RemoteInvocationException answer)
        {
            return e is ConnectionLostException or ObjectDisposedException ? new IOException(e.Message, e) : new OperationFailedException(e.Message, e);
        }

        // The error code picks the exception. For example, 1002 gives
        // NewClaimsTokenRequiredException with the claims token's id, and an unlisted code such as
        // 1007 gives OperationFailedException.
        return (ControlChannelErrorCode)answer.ErrorCode switch
        {
            ControlChannelErrorCode.ClaimsTokenInvalid => new ClaimsTokenInvalidException(e.Message, e, claimsTokenId),
            ControlChannelErrorCode.NewClaimsTokenRequired => new NewClaimsTokenRequiredException(e.Message, e, claimsTokenId),
            ControlChannelErrorCode.NewEntitlementTokenRequired => new NewEntitlementTokenRequiredException(e.Message, e, entitlementTokenId),
            ControlChannelErrorCode.SessionNotFound => new SessionNotFoundException(e.Message, e),
            ControlChannelErrorCode.ApiVersionIncompatible => new ApiVersionIncompatibleException(e.Message, e),
            ControlChannelErrorCode.InvalidDeviceClaims => new InvalidDeviceClaimsException(e.Message, e),
            _ => new OperationFailedException(e.Message, e),
        };
    }
}
