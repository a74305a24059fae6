/*
 * Controller calls that OtpAction and ReasonAction await: setting up and checking an OTP, and
 * checking an enter-password answer.
 */
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.IdentityProviders;

namespace Shared.Client.Logic.Components.UserAction.Interfaces;

/// <summary>
/// The controller calls that complete OTP and password remedies.
/// </summary>
public interface IRemedyActionHandler
{
    /// <summary>
    /// A false flag makes OtpAction show AdditionalAuthenticationFailed.
    /// </summary>
    Task<(bool, IOtpSeed)> InitializeOtpSeedAsync(IdentityProvider identityProvider, Guid providerId);

    /// <summary>
    /// OtpAction passes a check of its Cancelled flag, which Back sets.
    /// </summary>
    Task ValidateOtpAsync(IdentityProvider identityProvider, OtpRequestInformation info, Func<bool> isCanceled);

    Task<(bool, ErrorMessage)> ValidateEnterPasswordAsync(EnterPasswordInfo info);
}
