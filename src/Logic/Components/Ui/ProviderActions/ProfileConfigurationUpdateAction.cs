using Shared.Client.Logic.Components.UserAction;

namespace Shared.Client.Logic.Components.Ui.ProviderActions;

/// <summary>
/// Offers the user to apply a new profile configuration of an administrator.
/// </summary>
public class ProfileConfigurationUpdateAction(ActionCenter actionCenter, Func<Task> applyProfileConfiguration) : MessageAction(actionCenter, null, null)
{
    /// <summary>
    /// respondProfileConfigurationUpdate: applies it.
    /// </summary>
    public override Task RespondAsync() => AnswerAsync(async () =>
    {
        await applyProfileConfiguration().ConfigureAwait(false);
        return null;
    });
}
