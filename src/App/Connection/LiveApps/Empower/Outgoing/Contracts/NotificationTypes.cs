/*
 * Kinds carried by the toast, UI-navigation and OS notifications sent to the UI.
 */
namespace Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;

public enum ToastNotificationType
{
    ProfileSwitchedToNormal,
    ProfileSwitchFailed
}

public enum UiNavigationType
{
    ConnectionLost
}

public enum OsNotificationType
{
    ConnectionLost
}
