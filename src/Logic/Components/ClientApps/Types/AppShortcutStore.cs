namespace Shared.Client.Logic.Components.ClientApps.Types;

/// <summary>
/// The user's app shortcuts, those the gateways announced, and their launches; written into log
/// packages.
/// </summary>
public class AppShortcutStore
{
    public List<ClientApp> Shortcuts { get; set; } = [];

    public List<AppShortcutLaunch> Launches { get; } = [];
}

public record AppShortcutLaunch(string Id, string? Uri, bool Succeeded)
{
    public bool Cancelled { get; set; }
}
