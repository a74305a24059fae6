using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Provider;

namespace Shared.Client.Logic.Components.Ui.ProviderActions;

/// <summary>
/// The sign-in form of the session's identity provider. The UI's login calls fill it; the login
/// logic takes what they gave on its next pass and shows back its progress and its error.
/// </summary>
public class AuthenticationLoginAction : IUserAction
{
    private LoginInput? _input;
    private bool _cancelRequested;

    public string Id { get; } = Guid.NewGuid().ToString();

    public ErrorMessage? ErrorMessage { get; set; }

    /// <summary>
    /// A sign-in runs, or waits for the browser's redirect.
    /// </summary>
    public bool Processing { get; set; }

    /// <summary>
    /// The running sign-in started without the user: stored credentials, or auto SAML.
    /// </summary>
    public bool AutoLoginOngoing { get; set; }

    /// <summary>
    /// The user's client certificates, for a certificate sign-in.
    /// </summary>
    public List<ClientCertificate>? Certificates { get; set; }

    /// <summary>
    /// The chosen certificate is on a smart card, and its PIN is asked for.
    /// </summary>
    public bool CertificatePinRequested { get; set; }

    /// <summary>
    /// The second factor the controller asks for before this device's first sign-in, with its message.
    /// </summary>
    public MfaKind? Mfa { get; set; }

    public string? MfaMessage { get; set; }

    public bool Fido2PinRequested { get; set; }

    /// <summary>
    /// With stored credentials, those remembered for the profile are used instead of the given ones.
    /// </summary>
    public void LoginCredentials(string? username, string? password, bool rememberMe, bool useStoredCredentials)
    {
        _input = new CredentialsInput(username, password, rememberMe, useStoredCredentials);
    }

    /// <summary>
    /// SAML or OIDC in the browser of the UI with this instance; switching the user makes the
    /// identity provider ask again.
    /// </summary>
    public void LoginExternal(Guid? liveAppInstance, bool switchUser)
    {
        _input = new ExternalInput(liveAppInstance, switchUser);
    }

    public void LoginCertificate(string thumbprint)
    {
        _input = new CertificateInput(thumbprint);
    }

    /// <summary>
    /// The smart card's PIN; null cancels the prompt.
    /// </summary>
    public void LoginCertificatePin(string? pin)
    {
        _input = new CertificatePinInput(pin);
    }

    public void RefreshCertificates()
    {
        _input = new RefreshCertificatesInput();
    }

    /// <param name="code">The typed code, or the FIDO2 key's PIN.</param>
    public void LoginMfa(MfaKind kind, string? code = null)
    {
        _input = new MfaInput(kind, code);
    }

    /// <summary>
    /// Drops the running sign-in, the automatic one too, and what was given for the next one.
    /// </summary>
    public void CancelLogin()
    {
        _input = null;
        _cancelRequested = true;
    }

    public void RemoveErrorMessage()
    {
        ErrorMessage = null;
    }

    internal LoginInput? TakeInput() => Interlocked.Exchange(ref _input, null);

    internal bool TakeCancelRequest() => Interlocked.Exchange(ref _cancelRequested, false);

    internal record LoginInput;

    internal record CredentialsInput(string? Username, string? Password, bool RememberMe, bool UseStoredCredentials) : LoginInput;

    internal record ExternalInput(Guid? LiveAppInstance, bool SwitchUser) : LoginInput;

    internal record CertificateInput(string Thumbprint) : LoginInput;

    internal record CertificatePinInput(string? Pin) : LoginInput;

    internal record RefreshCertificatesInput : LoginInput;

    internal record MfaInput(MfaKind Kind, string? Code) : LoginInput;
}

public enum MfaKind
{
    Code,
    Push,
    Fido2,
}
