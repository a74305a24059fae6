using System.Web;
using Shared.Client.Logic.Components.Profiles;
using Shared.Client.Resources;
using Shared.Client.Spa;

namespace Shared.Client.Url;

/// <summary>
/// Reads profile URLs: the controller's HTTPS address with the profile in its query (see the README).
/// </summary>
public static class UrlFormatter
{
    /// <summary>
    /// Returns the controller's address without the query.
    /// </summary>
    public static Uri ValidateControllerUrl(string url, IEnumerable<string>? caFingerprintsControlledByAdmin, out UrlConfig urlConfig)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
        {
            throw new UrlException(DisplayMessages.InvalidControllerUrl, "The profile URL is not an absolute URL.");
        }

        if (uri.Scheme != Uri.UriSchemeHttps)
        {
            throw new UrlException(DisplayMessages.UnsupportedUrl, $"The profile URL's scheme '{uri.Scheme}' is not supported.");
        }

        var query = HttpUtility.ParseQueryString(uri.Query);
        var caFingerprint = query["caFingerprint"];
        var identityProviderName = query["identityProvider"];
        if (string.IsNullOrEmpty(caFingerprint) || string.IsNullOrEmpty(identityProviderName))
        {
            throw new UrlException(DisplayMessages.InvalidControllerUrl, "The profile URL lacks its CA fingerprint or identity provider.");
        }

        if (caFingerprintsControlledByAdmin?.Contains(caFingerprint, StringComparer.OrdinalIgnoreCase) == true)
        {
            throw new UrlException(DisplayMessages.ProfilesControlledByAdmin, "The profile URL's collective has handed its profiles to an administrator.");
        }

        var spa = query["spaKey"] == null ? null : new SpaConfigWithMode { Name = query["spaName"], Key = query["spaKey"], Mode = query["spaMode"] };
        var grouping = query["groupId"] is { } groupId ? new ProfileGrouping(groupId, int.TryParse(query["groupWeight"], out var weight) ? weight : 1) : null;
        urlConfig = new UrlConfig(caFingerprint, query["nextCaFingerprint"], identityProviderName, query["profileName"], spa, grouping);
        return new Uri(uri.GetLeftPart(UriPartial.Path));
    }
}

/// <summary>
/// The profile that a profile URL carries besides the controller's address.
/// </summary>
public record UrlConfig(string CaFingerprint, string? NextCaFingerprint, string? IdentityProviderName, string? ProfileName, SpaConfigWithMode? Spa,
    ProfileGrouping? Grouping);
