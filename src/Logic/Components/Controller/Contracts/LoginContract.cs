using Shared.Client.DeviceClaims.Interfaces;

namespace Shared.Client.Logic.Components.Controller.Contracts;

/// <summary>
/// The sign-in body built by the identity provider.
/// </summary>
public class LoginContract
{
    public string? ProviderName { get; set; }

    public string? Username { get; set; }

    public string? Password { get; set; }

    public DeviceInfo? DeviceInfo { get; set; }

    public string? OnBoardingCookie { get; set; }

    public OnBoardingOtp? Otp { get; set; }

    /// <summary>
    /// Browser sign-ins: without a token the controller answers 303 with the identity provider's
    /// link, which sends the browser back to RedirectUrl with the SAML response or the OIDC code.
    /// </summary>
    public string? RedirectUrl { get; set; }

    /// <summary>
    /// The identity provider asks the user again instead of reusing its own session.
    /// </summary>
    public bool ForceAuthentication { get; set; }

    public string? SamlResponse { get; set; }

    public string? AuthorizationCode { get; set; }

    /// <summary>
    /// The OIDC state the redirect must carry.
    /// </summary>
    public string? State { get; set; }

    /// <summary>
    /// Certificate sign-in: the certificate (PEM), and the base64 RSA-SHA256 signature of Timestamp
    /// (Unix seconds, as decimal text) made with its key.
    /// </summary>
    public string? Certificate { get; set; }

    public long Timestamp { get; set; }

    public string? SignedData { get; set; }
}

public class OnBoardingOtp
{
    public string Otp { get; set; } = "";

    /// <summary>
    /// The RADIUS challenge state, when the seed was a RADIUS challenge.
    /// </summary>
    public string? State { get; set; }
}
