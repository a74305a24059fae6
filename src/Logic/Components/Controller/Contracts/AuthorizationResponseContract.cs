/*
 * Holds the controller's authorization answer. System.Text.Json is imported for RingfenceRules,
 * whose rules are kept as raw JSON elements without a typed model.
 */
using System.Text.Json;

namespace Shared.Client.Logic.Components.Controller.Contracts;

/// <summary>
/// The /authorization/ response: one signed entitlement token per entitled site.
/// </summary>
public class AuthorizationResponseContract
{
    /// <summary>
    /// The list starts empty, so a body without this field still gives an empty list rather than
    /// null.
    /// </summary>
    public List<string> EntitlementTokens { get; set; } = new();

    public string? ClaimsToken { get; set; }

    public List<JsonElement> RingfenceRules { get; set; } = new();

    public string? ProxyAutoConfigUrl { get; set; }

    public bool ProxyAutoConfigPersist { get; set; }

    public string? TrustedNetworkCheckDnsSuffix { get; set; }

    public ControllerDefinedClientSettings? ClientSettings { get; set; }

    public ProfileSettingsContract? ProfileSettings { get; set; }

    public string? HelpUrl { get; set; }

    public string? MessageOfTheDay { get; set; }

    /// <summary>
    /// The instance starts empty, so a body without DNS settings gives empty server and search
    /// domain lists.
    /// </summary>
    public DnsSettingsContract DnsSettings { get; set; } = new();

    public bool BlockLocalDnsRequests { get; set; }

    public string? ClientUpdateUrl { get; set; }

    public bool ForceClientUpdate { get; set; }
}
