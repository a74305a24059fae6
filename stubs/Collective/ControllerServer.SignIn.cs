// Part of the collective stand-in: the sign-in kinds beside the password. It also plays the SAML
// and OIDC identity providers (sign-in services, not rebuilt): their sign-in pages answer the
// browser with the redirect to the program's loopback listener. As controller it checks
// certificate signatures and FIDO2 assertions, and holds a push until the test call approves it.
using System.Buffers.Text;
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Contracts.Error;
using Shared.Client.Tokens;

namespace Collective;

public sealed partial class ControllerServer
{
    private readonly ConcurrentDictionary<string, TaskCompletionSource> _pushApprovals = new();
    private readonly ConcurrentDictionary<string, string> _fido2Challenges = new();

    private void MapSignInEndpoints(WebApplication app)
    {
        // The identity provider's sign-in page: "username" stands for what the user enters there, its
        // cookie for the provider's own session, which forceAuthn sets aside.
        app.MapGet("/idp/{kind}", (HttpContext context, string kind) =>
        {
            var query = context.Request.Query;
            var username = query["username"].FirstOrDefault() ?? (query["forceAuthn"] == "true" ? null : context.Request.Cookies["idp-user"]);
            var user = Data.Users.Find(candidate => candidate.Username == username);
            var token = user == null ? null : Ca.SignJwt(new IdpAssertion(user.Username, Expiration(), kind));
            if (user != null)
            {
                context.Response.Cookies.Append("idp-user", user.Username);
            }

            if (kind == "oidc")
            {
                return Results.Redirect($"{query["redirect_uri"]}?{(token == null ? "error=access_denied" : "code=" + token)}&state={Uri.EscapeDataString(query["state"].ToString())}");
            }

            return token == null
                ? Results.Text("Sign in with your username.", statusCode: StatusCodes.Status401Unauthorized)
                : Results.Content($"<html><body onload=\"document.forms[0].submit()\"><form method=\"post\" action=\"{WebUtility.HtmlEncode(query["acs"])}\">" +
                                  $"<input type=\"hidden\" name=\"SAMLResponse\" value=\"{token}\"></form></body></html>", "text/html");
        });

        // Not the controller's: the user's phone approves the pending push.
        app.MapPost("/test/approve/{username}", (string username) =>
            _pushApprovals.GetOrAdd(username, _ => new()).TrySetResult() ? Results.Ok() : Results.Conflict());
    }

    /// <summary>
    /// The user the sign-in names: by password, by the identity provider's assertion (without one, a
    /// 303 whose body is the provider's link for the browser), or by certificate.
    /// </summary>
    private (CollectiveUser? User, IResult? Error) Authenticate(LoginContract login, HttpRequest request)
    {
        var kind = Data.IdentityProviders.Find(provider => provider.Name == login.ProviderName)?.Type;
        if (kind is not ("Saml" or "Oidc" or "Certificate"))
        {
            return CheckPassword(login);
        }

        var token = login.SamlResponse ?? login.AuthorizationCode;
        if (kind != "Certificate" && token == null)
        {
            var link = kind == "Saml"
                ? $"https://{request.Host}/idp/saml?acs={Uri.EscapeDataString(login.RedirectUrl ?? "")}"
                : $"https://{request.Host}/idp/oidc?redirect_uri={Uri.EscapeDataString(login.RedirectUrl ?? "")}&state={Uri.EscapeDataString(login.State ?? "")}";
            return (null, Results.Text(link + (login.ForceAuthentication ? "&forceAuthn=true" : ""), statusCode: StatusCodes.Status303SeeOther));
        }

        var username = kind == "Certificate" ? CertificateUser(login) : AssertedUser(token!, kind.ToLowerInvariant());
        var user = Data.Users.Find(candidate => candidate.Username == username);
        if (kind == "Certificate" && user != null)
        {
            _signInCertificates[user.Username] = login.Certificate!;
        }

        return user != null
            ? (user, null)
            : (null, Json(new AuthenticationErrorContract { FailureType = "Login", Message = "The sign-in was not accepted." }, StatusCodes.Status401Unauthorized));
    }

    private string? AssertedUser(string token, string kind)
    {
        try
        {
            var assertion = TokenParser.ParseJwt<IdpAssertion>(token, Ca.PublicKeyPem);
            return assertion.Aud == kind && assertion.Exp > DateTimeOffset.UtcNow.ToUnixTimeSeconds() ? assertion.Sub : null;
        }
        catch (Exception e) when (e is FormatException or CryptographicException or JsonException or ArgumentException)
        {
            return null;
        }
    }

    /// <summary>
    /// The common name of a certificate from this CA whose key signed the sign-in time, within five minutes.
    /// </summary>
    private string? CertificateUser(LoginContract login)
    {
        try
        {
            using var certificate = X509Certificate2.CreateFromPem(login.Certificate);
            using var key = certificate.GetRSAPublicKey()!;
            var signed = key.VerifyData(Encoding.UTF8.GetBytes(login.Timestamp.ToString()), Convert.FromBase64String(login.SignedData!),
                HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            return signed && Ca.Issued(certificate) && Math.Abs(DateTimeOffset.UtcNow.ToUnixTimeSeconds() - login.Timestamp) < 300
                ? certificate.GetNameInfo(X509NameType.SimpleName, false)
                : null;
        }
        catch (Exception e) when (e is CryptographicException or FormatException or ArgumentException)
        {
            return null;
        }
    }

    private OtpInitializationResponseContract OnBoardingSeed(CollectiveUser user) => user.Mfa switch
    {
        "Push" => new() { Type = "Push", Timeout = 60 },
        "Fido2" => new() { Type = "Fido2", Timeout = 60, Challenge = _fido2Challenges[user.Username] = Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(32)) },
        _ => new() { Type = "Otp" },
    };

    /// <summary>
    /// The code, an approval of the push within its minute, or a FIDO2 assertion of the user's
    /// registered key over the challenge for this host.
    /// </summary>
    private async Task<bool> CheckOnBoardingAsync(CollectiveUser user, string? otp, HttpRequest request)
    {
        if (user.Mfa == "Push")
        {
            try
            {
                await _pushApprovals.GetOrAdd(user.Username, _ => new()).Task.WaitAsync(TimeSpan.FromSeconds(60));
                return true;
            }
            catch (TimeoutException)
            {
                return false;
            }
            finally
            {
                _pushApprovals.TryRemove(user.Username, out _);
            }
        }

        if (user.Mfa != "Fido2")
        {
            return otp == user.OnBoardingOtp;
        }

        return IsFido2Assertion(user, otp, request.Host.Host);
    }

    /// <summary>
    /// An assertion of the user's registered FIDO2 key over the user's last challenge, for this host.
    /// </summary>
    private bool IsFido2Assertion(CollectiveUser user, string? otp, string host)
    {
        try
        {
            var assertion = JsonNode.Parse(otp!)!;
            var clientData = Base64Url.DecodeFromChars(assertion["clientDataJSON"]!.GetValue<string>());
            var authenticatorData = Base64Url.DecodeFromChars(assertion["authenticatorData"]!.GetValue<string>());
            using var key = ECDsa.Create();
            key.ImportFromPem(user.Fido2PublicKey);
            return JsonNode.Parse(clientData)!["challenge"]!.GetValue<string>() == _fido2Challenges.GetValueOrDefault(user.Username)
                   && authenticatorData.AsSpan(0, 32).SequenceEqual(SHA256.HashData(Encoding.UTF8.GetBytes(host)))
                   && key.VerifyData((byte[])[.. authenticatorData, .. SHA256.HashData(clientData)], Base64Url.DecodeFromChars(assertion["signature"]!.GetValue<string>()),
                       HashAlgorithmName.SHA256);
        }
        catch (Exception e) when (e is JsonException or FormatException or CryptographicException or ArgumentException)
        {
            return false;
        }
    }

    /// <summary>
    /// What the stand-in identity providers sign: the user, its end, and the provider kind.
    /// </summary>
    private record IdpAssertion(string Sub, long Exp, string Aud);
}
