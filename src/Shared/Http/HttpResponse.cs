/*
 * Serializes a response as raw HTTP/1.1 bytes.
 */
using System.Text;
using Shared.Http.Header;

namespace Shared.Http;

public class HttpResponse(HttpHeaders headers, HttpResponseCode code, string reasonPhrase, string body)
{
    public byte[] ToBytes()
    {
        var content = Encoding.UTF8.GetBytes(body);
        // Content-Length counts UTF-8 bytes, not characters, so a body of "é" gives 2.
        var head = $"HTTP/1.1 {code.Code} {reasonPhrase}\r\n{headers}Content-Length: {content.Length}\r\nConnection: close\r\n\r\n";
        return [.. Encoding.ASCII.GetBytes(head), .. content];
    }
}
