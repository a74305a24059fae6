using Shared.Client.Logic.Components.UserAction;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Resources;

namespace Shared.Client.Logic.Components.Ui.ProviderActions;

/// <summary>
/// A gateway's password-authentication, answered with the password (respondEnterPassword), with
/// data signed by the user's certificate (respondEnterPasswordCertificate) or with the token of
/// an external sign-in (respondEnterPasswordExternal).
/// </summary>
public class EnterPasswordAction(ActionCenter actionCenter, IRemedyActionHandler remedyActionHandler, RemedyEnterPassword remedy)
    : UserActionBase(actionCenter, NotificationMessages.EnterPasswordTitle, remedy.Message, remedy.GroupId)
{
    public Task RespondAsync(string? password = null, string? signedData = null, string? samlToken = null, string? idToken = null) => AnswerAsync(async () =>
    {
        var (valid, error) = await remedyActionHandler.ValidateEnterPasswordAsync(new EnterPasswordInfo
        {
            RemedyProperties = remedy.Properties, Password = password, SignedData = signedData, SamlToken = samlToken, IdToken = idToken
        }).ConfigureAwait(false);
        return valid ? null : error;
    });
}
