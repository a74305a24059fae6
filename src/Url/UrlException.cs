namespace Shared.Client.Url;

/// <summary>
/// A profile URL that is not valid, with the localized message for the user.
/// </summary>
public class UrlException(string userFriendlyError, string message) : Exception(message)
{
    public string UserFriendlyError { get; } = userFriendlyError;
}
