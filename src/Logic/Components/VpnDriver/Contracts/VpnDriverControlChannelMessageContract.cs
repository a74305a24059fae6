using System.Text.Json.Nodes;

namespace Shared.Client.Logic.Components.VpnDriver.Contracts;

/// <summary>
/// One outgoing JSON-RPC message for the gateway of a site, named by the site's name.
/// </summary>
public class VpnDriverControlChannelMessageContract
{
    public string? SiteId { get; set; }

    public JsonNode? Message { get; set; }
}
