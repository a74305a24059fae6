using System.Buffers.Text;
using System.Security.Cryptography;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.Provider;
using Shared.Client.Service;
using Shared.Http.Server;

namespace Shared.Client.Logic.Components.Login;

/// <summary>
/// What sign-ins use beside the controller, one for the program: the loopback listeners that
/// receive the identity providers' browser redirects, the user's client certificates and the
/// FIDO2 security key.
/// </summary>
public sealed class SignInServices : IDisposable
{
    private readonly HttpServer _samlServer;
    private readonly HttpServer _oidcServer;

    /// <param name="samlPort">Port of the SAML listener; 0 for a free one.</param>
    /// <param name="oidcPort">Port of the OIDC listener; 0 for a free one.</param>
    public SignInServices(int samlPort, int oidcPort, bool autoSaml, string? smartCard, string? securityKey)
    {
        Saml = new SamlService(autoSaml);
        Oidc = new OidcService(autoSaml, "");
        _samlServer = new HttpServer(samlPort, Saml);
        _oidcServer = new HttpServer(oidcPort, Oidc);
        _samlServer.Start();
        _oidcServer.Start();
        Certificates = new ClientCertificateStore(smartCard);
        SecurityKey = new Fido2Authenticator(securityKey);
    }

    public SamlService Saml { get; }

    public OidcService Oidc { get; }

    public string SamlRedirectUrl => $"http://127.0.0.1:{_samlServer.Port}/saml";

    public string OidcRedirectUrl => $"http://127.0.0.1:{_oidcServer.Port}/oidc";

    public ClientCertificateStore Certificates { get; }

    public Fido2Authenticator SecurityKey { get; }

    /// <summary>
    /// Points the provider's redirect at its loopback listener; an OIDC sign-in gets a new state,
    /// which the listener expects.
    /// </summary>
    public void PrepareRedirect(ExternalIdentityProvider provider)
    {
        provider.RedirectUrl = provider is OidcProvider ? OidcRedirectUrl : SamlRedirectUrl;
        if (provider is OidcProvider oidc)
        {
            Oidc.ExpectedState = oidc.State = Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(16));
        }
    }

    /// <summary>
    /// Hands each redirect's token, a SAML response or an OIDC code, to receive until the returned
    /// action stops it.
    /// </summary>
    public Action ListenForTokens(Func<string, Task> receive)
    {
        Func<SamlTokenContract, Task> saml = contract => receive(contract.SAMLResponse!);
        Saml.OnSamlTokenReceivedAsync += saml;
        Oidc.OnAuthCodeReceivedAsync += receive;
        return () =>
        {
            Saml.OnSamlTokenReceivedAsync -= saml;
            Oidc.OnAuthCodeReceivedAsync -= receive;
        };
    }

    public void Dispose()
    {
        _samlServer.Dispose();
        _oidcServer.Dispose();
    }
}
