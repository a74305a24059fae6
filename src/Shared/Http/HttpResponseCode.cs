namespace Shared.Http;

public class HttpResponseCode
{
    /// <summary>
    /// A 4xx status: the controller rejected what was sent, as opposed to failing itself.
    /// </summary>
    public static bool IsHttpErrorInvalidInput(int statusCode)
    {
        return statusCode is >= 400 and < 500;
    }
}
