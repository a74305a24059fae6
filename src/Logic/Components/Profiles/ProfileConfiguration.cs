using Shared.Client.Logic.Components.Controller.Types;

namespace Shared.Client.Logic.Components.Profiles;

/// <summary>
/// One profile that an admin collective configures, read from a profile URL of its profile settings.
/// </summary>
public class ProfileConfiguration(string name, ControllerUrl controllerUrl, string caFingerprint, string? identityProviderName)
{
    /// <summary>
    /// The id the profile gets, by the same rule as a profile the user adds.
    /// </summary>
    public string Name { get; } = name;

    public ControllerUrl? ControllerUrl { get; } = controllerUrl;

    public string? CaFingerprint { get; } = caFingerprint;

    public string? IdentityProviderName { get; } = identityProviderName;

    /// <summary>
    /// The stored profile has this profile's id; the identity provider is compared apart.
    /// </summary>
    public bool IsSameProfileAs(Profile? stored)
    {
        return stored?.ExtractedId == Name;
    }

    public string ToLogString()
    {
        return $"profile configuration '{Name}' ({ControllerUrl}, {IdentityProviderName})";
    }
}
