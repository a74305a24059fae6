using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Resources;
using Shared.Http;
using Shared.Http.Exceptions;

namespace Shared.Client.Logic.Components.Ui.ProviderActions;

/// <summary>
/// The claims token nears its end: the user signs in again with the session's identity provider,
/// with the password (respondRenewCredentials), the certificate with or without its PIN
/// (respondRenewCertificate, respondRenewCertificatePin) or externally (respondRenewExternal): the
/// identity provider's link goes to the UI and the token its redirect brings signs in.
/// </summary>
public class RenewAction(ActionCenter actionCenter, IControllerApi controllerApi, IdentityProvider identityProvider, SignInServices services)
    : UserActionBase(actionCenter, NotificationMessages.ReauthenticateTitle, null)
{
    /// <param name="pin">A smart card's PIN; without it the cached one.</param>
    public Task RespondAsync(string? password = null, string? pin = null) => identityProvider is ExternalIdentityProvider external
        ? RespondExternalAsync(external, controllerApi, services, token =>
        {
            external.Token = token;
            return SignInAsync(null, null);
        })
        : SignInAsync(password, pin);

    private Task SignInAsync(string? password, string? pin) => AnswerAsync(async () =>
    {
        if (identityProvider is CredentialProvider credentials)
        {
            credentials.Credentials = new Credentials { Username = credentials.Credentials?.Username, Password = password };
        }

        try
        {
            if (identityProvider is CertificateIdentityProvider { SecureCertificate: { } certificate } provider)
            {
                provider.SignTimestamp(services.Certificates, pin ?? certificate.Pin);
            }

            await controllerApi.UpdateClaimsTokenAsync(identityProvider).ConfigureAwait(false);
            return null;
        }
        catch (ErrorMessageException e)
        {
            return e.ErrorMessage;
        }
        catch (HttpException e) when (HttpResponseCode.IsHttpErrorInvalidInput(e.StatusCode))
        {
            return new ErrorMessage(identityProvider switch
            {
                CredentialProvider => DisplayMessages.CredentialsFailed,
                CertificateIdentityProvider => DisplayMessages.CertificateFailed,
                OidcProvider => DisplayMessages.OidcFailed,
                _ => DisplayMessages.SamlFailed
            });
        }
        catch (Exception e) when (e is IOException or HttpException)
        {
            return new ErrorMessage(DisplayMessages.ControllerConnectionError);
        }
    });
}
