using Shared.Client.Logic.Components.ClientApps.Types;
using Shared.Client.Logic.Components.Ui.Extensions;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Debug;

namespace Shared.Client.Logic.Components.UserAction;

/// <summary>
/// The actions a session shows the UI, and the session's channel to the UI: the pending list and
/// every change of it are announced.
/// </summary>
public class ActionCenter : IActionCenter
{
    private readonly List<IAction> _actions = [];

    public event Func<string, string, bool, Task>? OnAppShortcutLaunchedAsync;
    public event Action<string, string>? OnMessageOfTheDayConfirmed;
    public event Func<Task>? OnPendingConsumerActionsUpdatedAsync;
    public event Action<string>? OnSendWeblink;
    public event Action<RemoteSessionLaunchInfo, Guid?>? OnSendRemoteSession;
    public event Action<string, Guid?>? OnSendSamlLink;
    public event Action? OnSendCurrentState;

    public AppShortcutStore AppShortcutStore { get; } = new();

    public List<IAction> GetPendingConsumerActions()
    {
        lock (_actions)
        {
            return [.. _actions];
        }
    }

    public IUserAction? GetUserActionFromId(string id)
    {
        return GetPendingConsumerActions().OfType<IUserAction>().FirstOrDefault(action => action.Id == id);
    }

    public Task AddActionAsync(IAction action)
    {
        lock (_actions)
        {
            _actions.Add(action);
        }

        return AsyncEvent.InvokeAsync(OnPendingConsumerActionsUpdatedAsync);
    }

    public Task RemoveActionAsync(IAction action) => RemoveActionsAsync(pending => pending == action);

    public Task RemoveActionsAsync(Predicate<IAction> match)
    {
        lock (_actions)
        {
            _actions.RemoveAll(match);
        }

        return AsyncEvent.InvokeAsync(OnPendingConsumerActionsUpdatedAsync);
    }

    public Task CleanUpAsync() => RemoveActionsAsync(_ => true);

    public void ResetLoginActionProcessing()
    {
        if (GetPendingConsumerActions().FindFirstLoginAction() is { } loginAction)
        {
            loginAction.Processing = false;
            SendCurrentState();
        }
    }

    public void ConfirmMessageOfTheDay(string controllerHost, string message)
    {
        OnMessageOfTheDayConfirmed?.Invoke(controllerHost, message);
    }

    /// <summary>
    /// A web app opens as a weblink, a remote session on the live app that asked for it; any other
    /// shortcut fails. Either way the launch is recorded and reported.
    /// </summary>
    public async Task LaunchAppShortcutAsync(string id, Guid liveAppInstance)
    {
        var shortcut = AppShortcutStore.Shortcuts.Find(app => app.Id == id);
        var uri = shortcut?.App.Uri;
        var launched = Uri.IsWellFormedUriString(uri, UriKind.Absolute) && shortcut!.App.Type switch
        {
            "web" => Send(() => OnSendWeblink?.Invoke(uri!)),
            "remote-session" => Send(() => OnSendRemoteSession?.Invoke(new RemoteSessionLaunchInfo(id, shortcut.App.Name, uri!), liveAppInstance)),
            _ => false
        };
        Log.Info($"App shortcut '{id}' launched: {launched}");
        AppShortcutStore.Launches.Add(new AppShortcutLaunch(id, uri, launched));
        if (OnAppShortcutLaunchedAsync != null)
        {
            await OnAppShortcutLaunchedAsync(uri ?? id, shortcut?.SiteName ?? id, launched).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// The live app did not go on with the launch of that shortcut, or without an id with the last one.
    /// </summary>
    public void CancelAppShortcut(string? id)
    {
        AppShortcutStore.Launches.FindLast(launch => id == null || launch.Id == id)?.Cancelled = true;
    }

    /// <summary>
    /// The identity provider's sign-in link for the browser of the UI with this instance (any UI for none).
    /// </summary>
    public void SendSamlLink(string url, Guid? liveAppInstance)
    {
        OnSendSamlLink?.Invoke(url, liveAppInstance);
    }

    /// <summary>
    /// An action's visible state changed.
    /// </summary>
    public void SendCurrentState()
    {
        OnSendCurrentState?.Invoke();
    }

    private static bool Send(Action send)
    {
        send();
        return true;
    }
}
