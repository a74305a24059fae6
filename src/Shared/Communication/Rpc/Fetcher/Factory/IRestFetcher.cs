namespace Shared.Communication.Rpc.Fetcher.Factory;

/// <summary>
/// An HTTPS JSON client for one base URL. Locations are "GET:/path" or "POST:/path". It throws
/// HttpException by status, IOException when the server cannot be reached,
/// CertificateInvalidException when the server's certificate is rejected, and FormatException
/// for malformed JSON.
/// </summary>
public interface IRestFetcher : IDisposable
{
    Task ConnectAsync();

    void ResetConnection();

    Task<TOut> FetchAsync<TOut, TIn>(string location, TIn data, AuthorizationHeader? header, int extraTimeout) where TOut : new();

    Task UploadAsync(string destination, string filePath, AuthorizationHeader header);
}

public class AuthorizationHeader
{
    public string Authorization { get; set; } = "";
}
