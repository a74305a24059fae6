namespace Shared.Client.Spa;

/// <summary>
/// A site's SPA key and its name, from the entitlement token.
/// </summary>
public class SpaConfig
{
    public string? Name { get; set; }

    public string? Key { get; set; }
}
