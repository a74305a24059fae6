namespace Shared.Client.Logic.Components.Controller.Contracts;

public class AuthenticationResponseContract
{
    public string? ClaimsToken { get; set; }

    public List<OnDemandClaimContract> OnDemandClaims { get; set; } = new();

    public List<DeviceScriptChecksumContract> DeviceScriptChecksums { get; set; } = new();

    /// <summary>
    /// Licence-signed tokens vouching for the controller's host; device scripts run only with one.
    /// </summary>
    public List<string> VerifiedDnsNamesJwts { get; set; } = new();

    public string? OnBoardingCookie { get; set; }

    public List<string>? DnsServers { get; set; }

    public List<string>? DnsSearchDomains { get; set; }

    public bool BlockLocalDnsRequests { get; set; }

    public bool EnforceWindowsNetworkProfileAsDomain { get; set; }

    public PasswordWarningContract? PasswordWarning { get; set; }

    public int InactivityTimeoutMinutes { get; set; }

    public bool NetworkInactivityTimeoutEnabled { get; set; }
}

public class PasswordWarningContract
{
    public string Message { get; set; } = "";

    public DateTime? Expires { get; set; }
}

/// <summary>
/// A claim the controller asks the device to evaluate; "runScript" runs a device script.
/// </summary>
public record OnDemandClaimContract
{
    public string? Name { get; set; }

    public string Command { get; set; } = "";
}
