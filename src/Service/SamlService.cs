/*
 * Takes a SAML form POST at exactly /saml or /saml/ with a method name starting post_saml. It
 * reads the URL-encoded SAMLResponse field from the body and passes it to OnSamlTokenReceivedAsync
 * subscribers inside a SamlTokenContract. It returns a translated HTML page on success, and a 400
 * when the field is absent or empty.
 */
using System;
using System.Net;
using System.Threading.Tasks;
using Shared.Debug;
using Shared.Http;
using Shared.Http.Header;
using Shared.Http.Server;
using Shared.Utility;
using Shared.Utility.StreamJsonRpc;

namespace Shared.Client.Service;

/// <summary>
/// Holds the SAMLResponse form value after ParseQueryString's URL decoding, with no further
/// decoding here.
/// </summary>
public class SamlTokenContract
{
    public string? SAMLResponse { get; set; }
}

public class SamlService : ExternalProviderService
{
    public SamlService(bool autoSaml) : base(autoSaml) { }

    public event Func<SamlTokenContract, Task>? OnSamlTokenReceivedAsync;

    public override bool PathIsAllowed(HttpUri path)
    {
        // Exact match on both spellings, unlike a prefix check; "/saml/x" is rejected.
        return path.Uri is "/saml/" or "/saml";
    }

    public override async Task<object?> Execute(string methodName, HttpRequest request)
    {
        if (!methodName.StartsWith("post_saml", StringComparison.Ordinal))
            return new HttpResponse(GetContentTypeHeaders(), new HttpResponseCode(HttpStatusCode.NotFound), "Not Found", "Not Found");

        // A null body is parsed as empty, which yields no field and leads to the 400 below.
        var samlResponse = System.Web.HttpUtility.ParseQueryString(request.Body ?? "").Get("SAMLResponse");

        if (string.IsNullOrEmpty(samlResponse))
        {
            return new HttpResponse(GetContentTypeHeaders(), new HttpResponseCode(HttpStatusCode.BadRequest), "Bad Request", "SAML Response may not be empty");
        }

        return await PostSamlAsync(samlResponse).ConfigureAwait(false);
    }

    /// <summary>
    /// Unlike the OIDC handler, exceptions from subscribers are not caught here; with no
    /// subscribers the result is null.
    /// </summary>
    private async Task<HttpResponse?> PostSamlAsync(string samlResponse)
    {
        if (OnSamlTokenReceivedAsync != null)
        {
            var samlTokenContract = new SamlTokenContract { SAMLResponse = samlResponse };
            await AsyncEvent.InvokeAsync(OnSamlTokenReceivedAsync, samlTokenContract).ConfigureAwait(false);
            return new HttpResponse(GetContentTypeHeaders("text/html; charset=UTF-8"), new HttpResponseCode(HttpStatusCode.OK), "OK", TranslatedHtmlResponse());
        }

        Log.Warn($"Received a SAML token unexpectedly.");
        return null;
    }
}
