using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text.Json;
using Devices;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Resources;

namespace Shared.Client.Logic.Provider;

/// <summary>
/// Answers a FIDO2 challenge with the security key: the OTP the controller checks is the JSON of
/// the WebAuthn assertion, { "clientDataJSON", "authenticatorData", "signature" }, each base64url.
/// </summary>
/// <param name="securityKey">The setting that names the key's file.</param>
public class Fido2Authenticator(string? securityKey)
{
    /// <summary>
    /// The key in use asks for its PIN.
    /// </summary>
    public bool RequiresPin => SecurityKey.Open(securityKey)?.HasPin == true;

    /// <param name="relyingPartyId">The controller's host.</param>
    public string GetAssertion(FIDO2Otp seed, string relyingPartyId, string? pin)
    {
        var key = SecurityKey.Open(securityKey) ?? throw new ErrorMessageException(DisplayMessages.FIDO2InternalError);
        var clientData = JsonSerializer.SerializeToUtf8Bytes(new { type = "webauthn.get", challenge = seed.Challenge, origin = "https://" + relyingPartyId });
        try
        {
            var (authenticatorData, signature) = key.GetAssertion(relyingPartyId, SHA256.HashData(clientData), pin);
            return JsonSerializer.Serialize(new
            {
                clientDataJSON = Base64Url.EncodeToString(clientData),
                authenticatorData = Base64Url.EncodeToString(authenticatorData),
                signature = Base64Url.EncodeToString(signature),
            });
        }
        catch (DevicePinException)
        {
            throw new ErrorMessageException(DisplayMessages.FIDO2InvalidPinError);
        }
    }
}
