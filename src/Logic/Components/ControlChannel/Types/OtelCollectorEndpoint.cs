using Shared.Client.Logic.Components.ControlChannel.Contracts;

namespace Shared.Client.Logic.Components.ControlChannel.Types;

/// <summary>
/// The OpenTelemetry collector a gateway names: valid with a port and at least one address.
/// </summary>
public class OtelCollectorEndpoint(OtelConfigContract contract)
{
    private OtelConfigContract _contract = contract;

    public bool IsValid => _contract.CollectorPort is > 0 and <= ushort.MaxValue &&
                           (!string.IsNullOrEmpty(_contract.CollectorIpv4) || !string.IsNullOrEmpty(_contract.CollectorIpv6));

    /// <summary>
    /// Adopts the endpoint when it differs from this one, and says whether it did.
    /// </summary>
    public bool IsUpdated(OtelCollectorEndpoint endpoint)
    {
        if (ToString() == endpoint.ToString())
        {
            return false;
        }

        _contract = endpoint._contract;
        return true;
    }

    public override string ToString()
    {
        return $"ipv4 '{_contract.CollectorIpv4}', ipv6 '{_contract.CollectorIpv6}', port {_contract.CollectorPort}";
    }
}
