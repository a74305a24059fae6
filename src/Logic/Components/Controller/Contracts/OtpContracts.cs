/*
 * Request and response bodies of the controller's OTP calls: starting a seed, answering it with a
 * code, and entering a password.
 */
using Shared.Client.Logic.Components.UserAction.Types.Otp;

namespace Shared.Client.Logic.Components.Controller.Contracts;

public class OtpInitializeRequestContract
{
    public string? UserPassword { get; set; }

    public string ProviderId { get; set; } = "";
}

public class OtpInitializationResponseContract
{
    /// <summary>
    /// "Push", "Fido2", "Radius", or anything else for a code the user types.
    /// </summary>
    public string? Type { get; set; }

    public int Timeout { get; set; }

    public bool SendPassword { get; set; }

    public string? State { get; set; }

    /// <summary>
    /// The FIDO2 challenge, base64url.
    /// </summary>
    public string? Challenge { get; set; }

    /// <summary>
    /// Matching is case-sensitive, so a Type of "push" or null falls to OtpSeedWithTimeout, which
    /// carries only Timeout. Push keeps SendPassword, Fido2 keeps Challenge and Radius keeps State.
    /// </summary>
    public IOtpSeed ToSeed() => Type switch
    {
        "Push" => new PushOtp(Timeout, SendPassword),
        "Fido2" => new FIDO2Otp(Timeout, Challenge),
        "Radius" => new RadiusChallenge(Timeout, State),
        _ => new OtpSeedWithTimeout(Timeout),
    };
}

public class OtpContract
{
    public string ClaimSuffix { get; set; } = "";

    public string Otp { get; set; } = "";

    public Guid ProviderId { get; set; }
}

/// <summary>
/// Adds State, the same field the Radius seed is built from in ToSeed.
/// </summary>
public class RadiusOtpContract : OtpContract
{
    public string State { get; set; } = "";
}

public class EnterPasswordContract
{
    public string? ClaimSuffix { get; set; }

    public string? SamlResponse { get; set; }

    public string? IdToken { get; set; }

    public string? SignedData { get; set; }

    public string? Password { get; set; }

    public string? ProviderId { get; set; }
}
