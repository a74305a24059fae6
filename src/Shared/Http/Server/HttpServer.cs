using System.Net;
using System.Net.Sockets;
using System.Text;
using Shared.Debug;
using Shared.Http.Header;

namespace Shared.Http.Server;

/// <summary>
/// A loopback-only HTTP/1.1 listener that hands each request to the first service whose path fits.
/// </summary>
public class HttpServer(int port, params IHttpService[] services) : IDisposable
{
    private readonly TcpListener _listener = new(IPAddress.Loopback, port);

    /// <summary>
    /// The port listened on, once started (a free one for port 0).
    /// </summary>
    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    public void Start()
    {
        _listener.Start();
        _ = AcceptAsync();
    }

    private async Task AcceptAsync()
    {
        try
        {
            while (true)
            {
                var client = await _listener.AcceptTcpClientAsync().ConfigureAwait(false);
                _ = Task.Run(() => ServeAsync(client));
            }
        }
        catch (Exception e) when (e is SocketException or ObjectDisposedException)
        {
            Log.Debug($"HTTP server on port {port} stopped: {e.Message}");
        }
    }

    private async Task ServeAsync(TcpClient client)
    {
        using (client)
        {
            try
            {
                var stream = client.GetStream();
                var reader = new StreamReader(stream, Encoding.UTF8);
                var requestLine = (await reader.ReadLineAsync().ConfigureAwait(false) ?? "").Split(' ');
                var contentLength = 0;
                string? line;
                while (!string.IsNullOrEmpty(line = await reader.ReadLineAsync().ConfigureAwait(false)))
                {
                    var header = line.Split(':', 2);
                    if (header[0].Trim().Equals("Content-Length", StringComparison.OrdinalIgnoreCase))
                    {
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
                var methodName = $"{requestLine[0].ToLowerInvariant()}_{target.TrimStart('/')}";
                var service = services.FirstOrDefault(s => s.PathIsAllowed(new HttpUri(path)));
                var result = service == null ? null : await service.Execute(methodName, new HttpRequest(new string(body, 0, read))).ConfigureAwait(false);
                var response = result as HttpResponse ?? new HttpResponse(new HttpHeaders("text/plain; charset=UTF-8"), new HttpResponseCode(HttpStatusCode.NotFound), "Not Found", "Not Found");
                await stream.WriteAsync(response.ToBytes()).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                Log.Warn($"HTTP request on port {port} failed: {e.Message}");
            }
        }
    }

    public void Dispose() => _listener.Stop();
}
