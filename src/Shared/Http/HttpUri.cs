namespace Shared.Http;

/// <summary>
/// The request path without its query.
/// </summary>
public class HttpUri(string uri)
{
    public string Uri { get; } = uri;
}
