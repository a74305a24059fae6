namespace Shared.Client.Logic.Components.AutoUpdate.Types;

public enum UpdateClientState
{
    Available,
    Downloading,
    Downloaded,
    Error
}

/// <summary>
/// A snapshot of the client update, for the UI.
/// </summary>
public class UpdateClientResult
{
    public string? UpdateLink { get; init; }

    public bool IsUpgradableGnomeSoftware { get; init; }

    public UpdateClientState State { get; init; }
}
