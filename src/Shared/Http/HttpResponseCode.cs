using System.Net;

namespace Shared.Http;

public class HttpResponseCode(HttpStatusCode code)
{
    public int Code { get; } = (int)code;

    /// <summary>
    /// A 4xx status: the server rejected what was sent.
    /// </summary>
    public static bool IsHttpErrorInvalidInput(int statusCode) => statusCode is >= 400 and < 500;
}
