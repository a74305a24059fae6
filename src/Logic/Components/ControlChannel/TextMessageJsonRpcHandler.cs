/*
 * Adapts a channel of whole text messages to StreamJsonRpc. Each read turns one received string
 * into one JSON-RPC message through its UTF-8 bytes. Each write serializes into a buffer and sends
 * the UTF-8 text as one message. Both directions use the same formatter.
 */
using System.Buffers;
using System.Text;
using Shared.Base.Stream.Interfaces;
using Shared.Utility.StreamJsonRpc;
using StreamJsonRpc;
using StreamJsonRpc.Protocol;

namespace Shared.Client.Logic.Components.ControlChannel;

/// <summary>
/// Carries each JSON-RPC message as one text message of the channel.
/// </summary>
public sealed class TextMessageJsonRpcHandler(ITextMessageCommunication channel) : IJsonRpcMessageHandler
{
    public bool CanRead => true;

    public bool CanWrite => true;

    public IJsonRpcMessageFormatter Formatter { get; } = JsonRpcFormatter.Create();

    public async ValueTask<JsonRpcMessage?> ReadAsync(CancellationToken cancellationToken)
    {
        var message = await channel.ReceiveAsync(cancellationToken).ConfigureAwait(false);
        // When the receive returns null, this returns null, which StreamJsonRpc treats as the end
        // of the stream.
        return message == null ? null : Formatter.Deserialize(new ReadOnlySequence<byte>(Encoding.UTF8.GetBytes(message)));
    }

    public ValueTask WriteAsync(JsonRpcMessage jsonRpcMessage, CancellationToken cancellationToken)
    {
        var buffer = new ArrayBufferWriter<byte>();
        Formatter.Serialize(buffer, jsonRpcMessage);
        channel.Send(Encoding.UTF8.GetString(buffer.WrittenSpan));
        // Send is synchronous and the cancellation token is not observed, so the write is already
        // complete when it returns.
        return ValueTask.CompletedTask;
    }
}
