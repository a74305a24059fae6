namespace Shared.Client.Logic.Components.Sites.Types;

/// <summary>
/// The VPN device's connection status of each site, by site name.
/// </summary>
public class Sites
{
    public Dictionary<string, SiteStatus> Statuses { get; } = new();
}
