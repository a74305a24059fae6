// Part of the collective stand-in: the controller's answers to the remedies that gateways ask of
// the user (OTP and enter-password, each granting its claim suffix in a new claims token), and the
// client installer, which an update server would serve.
using System.Buffers.Text;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Contracts.Error;

namespace Collective;

public sealed partial class ControllerServer
{
    private readonly ConcurrentDictionary<string, string> _signInCertificates = new();

    private void MapRemedyEndpoints(WebApplication app)
    {
        app.MapPost("/authentication/otp/initialize", async (HttpRequest request) =>
        {
            var initialize = await ReadAsync<OtpInitializeRequestContract>(request);
            if (Authorize(request) is not { } bearer)
            {
                return Unauthorized();
            }

            return FindOtpProvider(initialize.ProviderId) is { } provider
                ? Json(new OtpInitializationResponseContract
                {
                    Type = provider.Type, SendPassword = provider.SendPassword,
                    Challenge = provider.Type == "Fido2" ? _fido2Challenges[bearer.User.Username] = Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(32)) : null
                })
                : Results.NotFound();
        });

        // Pushes are approved at once; one that sends the password must send the user's. A FIDO2 OTP is
        // the user's key's assertion over the challenge.
        app.MapPost("/authentication/otp", async (HttpRequest request) =>
        {
            var otp = await ReadAsync<OtpContract>(request);
            if (Authorize(request) is not { } bearer)
            {
                return Unauthorized();
            }

            var provider = FindOtpProvider(otp.ProviderId.ToString());
            var valid = provider?.Type switch
            {
                "Push" => !provider.SendPassword || otp.Otp == bearer.User.Password,
                "Fido2" => IsFido2Assertion(bearer.User, otp.Otp, request.Host.Host),
                _ => provider != null && (provider.Code ?? otp.Otp) == otp.Otp
            };
            return valid ? Grant(bearer, otp.ClaimSuffix) : Json(new RestErrorContract { Message = "The code is not valid." }, StatusCodes.Status401Unauthorized);
        });

        // Without a provider the answer is a reason, taken when it is not empty; with one, the user's
        // identity provider's assertion, the claim suffix signed by the certificate of the user's last
        // certificate sign-in, or the user's password.
        app.MapPost("/authentication/enter-password", async (HttpRequest request) =>
        {
            var answer = await ReadAsync<EnterPasswordContract>(request);
            if (Authorize(request) is not { } bearer)
            {
                return Unauthorized();
            }

            var valid = answer switch
            {
                { ProviderId: null } => !string.IsNullOrWhiteSpace(answer.Password),
                { SamlResponse: { } saml } => AssertedUser(saml, "saml") == bearer.User.Username,
                { IdToken: { } idToken } => AssertedUser(idToken, "oidc") == bearer.User.Username,
                { SignedData: { } signedData } => IsSignedByCertificate(bearer.User, answer.ClaimSuffix ?? "", signedData),
                _ => answer.Password == bearer.User.Password
            };
            return valid ? Grant(bearer, answer.ClaimSuffix) : Unauthorized();
        });

        app.MapGet("/client-update/{name}", (string name) =>
            name == Data.ClientUpdate ? Results.Bytes(Encoding.UTF8.GetBytes($"Installer {name}"), "application/octet-stream") : Results.NotFound());
    }

    private bool IsSignedByCertificate(CollectiveUser user, string data, string signedData)
    {
        try
        {
            using var certificate = X509Certificate2.CreateFromPem(_signInCertificates.GetValueOrDefault(user.Username));
            using var key = certificate.GetRSAPublicKey()!;
            return key.VerifyData(Encoding.UTF8.GetBytes(data), Convert.FromBase64String(signedData), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        }
        catch (Exception e) when (e is CryptographicException or FormatException or ArgumentException)
        {
            return false;
        }
    }

    private CollectiveOtpProvider? FindOtpProvider(string? id) => Data.OtpProviders.Find(provider => provider.Id.ToString() == id);

    private IResult Grant((ClaimsTokenClaims Claims, CollectiveUser User) bearer, string? claimSuffix)
    {
        return Json(new AuthenticationResponseContract { ClaimsToken = CreateClaimsToken(bearer.User, [.. bearer.Claims.Claims ?? [], claimSuffix ?? ""]) });
    }
}
