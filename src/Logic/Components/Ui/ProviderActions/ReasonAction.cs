using Shared.Client.Logic.Components.UserAction;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Resources;

namespace Shared.Client.Logic.Components.Ui.ProviderActions;

/// <summary>
/// A gateway's reason remedy (respondReason): the reason goes to the controller's enter-password
/// call without an identity provider, and the controller grants the claim for it.
/// </summary>
public class ReasonAction(ActionCenter actionCenter, IRemedyActionHandler remedyActionHandler, RemedyReason remedy)
    : UserActionBase(actionCenter, NotificationMessages.ReasonTitle, remedy.Message, remedy.GroupId)
{
    public Task RespondAsync(string reason) => AnswerAsync(async () =>
    {
        var (valid, error) = await remedyActionHandler.ValidateEnterPasswordAsync(new EnterPasswordInfo { RemedyProperties = remedy.Properties, Password = reason })
            .ConfigureAwait(false);
        return valid ? null : error;
    });
}
