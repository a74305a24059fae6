/*
 * Base of the loopback HTTP services that receive identity provider redirects: it gives subclasses
 * a content-type header helper and a localized HTML page saying the sign-in succeeded and the
 * window can be closed.
 */
using Shared.Client.Resources;
using Shared.Http;
using Shared.Http.Header;
using Shared.Http.Server;

namespace Shared.Client.Service;

/// <summary>
/// Base of the receivers of browser redirects from an identity provider on the loopback HTTP server.
/// </summary>
public abstract class ExternalProviderService(bool autoAuth) : IHttpService
{
    public bool AutoAuth { get; set; } = autoAuth;

    public abstract bool PathIsAllowed(HttpUri path);

    public abstract Task<object?> Execute(string methodName, HttpRequest request);

    /// <summary>
    /// Defaults to UTF-8 plain text; pass another type for HTML pages.
    /// </summary>
    protected static HttpHeaders GetContentTypeHeaders(string contentType = "text/plain; charset=UTF-8") => new(contentType);

    /// <summary>
    /// The page's button closes the browser window by script; its wording comes from the SAML
    /// display messages, whatever the provider.
    /// </summary>
    protected string TranslatedHtmlResponse()
    {
        return $"<!DOCTYPE html><html><head><meta charset=\"UTF-8\"><title>{DisplayMessages.SamlHttpResponseTitle}</title></head>" +
               $"<body><h1>{DisplayMessages.SamlHttpResponseSuccessfullyAuthenticated}</h1><p>{DisplayMessages.SamlHttpResponseCloseWindow}</p>" +
               $"<button onclick=\"window.close()\">{DisplayMessages.SamlHttpResponseClose}</button></body></html>";
    }
}
