using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.IdentityProviders;
using Shared.Cryptography;

namespace Shared.Client.Logic.Components.Controller;

/// <summary>
/// Secure-storage keys of on-boarding cookies: a prefix from the CA, then the user and the device.
/// </summary>
public static class ControllerOnBoarding
{
    /// <summary>
    /// Null when the provider names no user yet.
    /// </summary>
    public static string? DistinguishedOnBoardingCookieKey(string? caCertificate, IdentityProvider provider, DeviceInfo deviceInfo)
    {
        return DistinguishedOnBoardingCookieKey(caCertificate, (provider as CredentialProvider)?.Credentials?.Username, deviceInfo);
    }

    public static string? DistinguishedOnBoardingCookieKey(string? caCertificate, string? username, DeviceInfo deviceInfo)
    {
        if (caCertificate == null || string.IsNullOrEmpty(username))
        {
            return null;
        }

        return $"{GetOnBoardingPrefix(caCertificate)}|{username}|{deviceInfo.DeviceId}";
    }

    public static string GetOnBoardingPrefix(string caCertificate)
    {
        return caCertificate.GetSha256ThumbprintLower();
    }
}
