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

    public Task RemoveActionAsync(IAction action)
    {
        lock (_actions)
        {
            _actions.Remove(action);
        }

        return AsyncEvent.InvokeAsync(OnPendingConsumerActionsUpdatedAsync);
    }

    public Task CleanUpAsync()
    {
        lock (_actions)
        {
            _actions.Clear();
        }

        return AsyncEvent.InvokeAsync(OnPendingConsumerActionsUpdatedAsync);
    }

    public void ResetLoginActionProcessing()
    {
        if (GetPendingConsumerActions().FindFirstLoginAction() is { } loginAction)
        {
            loginAction.Processing = false;
            SendCurrentState();
        }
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
}
