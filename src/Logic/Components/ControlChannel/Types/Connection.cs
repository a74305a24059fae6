namespace Shared.Client.Logic.Components.ControlChannel.Types;

/// <summary>
/// The link of a control channel: Connecting until its site is up, Disconnected for good once lost.
/// </summary>
public enum Connection
{
    Connecting,
    Connected,
    Disconnected
}
