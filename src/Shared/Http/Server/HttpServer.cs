/*
 * Serves one request per loopback TCP connection. The listener passes each accepted connection to
 * ServeAsync on the thread pool. ServeAsync parses the request line, headers and body, then picks
 * the first service, in order, whose PathIsAllowed accepts the path. It writes back that service's
 * HttpResponse, or a 404. The connection is closed after the reply, and any failure is logged
 * rather than thrown.
 */
using System.Net;
using System.Text;
using Shared.Base.Stream.Interfaces;
using Shared.Debug;
using Shared.Http.Header;
using Shared.Ssl.Server;

namespace Shared.Http.Server;

/// <summary>
/// A loopback-only HTTP/1.1 listener that hands each request to the first service whose path fits.
/// </summary>
public class HttpServer(int port, params IHttpService[] services) : IDisposable
{
    private readonly TcpSocketListener _listener = new(port, "HTTP", false);

    /// <summary>
    /// The port listened on, once started (a free one for port 0).
    /// </summary>
    public int Port => _listener.Port;

    public void Start()
    {
        // The handler is subscribed before the listener starts, so no early connection is missed;
        // Task.Run keeps the accept loop from waiting on a request.
        _listener.OnConnectionOpen += connection => _ = Task.Run(() => ServeAsync(connection));
        _listener.Start();
    }

    private async Task ServeAsync(ICommunication connection)
    {
        using (connection)
        {
            try
            {
                var stream = connection.Stream;
                var reader = new StreamReader(stream, Encoding.UTF8);
                var requestLine = (await reader.ReadLineAsync().ConfigureAwait(false) ?? "").Split(' ');
                var contentLength = 0;
                string? line;
                while (!string.IsNullOrEmpty(line = await reader.ReadLineAsync().ConfigureAwait(false)))
                {
                    var header = line.Split(':', 2);
                    if (header[0].Trim().Equals("Content-Length", StringComparison.OrdinalIgnoreCase))
                    {
                        // A malformed value throws here and lands in the catch below, which closes
                        // the connection without a reply.
                        contentLength = int.Parse(header[1].Trim());
                    }
                }

                var body = new char[contentLength];
                var read = 0;
                while (read < contentLength && await reader.ReadAsync(body, read, contentLength - read).ConfigureAwait(false) is var n and > 0)
                {
                    read += n;
                }

                var target = requestLine.Length > 1 ? requestLine[1] : "/";
                var path = target.Split('?')[0];
                // Uses the verb and the full target with its query kept: "GET /oidc?state=s" gives
                // "get_oidc?state=s", while PathIsAllowed sees only "/oidc".
                var methodName = $"{requestLine[0].ToLowerInvariant()}_{target.TrimStart('/')}";
                var service = services.FirstOrDefault(s => s.PathIsAllowed(new HttpUri(path)));
                var result = service == null ? null : await service.Execute(methodName, new HttpRequest(new string(body, 0, read))).ConfigureAwait(false);
                // A missing service, a null result and a result of any other type all give the
                // 404.
                var response = result as HttpResponse ?? new HttpResponse(new HttpHeaders("text/plain; charset=UTF-8"), new HttpResponseCode(HttpStatusCode.NotFound), "Not Found", "Not Found");
                await stream.WriteAsync(response.ToBytes()).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                Log.Warn($"HTTP request on port {Port} failed: {e.Message}");
            }
        }
    }

    public void Dispose() => _listener.Dispose();
}
