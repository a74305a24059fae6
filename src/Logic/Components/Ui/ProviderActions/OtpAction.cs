using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Resources;
using Shared.Logic.Exceptions;

namespace Shared.Client.Logic.Components.Ui.ProviderActions;

/// <summary>
/// A gateway's otp-authentication. The seed the controller initialises for its provider tells the
/// UI how to answer: a code (respondMfaCode), a push (respondMfaPush) or a FIDO2 key, with or
/// without its PIN (respondMfaFido2, respondMfaFido2Pin), whose assertion for the controller's host
/// is sent as the OTP.
/// </summary>
public class OtpAction(ActionCenter actionCenter, IRemedyActionHandler remedyActionHandler, IdentityProvider identityProvider, SignInServices services,
    string controllerHost, RemedyOtp remedy)
    : UserActionBase(actionCenter, NotificationMessages.OtpTitle, remedy.Message, remedy.GroupId)
{
    private Task? _seeding;

    private IOtpSeed? Seed { get; set; }

    /// <summary>
    /// How the UI answers the seed: "code", "push" or "fido2"; null until it is there.
    /// </summary>
    public string? Kind => Seed switch { null => null, PushOtp => "push", FIDO2Otp => "fido2", _ => "code" };

    /// <summary>
    /// The FIDO2 key in use asks for its PIN: respondMfaFido2Pin answers.
    /// </summary>
    public bool Fido2PinRequested => Seed is FIDO2Otp && services.SecurityKey.RequiresPin;

    public Task RespondCodeAsync(string code) => ValidateAsync(code, false, false);

    public Task RespondPushAsync() => ValidateAsync(null, true, false);

    public Task RespondFido2Async(string? pin = null) => ValidateAsync(pin, false, true);

    public override void Back()
    {
        (_seeding, Seed) = (null, null);
        base.Back();
    }

    /// <summary>
    /// Once the action stands alone or was chosen in its group, in the background.
    /// </summary>
    internal void InitializeSeed()
    {
        if (_seeding != null || GroupId != null && !Active)
        {
            return;
        }

        _seeding = Task.Run(async () =>
        {
            var (initialized, seed) = await remedyActionHandler.InitializeOtpSeedAsync(identityProvider, remedy.Properties.ProviderId).ConfigureAwait(false);
            (Seed, ErrorMessage) = (seed, initialized ? null : new ErrorMessage(DisplayMessages.AdditionalAuthenticationFailed));
            ActionCenter.SendCurrentState();
        });
    }

    private Task ValidateAsync(string? otp, bool push, bool fido2) => AnswerAsync(async () =>
    {
        try
        {
            var info = new OtpRequestInformation(remedy.Properties)
            {
                Otp = fido2 && Seed is FIDO2Otp challenge ? services.SecurityKey.GetAssertion(challenge, controllerHost, otp) : otp,
                State = (Seed as RadiusChallenge)?.State,
                Timeout = (Seed as OtpSeedWithTimeout)?.Timeout ?? 0,
                SendPassword = push && Seed is PushOtp { SendPassword: true },
                Push = push,
                FIDO2 = fido2
            };
            await remedyActionHandler.ValidateOtpAsync(identityProvider, info, () => Cancelled).ConfigureAwait(false);
            return null;
        }
        catch (ErrorMessageException e)
        {
            return e.ErrorMessage;
        }
        catch (RadiusReinitializeException)
        {
            // A new challenge is initialised on the next pass.
            (_seeding, Seed) = (null, null);
            return new ErrorMessage(DisplayMessages.RadiusReEnter);
        }
    });
}
