/*
 * Declares the callback shapes through which the logic reaches the UI: state pushes, stored
 * settings, toasts, navigation, OS notifications, lifecycle events, and links or sessions to open.
 */
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Client.Logic.Components.ClientApps.Types;

namespace Shared.Client.Logic.Components.Ui;

public delegate void SuspendOrResumeDelegate();

public delegate void CleanUpStateDelegate();

public delegate void SendCurrentStateDelegate();

public delegate void SendStoredSettingsDelegate(string secureStorageBlob);

public delegate void SendToastNotificationDelegate(bool success, ToastNotificationType type);

public delegate void SendUiNavigationDelegate(UiNavigationType type);

public delegate void SendOsNotificationDelegate(OsNotificationType type);

public delegate void ShutdownDelegate();

public delegate void ReadyDelegate();

/// <summary>
/// Without an instance, only the first UI gets the link.
/// </summary>
public delegate void SamlLinkDelegate(string url, Guid? instance);

/// <summary>
/// Same shape as ActionCenter.OnSendWeblink, raised only for a "web" shortcut whose URI is
/// well-formed and absolute.
/// </summary>
public delegate void WeblinkActivatedDelegate(string url);

/// <summary>
/// Same shape as ActionCenter.OnSendRemoteSession; the instance is the live app that asked for the
/// launch.
/// </summary>
public delegate void RemoteSessionActivatedDelegate(RemoteSessionLaunchInfo info, Guid? instance);

public delegate void LogoutDelegate();
