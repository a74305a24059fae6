/*
 * Renders the Content-Type line, ending in CRLF, for a response head.
 */
namespace Shared.Http.Header;

public class HttpHeaders(string contentType)
{
    public override string ToString() => $"Content-Type: {contentType}\r\n";
}
