// Part of the collective stand-in: the controller's REST API, over HTTPS on 127.0.0.1, answered
// from the data file. Claims and entitlement tokens are JWTs signed with the collective's CA key.
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Contracts.Error;
using Shared.Client.Tokens;
using Shared.Client.Tokens.Contracts;
using Shared.Utility.Json;

namespace Collective;

/// <param name="ca">Shared by collectives that stand in for members of one profile group.</param>
public sealed partial class ControllerServer(CollectiveData data, CollectiveCa? ca = null) : IAsyncDisposable
{
    private static readonly TimeSpan TokenLifetime = TimeSpan.FromHours(1);

    private readonly ConcurrentDictionary<string, string> _onBoardingCookies = new();
    private readonly ConcurrentDictionary<string, bool> _loggedOutTokenIds = new();
    private WebApplication? _app;
    private string _plainUrl = "";

    public CollectiveData Data { get; } = data;

    public CollectiveCa Ca { get; } = ca ?? new();

    /// <summary>
    /// The gateways of the collective's sites, reached by the push call.
    /// </summary>
    public List<GatewayControl> Gateways { get; } = [];

    /// <summary>
    /// Starts answering on 127.0.0.1 (port 0: a free one) and returns the base URL.
    /// </summary>
    public async Task<string> StartAsync(int port = 0)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        var certificate = Ca.IssueServerCertificate("CN=Collective Stand-in Controller");
        builder.WebHost.ConfigureKestrel(kestrel =>
        {
            kestrel.Listen(IPAddress.Loopback, port, listen => listen.UseHttps(certificate));
            kestrel.Listen(IPAddress.Loopback, 0);
        });
        _app = builder.Build();
        MapEndpoints(_app);
        MapRemedyEndpoints(_app);
        await _app.StartAsync();
        _plainUrl = _app.Urls.First(url => url.StartsWith("http:"));
        return _app.Urls.First(url => url.StartsWith("https:"));
    }

    /// <summary>
    /// Completes once the host stops, on Ctrl+C or SIGTERM.
    /// </summary>
    public Task WaitForShutdownAsync() => _app!.WaitForShutdownAsync();

    public async ValueTask DisposeAsync()
    {
        if (_app != null)
        {
            await _app.DisposeAsync();
        }

        Gateways.ForEach(gateway => gateway.Server.Dispose());
    }

    private void MapEndpoints(WebApplication app)
    {
        app.MapGet("/certificate-authority/ca", () => Json(new CertificateContract { Certificate = Ca.Pem }));

        app.MapGet("/identity-providers/{name}", (string name) =>
            Data.IdentityProviders.Find(provider => provider.Name == name) is { } provider ? Json(provider) : Results.NotFound());

        app.MapPost("/authentication", async (HttpRequest request) =>
        {
            var login = await ReadAsync<LoginContract>(request);
            var (user, error) = Authenticate(login, request);
            if (user == null)
            {
                return error;
            }

            if ((user.OnBoardingOtp ?? user.Mfa) != null && _onBoardingCookies.GetValueOrDefault(login.OnBoardingCookie ?? "") != user.Username)
            {
                return Json(new OnBoardingRestErrorContract { OtpRequired = true, OtpMessage = "Enter the one-time code of your account.", Username = user.Username },
                    StatusCodes.Status412PreconditionFailed);
            }

            return Json(new AuthenticationResponseContract
            {
                ClaimsToken = CreateClaimsToken(user), InactivityTimeoutMinutes = user.InactivityTimeoutMinutes,
                NetworkInactivityTimeoutEnabled = user.NetworkInactivityTimeoutEnabled, PasswordWarning = user.PasswordWarning
            });
        });

        app.MapPost("/authentication/on-boarding/otp/initialize", async (HttpRequest request) =>
            Authenticate(await ReadAsync<LoginContract>(request), request) is var (user, error) && user != null ? Json(OnBoardingSeed(user)) : error!);

        app.MapPost("/authentication/on-boarding/otp", async (HttpRequest request) =>
        {
            var login = await ReadAsync<LoginContract>(request);
            var (user, error) = Authenticate(login, request);
            if (user == null)
            {
                return error;
            }

            if (!await CheckOnBoardingAsync(user, login.Otp?.Otp, request))
            {
                return Json(new AuthenticationErrorContract { FailureType = "Otp", Message = "The one-time code is wrong." }, StatusCodes.Status401Unauthorized);
            }

            var cookie = Convert.ToBase64String(RandomNumberGenerator.GetBytes(24));
            _onBoardingCookies[cookie] = user.Username;
            return Json(new AuthenticationResponseContract { ClaimsToken = CreateClaimsToken(user), OnBoardingCookie = cookie });
        });

        app.MapGet("/authentication/refresh-token", (HttpRequest request) =>
            Authorize(request) is { } bearer ? Json(new AuthenticationResponseContract { ClaimsToken = CreateClaimsToken(bearer.User, bearer.Claims.Claims) }) : Unauthorized());

        app.MapGet("/authorization", (HttpRequest request) =>
        {
            if (Authorize(request) is not { } bearer)
            {
                return Unauthorized();
            }

            var tokens = bearer.User.Sites
                .Select(entitlement => (Site: Data.Sites.Find(site => site.Name == entitlement.Key), Policies: entitlement.Value))
                .Where(entitlement => entitlement.Site != null)
                .Select(entitlement => CreateEntitlementToken(bearer.User, entitlement.Site!, entitlement.Policies))
                .ToList();
            return Json(new AuthorizationResponseContract
            {
                EntitlementTokens = tokens, MessageOfTheDay = Data.MessageOfTheDay, ProfileSettings = Data.ProfileSettings,
                TrustedNetworkCheckDnsSuffix = Data.TrustedNetworkCheckDnsSuffix,
                ClientUpdateUrl = Data.ClientUpdate == null ? null : $"{_plainUrl}/client-update/{Data.ClientUpdate}"
            });
        });

        app.MapPost("/certificate-authority/csr/client", async (HttpRequest request) =>
        {
            if (Authorize(request) is not { } bearer)
            {
                return Unauthorized();
            }

            using var publicKey = RSA.Create();
            publicKey.ImportFromPem((await ReadAsync<PublicKeyContract>(request)).PublicKey);
            using var certificate = Ca.IssueCertificate(DistinguishedName(bearer.User), publicKey, false);
            return Json(new CertificateContract { Certificate = certificate.ExportCertificatePem() });
        });

        app.MapPost("/authentication/logout", (HttpRequest request) =>
        {
            if (Authorize(request) is not { } bearer)
            {
                return Unauthorized();
            }

            _loggedOutTokenIds[bearer.Claims.Jti] = true;
            return Results.Ok();
        });

        app.MapPost("/logs/{id}", async (HttpRequest request, string id) =>
        {
            if (Authorize(request) is not { } bearer)
            {
                return Unauthorized();
            }

            var path = Path.Combine(Path.GetTempPath(), $"collective-logs-{bearer.User.Username}-{id}.zip");
            await using (var file = File.Create(path))
            {
                await request.Body.CopyToAsync(file);
            }

            Console.WriteLine($"Logs of {bearer.User.Username} on {request.Query["hostname"]} saved to {path}");
            return Results.Ok();
        });

        // Not the controller's: sends the body as the params of a notification from the site's gateway to its clients.
        app.MapPost("/test/push/{site}/{method}", async (HttpRequest request, string site, string method) =>
        {
            var parameters = await JsonNode.ParseAsync(request.Body);
            return Gateways.Where(gateway => gateway.Site.Name == site).Sum(gateway => gateway.Push(method, parameters)) > 0 ? Results.Ok() : Results.NotFound();
        });

        MapSignInEndpoints(app);
    }

    /// <summary>
    /// A 401 with failure type "Login" for an unknown provider, user or a wrong password.
    /// </summary>
    private (CollectiveUser? User, IResult? Error) CheckPassword(LoginContract login)
    {
        var user = Data.Users.Find(candidate => candidate.Username == login.Username);
        if (Data.IdentityProviders.Exists(provider => provider.Name == login.ProviderName) && user != null && user.Password == login.Password)
        {
            return (user, null);
        }

        return (null, Json(new AuthenticationErrorContract { FailureType = "Login", Message = "The username or password is wrong." }, StatusCodes.Status401Unauthorized));
    }

    /// <summary>
    /// The user of the bearer's claims token, when this CA signed it and it is neither expired nor logged out.
    /// </summary>
    private (ClaimsTokenClaims Claims, CollectiveUser User)? Authorize(HttpRequest request)
    {
        try
        {
            var header = request.Headers.Authorization.ToString();
            var bearer = JsonSerializer.Deserialize<AuthTokenContract>(Convert.FromBase64String(header["Bearer ".Length..]))!;
            var claims = TokenParser.ParseJwt<ClaimsTokenClaims>(bearer.ClaimsToken, Ca.PublicKeyPem);
            var user = Data.Users.Find(candidate => candidate.Username == claims.Username);
            if (user == null || claims.Exp < DateTimeOffset.UtcNow.ToUnixTimeSeconds() || _loggedOutTokenIds.ContainsKey(claims.Jti))
            {
                return null;
            }

            return (claims, user);
        }
        catch (Exception e) when (e is FormatException or CryptographicException or JsonException or ArgumentException)
        {
            return null;
        }
    }

    /// <param name="claims">The claim suffixes remedies granted.</param>
    private string CreateClaimsToken(CollectiveUser user, List<string>? claims = null)
    {
        var expiration = DateTimeOffset.UtcNow.AddMinutes(user.ClaimsTokenMinutes).ToUnixTimeSeconds();
        return Ca.SignJwt(new ClaimsTokenClaims(Guid.NewGuid().ToString(), expiration, user.Username, DistinguishedName(user), claims));
    }

    private string CreateEntitlementToken(CollectiveUser user, SiteInfo site, List<string> policies)
    {
        // Addresses are fixed per user and site: 100.64.<user>.<site>.
        var (userNumber, siteNumber) = (Data.Users.IndexOf(user) + 1, Data.Sites.IndexOf(site) + 1);
        return Ca.SignJwt(new
        {
            jti = Guid.NewGuid().ToString(),
            exp = Expiration(),
            username = user.Username,
            allocatedIpv4 = $"100.64.{userNumber}.{siteNumber}",
            allocatedIpv6 = $"fd00::{userNumber}:{siteNumber}",
            site,
            entitlements = new[] { new Entitlement { PolicyNames = policies, PrimarySite = user.PrimarySites.GetValueOrDefault(site.Name) } },
            brokeredEntitlements = Array.Empty<Entitlement>(),
        });
    }

    private static string DistinguishedName(CollectiveUser user) => $"CN={user.Username}";

    private static long Expiration() => DateTimeOffset.UtcNow.Add(TokenLifetime).ToUnixTimeSeconds();

    private static async Task<T> ReadAsync<T>(HttpRequest request) where T : new()
    {
        return await request.ReadFromJsonAsync<T>(Serializer.DefaultJson) ?? new T();
    }

    /// <summary>
    /// Bodies use the contracts' declared names, as the program's fetcher does.
    /// </summary>
    private static IResult Json(object value, int statusCode = StatusCodes.Status200OK) => Results.Json(value, Serializer.DefaultJson, statusCode: statusCode);

    private static IResult Unauthorized() => Results.StatusCode(StatusCodes.Status401Unauthorized);

    /// <summary>
    /// The claims of a claims token.
    /// </summary>
    public record ClaimsTokenClaims(string Jti, long Exp, string Username, string DistinguishedName, List<string>? Claims = null);
}
