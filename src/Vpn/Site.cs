namespace Shared.Client.Vpn;

/// <summary>
/// One entitled site as the session details show it. Compared by value.
/// </summary>
public record Site(string Name)
{
    public string? Description { get; set; }

    public int EntitlementCount { get; set; }

    public bool Connected { get; init; }

    /// <summary>
    /// Down for longer than the sites logic waits for it.
    /// </summary>
    public bool Unreachable { get; init; }

    public static bool AreSitesEqual(List<Site> first, List<Site> second) => first.SequenceEqual(second);

    public static bool HasReachabilityChanged(List<Site> previous, List<Site> current)
    {
        return !previous.Select(site => (site.Name, site.Unreachable)).SequenceEqual(current.Select(site => (site.Name, site.Unreachable)));
    }
}
