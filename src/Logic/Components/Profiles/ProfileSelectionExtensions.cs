/*
 * Turns an admin collective's profile URLs into configurations with ToProfileConfigurations, then
 * matches them to stored profiles by profile id through IsSameProfileAs. Only stored profiles
 * whose ConfiguringCollective equals the given CA fingerprint count as updated or removed; the
 * user's own profiles are found by host or CA instead.
 */
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Url;
using Shared.Debug;
using Shared.Utility.Json;

namespace Shared.Client.Logic.Components.Profiles;

/// <summary>
/// Compares an admin collective's profile configuration with the stored profiles.
/// </summary>
public static class ProfileSelectionExtensions
{
    /// <summary>
    /// New means no stored profile of any owner has the same id: stored "a" and configured "a", "b"
    /// give "b" alone.
    /// </summary>
    public static IEnumerable<ProfileConfiguration> SelectNewProfiles(this IEnumerable<ProfileConfiguration> configured, IEnumerable<Profile?> stored)
    {
        return configured.Where(configuration => !stored.Any(configuration.IsSameProfileAs));
    }

    /// <summary>
    /// The collective's stored profiles whose configuration changed, as they are to be stored.
    /// </summary>
    public static IEnumerable<Profile> SelectProfilesToBeUpdated(this IEnumerable<ProfileConfiguration> configured, IEnumerable<Profile?> stored, string caFingerprint)
    {
        // A change is a different CA fingerprint or controller URL, compared as JSON so the SPA
        // settings count too; the new Profile keeps the stored identity provider but gets no
        // Grouping.
        return from profile in stored
            where profile?.ConfiguringCollective == caFingerprint
            from configuration in configured
            where configuration.IsSameProfileAs(profile) &&
                  (configuration.ControllerUrl.ToJson() != profile.ControllerUrl.ToJson() || configuration.CaFingerprint != profile.CaFingerprint)
            select new Profile(configuration, profile.IdentityProvider, caFingerprint);
    }

    /// <summary>
    /// Profiles the user added for this collective, known by its controller host or its CA.
    /// </summary>
    public static IEnumerable<Profile?> SelectProfilesAddedByUser(this IEnumerable<Profile?> stored, ConfiguringCollectiveIdentifier configuringCollective)
    {
        // Null or empty ConfiguringCollective marks the user's own profile; the host is compared
        // exactly, the fingerprint ignoring case.
        return stored.Where(profile => string.IsNullOrEmpty(profile?.ConfiguringCollective) &&
                                       (profile?.ControllerUrl?.Url?.Host == configuringCollective.ControllerHost ||
                                        string.Equals(profile?.CaFingerprint, configuringCollective.CaFingerprint, StringComparison.OrdinalIgnoreCase)));
    }

    public static IEnumerable<Profile?> SelectRemovedProfiles(this IEnumerable<Profile?> stored, IEnumerable<ProfileConfiguration> configured, string caFingerprint)
    {
        // Unlike the user-added check, the fingerprint match here is exact and case-sensitive.
        return stored.Where(profile => profile?.ConfiguringCollective == caFingerprint && !configured.Any(configuration => configuration.IsSameProfileAs(profile)));
    }

    /// <summary>
    /// Each entry is a profile URL; one that is not valid is skipped.
    /// </summary>
    public static List<ProfileConfiguration> ToProfileConfigurations(this List<string> profileUrls)
    {
        var configurations = new List<ProfileConfiguration>();
        foreach (var profileUrl in profileUrls)
        {
            try
            {
                var controllerUrl = UrlFormatter.ValidateControllerUrl(profileUrl, null, out var urlConfig);
                // Without a profile name the id is host, dash, provider name: host "h" and
                // provider "p" give "h-p".
                configurations.Add(new ProfileConfiguration(urlConfig.ProfileName ?? controllerUrl.Host + "-" + urlConfig.IdentityProviderName,
                    new ControllerUrl(controllerUrl, urlConfig.Spa), urlConfig.CaFingerprint, urlConfig.IdentityProviderName));
            }
            catch (UrlException e)
            {
                // Only UrlException is caught; any other exception ends the whole conversion.
                Log.Warn($"Skipping a configured profile: {e.Message}");
            }
        }

        return configurations;
    }
}
