using Shared.Client.Logic.Components.ControlChannel.Contracts;

namespace Shared.Client.Logic.Components.ControlChannel.Types;

/// <summary>
/// The gateways a gateway relays for its site.
/// </summary>
public class GatewayConfigRelay(List<RelayEntry> gateways)
{
    public IEnumerable<RelayEntry> Gateways { get; } = gateways;

    public override string ToString()
    {
        return "Gateways: " + string.Join(", ", Gateways.Select(gateway => $"'{gateway.Name}' at '{gateway.Hostname}' (weight {gateway.Weight})"));
    }
}
