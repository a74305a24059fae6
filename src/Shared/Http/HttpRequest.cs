namespace Shared.Http;

/// <summary>
/// A request read by the loopback HTTP server.
/// </summary>
public class HttpRequest(string? body)
{
    public string? Body { get; } = body;
}
