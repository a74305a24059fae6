using Shared.Client.DeviceClaims.Interfaces;

namespace Shared.Client.Logic.Components.Controller.Contracts;

/// <summary>
/// The sign-in body built by the identity provider.
/// </summary>
public class LoginContract
{
    public string? ProviderName { get; set; }

    public string? Username { get; set; }

    public string? Password { get; set; }

    public DeviceInfo? DeviceInfo { get; set; }

    public string? OnBoardingCookie { get; set; }

    public OnBoardingOtp? Otp { get; set; }
}

public class OnBoardingOtp
{
    public string Otp { get; set; } = "";

    /// <summary>
    /// The RADIUS challenge state, when the seed was a RADIUS challenge.
    /// </summary>
    public string? State { get; set; }
}
