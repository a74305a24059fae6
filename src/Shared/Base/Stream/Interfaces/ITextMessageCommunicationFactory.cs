namespace Shared.Base.Stream.Interfaces;

/// <summary>
/// Opens a channel of text messages to the gateway a site is connected to.
/// </summary>
public interface ITextMessageCommunicationFactory
{
    ITextMessageCommunication Create(string siteId);
}

/// <summary>
/// Whole text messages to and from one peer. Connected once the peer can be reached; Closed for
/// good once the link is lost.
/// </summary>
public interface ITextMessageCommunication : IDisposable
{
    bool Connected { get; }

    bool Closed { get; }

    /// <summary>
    /// The next message; null once the channel is closed.
    /// </summary>
    ValueTask<string?> ReceiveAsync(CancellationToken cancellationToken);

    void Send(string message);
}
