namespace Shared.Client.Logic.Components.UserAction.Types.Otp;

/// <summary>
/// An OTP challenge or enrolment returned by the controller.
/// </summary>
public interface IOtpSeed;

/// <summary>
/// A code the user types; Timeout is extra seconds the controller may take to check it.
/// </summary>
public class OtpSeedWithTimeout(int timeout) : IOtpSeed
{
    public int Timeout { get; } = timeout;
}

/// <summary>
/// A push approval; with SendPassword the stored password answers it.
/// </summary>
public class PushOtp(int timeout, bool sendPassword) : OtpSeedWithTimeout(timeout)
{
    public bool SendPassword { get; } = sendPassword;
}

/// <summary>
/// A FIDO2 security-key challenge.
/// </summary>
public class FIDO2Otp(int timeout, string? challenge) : OtpSeedWithTimeout(timeout)
{
    public string? Challenge { get; } = challenge;
}

/// <summary>
/// A RADIUS challenge; its state goes back with the answer.
/// </summary>
public class RadiusChallenge(int timeout, string? state) : OtpSeedWithTimeout(timeout)
{
    public string? State { get; } = state;

    public static string? OnBoardingState(IOtpSeed seed)
    {
        return (seed as RadiusChallenge)?.State;
    }
}
