namespace Shared.Client.Tokens;

/// <summary>
/// The device claims (claim name to value) sent to the controller and the gateways.
/// </summary>
public class DeviceClaimsToken(Dictionary<string, string> claims)
{
    public Dictionary<string, string> Claims { get; } = claims;

    public override string ToString()
    {
        return string.Join(", ", Claims.Select(claim => $"{claim.Key}={claim.Value}"));
    }
}
