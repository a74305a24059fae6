using Shared.Client.Resources;

namespace Shared.Client.Logic.Components.Controller;

public static class ControllerOtp
{
    /// <summary>
    /// A rejected code reads as a wrong code (or key); a push, or any other failure, as a failed
    /// additional authentication.
    /// </summary>
    public static string GetOtpErrorMessage(bool isPush, bool isFido2, bool isInputError)
    {
        if (!isInputError || isPush)
        {
            return DisplayMessages.AdditionalAuthenticationFailed;
        }

        return isFido2 ? DisplayMessages.FIDO2IncorrectKeyError : DisplayMessages.InvalidOtp;
    }
}
