using Shared.Utility.Json;

namespace Shared.Client.Logic.Components.Controller.Contracts.Error;

public class RestErrorContract
{
    public string? Message { get; set; }
}

/// <summary>
/// A 401 body during on-boarding OTP; FailureType "Login" means the first step expired.
/// </summary>
public class AuthenticationErrorContract : RestErrorContract
{
    public string? FailureType { get; set; }
}

/// <summary>
/// A 412 body at sign-in; OtpRequired starts the on-boarding OTP flow.
/// </summary>
public class OnBoardingRestErrorContract : RestErrorContract
{
    public bool OtpRequired { get; set; }

    public string? OtpMessage { get; set; }

    public string? Username { get; set; }
}

/// <summary>
/// A 406 body describing the API version mismatch.
/// </summary>
public class NotAcceptableRestErrorContract : RestErrorContract
{
    public static NotAcceptableRestErrorContract? FromBody(string? body) => Serializer.ToObject<NotAcceptableRestErrorContract>(body);
}
