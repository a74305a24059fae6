namespace Shared.Client.App.Interfaces;

/// <summary>
/// The program's persistent settings, with the defaults an administrator provides.
/// </summary>
public interface ISettingsManager
{
    /// <summary>
    /// The ExtractedId of the selected profile.
    /// </summary>
    string? Profile { get; set; }

    bool IsService { get; }

    bool IsWeb { get; }

    /// <summary>
    /// Profile URLs set up at first start.
    /// </summary>
    IReadOnlyList<string>? DefaultProfiles { get; }

    /// <summary>
    /// A profile URL set up at first start, after the default profiles.
    /// </summary>
    Uri? ControllerUrl { get; }

    /// <summary>
    /// CA fingerprints of the collectives whose profiles an administrator controls.
    /// </summary>
    IReadOnlyList<string> ProfilesControlledByAdminCollectives { get; set; }
}
