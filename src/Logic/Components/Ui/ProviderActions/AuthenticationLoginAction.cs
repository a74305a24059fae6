using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.Types;

namespace Shared.Client.Logic.Components.Ui.ProviderActions;

/// <summary>
/// The sign-in form of the session's identity provider. The UI's login calls fill it; the login
/// logic takes what they gave on its next pass and shows back its progress and its error.
/// </summary>
public class AuthenticationLoginAction : IUserAction
{
    private CredentialsInput? _credentials;
    private bool _cancelRequested;

    public string Id { get; } = Guid.NewGuid().ToString();

    public ErrorMessage? ErrorMessage { get; set; }

    /// <summary>
    /// A sign-in runs.
    /// </summary>
    public bool Processing { get; set; }

    /// <summary>
    /// The running sign-in uses the stored credentials without the user.
    /// </summary>
    public bool AutoLoginOngoing { get; set; }

    /// <summary>
    /// With stored credentials, those remembered for the profile are used instead of the given ones.
    /// </summary>
    public void LoginCredentials(string? username, string? password, bool rememberMe, bool useStoredCredentials)
    {
        _credentials = new CredentialsInput(username, password, rememberMe, useStoredCredentials);
    }

    /// <summary>
    /// Drops the running sign-in, the automatic one too, and what was given for the next one.
    /// </summary>
    public void CancelLogin()
    {
        _credentials = null;
        _cancelRequested = true;
    }

    public void RemoveErrorMessage()
    {
        ErrorMessage = null;
    }

    internal CredentialsInput? TakeCredentials() => Interlocked.Exchange(ref _credentials, null);

    internal bool TakeCancelRequest() => Interlocked.Exchange(ref _cancelRequested, false);

    internal record CredentialsInput(string? Username, string? Password, bool RememberMe, bool UseStoredCredentials);
}
