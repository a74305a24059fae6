using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction;
using Shared.Client.Logic.IdentityProviders;
using Shared.Http.Exceptions;

namespace Shared.Client.Logic.Components.Ui.ProviderActions;

/// <summary>
/// A pending action that the UI answers by its id. Actions of one group are alternatives: the UI
/// activates the one the user chose, and answering one completes the group.
/// </summary>
public abstract class UserActionBase(ActionCenter actionCenter, string? title, string? message, string? groupId = null) : IUserAction
{
    private Action? _stopListening;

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
        _stopListening?.Invoke();
        Cancelled = true;
        Active = false;
        ErrorMessage = null;
        ActionCenter.SendCurrentState();
    }

    /// <summary>
    /// The browser round trip of an external identity provider: the controller answers a sign-in
    /// without a token with the provider's link, which goes to the UI; the token that the provider's
    /// redirect brings to the loopback listener is answered with, once.
    /// </summary>
    protected async Task RespondExternalAsync(ExternalIdentityProvider provider, IControllerApi controllerApi, SignInServices services, Func<string, Task> answer)
    {
        provider.Token = null;
        services.PrepareRedirect(provider);
        try
        {
            await controllerApi.UpdateClaimsTokenAsync(provider).ConfigureAwait(false);
        }
        catch (HttpSeeOtherException e)
        {
            _stopListening?.Invoke();
            _stopListening = services.ListenForTokens(token =>
            {
                _stopListening?.Invoke();
                return answer(token);
            });
            ActionCenter.SendSamlLink(e.Body ?? "", null);
        }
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
