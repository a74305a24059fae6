/*
 * Carries one OTP answer from OtpAction to IRemedyActionHandler.ValidateOtpAsync.
 */
namespace Shared.Client.Logic.Components.UserAction.Types.Otp;

/// <summary>
/// The user's answer to a remedy OTP.
/// </summary>
public class OtpRequestInformation(RemedyProperties remedyProperties)
{
    public RemedyProperties RemedyProperties { get; } = remedyProperties;

    public string? State { get; init; }

    /// <summary>
    /// For FIDO2 this holds the security key's assertion, not the typed PIN.
    /// </summary>
    public string? Otp { get; set; }

    public int Timeout { get; init; }

    public bool SendPassword { get; init; }

    public bool Push { get; init; }

    public bool FIDO2 { get; init; }
}
