/*
 * Small helpers over action lists and connection statuses. The sign-in check counts Connecting as
 * signed in, and IsDisconnected is its exact negation, so Idle and Disconnecting both count as
 * disconnected.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.Logic.Components.Ui.Extensions;

public static class UiExtensions
{
    public static AuthenticationLoginAction? FindFirstLoginAction(this List<IAction> actions)
    {
        // Null when the list holds no login action.
        return actions.OfType<AuthenticationLoginAction>().FirstOrDefault();
    }

    /// <summary>
    /// Signed in: connecting or connected.
    /// </summary>
    public static bool IsLoggedIn(this ConnectionStatus status)
    {
        return status is ConnectionStatus.Connecting or ConnectionStatus.Connected;
    }

    public static bool IsDisconnected(this ConnectionStatus status)
    {
        return !status.IsLoggedIn();
    }
}
