namespace Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;

/// <summary>
/// The sign-in and DNS status of the session; the identity provider's DNS values are kept apart so
/// that entitlement updates can merge them.
/// </summary>
public class WebStatusContract
{
    public string? DistinguishedName { get; set; }

    public bool LoggedIn { get; set; }

    public List<string>? IdpDnsServers { get; set; }

    public List<string>? IdpDnsSearchDomains { get; set; }

    public bool BlockLocalDnsRequests { get; set; }

    public List<string>? DnsServers { get; set; }

    public List<string>? DnsSearchDomains { get; set; }
}
