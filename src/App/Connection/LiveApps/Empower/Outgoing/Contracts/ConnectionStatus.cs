namespace Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;

/// <summary>
/// The current session's connection as the UI shows it: Idle while signing in or with no session.
/// </summary>
public enum ConnectionStatus
{
    Idle,
    Connecting,
    Connected,
    Disconnecting
}
