/*
 * Handles the OIDC redirect on the local HTTP server. It accepts paths starting with /oidc and
 * method names starting with get_oidc, and reads the query string from the method name. It checks
 * state against ExpectedState, then checks for a provider error, then for a code. Each failed
 * check gives a 400, and a valid code goes to OnAuthCodeReceivedAsync subscribers. Because state
 * is checked first, a provider error that arrives with a wrong state is answered with "State
 * mismatch".
 */
using System;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Shared.Client.Logic.Exceptions;
using Shared.Debug;
using Shared.Http;
using Shared.Http.Header;
using Shared.Http.Server;
using Shared.Utility;
using Shared.Utility.StreamJsonRpc;
using JsonRpcException = Shared.Client.Logic.Exceptions.JsonRpcException;

namespace Shared.Client.Service;

public class OidcService : ExternalProviderService
{
    /// <summary>
    /// Volatile so that a value set through ExpectedState on one thread is seen by the next
    /// callback read on another.
    /// </summary>
    private volatile string _expectedState;

    public OidcService(bool autoAuth, string expectedState) : base(autoAuth)
    {
        _expectedState = expectedState;
    }

    public string ExpectedState
    {
        get => _expectedState;
        set => _expectedState = value;
    }

    /// <summary>
    /// Handlers may throw OidcException to turn the callback into a 400 carrying its message; other
    /// exceptions are not caught here.
    /// </summary>
    public event Func<string, Task>? OnAuthCodeReceivedAsync;

    /// <summary>
    /// This is a prefix match, so any path that begins with /oidc is accepted.
    /// </summary>
    public override bool PathIsAllowed(HttpUri path)
    {
        return path.Uri.StartsWith("/oidc");
    }

    public override async Task<object?> Execute(string methodName, HttpRequest request)
    {
        if (!methodName.StartsWith("get_oidc"))
        {
            Log.Warn($"Wrong HTTP method: {methodName}");
            return new HttpResponse(GetContentTypeHeaders(), new HttpResponseCode(HttpStatusCode.NotFound), "Not Found", "Not Found");
        }

        // We expect query parameters on the OIDC redirect: state=...&code=... or error=...&error_description=...
        var queryIdx = methodName.IndexOf('?');
        // For example "get_oidc/cb?state=s&code=c" gives "state=s&code=c"; with no '?', the query
        // is empty and the request ends as a 400 below.
        var queryString = queryIdx >= 0 ? methodName.Substring(queryIdx + 1) : string.Empty;
        var queryParameters = System.Web.HttpUtility.ParseQueryString(queryString);

        if (queryParameters.Count == 0)
            return new HttpResponse(GetContentTypeHeaders(), new HttpResponseCode(HttpStatusCode.BadRequest), "Bad Request", "OIDC Response may not be empty");

        var state = queryParameters["state"];
        if (string.IsNullOrEmpty(state) || !ConstantTimeEquals(state, ExpectedState))
        {
            Log.Warn("OIDC callback rejected: state mismatch.");
            return new HttpResponse(GetContentTypeHeaders(), new HttpResponseCode(HttpStatusCode.BadRequest), "Bad Request", "State mismatch");
        }

        var error = queryParameters["error"];
        if (!string.IsNullOrEmpty(error))
        {
            var description = queryParameters["error_description"] ?? "";
            Log.Warn($"OIDC request failed: {error} - {description}");
            return new HttpResponse(GetContentTypeHeaders(), new HttpResponseCode(HttpStatusCode.BadRequest), "Bad Request", error);
        }

        var code = queryParameters["code"];
        if (string.IsNullOrEmpty(code))
        {
            Log.Warn("OIDC request came without any code.");
            return new HttpResponse(GetContentTypeHeaders(), new HttpResponseCode(HttpStatusCode.BadRequest), "Bad Request", "Missing authorization code");
        }

        return await PostCodeAsync(code).ConfigureAwait(false);
    }

    /// <summary>
    /// Compares the UTF-8 bytes with FixedTimeEquals, which returns false when the lengths differ;
    /// a null on either side returns false before any comparison.
    /// </summary>
    private static bool ConstantTimeEquals(string a, string b)
    {
        if (a == null || b == null)
            return false;

        var aBytes = Encoding.UTF8.GetBytes(a);
        var bBytes = Encoding.UTF8.GetBytes(b);
        return CryptographicOperations.FixedTimeEquals(aBytes, bBytes);
    }

    /// <summary>
    /// With no subscribers this returns null, which Execute passes back unchanged.
    /// </summary>
    private async Task<HttpResponse?> PostCodeAsync(string code)
    {
        if (OnAuthCodeReceivedAsync != null)
        {
            try
            {
                await AsyncEvent.InvokeAsync(OnAuthCodeReceivedAsync, code).ConfigureAwait(false);
                return new HttpResponse(GetContentTypeHeaders("text/html; charset=UTF-8"), new HttpResponseCode(HttpStatusCode.OK), "OK", TranslatedHtmlResponse());

            }
            catch (OidcException e)
            {
                Log.Warn(e.Message);
                return new HttpResponse(GetContentTypeHeaders(), new HttpResponseCode(HttpStatusCode.BadRequest), "Bad Request", e.Message);
            }
        }

        Log.Warn($"Received an OAuth auth code unexpectedly.");
        return null;
    }

}
