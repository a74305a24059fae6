using System.Text.Json.Nodes;
using Shared.Client.Logic.Components.Sites.Types;

namespace Shared.Proxy;

/// <summary>The device's live status per site name, with its first IPv4 and IPv6 address.</summary>
public delegate void OnProxySiteStatusChangedDelegate(Sites sites, string? ip4, string? ip6);

/// <summary>One JSON-RPC message from the gateway of a site; null when it does not parse.</summary>
public delegate void OnProxyControlChannelMessageReceivedDelegate(string siteId, JsonNode? message);

/// <summary>A control-channel message for the site could not be sent.</summary>
public delegate void OnProxyControlChannelErrorReceivedDelegate(string? siteId);
