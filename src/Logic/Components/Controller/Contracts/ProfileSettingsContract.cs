namespace Shared.Client.Logic.Components.Controller.Contracts;

/// <summary>
/// The admin profile configuration pushed with the authorization response.
/// </summary>
public record ProfileSettingsContract
{
    public bool ControlledByAdmin { get; set; }

    public bool Force { get; set; }

    public bool Silent { get; set; }

    /// <summary>
    /// The collective's profiles, as profile URLs.
    /// </summary>
    public List<string> Profiles { get; set; } = [];
}
