using System.Text;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Resources;

namespace Shared.Client.Logic.Components.Ui.ProviderActions;

/// <summary>
/// A gateway's password-authentication, answered with the session's identity provider: the password
/// (respondEnterPassword), data signed by the session's certificate (respondEnterPasswordCertificate)
/// or the token of an external sign-in in the browser (respondEnterPasswordExternal).
/// </summary>
public class EnterPasswordAction(ActionCenter actionCenter, ControllerApi controllerApi, IdentityProvider identityProvider, SignInServices services,
    RemedyEnterPassword remedy)
    : UserActionBase(actionCenter, NotificationMessages.EnterPasswordTitle, remedy.Message, remedy.GroupId)
{
    public Task RespondAsync(string? password = null, string? signedData = null, string? samlToken = null, string? idToken = null) => AnswerAsync(() =>
        ValidateAsync(new EnterPasswordInfo
        {
            RemedyProperties = remedy.Properties, Password = password, SignedData = signedData, SamlToken = samlToken, IdToken = idToken
        }));

    /// <summary>
    /// The signed data is the RSA-SHA256 signature (base64) of the remedy's claim suffix; a smart card
    /// signs with the given PIN, else the cached one.
    /// </summary>
    public Task RespondCertificateAsync(string? pin) => AnswerAsync(async () =>
    {
        string signedData;
        try
        {
            var certificate = (identityProvider as CertificateIdentityProvider)?.SecureCertificate ?? throw new ErrorMessageException(DisplayMessages.CertificateNotFound);
            signedData = Convert.ToBase64String(services.Certificates.Sign(certificate.Certificate, Encoding.UTF8.GetBytes(remedy.Properties.ClaimSuffix ?? ""),
                pin ?? certificate.Pin).Signature);
        }
        catch (ErrorMessageException e)
        {
            return e.ErrorMessage;
        }

        return await ValidateAsync(new EnterPasswordInfo { RemedyProperties = remedy.Properties, SignedData = signedData }).ConfigureAwait(false);
    });

    /// <summary>
    /// A SAML response, or the OIDC redirect's code as the ID token.
    /// </summary>
    public Task RespondExternalAsync() => RespondExternalAsync((ExternalIdentityProvider)identityProvider, controllerApi, services,
        token => identityProvider is OidcProvider ? RespondAsync(idToken: token) : RespondAsync(samlToken: token));

    private async Task<ErrorMessage?> ValidateAsync(EnterPasswordInfo info)
    {
        var (valid, error) = await controllerApi.ValidateEnterPasswordAsync(info).ConfigureAwait(false);
        return valid ? null : error;
    }
}
