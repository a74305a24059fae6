using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction;

namespace Shared.Client.Logic.Components.Ui.ProviderActions;

/// <summary>
/// A pending action that the UI answers by its id. Actions of one group are alternatives: the UI
/// activates the one the user chose, and answering one completes the group.
/// </summary>
public abstract class UserActionBase(ActionCenter actionCenter, string? title, string? message, string? groupId = null) : IUserAction
{
    protected ActionCenter ActionCenter { get; } = actionCenter;

    public string Id { get; } = Guid.NewGuid().ToString();

    public string? Title { get; } = title;

    public string? Message { get; } = message;

    public string? GroupId { get; } = groupId;

    public ErrorMessage? ErrorMessage { get; protected set; }

    public bool Processing { get; private set; }

    /// <summary>
    /// The UI shows it (activateUserAction); in a group, the alternative the user chose.
    /// </summary>
    public bool Active { get; private set; }

    /// <summary>
    /// Set by Back: the answer still running is dropped.
    /// </summary>
    protected bool Cancelled { get; private set; }

    public void Activate()
    {
        foreach (var sibling in ActionCenter.GetPendingConsumerActions().OfType<UserActionBase>().Where(action => GroupId != null && action.GroupId == GroupId))
        {
            sibling.Active = false;
        }

        Active = true;
        ActionCenter.SendCurrentState();
    }

    public void Deactivate()
    {
        Active = false;
        ActionCenter.SendCurrentState();
    }

    /// <summary>
    /// triggerUserActionBack: one step back, to the choice of its group.
    /// </summary>
    public virtual void Back()
    {
        Cancelled = true;
        Active = false;
        ErrorMessage = null;
        ActionCenter.SendCurrentState();
    }

    /// <summary>
    /// Without an error the answer completes the action and its group; an error stays shown on it.
    /// </summary>
    protected async Task AnswerAsync(Func<Task<ErrorMessage?>> answer)
    {
        (Cancelled, ErrorMessage, Processing) = (false, null, true);
        ActionCenter.SendCurrentState();
        ErrorMessage? error;
        try
        {
            error = await answer().ConfigureAwait(false);
        }
        finally
        {
            Processing = false;
        }

        if (error == null && !Cancelled)
        {
            await ActionCenter.RemoveActionsAsync(action => action == this || GroupId != null && action is UserActionBase other && other.GroupId == GroupId)
                .ConfigureAwait(false);
            return;
        }

        ErrorMessage = Cancelled ? null : error;
        ActionCenter.SendCurrentState();
    }
}
