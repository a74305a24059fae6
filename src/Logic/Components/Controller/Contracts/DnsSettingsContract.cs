namespace Shared.Client.Logic.Components.Controller.Contracts;

/// <summary>
/// The DNS the entitlements set: servers, search domains, and whether all DNS goes to them.
/// </summary>
public class DnsSettingsContract
{
    public List<string> Servers { get; set; } = new();

    public List<string> SearchDomains { get; set; } = new();

    public bool PassAllDns { get; set; }
}
