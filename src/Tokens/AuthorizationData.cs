using System.Text.Json;
using Shared.Client.Logic.Components.Controller.Contracts;

namespace Shared.Client.Tokens;

/// <summary>
/// The parsed /authorization/ response; its lists are never null.
/// </summary>
public class AuthorizationData
{
    public List<EntitlementToken> Tokens { get; init; } = new();

    public List<SiteEntitlements> SiteEntitlements { get; init; } = new();

    public List<JsonElement> RingfenceRules { get; init; } = new();

    public string? ProxyAutoConfigUrl { get; init; }

    public bool ProxyAutoConfigPersist { get; init; }

    public string? TrustedNetworkCheckDnsSuffix { get; init; }

    public ControllerDefinedClientSettings? ClientSettings { get; init; }

    public ProfileSettingsContract? ProfileSettings { get; init; }

    public string? HelpUrl { get; init; }

    public string? MessageOfTheDay { get; init; }

    public DnsSettingsContract DnsSettings { get; init; } = new();

    public bool BlockLocalDnsRequests { get; init; }

    public string? ClientUpdateUrl { get; init; }

    public bool ForceClientUpdate { get; init; }

    /// <summary>
    /// A new claims token, when the controller sends one with the entitlements.
    /// </summary>
    public ClaimsToken? ClaimsToken { get; init; }
}
