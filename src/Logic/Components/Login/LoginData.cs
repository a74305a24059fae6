using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.IdentityProviders;

namespace Shared.Client.Logic.Components.Login;

/// <summary>
/// The context of one sign-in, and what it collected for the user.
/// </summary>
public class LoginData
{
    public required ControllerUrl ControllerUrl { get; init; }

    public required IdentityProvider IdentityProvider { get; init; }

    public List<IConsumable> Consumables { get; } = new();

    public Toggle? ForceKeepMeSignedIn { get; set; }

    public IOtpSeed? OnBoardingOtpSeed { get; set; }
}
