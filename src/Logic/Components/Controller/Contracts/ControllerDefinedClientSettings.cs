namespace Shared.Client.Logic.Components.Controller.Contracts;

/// <summary>
/// Client policy set by the controller; a default instance means no policy.
/// </summary>
public record ControllerDefinedClientSettings
{
    public Toggle KeepMeSignedIn { get; set; }

    public Toggle SamlAutoSignIn { get; set; }

    public Toggle AutoStart { get; set; }
}

public enum Toggle
{
    Unset,
    Enabled,
    Disabled
}
