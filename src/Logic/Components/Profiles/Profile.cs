using System.Text.Json.Serialization;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.IdentityProviders;

namespace Shared.Client.Logic.Components.Profiles;

/// <summary>
/// A saved connection target: the controller URL with its SPA settings, the CA fingerprint, the
/// identity provider, and the CA fingerprint of the collective that configured it (none when the
/// user added it).
/// </summary>
public class Profile
{
    [JsonConstructor]
    public Profile(string? extractedId, ControllerUrl? controllerUrl, string? caFingerprint, IdentityProvider? identityProvider)
    {
        ExtractedId = extractedId;
        ControllerUrl = controllerUrl;
        CaFingerprint = caFingerprint;
        IdentityProvider = identityProvider;
    }

    public Profile(ProfileConfiguration configured, IdentityProvider? identityProvider, string configuringCollectiveCaFingerprint)
        : this(configured.Name, configured.ControllerUrl, configured.CaFingerprint, identityProvider)
    {
        ConfiguringCollective = configuringCollectiveCaFingerprint;
    }

    /// <summary>
    /// The profile's id: the URL's profile name, else controller host and identity provider.
    /// </summary>
    public string? ExtractedId { get; }

    public string Name => ExtractedId ?? "";

    public ProfileGrouping? Grouping { get; init; }

    public ControllerUrl? ControllerUrl { get; }

    public IdentityProvider? IdentityProvider { get; }

    public string? CaFingerprint { get; set; }

    public string? ConfiguringCollective { get; set; }

    public string ToLogString()
    {
        return $"profile '{ExtractedId}' ({ControllerUrl}, {IdentityProvider})";
    }
}

/// <summary>
/// Profiles of one group stand in for each other; weight 0 marks a fallback.
/// </summary>
public record ProfileGrouping(string GroupId, int Weight);
