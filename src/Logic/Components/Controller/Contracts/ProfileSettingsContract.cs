namespace Shared.Client.Logic.Components.Controller.Contracts;

/// <summary>
/// The admin profile configuration pushed with the authorization response.
/// </summary>
public record ProfileSettingsContract
{
    public bool ControlledByAdmin { get; set; }

    public bool Force { get; set; }
}
