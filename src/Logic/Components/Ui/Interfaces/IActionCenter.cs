using Shared.Client.Logic.Components.ClientApps.Types;

namespace Shared.Client.Logic.Components.Ui.Interfaces;

/// <summary>
/// A session's queue of the actions the UI shows, and its way to the UI.
/// </summary>
public interface IActionCenter
{
    event Func<string, string, bool, Task>? OnAppShortcutLaunchedAsync;

    event Action<string, string>? OnMessageOfTheDayConfirmed;

    event Func<Task>? OnPendingConsumerActionsUpdatedAsync;

    event Action<string>? OnSendWeblink;

    event Action<RemoteSessionLaunchInfo, Guid?>? OnSendRemoteSession;

    event Action<string, Guid?>? OnSendSamlLink;

    event Action? OnSendCurrentState;

    AppShortcutStore AppShortcutStore { get; }

    List<IAction> GetPendingConsumerActions();

    IUserAction? GetUserActionFromId(string id);

    Task CleanUpAsync();

    /// <summary>
    /// appTriggered: the app shortcut of that id, launched for that live app.
    /// </summary>
    Task LaunchAppShortcutAsync(string id, Guid liveAppInstance);

    /// <summary>
    /// appCancelled.
    /// </summary>
    void CancelAppShortcut(string? id);

    void ResetLoginActionProcessing();
}
