namespace Shared.Client.Logic.Exceptions;

/// <summary>
/// The controller answered 412: on-boarding needs a one-time code.
/// </summary>
public class OnBoardingOtpException : Exception
{
    public string? OtpMessage { get; init; }

    public string? Username { get; init; }
}
