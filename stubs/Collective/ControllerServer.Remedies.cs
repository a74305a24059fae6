// Part of the collective stand-in: the controller's answers to the remedies that gateways ask of
// the user (OTP and enter-password, each granting its claim suffix in a new claims token), and the
// client installer, which an update server would serve.
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Contracts.Error;

namespace Collective;

public sealed partial class ControllerServer
{
    private void MapRemedyEndpoints(WebApplication app)
    {
        app.MapPost("/authentication/otp/initialize", async (HttpRequest request) =>
        {
            var initialize = await ReadAsync<OtpInitializeRequestContract>(request);
            if (Authorize(request) == null)
            {
                return Unauthorized();
            }

            return FindOtpProvider(initialize.ProviderId) is { } provider
                ? Json(new OtpInitializationResponseContract { Type = provider.Type, SendPassword = provider.SendPassword })
                : Results.NotFound();
        });

        // Pushes are approved at once; one that sends the password must send the user's.
        app.MapPost("/authentication/otp", async (HttpRequest request) =>
        {
            var otp = await ReadAsync<OtpContract>(request);
            if (Authorize(request) is not { } bearer)
            {
                return Unauthorized();
            }

            var provider = FindOtpProvider(otp.ProviderId.ToString());
            var valid = provider?.Type == "Push" ? !provider.SendPassword || otp.Otp == bearer.User.Password : provider != null && (provider.Code ?? otp.Otp) == otp.Otp;
            return valid ? Grant(bearer, otp.ClaimSuffix) : Json(new RestErrorContract { Message = "The code is not valid." }, StatusCodes.Status401Unauthorized);
        });

        // Without a provider the answer is a reason, taken when it is not empty; with one, the user's password.
        app.MapPost("/authentication/enter-password", async (HttpRequest request) =>
        {
            var answer = await ReadAsync<EnterPasswordContract>(request);
            if (Authorize(request) is not { } bearer)
            {
                return Unauthorized();
            }

            var valid = answer.ProviderId == null ? !string.IsNullOrWhiteSpace(answer.Password) : answer.Password == bearer.User.Password;
            return valid ? Grant(bearer, answer.ClaimSuffix) : Unauthorized();
        });

        app.MapGet("/client-update/{name}", (string name) =>
            name == Data.ClientUpdate ? Results.Bytes(Encoding.UTF8.GetBytes($"Installer {name}"), "application/octet-stream") : Results.NotFound());
    }

    private CollectiveOtpProvider? FindOtpProvider(string? id) => Data.OtpProviders.Find(provider => provider.Id.ToString() == id);

    private IResult Grant((ClaimsTokenClaims Claims, CollectiveUser User) bearer, string? claimSuffix)
    {
        return Json(new AuthenticationResponseContract { ClaimsToken = CreateClaimsToken(bearer.User, [.. bearer.Claims.Claims ?? [], claimSuffix ?? ""]) });
    }
}
