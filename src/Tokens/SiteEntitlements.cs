namespace Shared.Client.Tokens;

/// <summary>
/// The entitlements (policies) the user holds on one site.
/// </summary>
public class SiteEntitlements(string name, List<Entitlement> entitlements, List<Entitlement> brokeredEntitlements)
{
    public string Name { get; } = name;

    public List<Entitlement> Entitlements { get; } = entitlements;

    public List<Entitlement> BrokeredEntitlements { get; } = brokeredEntitlements;

    public int TotalCount => Entitlements.Count + BrokeredEntitlements.Count;

    public string ToEntitlementLogString()
    {
        return $"Site '{Name}': {TotalCount} entitlement(s), policies: " +
               string.Join(", ", Entitlements.Concat(BrokeredEntitlements).SelectMany(entitlement => entitlement.PolicyNames));
    }
}

public class Entitlement
{
    public List<string> PolicyNames { get; set; } = new();

    /// <summary>
    /// Set when this entitlement is a fallback for the named primary site.
    /// </summary>
    public string? PrimarySite { get; set; }
}
