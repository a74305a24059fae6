using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction;

namespace Shared.Client.Logic.Components.Ui.ProviderActions;

/// <summary>
/// A message the user acknowledges: a gateway's display-message (respondMessage).
/// </summary>
public class MessageAction(ActionCenter actionCenter, string? title, string? message, string? groupId = null)
    : UserActionBase(actionCenter, title, message, groupId)
{
    public virtual Task RespondAsync() => AnswerAsync(() => Task.FromResult<ErrorMessage?>(null));
}

/// <summary>
/// The user's password expires (respondMessage).
/// </summary>
public class PasswordWarningAction(ActionCenter actionCenter, string message, DateTime? expires) : MessageAction(actionCenter, null, message)
{
    public DateTime? Expires { get; } = expires;
}

/// <summary>
/// An app shortcut of the source could not be launched (respondUnsupportedShortcut).
/// </summary>
public class UnsupportedShortcutAction(ActionCenter actionCenter, string source) : MessageAction(actionCenter, null, null)
{
    public string Source { get; } = source;
}

/// <summary>
/// The controller's message of the day (respondMotd); once confirmed, it is not shown again.
/// </summary>
public class MotdAction(ActionCenter actionCenter, MotdConsumable motd) : MessageAction(actionCenter, null, motd.MessageOfTheDay)
{
    public bool FullScreen { get; } = motd.FullScreen;

    public override Task RespondAsync()
    {
        ActionCenter.ConfirmMessageOfTheDay(motd.ControllerHost!, motd.MessageOfTheDay);
        return base.RespondAsync();
    }
}
