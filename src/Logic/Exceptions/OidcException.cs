namespace Shared.Client.Logic.Exceptions;

/// <summary>
/// Rejects an OIDC redirect; the message is shown in the browser.
/// </summary>
public class OidcException(string message) : Exception(message);
