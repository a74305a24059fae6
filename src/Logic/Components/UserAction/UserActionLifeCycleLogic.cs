using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Resources;
using Shared.Debug;

namespace Shared.Client.Logic.Components.UserAction;

/// <summary>
/// Turns what needs the user into actions of the session's action center: the gateways' remedies
/// and the session's consumables, and a prompt to sign in again while the claims token nears its
/// end. Disposed, it takes its actions away.
/// </summary>
/// <param name="controllerHost">The relying party of the FIDO2 key's assertions.</param>
public class UserActionLifeCycleLogic(ActionCenter actionCenter, ControllerApi controllerApi, ITokenProvider tokenProvider,
    IdentityProvider identityProvider, ISettingsManager settingsManager, SignInServices services, string controllerHost) : IRemedyConsumer, IAsyncDisposable
{
    private static readonly TimeSpan RenewBefore = TimeSpan.FromMinutes(10);

    public Task ConsumeAsync(IConsumable consumable, ConsumableProperties? properties)
    {
        Log.Info($"User action for {consumable}");
        UserActionBase? action = consumable switch
        {
            RemedyDisplayMessage message => new MessageAction(actionCenter, NotificationMessages.DisplayMessageTitle, message.Message, message.GroupId),
            RemedyOtp otp => new OtpAction(actionCenter, controllerApi, identityProvider, services, controllerHost, otp),
            RemedyEnterPassword enterPassword => new EnterPasswordAction(actionCenter, controllerApi, identityProvider, services, enterPassword),
            RemedyReason reason => new ReasonAction(actionCenter, controllerApi, reason),
            MotdConsumable motd when settingsManager.ConfirmedMessagesOfTheDay.GetValueOrDefault(motd.ControllerHost!) != motd.MessageOfTheDay =>
                new MotdAction(actionCenter, motd),
            PasswordWarningConsumable warning => new PasswordWarningAction(actionCenter, warning.Message, warning.Expires),
            ProfileConfigurationUpdateConsumable update => new ProfileConfigurationUpdateAction(actionCenter, update.ApplyProfileConfiguration),
            UnsupportedShortcutConsumable shortcut => new UnsupportedShortcutAction(actionCenter, shortcut.Source),
            _ => null
        };

        return action == null ? Task.CompletedTask : actionCenter.AddActionAsync(action);
    }

    public Task ConsumeAsync(IConsumable consumable) => ConsumeAsync(consumable, null);

    /// <summary>
    /// Takes the consumables the session collected while signing in, and empties the list.
    /// </summary>
    public async Task ConsumeAsync(List<IConsumable> consumables)
    {
        foreach (var consumable in consumables)
        {
            await ConsumeAsync(consumable).ConfigureAwait(false);
        }

        consumables.Clear();
    }

    /// <summary>
    /// The renewal prompt comes while the claims token nears its end and goes once a new token moved
    /// the end away; the OTP seeds that can be answered are initialised.
    /// </summary>
    public async Task ProcessAsync()
    {
        var actions = actionCenter.GetPendingConsumerActions();
        var renew = actions.OfType<RenewAction>().FirstOrDefault();
        var end = tokenProvider.ClaimsToken is { } claimsToken ? DateTimeOffset.FromUnixTimeSeconds(claimsToken.Info.Expiration) : DateTimeOffset.MaxValue;
        var nearEnd = end - DateTimeOffset.UtcNow < RenewBefore;
        if (nearEnd && renew == null)
        {
            await actionCenter.AddActionAsync(new RenewAction(actionCenter, controllerApi, identityProvider, services)).ConfigureAwait(false);
        }
        else if (!nearEnd && renew is { Processing: false })
        {
            await actionCenter.RemoveActionAsync(renew).ConfigureAwait(false);
        }

        foreach (var otp in actions.OfType<OtpAction>())
        {
            otp.InitializeSeed();
        }
    }

    public Task RemoveRequestsAsync(Type actionType) => actionCenter.RemoveActionsAsync(actionType.IsInstanceOfType);

    public ValueTask DisposeAsync() => new(actionCenter.RemoveActionsAsync(action => action is UserActionBase));
}
