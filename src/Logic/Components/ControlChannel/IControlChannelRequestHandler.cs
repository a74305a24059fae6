/*
 * The handle returned by the client's BeginLogin and BeginUpdateTokens calls.
 */
namespace Shared.Client.Logic.Components.ControlChannel;

public interface IControlChannelRequestHandler
{
    bool ResultCollected();

    bool GetResult();
}
