/*
 * Defines the session's state machine: idle, logging in, logged in and disconnecting, each naming
 * the states it may move to and handing its per-pass work to SessionLogic. The allowed moves are
 * idle to logging in, logging in to logged in or disconnecting, logged in to disconnecting, and
 * disconnecting back to logging in. Only the logged-in state changes its connection status,
 * starting at Connecting and becoming Connected once a site is up or the connecting timeout has
 * passed.
 */
using Shared.Base.Types;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;

namespace Shared.Client.Logic.Components.Session;

/// <summary>
/// A state of a session. Only the logged-in state moves its connection status on; the others stay
/// at theirs, whatever Resume writes.
/// </summary>
public abstract class SessionLogicState(SessionLogic logic, ConnectionStatus connectionStatus) : InternalState<SessionLogic>(logic)
{
    public ConnectionStatus ConnectionStatus
    {
        get => connectionStatus;
        set
        {
            // Writes on any other state, and writes of the current value, are ignored, so
            // HandleConnectionStatusChanged runs only on a real change of a logged-in status.
            if (this is not LoggedInState || value == connectionStatus)
            {
                return;
            }

            connectionStatus = value;
            Logic.HandleConnectionStatusChanged();
        }
    }
}

internal class SessionIdleState(SessionLogic logic) : SessionLogicState(logic, ConnectionStatus.Idle)
{
    protected override bool IsValidTransition(IInternalState newState) => newState is LoggingInState;

    public override Task ProcessAsync(Time currentTime) => Task.CompletedTask;

    public override string ToString() => "idle";
}

internal class LoggingInState(SessionLogic logic) : SessionLogicState(logic, ConnectionStatus.Idle)
{
    protected override bool IsValidTransition(IInternalState newState) => newState is LoggedInState or DisconnectingState;

    public override Task ProcessAsync(Time currentTime) => Logic.ProcessLoggingInAsync(currentTime);

    public override string ToString() => "logging in";
}

/// <summary>
/// Connecting until the sites come up or the timeout has passed, since sign-in or since Resume.
/// </summary>
internal class LoggedInState(SessionLogic logic, TimeSpan connectingStatusTimeout) : SessionLogicState(logic, ConnectionStatus.Connecting)
{
    /// <summary>
    /// Seconds at which the current Connecting period began; cleared whenever the status is not
    /// Connecting, so the timeout counts afresh each time the status returns to Connecting.
    /// </summary>
    private double? _connectingSince;
    private bool _signinCompleted;

    protected override bool IsValidTransition(IInternalState newState) => newState is DisconnectingState;

    public override async Task ProcessAsync(Time currentTime)
    {
        await Logic.ProcessSubLogicAsync(currentTime);
        if (ConnectionStatus != ConnectionStatus.Connecting)
        {
            _connectingSince = null;
            return;
        }

        _connectingSince ??= currentTime.Seconds;
        // Example: with a 30-second timeout and Connecting first seen at 100 s, a pass at 125 s
        // with no site up stays Connecting, and a pass at 130 s becomes Connected.
        if (Logic.GetConnectedSites() is SessionLogic.ConnectedSitesStatus.All or SessionLogic.ConnectedSitesStatus.Partially ||
            currentTime.Seconds - _connectingSince >= connectingStatusTimeout.TotalSeconds)
        {
            ConnectionStatus = ConnectionStatus.Connected;
            if (!_signinCompleted)
            {
                // Sign-in telemetry is completed once per state instance, not on every later
                // return to Connected.
                _signinCompleted = true;
                Logic.CompleteSigninTelemetryForConnectionStatus(ConnectionStatus);
            }
        }
    }

    public override string ToString() => "logged in";
}

internal class DisconnectingState(SessionLogic logic) : SessionLogicState(logic, ConnectionStatus.Disconnecting)
{
    protected override bool IsValidTransition(IInternalState newState) => newState is LoggingInState;

    public override Task ProcessAsync(Time currentTime) => Logic.ProcessDisconnectingAsync();

    public override string ToString() => "disconnecting";
}
