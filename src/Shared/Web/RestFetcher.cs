/*
 * Sends JSON requests to the controller over one HttpClient and turns each failure into a typed
 * exception. A TLS rejection becomes CertificateInvalidException, transport errors and timeouts
 * become IOException, non-success statuses become an HttpException subclass, and unreadable JSON
 * becomes FormatException. FetchAsync and UploadAsync build the request, SendAsync adds the
 * headers and the per-request timeout, and ReadSuccessAsync checks the status. ResetConnection
 * swaps in a new client, so the next request opens a fresh connection and validates the
 * certificate again.
 */
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using Shared.Communication.Rpc.Fetcher.Factory;
using Shared.Http.Exceptions;
using Shared.Ssl.Exceptions;
using Shared.Utility.Json;

namespace Shared.Web;

/// <summary>
/// IRestFetcher over HttpClient. With a CA, only server certificates that chain to it are
/// accepted; without one (the CA itself is being fetched, its fingerprint checked afterwards)
/// any certificate is. Bodies travel as JSON with the contracts' declared names, requests
/// serialized by their runtime type. Timeouts are in seconds.
/// </summary>
public class RestFetcher : IRestFetcher
{
    private readonly string _baseUrl;
    private readonly X509Certificate2? _caCertificate;
    private readonly int _timeout;
    private readonly int? _apiVersion;
    private HttpClient _client;

    public RestFetcher(Uri baseUrl, string? caCertificate, int timeout, int? apiVersion = null)
    {
        // Trimming the trailing '/' stops locations, which start with '/', from producing a double
        // slash.
        _baseUrl = baseUrl.ToString().TrimEnd('/');
        _caCertificate = caCertificate == null ? null : X509Certificate2.CreateFromPem(caCertificate);
        _timeout = timeout;
        _apiVersion = apiVersion;
        _client = CreateClient();
    }

    public async Task ConnectAsync()
    {
        // Any status will do: this only opens the TLS connection and checks the certificate.
        using var response = await SendAsync(new HttpRequestMessage(HttpMethod.Head, _baseUrl + "/"), null, 0).ConfigureAwait(false);
    }

    public void ResetConnection()
    {
        _client.Dispose();
        _client = CreateClient();
    }

    public void Dispose()
    {
        _client.Dispose();
    }

    public async Task<TOut> FetchAsync<TOut, TIn>(string location, TIn data, AuthorizationHeader? header, int extraTimeout) where TOut : new()
    {
        // The location has the form "VERB:/path" and must contain ':'; "POST:/api/login" gives the
        // verb POST and the URL base + "/api/login".
        var verb = location[..location.IndexOf(':')];
        var request = new HttpRequestMessage(new HttpMethod(verb), _baseUrl + location[(verb.Length + 1)..]);
        // A GET carries no body even when data is given.
        if (data != null && verb != "GET")
        {
            request.Content = new StringContent(data.ToJson(), Encoding.UTF8, "application/json");
        }

        using var response = await SendAsync(request, header, extraTimeout).ConfigureAwait(false);
        var body = await ReadSuccessAsync(response).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(body))
        {
            return new TOut();
        }

        try
        {
            // A JSON body of null deserializes to null, which also yields new TOut().
            return JsonSerializer.Deserialize<TOut>(body, Serializer.DefaultJson) ?? new TOut();
        }
        catch (JsonException e)
        {
            throw new FormatException(e.Message, e);
        }
    }

    public async Task UploadAsync(string destination, string filePath, AuthorizationHeader header)
    {
        await using var file = File.OpenRead(filePath);
        var request = new HttpRequestMessage(HttpMethod.Post, _baseUrl + destination) { Content = new StreamContent(file) };
        using var response = await SendAsync(request, header, 0).ConfigureAwait(false);
        await ReadSuccessAsync(response).ConfigureAwait(false);
    }

    private HttpClient CreateClient()
    {
        var handler = new SocketsHttpHandler
        {
            // A 303 is a status the caller handles, not a redirect to follow.
            AllowAutoRedirect = false,
            SslOptions = { RemoteCertificateValidationCallback = ValidateServerCertificate },
        };
        // The client-wide timeout is switched off because SendAsync sets one for each request from
        // the base timeout plus the caller's extra seconds.
        return new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan };
    }

    private bool ValidateServerCertificate(object sender, X509Certificate? certificate, X509Chain? chain, SslPolicyErrors errors)
    {
        if (_caCertificate == null)
        {
            return true;
        }

        // Only the name-mismatch flag is taken from the platform's verdict; trust comes from the
        // chain built below against the stored CA alone.
        if (certificate is not X509Certificate2 serverCertificate || errors.HasFlag(SslPolicyErrors.RemoteCertificateNameMismatch))
        {
            return false;
        }

        using var caChain = new X509Chain();
        // CustomRootTrust makes the stored CA the only accepted root, and no revocation check is
        // made.
        caChain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
        caChain.ChainPolicy.CustomTrustStore.Add(_caCertificate);
        caChain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
        return caChain.Build(serverCertificate);
    }

    private async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, AuthorizationHeader? header, int extraTimeout)
    {
        if (header != null)
        {
            request.Headers.TryAddWithoutValidation("Authorization", header.Authorization);
        }

        if (_apiVersion != null)
        {
            // An apiVersion of 3 sends "Accept: application/json; version=3";
            // TryAddWithoutValidation adds the value without parsing it.
            request.Headers.TryAddWithoutValidation("Accept", $"application/json; version={_apiVersion}");
        }

        // A 10-second base with extraTimeout 20 cancels after 30 seconds; an extraTimeout of 0
        // keeps the base.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(_timeout + extraTimeout));
        try
        {
            return await _client.SendAsync(request, timeout.Token).ConfigureAwait(false);
        }
        catch (HttpRequestException e) when (e.InnerException is AuthenticationException)
        {
            // A failed TLS handshake, including a certificate that the validation callback
            // rejected, arrives as an HttpRequestException wrapping an AuthenticationException.
            throw new CertificateInvalidException(true);
        }
        catch (HttpRequestException e)
        {
            throw new IOException(e.Message, e);
        }
        catch (TaskCanceledException e)
        {
            throw new IOException($"No answer from {_baseUrl} within {_timeout + extraTimeout} seconds.", e);
        }
    }

    private static async Task<string> ReadSuccessAsync(HttpResponseMessage response)
    {
        // The body is read before the status check, so an HttpException carries the server's error
        // text along with a message such as "HTTP 404 Not Found".
        var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
        {
            throw HttpException.FromStatus((int)response.StatusCode, $"HTTP {(int)response.StatusCode} {response.ReasonPhrase}", body);
        }

        return body;
    }
}
