namespace Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;

/// <summary>
/// The JSON-RPC methods the program calls on the UI: notifications, and the ping request.
/// </summary>
public static class UiNotifications
{
    public const string SendCurrentState = "sendCurrentState";
    public const string SendStoredSettings = "sendStoredSettings";
    public const string SendToastNotification = "sendToastNotification";
    public const string SendUiNavigation = "sendUiNavigation";
    public const string SendOsNotification = "sendOsNotification";
    public const string SendSamlLink = "sendSamlLink";
    public const string SendWeblink = "sendWeblink";
    public const string SendRemoteSession = "sendRemoteSession";
    public const string SendWebStatus = "sendWebStatus";
    public const string Ping = "ping";
}
