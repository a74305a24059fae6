/*
 * Gives a gateway's site and gateway identifiers the JSON names "site-id" and "gw-id", and sets
 * the "id" field to one fixed string for every instance.
 */
using System.Text.Json.Serialization;

namespace Shared.Client.Logic.Components.Gateway.Types
{
    public class DisconnectedGateway
    {
        [JsonPropertyName("id")]
        public readonly string ConfigId;

        [JsonPropertyName("site-id")]
        public readonly string SiteId;

        [JsonPropertyName("gw-id")]
        public readonly string GatewayId;

        public DisconnectedGateway(string siteId, string gatewayId)
        {
            ConfigId = "staticid";
            SiteId = siteId;
            GatewayId = gatewayId;
        }
    }
}
