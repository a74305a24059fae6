using Shared.Http;

namespace Shared.Http.Server;

/// <summary>
/// A receiver on the loopback HTTP server. Execute gets the lower-case verb, '_', the path without
/// its leading '/', and '?' with the query if there is one, e.g. "get_oidc?state=s&amp;code=c".
/// </summary>
public interface IHttpService
{
    bool PathIsAllowed(HttpUri path);

    Task<object?> Execute(string methodName, HttpRequest request);
}
